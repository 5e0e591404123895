/*
 * Sets up the browser side of the app by copying a bundled host executable to a fixed spot under
 * the app folder and then running that copy. `Register` runs the copy with `--register` and
 * accepts only a reply starting with "PASS|registered". It then stores the app's own path in a
 * per-user environment variable. The status methods do three things: read the Chrome and Edge
 * registry keys, run the stable host with `--self-test`, and parse the JSON heartbeat file that
 * the host writes when a browser says hello. `PrepareBrowserSetup` chains these steps, and every
 * host run goes through `RunHost` with a 15-second limit.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using DownloadsDetective.Models;
using Microsoft.Win32;

namespace DownloadsDetective.Services;

/// <summary>
/// Description is shown to the user, and on a failed self-test it carries the host's own output.
/// </summary>
public sealed record BrowserHostHealth(bool Healthy, string Description);

/// <summary>
/// Detected is true only when the heartbeat file has an entry for that browser's key.
/// </summary>
public sealed record BrowserConnectionInfo(bool Detected, string? ExtensionVersion, DateTime? LastSeenUtc)
{
    /// <summary>
    /// If a detected entry has no LastSeenUtc, the null-conditional leaves the time part of the
    /// text empty rather than throwing.
    /// </summary>
    public string Describe() => Detected
        ? $"Detected • v{ExtensionVersion} • last seen {LastSeenUtc?.ToLocalTime():yyyy-MM-dd HH:mm}"
        : "Not detected yet (approve the extension, then download something or restart the browser)";
}

/// <summary>
/// Installs the Browser Companion: copies the bundled native host (BrowserHost/ beside the app) and the
/// extension (BrowserExtension/) to stable folders under the app folder and registers the host for Chrome and Edge.
/// </summary>
public sealed class BrowserCompanionInstaller
{
    /// <summary>
    /// Used as the last segment of both registry key paths below.
    /// </summary>
    private const string HostName = "com.ixvotro.downloadsdetective";
    private const string HostExeName = "DownloadsDetective.BrowserHost.exe";
    /// <summary>
    /// Order matters: GetRegistrationStatus reads index 0 as Chrome and index 1 as Edge.
    /// </summary>
    private static readonly string[] HostKeys =
    [
        @"Software\Google\Chrome\NativeMessagingHosts\" + HostName,
        @"Software\Microsoft\Edge\NativeMessagingHosts\" + HostName
    ];

    /// <summary>
    /// The host always runs from this copy, not from AppContext.BaseDirectory, so registration and
    /// self-test both exercise the installed file.
    /// </summary>
    private static string StableHostPath => Path.Combine(AppDataPaths.AppFolder, "BrowserHost", HostExeName);
    private static string StableExtensionFolder => Path.Combine(AppDataPaths.AppFolder, "BrowserExtension");

    /// <summary>
    /// Any BrowserKind other than Chrome gets the Edge page.
    /// </summary>
    public static string GetExtensionsPageAddress(BrowserKind browser) =>
        browser == BrowserKind.Chrome ? "chrome://extensions" : "edge://extensions";

    public void Register()
    {
        // The copy must come first, because RunHost starts the file at StableHostPath and would
        // fail or run an old copy otherwise.
        BrowserHostPayloadInstaller.CopyPayload(Path.Combine(AppContext.BaseDirectory, "BrowserHost", HostExeName), Path.GetDirectoryName(StableHostPath)!);
        // Registration is carried out by the host process. This method only checks its reply,
        // using an ordinal and case-sensitive prefix match.
        var output = RunHost("--register");
        if (!output.StartsWith("PASS|registered", StringComparison.Ordinal))
            throw new InvalidOperationException("The Browser Companion host did not confirm its registration: " + output);
        // The installed host looks for the app through this variable first (FindDesktopExe).
        Environment.SetEnvironmentVariable("DOWNLOADS_DETECTIVE_APP_EXE",
            Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "DownloadsDetective.exe"), EnvironmentVariableTarget.User);
    }

    /// <summary>
    /// Each flag is true only when the key exists and its default value names a manifest file that
    /// exists on disk.
    /// </summary>
    public (bool Chrome, bool Edge) GetRegistrationStatus() => (IsRegistered(HostKeys[0]), IsRegistered(HostKeys[1]));

    /// <summary>
    /// Never throws. A missing host, a failed self-test, a start failure and a timeout all come
    /// back as an unhealthy result with a reason.
    /// </summary>
    public BrowserHostHealth GetStableHostHealth()
    {
        if (!File.Exists(StableHostPath)) return new BrowserHostHealth(false, "Host not installed yet; click Repair registration.");
        try
        {
            var output = RunHost("--self-test");
            // Only the "PASS" prefix is checked; the host's full answer also carries a version,
            // for example "PASS|1.0.0|BrowserHost".
            return output.StartsWith("PASS", StringComparison.Ordinal)
                ? new BrowserHostHealth(true, "Ready")
                : new BrowserHostHealth(false, "Self-test failed: " + output);
        }
        catch (Exception ex) { return new BrowserHostHealth(false, "Host could not start: " + ex.Message); }
    }

    /// <summary>
    /// A missing, malformed or unreadable file leaves status null, so both browsers report Not
    /// detected. Exceptions other than JSON and IO errors are not caught here.
    /// </summary>
    public (BrowserConnectionInfo Chrome, BrowserConnectionInfo Edge) GetConnectionStatus()
    {
        Dictionary<string, JsonElement>? status = null;
        try
        {
            var path = Path.Combine(AppDataPaths.AppFolder, "browser-companion-status.json");
            if (File.Exists(path)) status = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is JsonException or IOException) { }
        // Keys are lower case ("chrome", "edge"). GetString and GetDateTime throw if a present
        // property is not a string or not a valid date.
        BrowserConnectionInfo Read(string key) =>
            status is not null && status.TryGetValue(key, out var heartbeat)
                ? new BrowserConnectionInfo(true,
                    heartbeat.TryGetProperty("ExtensionVersion", out var version) ? version.GetString() : null,
                    heartbeat.TryGetProperty("LastSeenUtc", out var seen) ? seen.GetDateTime() : null)
                : new BrowserConnectionInfo(false, null, null);
        return (Read("chrome"), Read("edge"));
    }

    /// <summary>
    /// Register runs first, so a registration failure throws before the extension is copied or the
    /// clipboard changes. The WPF clipboard call needs an STA (UI) thread.
    /// </summary>
    public string PrepareBrowserSetup(BrowserKind browser)
    {
        Register();
        var folder = CopyExtension();
        Clipboard.SetText(folder);
        OpenInExplorer(folder);
        try
        {
            // A failure to launch the browser is swallowed, and the folder is returned either way.
            Process.Start(new ProcessStartInfo(browser == BrowserKind.Chrome ? "chrome.exe" : "msedge.exe", GetExtensionsPageAddress(browser)) { UseShellExecute = true });
        }
        catch { /* The setup dialog explains how to open the Extensions page by hand. */ }
        return folder;
    }

    /// <summary>
    /// Copies again on every call, so the opened folder matches the bundled files.
    /// </summary>
    public void OpenExtensionFolder() => OpenInExplorer(CopyExtension());

    /// <summary>
    /// Copies recursively and keeps relative layout, so source\a\b.js lands at
    /// StableExtensionFolder\a\b.js and overwrites older copies. Files that exist only in the
    /// stable folder are left in place.
    /// </summary>
    private static string CopyExtension()
    {
        var source = Path.Combine(AppContext.BaseDirectory, "BrowserExtension");
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("The bundled browser extension was not found: " + source);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(StableExtensionFolder, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
        return StableExtensionFolder;
    }

    /// <summary>
    /// Quotes the path so a folder with spaces reaches Explorer as one argument.
    /// </summary>
    private static void OpenInExplorer(string folder) =>
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });

    private static bool IsRegistered(string keyPath)
    {
        // Opened read-only. A missing key gives null, which makes the check below false.
        using var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: false);
        return key?.GetValue(null) is string manifest && File.Exists(manifest);
    }

    /// <summary>
    /// Returns the host's trimmed standard output, or throws if the host cannot start or does not
    /// exit within 15000 ms (15 seconds).
    /// </summary>
    private static string RunHost(string argument)
    {
        using var process = Process.Start(new ProcessStartInfo(StableHostPath, argument)
        {
            UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true
        }) ?? throw new InvalidOperationException("The Browser Companion host could not be started.");
        // Reading starts before the wait, so a host that fills the output pipe cannot block while
        // this side waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(15000))
        {
            // Kill failures, such as the process having just exited, are ignored so the timeout
            // exception is still thrown.
            try { process.Kill(); } catch { }
            throw new TimeoutException("The Browser Companion host did not answer in time.");
        }
        return output.Result.Trim();
    }
}
