using Microsoft.Win32;

namespace DownloadsDetective.Services;

public sealed class WindowsStartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "IxvoTroDownloadsDetective";

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
        var value = key?.GetValue(ValueName) as string;
        // A missing, non-string or blank value counts as disabled.
        return value is not null && !string.IsNullOrWhiteSpace(value);
    }

    public void SetEnabled(bool enabled, string executablePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true)
            ?? throw new InvalidOperationException("Could not open the Windows startup registry key.");
        // Quotes keep a path with spaces as one program name; Windows runs this command at user
        // logon.
        if (enabled) key.SetValue(ValueName, "\"" + executablePath + "\" --background", RegistryValueKind.String);
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
