/*
 * Acts as a per-user browser native messaging host: each launch reads one length-prefixed JSON
 * request from standard input, routes it by its "type" field and writes one length-prefixed JSON
 * reply to standard output before exiting. When a download would land on an existing file in the
 * monitored folder, the host may ask the desktop app for a target name, which is remembered per
 * domain and canonical name. It then moves the old file into a hidden stage folder and writes a
 * transaction record. A later completion message recycles the staged file, an interruption
 * restores it, and any launch restores records older than 30 minutes. Settings, naming rules,
 * heartbeats and transactions are JSON files shared under the local application data folder, and
 * command-line switches register, unregister or self-test instead of serving a message.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DownloadsDetective.BrowserHost;

internal static class Program
{
    /// <summary>
    /// Written into the manifest and used as the last segment of both browsers' registry keys, so
    /// it must stay the same between Register and Unregister.
    /// </summary>
    private const string HostName = "com.ixvotro.downloadsdetective";
    /// <summary>
    /// Becomes the manifest's only allowed origin, so only the extension with this id can launch
    /// the host.
    /// </summary>
    private const string ExtensionId = "afibcehgbidaljbpjfabnmjhehjhmmih";
    /// <summary>
    /// Case-insensitive matching lets the settings, rules and transaction files load whatever key
    /// casing they use; the same options also format every reply sent to the browser.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>
    /// Used only by RecycleFile, so replaced files go to the Recycle Bin instead of being deleted
    /// outright.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary>
    /// Every path below is rebuilt on each access from the per-user local application data folder.
    /// </summary>
    private static string AppFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoTro", "DownloadsDetective");
    private static string SettingsPath => Path.Combine(AppFolder, "settings.json");
    private static string TransactionFolder => Path.Combine(AppFolder, "BrowserTransactions");
    private static string BrowserRulesPath => Path.Combine(AppFolder, "browser-domain-rules.json");
    private static string ConnectionStatusPath => Path.Combine(AppFolder, "browser-companion-status.json");

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Switches are tested in this order, so only the first matching one runs; any other
            // arguments are ignored and the process serves one browser message.
            if (args.Contains("--self-test", StringComparer.OrdinalIgnoreCase)) return SelfTest();
            if (args.Contains("--register", StringComparer.OrdinalIgnoreCase)) return Register();
            if (args.Contains("--unregister", StringComparer.OrdinalIgnoreCase)) return Unregister();

            // Runs on every launch before the request is read, so a file staged by an earlier run
            // that never finished is restored the next time the browser starts the host.
            RecoverStaleTransactions();
            var request = ReadNativeMessage();
            // Exit code 2 means no usable message: a short header, a length outside the allowed
            // range or a truncated body. Nothing is written back in that case.
            if (request is null) return 2;
            // The heartbeat is recorded before handling, so a request that later fails still marks
            // the browser as seen.
            RecordConnection(request.Value);
            WriteNativeMessage(Handle(request.Value));
            return 0;
        }
        catch (Exception ex)
        {
            // Any failure becomes one error reply carrying the exception type and message; if
            // writing that reply also fails, the error is swallowed so the process still exits
            // with 1.
            try { WriteNativeMessage(new { ok = false, error = ex.GetType().Name + ": " + ex.Message }); } catch { }
            return 1;
        }
    }

    private static object Handle(JsonElement request)
    {
        // A missing or null "type" becomes an empty string and falls through to the unknown-type
        // reply.
        var type = request.TryGetProperty("type", out var value) ? value.GetString() ?? "" : "";
        return type switch
        {
            "hello" => Hello(),
            "determineFilename" => DetermineFilename(request),
            "downloadComplete" => FinalizeTransaction(request, true),
            "downloadInterrupted" => FinalizeTransaction(request, false),
            "requestMove" => RequestMove(request),
            "openApp" => OpenApp(),
            _ => new { ok = false, error = "Unknown Browser Companion message type." }
        };
    }

    private static object Hello()
    {
        var settings = LoadSettings();
        // The version is fixed here; "enabled" reads false whenever the settings file is missing
        // or unreadable.
        return new { ok = true, version = "1.0.0", enabled = settings.BrowserCompanionEnabled };
    }

    private static void RecordConnection(JsonElement request)
    {
        try
        {
            string browser = GetString(request, "browser");
            // Only "Edge" or "Chrome", in any casing, are recorded; any other or missing browser
            // name leaves the status file untouched.
            string key = browser.Equals("Edge", StringComparison.OrdinalIgnoreCase) ? "edge"
                : browser.Equals("Chrome", StringComparison.OrdinalIgnoreCase) ? "chrome" : "";
            if (key.Length == 0) return;

            string extensionVersion = GetString(request, "extensionVersion");
            Directory.CreateDirectory(AppFolder);
            Dictionary<string, BrowserConnectionHeartbeat> status;
            try
            {
                // A corrupt or unreadable status file is replaced by an empty map, which drops the
                // other browser's last entry on the next write.
                var existing = File.Exists(ConnectionStatusPath)
                    ? JsonSerializer.Deserialize<Dictionary<string, BrowserConnectionHeartbeat>>(File.ReadAllText(ConnectionStatusPath), Json)
                    : null;
                // The loaded map is copied into a case-insensitive one so a differently cased key
                // overwrites the existing entry instead of sitting beside it.
                status = existing is null
                    ? new Dictionary<string, BrowserConnectionHeartbeat>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, BrowserConnectionHeartbeat>(existing, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                status = new Dictionary<string, BrowserConnectionHeartbeat>(StringComparer.OrdinalIgnoreCase);
            }

            status[key] = new BrowserConnectionHeartbeat { LastSeenUtc = DateTime.UtcNow, ExtensionVersion = extensionVersion };
            // Writing a temporary file and then replacing the real one means readers see either
            // the old or the new content, never a partial write.
            string temporaryPath = ConnectionStatusPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(status, Json));
            File.Move(temporaryPath, ConnectionStatusPath, true);
        }
        catch
        {
            // Connection status is diagnostic only and must never affect downloads.
        }
    }

    private static object DetermineFilename(JsonElement request)
    {
        var settings = LoadSettings();
        // Settings default to disabled, so with no settings file every filename request is
        // refused.
        if (!settings.BrowserCompanionEnabled)
            return new { ok = false, error = "Browser Companion is disabled in Downloads Detective." };

        var url = GetString(request, "url");
        var currentPath = GetString(request, "currentPath");
        // Only the last path segment is kept, so a browser-supplied "sub\a.txt" becomes "a.txt".
        var filename = Path.GetFileName(GetString(request, "filename"));
        if (string.IsNullOrWhiteSpace(filename)) return new { ok = false, error = "Browser did not provide a filename." };

        var currentFolder = !string.IsNullOrWhiteSpace(currentPath) ? Path.GetDirectoryName(currentPath) : null;
        // The configured folder counts only if it exists; it is normalized to a full path without
        // a trailing separator so it can be compared with the browser's folder.
        var configuredFolder = !string.IsNullOrWhiteSpace(settings.NamingAssistantFolderPath) && Directory.Exists(settings.NamingAssistantFolderPath)
            ? Path.GetFullPath(settings.NamingAssistantFolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : null;
        // The download is refused only when both folders are known, the browser's folder exists
        // and the two differ (case-insensitively); an unknown or missing browser folder falls back
        // to the configured one.
        if (configuredFolder is not null
            && currentFolder is not null
            && Directory.Exists(currentFolder)
            && !string.Equals(Path.GetFullPath(currentFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), configuredFolder, StringComparison.OrdinalIgnoreCase))
        {
            return new { ok = false, error = "This download is outside the Downloads Detective monitored folder." };
        }

        var root = configuredFolder ?? currentFolder;
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return new { ok = false, error = "Downloads folder is not configured." };

        // Strips the browser's duplicate counter, for example "Report (3).pdf" becomes
        // "Report.pdf", so repeats map back to one name.
        var canonical = Canonicalize(filename);
        var domain = NormalizeDomain(url);
        var target = canonical;
        // Only mode 0 consults saved rules or prompts; any other mode keeps the canonical name.
        if (settings.NamingAssistantMode == 0)
        {
            var rules = LoadBrowserRules();
            // The user is prompted only when there is no valid saved rule and the canonical file
            // already exists in the root. A failed lookup leaves target null, which the check
            // further down replaces with the canonical name.
            if ((!rules.TryGetValue(BuildRuleKey(domain, canonical), out target) || !IsValidFileName(target))
                && File.Exists(Path.Combine(root, canonical)))
            {
                var prompt = PromptForTarget(domain, canonical);
                // A declined prompt, a missing app or a timeout all return ok=false, so the
                // browser keeps its own name.
                if (!prompt.Accepted) return new { ok = false, error = "User kept browser default." };
                target = prompt.TargetFileName;
                // The answer is stored under the domain|name key, so later downloads of the same
                // canonical name from that domain reuse it without prompting.
                rules[BuildRuleKey(domain, canonical)] = target;
                SaveBrowserRules(rules);
            }
        }

        if (!IsValidFileName(target)) target = canonical;
        var targetPath = Path.Combine(root, target);
        string? transactionId = null;
        // An existing file at the target is moved into the stage before replying, and the returned
        // id lets the browser report whether the download completed or was interrupted.
        if (File.Exists(targetPath)) transactionId = StageExisting(root, targetPath, domain, canonical, target);
        // The conflict action is always "overwrite"; any file at the target path has already been
        // moved aside above.
        return new { ok = true, filename = target, conflictAction = "overwrite", transactionId };
    }

    private static object FinalizeTransaction(JsonElement request, bool completed)
    {
        var id = GetString(request, "transactionId");
        // An empty id means nothing was staged for this download, so there is nothing to finalize.
        if (string.IsNullOrWhiteSpace(id)) return new { ok = true };
        // Only the 32-hex-digit "N" form is accepted, which also keeps path characters out of the
        // record path built next.
        if (!Guid.TryParseExact(id, "N", out _)) return new { ok = false, error = "Browser transaction id is not valid." };
        var path = Path.Combine(TransactionFolder, id + ".json");
        // A record that is already gone, finalized earlier or restored by recovery, counts as
        // success, so repeated messages do nothing.
        if (!File.Exists(path)) return new { ok = true };
        var transaction = JsonSerializer.Deserialize<BrowserTransaction>(File.ReadAllText(path), Json);
        if (transaction is null) return new { ok = false, error = "Browser transaction could not be read." };

        // On completion the old file is recycled. On interruption it is moved back to its original
        // path, first recycling whatever now occupies that path.
        if (completed)
        {
            if (File.Exists(transaction.StagedPath)) RecycleFile(transaction.StagedPath);
        }
        else if (File.Exists(transaction.StagedPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(transaction.OriginalPath)!);
            if (File.Exists(transaction.OriginalPath)) RecycleFile(transaction.OriginalPath);
            File.Move(transaction.StagedPath, transaction.OriginalPath);
        }

        // The record is removed only after the file step succeeds; a recycle failure throws before
        // this, so the record stays for recovery.
        try { File.Delete(path); } catch { }
        TryDeleteEmptyStage(Path.GetDirectoryName(transaction.StagedPath));
        return new { ok = true };
    }

    private static object RequestMove(JsonElement request)
    {
        var path = GetString(request, "path");
        // Accepts either a file or a folder path, since both existence checks are tried.
        if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
            return new { ok = false, error = "The downloaded item no longer exists." };
        var exe = FindDesktopExe();
        if (exe is null) return new { ok = false, error = "DownloadsDetective.exe could not be found." };

        // Each call gets its own result file, where the desktop app reports "moved" and an
        // optional "error".
        var resultPath = Path.Combine(Path.GetTempPath(), "DownloadsDetective_Move_" + Guid.NewGuid().ToString("N") + ".json");
        using var process = Process.Start(exe, new[] { "--move-download", path, "--move-result", resultPath });
        if (process is null) return new { ok = false, error = "Could not start Downloads Detective." };
        // Waits up to 120000 ms (two minutes) for the app; on timeout it kills the app on a
        // best-effort basis and reports the timeout.
        if (!process.WaitForExit(120000))
        {
            try { process.Kill(); } catch { }
            return new { ok = false, error = "Move dialog timed out." };
        }

        try
        {
            if (File.Exists(resultPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(resultPath));
                // A "moved" value that is not a JSON boolean throws and, through the catch below,
                // is reported as a cancelled move.
                bool moved = document.RootElement.TryGetProperty("moved", out var movedElement) && movedElement.GetBoolean();
                string? error = document.RootElement.TryGetProperty("error", out var errorElement) ? errorElement.GetString() : null;
                File.Delete(resultPath);
                return new { ok = moved, requested = moved, error };
            }
        }
        catch { }
        // Reached when the app wrote no result file or it could not be read.
        return new { ok = false, requested = false, error = "Move was cancelled." };
    }

    private static object OpenApp()
    {
        var exe = FindDesktopExe();
        if (exe is null) return new { ok = false, error = "DownloadsDetective.exe could not be found." };
        // Starts the app through the shell and returns at once without waiting for it.
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        return new { ok = true };
    }

    private static string StageExisting(string root, string targetPath, string domain, string canonical, string targetName)
    {
        // The stage folder sits inside the download root; marking it hidden is best effort and
        // does not stop staging if it fails.
        var stage = Path.Combine(root, ".DownloadsDetectiveBrowserStage");
        Directory.CreateDirectory(stage);
        try { File.SetAttributes(stage, File.GetAttributes(stage) | FileAttributes.Hidden); } catch { }
        var id = Guid.NewGuid().ToString("N");
        // The id prefix keeps staged names unique when the same file name is staged several times.
        var staged = Path.Combine(stage, id + "_" + Path.GetFileName(targetPath));
        // The file is moved before the record is written; the record's file name, the staged
        // file's prefix and the returned id all use the same guid.
        File.Move(targetPath, staged);
        Directory.CreateDirectory(TransactionFolder);
        var transaction = new BrowserTransaction
        {
            Id = id,
            OriginalPath = targetPath,
            StagedPath = staged,
            Domain = domain,
            CanonicalName = canonical,
            TargetName = targetName,
            CreatedUtc = DateTime.UtcNow
        };
        // CreatedUtc in this record is what recovery measures against its 30-minute threshold.
        File.WriteAllText(Path.Combine(TransactionFolder, id + ".json"), JsonSerializer.Serialize(transaction, Json));
        return id;
    }

    private static (bool Accepted, string TargetFileName) PromptForTarget(string domain, string canonical)
    {
        var exe = FindDesktopExe();
        // Every failure path in this method returns (false, canonical), which the caller treats as
        // the user keeping the browser's name.
        if (exe is null) return (false, canonical);
        var resultPath = Path.Combine(Path.GetTempPath(), "DownloadsDetective_BrowserPrompt_" + Guid.NewGuid().ToString("N") + ".json");
        // Arguments are passed in the order domain, canonical name, result path.
        using var process = Process.Start(exe, new[] { "--browser-prompt", domain, canonical, resultPath });
        if (process is null) return (false, canonical);
        if (!process.WaitForExit(120000))
        {
            try { process.Kill(); } catch { }
            return (false, canonical);
        }
        try
        {
            if (!File.Exists(resultPath)) return (false, canonical);
            using var document = JsonDocument.Parse(File.ReadAllText(resultPath));
            var accepted = document.RootElement.TryGetProperty("accepted", out var acceptedValue) && acceptedValue.GetBoolean();
            // A missing or null "fileName" falls back to the canonical name.
            var name = document.RootElement.TryGetProperty("fileName", out var nameValue) ? nameValue.GetString() ?? canonical : canonical;
            File.Delete(resultPath);
            return (accepted, name);
        }
        catch { return (false, canonical); }
    }

    private static string? FindDesktopExe()
    {
        // An environment-variable path wins when it names an existing file.
        var configured = Environment.GetEnvironmentVariable("DOWNLOADS_DETECTIVE_APP_EXE");
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks the host's own folder and then up to four parent folders, five levels in total,
        // for the desktop executable.
        for (int i = 0; i < 5 && dir is not null; i++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "DownloadsDetective.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static void RecoverStaleTransactions()
    {
        try
        {
            if (!Directory.Exists(TransactionFolder)) return;
            foreach (var file in Directory.EnumerateFiles(TransactionFolder, "*.json"))
            {
                BrowserTransaction? transaction = null;
                try { transaction = JsonSerializer.Deserialize<BrowserTransaction>(File.ReadAllText(file), Json); } catch { }
                // Unreadable records and records younger than 30 minutes are skipped, leaving
                // recent ones to their own completion or interruption message.
                if (transaction is null || DateTime.UtcNow - transaction.CreatedUtc < TimeSpan.FromMinutes(30)) continue;
                try
                {
                    // A record is restored only when the staged file still exists and its original
                    // path is free; otherwise it stays and is checked again on the next launch.
                    if (File.Exists(transaction.StagedPath) && !File.Exists(transaction.OriginalPath))
                    {
                        File.Move(transaction.StagedPath, transaction.OriginalPath);
                        File.Delete(file);
                        TryDeleteEmptyStage(Path.GetDirectoryName(transaction.StagedPath));
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    private static int Register()
    {
        Directory.CreateDirectory(AppFolder);
        var manifestPath = Path.Combine(AppFolder, "browser-native-host.json");
        var manifest = new
        {
            name = HostName,
            description = "Downloads Detective Browser Companion native host",
            path = Environment.ProcessPath,
            type = "stdio",
            allowed_origins = new[] { $"chrome-extension://{ExtensionId}/" }
        };
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, Json));
        // The same manifest is registered for both browsers under HKEY_CURRENT_USER, with the
        // key's default value holding the manifest path.
        SetHostKey(@"Software\Google\Chrome\NativeMessagingHosts\" + HostName, manifestPath);
        SetHostKey(@"Software\Microsoft\Edge\NativeMessagingHosts\" + HostName, manifestPath);
        Console.WriteLine("PASS|registered|" + manifestPath);
        return 0;
    }

    private static int Unregister()
    {
        DeleteHostKey(@"Software\Google\Chrome\NativeMessagingHosts\" + HostName);
        DeleteHostKey(@"Software\Microsoft\Edge\NativeMessagingHosts\" + HostName);
        Console.WriteLine("PASS|unregistered");
        return 0;
    }

    private static void SetHostKey(string path, string manifest)
    {
        using var key = Registry.CurrentUser.CreateSubKey(path, true) ?? throw new InvalidOperationException("Could not create native-host registry key.");
        key.SetValue(null, manifest, RegistryValueKind.String);
    }

    private static void DeleteHostKey(string path)
    {
        // Passing false means a missing key does not throw, and any other error is swallowed, so
        // unregistering always reports PASS.
        try { Registry.CurrentUser.DeleteSubKeyTree(path, false); } catch { }
    }

    private static int SelfTest()
    {
        var temp = Path.Combine(Path.GetTempPath(), "DownloadsDetective_BrowserHost_QA_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            // Worked example: the compound extension ".tar.gz" is split off, leaving "Report (3)";
            // the counter is removed and "Report.tar.gz" is rebuilt.
            if (Canonicalize("Report (3).tar.gz") != "Report.tar.gz") throw new InvalidOperationException("Canonical parser self-test failed.");
            if (NormalizeDomain("https://www.example.com/a") != "example.com") throw new InvalidOperationException("Domain normalization self-test failed.");
            Console.WriteLine("PASS|1.0.0|BrowserHost");
            return 0;
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch { }
        }
    }

    private static SettingsModel LoadSettings()
    {
        try
        {
            // A missing, null or corrupt settings file yields defaults: companion disabled, mode 0
            // and no folder.
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<SettingsModel>(File.ReadAllText(SettingsPath), Json) ?? new SettingsModel()
                : new SettingsModel();
        }
        catch
        {
            return new SettingsModel();
        }
    }

    private static Dictionary<string, string> LoadBrowserRules()
    {
        try
        {
            if (!File.Exists(BrowserRulesPath)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var existing = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(BrowserRulesPath), Json);
            // Copied into a case-insensitive dictionary so lookups match BuildRuleKey whatever
            // casing the file holds.
            return existing is null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(existing, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void SaveBrowserRules(Dictionary<string, string> rules)
    {
        Directory.CreateDirectory(AppFolder);
        var temporaryPath = BrowserRulesPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(rules, Json));
        File.Move(temporaryPath, BrowserRulesPath, true);
    }

    private static string Canonicalize(string name)
    {
        var extension = GetCompoundExtension(name);
        // Removes only the last " (n)" before the extension: "a (1) (2).txt" becomes "a (1).txt",
        // and a name without a counter is returned unchanged.
        var match = Regex.Match(name[..^extension.Length], @"^(.*?)(?:\s*\((\d+)\))$");
        return match.Success ? match.Groups[1].Value.TrimEnd() + extension : name;
    }

    private static string GetCompoundExtension(string name)
    {
        // These tar forms are kept whole so "x (2).tar.gz" loses its counter instead of being
        // split at ".gz"; the suffix keeps its original casing.
        foreach (var extension in new[] { ".tar.gz", ".tar.bz2", ".tar.xz" })
        {
            if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) return name[^extension.Length..];
        }
        return Path.GetExtension(name);
    }

    private static string NormalizeDomain(string url)
    {
        // Relative or unparsable URLs all map to "unknown", so their rules share one domain
        // bucket.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "unknown";
        var host = uri.Host.Trim('.').ToLowerInvariant();
        return host.StartsWith("www.") ? host.Substring(4) : host;
    }

    private static string BuildRuleKey(string domain, string canonical) =>
        domain.ToLowerInvariant() + "|" + canonical.ToLowerInvariant();

    private static bool IsValidFileName(string name) =>
        !string.IsNullOrWhiteSpace(name)
        && name == Path.GetFileName(name)
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// A missing or null property yields an empty string; a non-string value throws, and Main turns
    /// that into an error reply.
    /// </summary>
    private static string GetString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";

    private static void TryDeleteEmptyStage(string? path)
    {
        try
        {
            // Removes the folder only when it is empty, and never recursively, so other staged
            // files keep it alive.
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
        }
        catch { }
    }

    private static JsonElement? ReadNativeMessage()
    {
        var input = Console.OpenStandardInput();
        Span<byte> lengthBytes = stackalloc byte[4];
        // The header is a 4-byte length in the machine's byte order; a single read that returns
        // fewer than four bytes is treated as no message.
        if (input.Read(lengthBytes) != 4) return null;
        int length = BitConverter.ToInt32(lengthBytes);
        // Bodies longer than 4 MiB or with a non-positive length are refused before any buffer is
        // allocated.
        if (length <= 0 || length > 4 * 1024 * 1024) return null;
        var buffer = new byte[length];
        int total = 0;
        while (total < length)
        {
            int read = input.Read(buffer, total, length - total);
            if (read <= 0) return null;
            total += read;
        }
        using var document = JsonDocument.Parse(buffer);
        // The root is cloned because the document and its buffer are disposed when this method
        // returns.
        return document.RootElement.Clone();
    }

    private static void WriteNativeMessage(object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        var output = Console.OpenStandardOutput();
        // Replies use the same framing: the byte length in machine byte order, then the UTF-8
        // JSON.
        output.Write(BitConverter.GetBytes(bytes.Length));
        output.Write(bytes);
        output.Flush();
    }

    private static void RecycleFile(string path)
    {
        const uint FO_DELETE = 3;
        const ushort FOF_NOCONFIRMATION = 0x0010;
        const ushort FOF_ALLOWUNDO = 0x0040;
        const ushort FOF_NOERRORUI = 0x0400;
        // A delete with allow-undo sends the file to the Recycle Bin with no confirmation or error
        // dialog; pFrom must end with two null characters because it is a list of paths.
        var operation = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = path + "\0\0",
            fFlags = FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI
        };
        // A non-zero result or an aborted operation throws, which stops FinalizeTransaction before
        // it deletes its record.
        if (SHFileOperation(ref operation) != 0 || operation.fAnyOperationsAborted)
            throw new IOException("Could not send the staged previous browser download to the Recycle Bin.");
    }

    /// <summary>
    /// Links a staged file to the path it came from, so it can be recycled on completion or moved
    /// back on interruption or recovery.
    /// </summary>
    private sealed class BrowserTransaction
    {
        public string Id { get; set; } = "";
        public string OriginalPath { get; set; } = "";
        public string StagedPath { get; set; } = "";
        public string Domain { get; set; } = "";
        public string CanonicalName { get; set; } = "";
        public string TargetName { get; set; } = "";
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// One entry per browser key in the status file, recording when the extension last connected
    /// and which version it reported.
    /// </summary>
    private sealed class BrowserConnectionHeartbeat
    {
        public DateTime LastSeenUtc { get; set; }
        public string? ExtensionVersion { get; set; }
    }

    /// <summary>
    /// Holds only the settings this host reads; other properties in the shared settings file are
    /// ignored during deserialization.
    /// </summary>
    private sealed class SettingsModel
    {
        public bool BrowserCompanionEnabled { get; set; }
        public int NamingAssistantMode { get; set; }
        public string? NamingAssistantFolderPath { get; set; }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }
}
