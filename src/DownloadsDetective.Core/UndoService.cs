using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

public sealed class UndoService
{
    private readonly ActivityHistoryStore _history;
    private readonly IShellChangeNotifier _shell;
    public UndoService(ActivityHistoryStore? history = null, IShellChangeNotifier? shell = null)
    {
        _history = history ?? new();
        _shell = shell ?? new WindowsShellChangeNotifier();
    }

    /// <summary>
    /// Reads up to 2000 history records in the order Load returns them and offers the first one
    /// that can still be reversed.
    /// </summary>
    public UndoCandidate? FindLatestUndoable()
    {
        foreach (var record in _history.Load(2000))
        {
            if (!string.Equals(record.Status, FileActionStatus.Succeeded.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
            if (record.DestinationPath is null) continue;
            if (record.Action is not ("Move" or "Rename download")) continue;
            // The item must still be at its destination and nothing may occupy its original path,
            // so an undo never overwrites anything.
            if (!Exists(record.DestinationPath) || Exists(record.SourcePath)) continue;
            return new UndoCandidate { Action = record.Action, CurrentPath = record.DestinationPath, OriginalPath = record.SourcePath, TimestampUtc = record.TimestampUtc };
        }
        return null;
    }

    public FileActionResult Undo(UndoCandidate candidate)
    {
        // The checks run again because the file system may have changed since FindLatestUndoable.
        if (!Exists(candidate.CurrentPath)) return Record(candidate, FileActionStatus.Failed, "The moved/renamed item no longer exists at its current path.");
        if (Exists(candidate.OriginalPath)) return Record(candidate, FileActionStatus.Failed, "Undo refused to overwrite an item that now exists at the original path.");
        var parent = Path.GetDirectoryName(candidate.OriginalPath);
        if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent)) return Record(candidate, FileActionStatus.Failed, "The original parent folder no longer exists.");
        try
        {
            var directory = Directory.Exists(candidate.CurrentPath);
            if (directory) Directory.Move(candidate.CurrentPath, candidate.OriginalPath); else File.Move(candidate.CurrentPath, candidate.OriginalPath);
            // The shell notification is best-effort. A failure here must not turn a completed move
            // into a reported failure.
            try { _shell.NotifyRenamed(candidate.CurrentPath, candidate.OriginalPath, directory); } catch { }
            return Record(candidate, FileActionStatus.Succeeded, "Undo restored the item to its original path.");
        }
        catch (Exception exception) { return Record(candidate, FileActionStatus.Failed, exception.Message); }
    }

    private FileActionResult Record(UndoCandidate c, FileActionStatus status, string details)
    {
        // The record stores the paths in reverse and uses the Action "Undo …". That action is not
        // "Move" or "Rename download", so an undo is never offered for undo.
        _history.Append(new ActivityRecord { TimestampUtc = DateTime.UtcNow, Action = "Undo " + c.Action, SourcePath = c.CurrentPath, DestinationPath = c.OriginalPath, Status = status.ToString(), Details = details });
        return new FileActionResult("Undo " + c.Action, c.CurrentPath, c.OriginalPath, status, details);
    }
    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);
}
