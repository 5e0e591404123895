/*
 * These tests cover the naming, hotkey and settings rules. FileNameRules checks Windows file
 * names, strips a trailing " (n)" copy number to get a canonical name, and finds the first free
 * numbered path on disk. HotkeyHelper parses, normalizes, compares and reserves key gestures.
 * SettingsStore.Load puts a default in place of a hotkey that does not parse and keeps the other
 * saved values.
 */
using DownloadsDetective.Models;
using DownloadsDetective.Services;

namespace DownloadsDetective.Tests;

public sealed class FileNameRuleTests
{
    /// <summary>
    /// A reserved device name is refused even with an extension, as "lpt1.txt" shows. It only
    /// counts as the whole base name, so "CONSOLE.txt" passes. A trailing dot or space, a slash and
    /// "?" are all refused.
    /// </summary>
    [Theory]
    [InlineData("Report.pdf", true)]
    [InlineData("", false)]
    [InlineData("a/b.txt", false)]
    [InlineData("what?.txt", false)]
    [InlineData("trailing.", false)]
    [InlineData("trailing ", false)]
    [InlineData("CON", false)]
    [InlineData("lpt1.txt", false)]
    [InlineData("CONSOLE.txt", true)]
    public void ValidatesWindowsFileNames(string name, bool valid) =>
        Assert.Equal(valid, FileNameRules.IsValidFileName(name, out _));

    /// <summary>
    /// For files the copy number goes before the whole extension chain, so "Report (3).tar.gz"
    /// becomes "Report.tar.gz". For folders the whole name is the stem, so "v1.2 (1)" becomes
    /// "v1.2". A name that is nothing but the number, like "(1).pdf", stays as it is.
    /// </summary>
    [Theory]
    [InlineData("Report (3).tar.gz", false, "Report.tar.gz")]
    [InlineData("Monthly Report (1).pdf", false, "Monthly Report.pdf")]
    [InlineData("Report.pdf", false, "Report.pdf")]
    [InlineData("(1).pdf", false, "(1).pdf")]
    [InlineData("Project (2)", true, "Project")]
    [InlineData("v1.2 (1)", true, "v1.2")]
    public void CanonicalNameDropsTheCopyNumber(string name, bool isDirectory, string expected) =>
        Assert.Equal(expected, FileNameRules.GetCanonicalName(name, isDirectory));

    [Fact]
    public void UniquePathTakesTheFirstFreeNumber()
    {
        var root = TestEnvironment.NewFolder("unique");
        var path = Path.Combine(root, "data.tar.gz");
        // A free path comes back unchanged.
        Assert.Equal(path, FileNameRules.GetUniquePath(path, false));
        File.WriteAllText(path, "");
        File.WriteAllText(Path.Combine(root, "data (1).tar.gz"), "");
        // "data.tar.gz" and "data (1).tar.gz" now exist, so the numbering goes on to 2, placed
        // before ".tar.gz".
        Assert.Equal(Path.Combine(root, "data (2).tar.gz"), FileNameRules.GetUniquePath(path, false));
        Directory.CreateDirectory(Path.Combine(root, "v1.2"));
        // For a folder the " (1)" goes at the very end, since ".2" is not treated as an extension.
        Assert.Equal(Path.Combine(root, "v1.2 (1)"), FileNameRules.GetUniquePath(Path.Combine(root, "v1.2"), true));
    }
}

public sealed class HotkeyRuleTests
{
    /// <summary>
    /// Spaces around "+" are ignored and key names get fixed casing. Modifiers come out in a fixed
    /// order, Ctrl before Shift and Alt before Win, whatever order the input used.
    /// </summary>
    [Theory]
    [InlineData("shift+s", "Shift+S")]
    [InlineData("Shift + Ctrl + pagedown", "Ctrl+Shift+PageDown")]
    [InlineData("f6", "F6")]
    [InlineData("Win+Alt+1", "Alt+Win+1")]
    public void ParsesAndNormalizes(string value, string expected)
    {
        Assert.True(HotkeyHelper.TryParse(value, out var hotkey));
        Assert.Equal(expected, hotkey!.ToString());
    }

    /// <summary>
    /// A bare letter or digit, a modifier on its own, two main keys, an unknown key, F25 and an
    /// empty string all fail. "F6" passes above, so a function key needs no modifier.
    /// </summary>
    [Theory]
    [InlineData("S")]
    [InlineData("7")]
    [InlineData("Ctrl")]
    [InlineData("Ctrl+S+D")]
    [InlineData("Ctrl+Banana")]
    [InlineData("F25")]
    [InlineData("")]
    public void RefusesBareCharactersAndUnknownKeys(string value) => Assert.False(HotkeyHelper.TryParse(value, out _));

    [Fact]
    public void ReservedAndSameGestures()
    {
        // "control" is accepted as another spelling of Ctrl when checking reserved gestures.
        Assert.True(HotkeyHelper.IsReserved("control+c", out var reservedFor));
        Assert.Equal("Copy", reservedFor);
        Assert.False(HotkeyHelper.IsReserved("Ctrl+D", out _));
        Assert.True(HotkeyHelper.SameGesture("ctrl+shift+d", "Shift+Ctrl+D"));
        Assert.False(HotkeyHelper.SameGesture("Ctrl+D", "Alt+D"));
        // "Ctrl+A" is not kept, so the fallback comes back.
        Assert.Equal("Ctrl+D", HotkeyHelper.NormalizeOrDefault("Ctrl+A", "Ctrl+D"));
    }
}

[Collection("AppFolder")]
public sealed class SettingsStoreTests
{
    [Fact]
    public void LoadReplacesABadHotkeyWithItsDefault()
    {
        var store = new SettingsStore();
        // "Q" is a bare character that fails parsing, so loading must replace it. "ctrl+f6" is
        // valid and should come back with normalized casing.
        store.Save(new AppSettings { ScanModeHotkey = "Q", NextTabHotkey = "ctrl+f6", NamingAssistantMode = NamingAssistantMode.ReplaceExisting });
        var loaded = store.Load();
        Assert.Equal("Shift+S", loaded.ScanModeHotkey);
        Assert.Equal("Ctrl+F6", loaded.NextTabHotkey);
        Assert.Equal(NamingAssistantMode.ReplaceExisting, loaded.NamingAssistantMode);
        // Removing the file lets later tests in the collection start from defaults.
        File.Delete(store.SettingsPath);
    }
}
