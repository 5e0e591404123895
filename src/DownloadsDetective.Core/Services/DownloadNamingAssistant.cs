using System.Collections.Concurrent;
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

/// <summary>
/// The Download Naming Assistant: watches one folder for finished downloads such as "Report (1).pdf" that
/// repeat an existing "Report.pdf", raises <see cref="CollisionDetected"/> for each, and decides what to do
/// with a remembered rule, the ReplaceExisting mode or the caller's prompt.
/// </summary>
public sealed class DownloadNamingAssistant : IDisposable
{
    private readonly SafeFileActionService _actions;
    private readonly SettingsStore _settingsStore;
    private readonly ConcurrentDictionary<string, byte> _pending = new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcher? _watcher;

    public DownloadNamingAssistant(SafeFileActionService? actions = null, SettingsStore? settingsStore = null)
    {
        _actions = actions ?? new SafeFileActionService();
        _settingsStore = settingsStore ?? new SettingsStore();
    }

    /// <summary>Raised on a background thread once a repeated-name download has finished.</summary>
    public event EventHandler<DownloadCollisionCandidate>? CollisionDetected;

    public string? MonitoredRoot { get; private set; }

    /// <summary>How long a download may stay locked by the browser before it is given up on.</summary>
    public TimeSpan CompletionTimeout { get; init; } = TimeSpan.FromMinutes(30);

    public void Start(string folder)
    {
        Stop();
        MonitoredRoot = Path.GetFullPath(folder);
        _watcher = new FileSystemWatcher(MonitoredRoot) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.FileName };
        _watcher.Created += (_, e) => OnArrived(e.FullPath);
        _watcher.Renamed += (_, e) => OnArrived(e.FullPath);
        _watcher.EnableRaisingEvents = true;
    }

    public void Stop()
    {
        _watcher?.Dispose();
        _watcher = null;
        MonitoredRoot = null;
    }

    public void Dispose() => Stop();

    public static bool TryCreateCollisionCandidate(string newDownloadPath, string monitoredRoot, out DownloadCollisionCandidate? candidate)
    {
        candidate = null;
        var root = Path.GetFullPath(monitoredRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var path = Path.GetFullPath(newDownloadPath);
        var name = Path.GetFileName(path);
        if (!string.Equals(Path.GetDirectoryName(path), root, StringComparison.OrdinalIgnoreCase)
            || FileNameRules.IsPartialDownload(name) || !File.Exists(path)) return false;
        var canonical = FileNameRules.GetCanonicalName(name);
        var canonicalPath = Path.Combine(root, canonical);
        if (canonical == name || !File.Exists(canonicalPath)) return false;
        candidate = new DownloadCollisionCandidate(path, canonicalPath, root);
        return true;
    }

    /// <summary>
    /// Applies a remembered rule, else the ReplaceExisting mode, else asks <paramref name="prompt"/>.
    /// Returns the file action, or null when the download is left as it is.
    /// </summary>
    public async Task<FileActionResult?> DecideAsync(
        DownloadCollisionCandidate candidate, Func<DownloadCollisionCandidate, (NamingPromptChoice Choice, string RequestedFileName)> prompt,
        CancellationToken cancellationToken = default)
    {
        var settings = _settingsStore.Load();
        var remembered = settings.NamingAssistantRules.FirstOrDefault(x => x.Key.Equals(candidate.CanonicalName, StringComparison.OrdinalIgnoreCase)).Value;
        if (remembered is not null && FileNameRules.IsValidFileName(remembered, out _))
            return await MoveToAsync(candidate, remembered, replace: File.Exists(Path.Combine(candidate.MonitoredRoot, remembered)), cancellationToken);
        if (settings.NamingAssistantMode == NamingAssistantMode.ReplaceExisting)
            return await MoveToAsync(candidate, candidate.CanonicalName, replace: true, cancellationToken);

        var (choice, requested) = prompt(candidate);
        var target = choice switch
        {
            NamingPromptChoice.UseEnteredName when FileNameRules.IsValidFileName(requested, out _) => requested.Trim(),
            NamingPromptChoice.ReplaceExisting => candidate.CanonicalName,
            _ => null
        };
        if (target is null) return null;
        var result = await MoveToAsync(candidate, target, replace: target.Equals(candidate.CanonicalName, StringComparison.OrdinalIgnoreCase), cancellationToken);
        if (result.Succeeded)
        {
            settings = _settingsStore.Load();
            settings.NamingAssistantRules[candidate.CanonicalName] = target;
            _settingsStore.Save(settings);
        }
        return result;
    }

    private Task<FileActionResult> MoveToAsync(DownloadCollisionCandidate candidate, string targetName, bool replace, CancellationToken cancellationToken)
    {
        var target = Path.Combine(candidate.MonitoredRoot, targetName);
        return replace
            ? _actions.ReplaceExistingWithNewDownloadAsync(candidate.NewDownloadPath, target, candidate.MonitoredRoot, cancellationToken)
            : _actions.RenameNewDownloadAsync(candidate.NewDownloadPath, target, candidate.MonitoredRoot, cancellationToken);
    }

    private void OnArrived(string path)
    {
        var root = MonitoredRoot;
        if (root is null || FileNameRules.IsPartialDownload(path) || !_pending.TryAdd(path, 0)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                if (await WaitUntilCompleteAsync(path) && TryCreateCollisionCandidate(path, root, out var candidate))
                    CollisionDetected?.Invoke(this, candidate!);
            }
            catch { /* A watcher callback must never bring the app down. */ }
            finally { _pending.TryRemove(path, out _); }
        });
    }

    /// <summary>True once the file can be opened exclusively: the browser has finished writing it.</summary>
    private async Task<bool> WaitUntilCompleteAsync(string path)
    {
        var deadline = DateTime.UtcNow + CompletionTimeout;
        while (File.Exists(path) && DateTime.UtcNow < deadline)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) return true;
            }
            catch (IOException) { await Task.Delay(250); }
        }
        return false;
    }
}
