namespace DownloadsDetective.Services;

/// <summary>A parsed hotkey: modifiers and a key name (a letter, a digit, F1–F24 or a named key such as PageDown).</summary>
public sealed record Hotkey(bool Ctrl, bool Alt, bool Shift, bool Win, string Key)
{
    public override string ToString() =>
        string.Concat((Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + (Win ? "Win+" : ""), Key);
}

/// <summary>Hotkey strings such as "Shift+S", "Ctrl+PageDown" or "F6", kept free of WPF types.</summary>
public static class HotkeyHelper
{
    private static readonly string[] NamedKeys =
        ["PageUp", "PageDown", "Home", "End", "Insert", "Delete", "Up", "Down", "Left", "Right", "Space", "Enter", "Tab", "Escape"];
    private static readonly Dictionary<string, string> Reserved = new(StringComparer.Ordinal)
    {
        ["Ctrl+C"] = "Copy", ["Ctrl+X"] = "Cut", ["Ctrl+V"] = "Paste", ["Ctrl+Z"] = "Undo",
        ["Ctrl+Y"] = "Redo", ["Ctrl+A"] = "Select all", ["Alt+F4"] = "Close window"
    };

    public static bool TryParse(string? value, out Hotkey? hotkey)
    {
        hotkey = null;
        if (string.IsNullOrWhiteSpace(value)) return false;
        bool ctrl = false, alt = false, shift = false, win = false;
        string? key = null;
        foreach (var raw in value.Split('+'))
        {
            var part = raw.Trim();
            if (key is not null || part.Length == 0) return false;
            if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || part.Equals("Control", StringComparison.OrdinalIgnoreCase)) ctrl = true;
            else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase)) alt = true;
            else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase)) shift = true;
            else if (part.Equals("Win", StringComparison.OrdinalIgnoreCase)) win = true;
            else if ((key = NormalizeKey(part)) == "") return false;
        }
        if (key is null) return false;
        if (key.Length == 1 && !(ctrl || alt || shift || win)) return false;
        hotkey = new Hotkey(ctrl, alt, shift, win, key);
        return true;
    }

    public static string NormalizeOrDefault(string? value, string fallback) =>
        TryParse(value, out var hotkey) && !IsReserved(hotkey!.ToString(), out _) ? hotkey.ToString() : fallback;

    public static bool IsReserved(string? value, out string reservedFor)
    {
        reservedFor = "";
        return TryParse(value, out var hotkey) && Reserved.TryGetValue(hotkey!.ToString(), out reservedFor!);
    }

    public static bool SameGesture(string? first, string? second) =>
        TryParse(first, out var a) && TryParse(second, out var b) && a == b;

    /// <summary>"" for a part that is no key.</summary>
    private static string NormalizeKey(string part)
    {
        if (part.Length == 1 && char.IsAsciiLetterOrDigit(part[0])) return part.ToUpperInvariant();
        if (part.Length is 2 or 3 && (part[0] is 'F' or 'f') && int.TryParse(part[1..], out var number) && number is >= 1 and <= 24) return "F" + number;
        return NamedKeys.FirstOrDefault(x => x.Equals(part, StringComparison.OrdinalIgnoreCase)) ?? "";
    }
}
