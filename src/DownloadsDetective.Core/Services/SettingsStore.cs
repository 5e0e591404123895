/*
 * Keeps AppSettings as indented JSON in a settings.json file under the per-user local application
 * data folder. Load returns defaults when the file is missing or any read or parse step fails, and
 * it replaces null rule lists and normalizes the four hotkeys. Save writes a temporary file first
 * and then moves it over the real one.
 */
using System.IO;
using System.Text.Json;
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public string SettingsPath { get; }

    public SettingsStore() => SettingsPath = Path.Combine(AppDataPaths.AppFolder, "settings.json");

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new AppSettings();
            AppSettings settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppSettings();
            // Old or hand-edited JSON may lack these lists, so they are set to empty instead of
            // staying null.
            settings.NamingAssistantRules ??= new();
            settings.BrowserDomainNamingRules ??= new();
            // A missing or invalid hotkey falls back to the default string given here.
            settings.ScanModeHotkey = HotkeyHelper.NormalizeOrDefault(settings.ScanModeHotkey, "Shift+S");
            settings.DownloadsFolderHotkey = HotkeyHelper.NormalizeOrDefault(settings.DownloadsFolderHotkey, "Ctrl+D");
            settings.PreviousTabHotkey = HotkeyHelper.NormalizeOrDefault(settings.PreviousTabHotkey, "Ctrl+PageUp");
            settings.NextTabHotkey = HotkeyHelper.NormalizeOrDefault(settings.NextTabHotkey, "Ctrl+PageDown");
            return settings;
        }
        catch { return new AppSettings(); }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(AppDataPaths.AppFolder);
        // Writing to the .tmp file first and then replacing the real file means an interrupted
        // write does not truncate the existing settings.
        string tempPath = SettingsPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(tempPath, SettingsPath, overwrite: true);
    }
}

public static class AppDataPaths
{
    public static string AppFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoTro", "DownloadsDetective");
}
