using System.Text.Json;
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

public sealed class FindingIgnoreStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly List<IgnoreEntry> _entries;
    public string StorePath { get; }

    public FindingIgnoreStore(string? path = null)
    {
        StorePath = path ?? Path.Combine(AppDataPaths.AppFolder, "ignored-findings.json");
        try
        {
            _entries = File.Exists(StorePath)
                ? JsonSerializer.Deserialize<List<IgnoreEntry>>(File.ReadAllText(StorePath), JsonOptions) ?? []
                : [];
        }
        catch { _entries = []; }
    }

    public IReadOnlyList<IgnoreEntry> Entries => _entries.ToList();

    public static string KeyFor(DownloadFinding finding) =>
        finding.FindingDisplay + "|" + string.Join("|", finding.Members
            .Select(path => Path.GetFullPath(path).ToLowerInvariant())
            .Order(StringComparer.Ordinal));

    public bool IsIgnored(DownloadFinding finding)
    {
        var key = KeyFor(finding);
        return _entries.Any(x => x.Key == key);
    }

    public void Add(DownloadFinding finding)
    {
        if (IsIgnored(finding)) return;
        _entries.Add(new IgnoreEntry { Key = KeyFor(finding), DisplayName = finding.Name, Kind = finding.FindingDisplay, SummaryPath = finding.FullPath });
        Save();
    }

    public void Remove(string key)
    {
        if (_entries.RemoveAll(x => x.Key == key) > 0) Save();
    }

    public void Clear()
    {
        _entries.Clear();
        Save();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        var temp = StorePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_entries, JsonOptions));
        File.Move(temp, StorePath, overwrite: true);
    }
}
