using System.Text.Json;

namespace DownloadsDetective.Services;

/// <summary>
/// The local fast index: SHA-256 of files keyed by full path, size and last-write time, kept as JSON in
/// the app folder so a rescan does not read unchanged files again.
/// </summary>
public sealed class HashIndexStore
{
    private readonly object _gate = new();
    private Dictionary<string, IndexEntry>? _entries;
    private bool _dirty;
    public string IndexPath { get; }

    public HashIndexStore(string? path = null) => IndexPath = path ?? Path.Combine(AppDataPaths.AppFolder, "hash-index.json");

    public long GetIndexFileSize() => File.Exists(IndexPath) ? new FileInfo(IndexPath).Length : 0;

    public bool TryGet(string fullPath, long size, DateTime lastWriteUtc, out string sha256)
    {
        lock (_gate)
        {
            sha256 = "";
            if (!Entries().TryGetValue(fullPath, out var entry) || entry.Size != size || entry.LastWriteUtc != lastWriteUtc) return false;
            sha256 = entry.Sha256;
            return true;
        }
    }

    public void Put(string fullPath, long size, DateTime lastWriteUtc, string sha256)
    {
        lock (_gate)
        {
            Entries()[fullPath] = new IndexEntry(size, lastWriteUtc, sha256);
            _dirty = true;
        }
    }

    public void Save()
    {
        lock (_gate)
        {
            if (!_dirty || _entries is null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(IndexPath)!);
            var temp = IndexPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_entries));
            File.Move(temp, IndexPath, overwrite: true);
            _dirty = false;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries = new(StringComparer.OrdinalIgnoreCase);
            _dirty = false;
            if (File.Exists(IndexPath)) File.Delete(IndexPath);
        }
    }

    private Dictionary<string, IndexEntry> Entries()
    {
        if (_entries is not null) return _entries;
        try
        {
            var loaded = File.Exists(IndexPath) ? JsonSerializer.Deserialize<Dictionary<string, IndexEntry>>(File.ReadAllText(IndexPath)) : null;
            _entries = new(loaded ?? [], StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException) { _entries = new(StringComparer.OrdinalIgnoreCase); }
        return _entries;
    }

    private sealed record IndexEntry(long Size, DateTime LastWriteUtc, string Sha256);
}
