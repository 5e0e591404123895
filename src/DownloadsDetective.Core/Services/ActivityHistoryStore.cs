using System.Text.Json;
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

/// <summary>Append-only JSON-lines log of every file action, newest last on disk.</summary>
public sealed class ActivityHistoryStore
{
    private static readonly object Gate = new();
    public string HistoryPath { get; }

    public ActivityHistoryStore(string? path = null) =>
        HistoryPath = path ?? Path.Combine(AppDataPaths.AppFolder, "activity-history.jsonl");

    public void Append(ActivityRecord record)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            File.AppendAllText(HistoryPath, JsonSerializer.Serialize(record) + Environment.NewLine);
        }
    }

    /// <summary>Newest first; unreadable lines are skipped.</summary>
    public IReadOnlyList<ActivityRecord> Load(int max)
    {
        string[] lines;
        lock (Gate)
        {
            if (!File.Exists(HistoryPath)) return [];
            lines = File.ReadAllLines(HistoryPath);
        }
        var records = new List<ActivityRecord>();
        for (var i = lines.Length - 1; i >= 0 && records.Count < max; i--)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(lines[i]) && JsonSerializer.Deserialize<ActivityRecord>(lines[i]) is { } record)
                    records.Add(record);
            }
            catch (JsonException) { }
        }
        return records;
    }
}
