/*
 * Caches scan results per normalized root and scan settings, and keeps up to eight recursive
 * FileSystemWatchers whose events mark cached entries dirty. Put first makes sure a watcher covers
 * the root, then stores the result and trims the cache to 64 entries by last access. TryGetFresh
 * reports a hit only for a clean entry whose root lies inside a watched folder. Watcher callbacks
 * arrive on other threads, so all access to entries, watchers and counters goes through one lock.
 * Dirty entries are not removed: they stay until Put replaces them, trimming evicts them or Clear
 * runs.
 */
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

/// <summary>
/// Directory-level scan cache for drive/folder navigation. This cache
/// avoids repeating scan work during the same session and keeps a
/// watcher mapping that invalidates entries when files change or move.
///
/// Cache correctness rules:
/// - Every fresh cache hit is tied to the same root + scan mode/settings.
/// - A cache hit also requires the root to be covered by a live watcher.
/// - A directory watcher marks matching cached roots dirty when a child path changes.
/// - Drive-root paths do not receive a whole-volume watcher, because that can be noisy.
/// </summary>
public sealed class NavigationScanCache : IDisposable
{
    /// <summary>
    /// Entry cap; trimming drops the least recently accessed entries beyond it.
    /// </summary>
    private const int MaxEntries = 64;
    /// <summary>
    /// Watcher cap; when it is exceeded, the earliest added watcher is disposed first.
    /// </summary>
    private const int MaxWatchers = 8;

    /// <summary>
    /// Guards entries, watchers and counters, because watcher events run on thread-pool threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<CacheKey, CacheEntry> _entries = [];
    private readonly List<WatcherRegistration> _watchers = [];
    private long _hits;
    private long _misses;

    public long Hits { get { lock (_gate) return _hits; } }
    public long Misses { get { lock (_gate) return _misses; } }
    public int EntryCount { get { lock (_gate) return _entries.Count; } }

    /// <summary>
    /// Looks up by normalized root plus settings, so a different mode or threshold is a miss. A
    /// volume root never gets a watcher, so its entries are never reported fresh. The same holds
    /// for any root whose watcher could not be created or was evicted. Each hit refreshes the
    /// entry's access time, which shields it from trimming.
    /// </summary>
    public bool TryGetFresh(
        string rootPath,
        ScanSettings settings,
        out DownloadScanResult? result)
    {
        result = null;
        var root = Normalize(rootPath);
        var key = CacheKey.Create(root, settings);

        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var entry)
                && !entry.Dirty
                && IsCoveredByWatcher(root))
            {
                entry.LastAccessUtc = DateTime.UtcNow;
                _hits++;
                result = entry.Result;
                return true;
            }

            _misses++;
            return false;
        }
    }

    /// <summary>
    /// Storing replaces any existing entry for the key with a clean one, clearing an earlier Dirty
    /// mark.
    /// </summary>
    public void Put(string rootPath, ScanSettings settings, DownloadScanResult result)
    {
        var root = Normalize(rootPath);
        // Runs before the entry is stored so that a following TryGetFresh can hit; it is called
        // outside the lock because it takes the lock itself.
        EnsureWatcherCoverage(root);

        lock (_gate)
        {
            var key = CacheKey.Create(root, settings);
            _entries[key] = new CacheEntry(result);
            TrimIfNeeded();
        }
    }

    /// <summary>
    /// Marks every entry whose root equals or contains the path, so a change to C:\Dl\a\x.zip
    /// dirties entries for C:\Dl\a and C:\Dl, but not C:\Dl\b.
    /// </summary>
    public void InvalidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        string normalized;
        // Normalize can throw for a malformed path coming from a watcher event; such a change is
        // ignored.
        try { normalized = Normalize(path); }
        catch { return; }

        lock (_gate)
        {
            foreach (var kv in _entries)
            {
                if (IsSameOrInside(normalized, kv.Key.RootPath))
                    kv.Value.Dirty = true;
            }
        }
    }

    /// <summary>
    /// Matches only the exact root, not its parents or children, and a malformed path throws here
    /// rather than being ignored.
    /// </summary>
    public void InvalidateRoot(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            return;

        var root = Normalize(rootPath);
        lock (_gate)
        {
            foreach (var kv in _entries)
            {
                if (string.Equals(kv.Key.RootPath, root, StringComparison.OrdinalIgnoreCase))
                    kv.Value.Dirty = true;
            }
        }
    }

    /// <summary>
    /// Watchers are kept, so later entries for watched roots can still hit.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }

    private void EnsureWatcherCoverage(string root)
    {
        // Watching a volume root with IncludeSubdirectories can create a very noisy
        // watcher and is intentionally skipped. Normal folders are still covered.
        if (IsVolumeRoot(root))
            return;

        lock (_gate)
        {
            if (IsCoveredByWatcher(root))
                return;

            // A new watcher on C:\Users\a covers an existing one on C:\Users\a\Downloads, so
            // nested watchers are disposed to free slots.
            foreach (var existing in _watchers.Where(x => IsSameOrInside(x.RootPath, root)).ToList())
            {
                existing.Watcher.Dispose();
                _watchers.Remove(existing);
            }

            try
            {
                // Handlers are attached before events are enabled.
                var watcher = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    Filter = "*",
                    NotifyFilter = NotifyFilters.FileName
                                 | NotifyFilters.DirectoryName
                                 | NotifyFilters.Size
                                 | NotifyFilters.LastWrite
                                 | NotifyFilters.CreationTime,
                    InternalBufferSize = 64 * 1024,
                    EnableRaisingEvents = false
                };

                watcher.Changed += (_, e) => InvalidatePath(e.FullPath);
                watcher.Created += (_, e) => InvalidatePath(e.FullPath);
                watcher.Deleted += (_, e) => InvalidatePath(e.FullPath);
                watcher.Renamed += (_, e) =>
                {
                    InvalidatePath(e.OldFullPath);
                    InvalidatePath(e.FullPath);
                };
                // Error is raised, for example, when the internal buffer overflows and changes may
                // have been lost, so every entry is treated as stale.
                watcher.Error += (_, _) => MarkAllDirty();
                watcher.EnableRaisingEvents = true;

                _watchers.Add(new WatcherRegistration(root, watcher));
                // Eviction drops the oldest registration; roots it covered stop hitting until a
                // Put registers them again.
                while (_watchers.Count > MaxWatchers)
                {
                    _watchers[0].Watcher.Dispose();
                    _watchers.RemoveAt(0);
                }
            }
            catch
            {
                // Cache still works without live invalidation.
            }
        }
    }

    /// <summary>
    /// Called only while holding _gate.
    /// </summary>
    private bool IsCoveredByWatcher(string root)
        => _watchers.Any(x => IsSameOrInside(root, x.RootPath));

    private void MarkAllDirty()
    {
        lock (_gate)
        {
            foreach (var entry in _entries.Values)
                entry.Dirty = true;
        }
    }

    /// <summary>
    /// With 66 entries it removes the 2 with the oldest LastAccessUtc. The keys are copied into a
    /// list first because the dictionary cannot change while it is being enumerated.
    /// </summary>
    private void TrimIfNeeded()
    {
        if (_entries.Count <= MaxEntries)
            return;

        foreach (var key in _entries
                     .OrderBy(x => x.Value.LastAccessUtc)
                     .Take(_entries.Count - MaxEntries)
                     .Select(x => x.Key)
                     .ToList())
        {
            _entries.Remove(key);
        }
    }

    /// <summary>
    /// Resolves relative segments and drops trailing separators, so "D:\Dl\" and "D:\Dl\.\" both
    /// become "D:\Dl".
    /// </summary>
    private static string Normalize(string path)
        => Path.GetFullPath(path)
               .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// For "C:\" both sides normalize to the same text, so it counts as a volume root; for "C:\Dl"
    /// the path root "C:\" normalizes differently.
    /// </summary>
    private static bool IsVolumeRoot(string path)
    {
        var root = Path.GetPathRoot(path);
        return !string.IsNullOrWhiteSpace(root)
               && string.Equals(Normalize(root), Normalize(path), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Appending a separator keeps "C:\Data" from counting "C:\Database" as inside it; the
    /// comparison ignores case.
    /// </summary>
    private static bool IsSameOrInside(string path, string root)
    {
        if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase))
            return true;

        var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar) || root.EndsWith(Path.AltDirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;

        return path.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var watcher in _watchers)
                watcher.Watcher.Dispose();
            _watchers.Clear();
            _entries.Clear();
        }
    }

    /// <summary>
    /// Record-struct equality compares every field and uses ordinal, case-sensitive comparison for
    /// RootPath. Two roots that differ only in case are therefore separate entries, even though
    /// invalidation matches them case-insensitively.
    /// </summary>
    private readonly record struct CacheKey(
        string RootPath,
        ScanMode Mode,
        int OldInstallerDays,
        int OldArchiveDays,
        int OldFileDays,
        int IncompleteDownloadDays,
        long LargeFileBytes)
    {
        public static CacheKey Create(string rootPath, ScanSettings settings)
            => new(
                rootPath,
                settings.Mode,
                settings.OldInstallerDays,
                settings.OldArchiveDays,
                settings.OldFileDays,
                settings.IncompleteDownloadDays,
                settings.LargeFileBytes);
    }

    /// <summary>
    /// A mutable class, so Dirty and LastAccessUtc can be updated in place while the entry stays in
    /// the dictionary.
    /// </summary>
    private sealed class CacheEntry
    {
        public CacheEntry(DownloadScanResult result)
        {
            Result = result;
            LastAccessUtc = DateTime.UtcNow;
        }

        public DownloadScanResult Result { get; }
        public bool Dirty { get; set; }
        public DateTime LastAccessUtc { get; set; }
    }

    private sealed record WatcherRegistration(string RootPath, FileSystemWatcher Watcher);
}
