/*
 * Carries out file changes such as recycling duplicate copies, moving, renaming and replacing, and
 * refuses each one unless its path and state checks pass. Every outcome goes through Record, which
 * appends it to the activity history and also builds the returned result. The public async methods
 * run their work through Task.Run, and every overwrite goes through ReplacePathCore.
 * ReplacePathCore parks the old destination under a staging name, moves the source into place, and
 * then recycles the staged item. If any step throws, TryRollback undoes only the steps that
 * finished. Explorer notifications follow each completed change, and any failure in them is
 * ignored.
 */
using System.IO;
using System.Runtime.InteropServices;
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

public sealed class SafeFileActionService
{
    private readonly IRecycleBin _recycleBin;
    private readonly ActivityHistoryStore _history;
    private readonly ExactDuplicateVerifier _verifier;
    private readonly IShellChangeNotifier _shell;

    /// <summary>
    /// Any null argument falls back to a Windows implementation, so a parameterless construction
    /// works.
    /// </summary>
    public SafeFileActionService(
        IRecycleBin? recycleBin = null, ActivityHistoryStore? history = null,
        ExactDuplicateVerifier? verifier = null, IShellChangeNotifier? shellChangeNotifier = null)
    {
        _recycleBin = recycleBin ?? new WindowsRecycleBin();
        _history = history ?? new ActivityHistoryStore();
        _verifier = verifier ?? new ExactDuplicateVerifier();
        _shell = shellChangeNotifier ?? new WindowsShellChangeNotifier();
    }

    /// <summary>
    /// Compares every member except the one matching keepPath with keepPath, and recycles it only
    /// if they match. A mismatch, a vanished item or a reparse point is recorded and the loop goes
    /// on to the next member. Cancellation throws instead of producing a result.
    /// </summary>
    public async Task<IReadOnlyList<FileActionResult>> RecycleDuplicateCopiesAsync(
        DownloadFinding finding, string keepPath, bool fullReverify = true,
        CancellationToken cancellationToken = default)
    {
        List<FileActionResult> results = new();
        foreach (string member in finding.Members.Where(x => !PathSafety.IsSamePath(x, keepPath)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // With fullReverify the verifier's async content comparison is used. Without it, only
            // the folder shape and lengths, or the file length, must match. Either comparison runs
            // off the calling thread.
            bool equal = fullReverify
                ? await Task.Run(async () => finding.Kind == FindingKind.ExactDuplicateFolder
                    ? await _verifier.DirectoriesEqualAsync(keepPath, member, cancellationToken)
                    : await _verifier.FilesEqualAsync(keepPath, member, cancellationToken), cancellationToken)
                : await Task.Run(() => finding.Kind == FindingKind.ExactDuplicateFolder
                    ? _verifier.DirectoriesHaveSameShapeAndLengths(keepPath, member)
                    : _verifier.FilesHaveSameLength(keepPath, member), cancellationToken);
            if (!equal)
            {
                results.Add(Record("Recycle duplicate", member, string.Empty, FileActionStatus.Skipped, "Full byte verification did not match."));
                continue;
            }
            // The item's kind is read before recycling, because once the path is gone the shell
            // notification can no longer tell a folder from a file.
            bool wasDirectory = Directory.Exists(member);
            if (!Exists(member))
            {
                results.Add(Record("Recycle duplicate", member, string.Empty, FileActionStatus.Failed, "Item no longer exists."));
                continue;
            }
            if (PathSafety.IsReparsePoint(member))
            {
                results.Add(Record("Recycle duplicate", member, string.Empty, FileActionStatus.Failed, "Reparse-point items are not recycled automatically."));
                continue;
            }
            if (wasDirectory) _recycleBin.RecycleDirectory(member); else _recycleBin.RecycleFile(member);
            TryNotifyShell(() => _shell.NotifyDeleted(member, wasDirectory));
            results.Add(Record("Recycle duplicate", member, string.Empty, FileActionStatus.Succeeded, "Sent to the Windows Recycle Bin."));
        }
        return results;
    }

    /// <summary>
    /// The token both keeps Task.Run from starting when it is already cancelled and is checked
    /// again inside MoveCore.
    /// </summary>
    public Task<FileActionResult> MoveAsync(
        string sourcePath, string destinationFolder, string sourceRoot,
        MoveCollisionPolicy collisionPolicy, CancellationToken cancellationToken = default)
        => Task.Run(() => MoveCore(sourcePath, destinationFolder, sourceRoot, collisionPolicy, cancellationToken), cancellationToken);

    public Task<FileActionResult> RenameNewDownloadAsync(
        string sourcePath, string destinationPath, string monitoredRoot,
        CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Both the old and the new name must lie under monitoredRoot, so a rename cannot move
            // the file out of that folder.
            if (!PathSafety.IsWithinRoot(monitoredRoot, sourcePath) || !PathSafety.IsWithinRoot(monitoredRoot, destinationPath))
            {
                return Record("Rename download", sourcePath, destinationPath, FileActionStatus.Failed,
                    "Safety check refused a path outside the monitored folder.");
            }
            if (!File.Exists(sourcePath))
            {
                return Record("Rename download", sourcePath, destinationPath, FileActionStatus.Failed, "The new download no longer exists.");
            }
            // A folder with the requested name also blocks the rename, and the move is only
            // attempted when nothing occupies that name.
            if (File.Exists(destinationPath) || Directory.Exists(destinationPath))
            {
                return Record("Rename download", sourcePath, destinationPath, FileActionStatus.Failed,
                    "The requested filename already exists.");
            }
            if (PathSafety.IsReparsePoint(sourcePath))
            {
                return Record("Rename download", sourcePath, destinationPath, FileActionStatus.Failed,
                    "Reparse-point files are not renamed automatically.");
            }
            try
            {
                // Any exception from the move or the notification becomes a Failed result instead
                // of propagating. Cancellation is only checked before the first check.
                File.Move(sourcePath, destinationPath);
                TryNotifyShell(() => _shell.NotifyRenamed(sourcePath, destinationPath, isDirectory: false));
                return Record("Rename download", sourcePath, destinationPath, FileActionStatus.Succeeded,
                    "Renamed the completed download and refreshed Windows Explorer.");
            }
            catch (Exception ex)
            {
                return Record("Rename download", sourcePath, destinationPath, FileActionStatus.Failed, ex.Message);
            }
        }, cancellationToken);

    public Task<FileActionResult> ReplaceExistingWithNewDownloadAsync(
        string newDownloadPath, string existingPath, string monitoredRoot,
        CancellationToken cancellationToken = default)
        => Task.Run(() => ReplaceFileCore(
            newDownloadPath, existingPath, monitoredRoot, "Naming assistant replace", cancellationToken), cancellationToken);

    /// <summary>
    /// Runs the checks in order and returns the first refusal. For example, source C:\Root\a.txt
    /// and destinationFolder C:\Other give the desired path C:\Other\a.txt.
    /// </summary>
    private FileActionResult MoveCore(string sourcePath, string destinationFolder, string sourceRoot, MoveCollisionPolicy collisionPolicy, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!PathSafety.IsWithinRoot(sourceRoot, sourcePath)) return Record("Move", sourcePath, destinationFolder, FileActionStatus.Failed, "Safety check refused a source outside the scanned root.");
        if (!Exists(sourcePath)) return Record("Move", sourcePath, destinationFolder, FileActionStatus.Failed, "The source item no longer exists.");
        if (PathSafety.IsReparsePoint(sourcePath)) return Record("Move", sourcePath, destinationFolder, FileActionStatus.Failed, "Reparse-point items are not moved by Downloads Detective.");
        if (!Directory.Exists(destinationFolder)) return Record("Move", sourcePath, destinationFolder, FileActionStatus.Failed, "The destination folder does not exist.");
        // Moving a folder into itself or below itself is refused before the name is built, so such
        // a move is never attempted.
        if (Directory.Exists(sourcePath) && (PathSafety.IsSamePath(sourcePath, destinationFolder) || PathSafety.IsWithinRoot(sourcePath, destinationFolder)))
        {
            return Record("Move", sourcePath, destinationFolder, FileActionStatus.Failed, "A folder cannot be moved into itself or one of its own descendants.");
        }
        string desired = Path.Combine(destinationFolder, Path.GetFileName(sourcePath));
        if (PathSafety.IsSamePath(sourcePath, desired)) return Record("Move", sourcePath, desired, FileActionStatus.Skipped, "The item is already in that folder.");
        // Skip leaves the existing item, and Rename asks FileNameRules for a free variant of the
        // name. Any other policy hands the move to ReplacePathCore, which checks the source
        // against sourceRoot again.
        if (Exists(desired))
        {
            if (collisionPolicy == MoveCollisionPolicy.Skip) return Record("Move", sourcePath, desired, FileActionStatus.Skipped, "Destination already exists.");
            if (collisionPolicy == MoveCollisionPolicy.Rename) desired = FileNameRules.GetUniquePath(desired, Directory.Exists(sourcePath));
            else return ReplacePathCore(sourcePath, desired, sourceRoot, "Move and replace", cancellationToken);
        }
        try
        {
            // The kind is read before MovePath, because afterwards sourcePath no longer exists.
            bool wasDirectory = Directory.Exists(sourcePath);
            MovePath(sourcePath, desired);
            TryNotifyShell(() => _shell.NotifyRenamed(sourcePath, desired, wasDirectory));
            return Record("Move", sourcePath, desired, FileActionStatus.Succeeded, "Moved without overwriting another item and refreshed Windows Explorer.");
        }
        catch (Exception ex) { return Record("Move", sourcePath, desired, FileActionStatus.Failed, ex.Message); }
    }

    /// <summary>
    /// This path is for files only, and both paths must lie under monitoredRoot. ReplacePathCore
    /// checks the root only for the source.
    /// </summary>
    private FileActionResult ReplaceFileCore(
        string newDownloadPath, string existingPath, string monitoredRoot, string action,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!PathSafety.IsWithinRoot(monitoredRoot, newDownloadPath) || !PathSafety.IsWithinRoot(monitoredRoot, existingPath))
        {
            return Record(action, newDownloadPath, existingPath, FileActionStatus.Failed,
                "Safety check refused a path outside the monitored folder.");
        }
        if (!File.Exists(newDownloadPath) || !File.Exists(existingPath))
        {
            return Record(action, newDownloadPath, existingPath, FileActionStatus.Failed,
                "Both the new download and existing file must still exist.");
        }
        // If both paths are the same, the file would be staged away and then the source would be
        // missing, so this case is skipped first.
        if (PathSafety.IsSamePath(newDownloadPath, existingPath))
        {
            return Record(action, newDownloadPath, existingPath, FileActionStatus.Skipped, "Source and destination are the same file.");
        }
        if (PathSafety.IsReparsePoint(newDownloadPath) || PathSafety.IsReparsePoint(existingPath))
        {
            return Record(action, newDownloadPath, existingPath, FileActionStatus.Failed,
                "Reparse-point files are not replaced automatically.");
        }
        return ReplacePathCore(newDownloadPath, existingPath, monitoredRoot, action, cancellationToken);
    }

    /// <summary>
    /// Also reached from MoveCore, so the existence, reparse-point and kind checks are repeated
    /// here. The destination may have changed since the caller's checks.
    /// </summary>
    private FileActionResult ReplacePathCore(
        string sourcePath, string destinationPath, string sourceRoot, string action,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!PathSafety.IsWithinRoot(sourceRoot, sourcePath)) return Record(action, sourcePath, destinationPath, FileActionStatus.Failed, "Safety check refused the source path.");
        if (!Exists(sourcePath) || !Exists(destinationPath)) return Record(action, sourcePath, destinationPath, FileActionStatus.Failed, "Source or destination disappeared before replacement.");
        if (PathSafety.IsReparsePoint(sourcePath) || PathSafety.IsReparsePoint(destinationPath)) return Record(action, sourcePath, destinationPath, FileActionStatus.Failed, "Reparse-point items are not replaced by Downloads Detective.");
        // A file cannot swap with a folder, because MovePath picks Directory.Move or File.Move
        // from the source's kind.
        if (Directory.Exists(sourcePath) != Directory.Exists(destinationPath)) return Record(action, sourcePath, destinationPath, FileActionStatus.Failed, "A file cannot replace a folder or vice versa.");
        string? directory = Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrWhiteSpace(directory)) return Record(action, sourcePath, destinationPath, FileActionStatus.Failed, "Destination directory could not be resolved.");
        // The staging name sits in the destination's own folder and carries a fresh GUID, so it
        // cannot collide with an existing item. For destination C:\D\r.pdf it becomes
        // C:\D\<prefix>_<32 hex digits>_r.pdf.
        string stage = Path.Combine(directory, $"~DownloadsDetectiveRollback_{Guid.NewGuid():N}_{Path.GetFileName(destinationPath)}");
        // These flags record which moves finished, so TryRollback reverses only those.
        bool destinationStaged = false;
        bool sourceMoved = false;
        bool sourceWasDirectory = Directory.Exists(sourcePath);
        try
        {
            // Cancellation is checked between steps. The resulting exception is caught below, so a
            // cancelled replace rolls back and returns a result instead of throwing.
            MovePath(destinationPath, stage); destinationStaged = true;
            cancellationToken.ThrowIfCancellationRequested();
            MovePath(sourcePath, destinationPath); sourceMoved = true;
            cancellationToken.ThrowIfCancellationRequested();
            // The old item is recycled only once the new one holds the name. If recycling throws,
            // rollback runs with both flags set.
            if (Directory.Exists(stage)) _recycleBin.RecycleDirectory(stage); else _recycleBin.RecycleFile(stage);
            TryNotifyShell(() => _shell.NotifyRenamed(sourcePath, destinationPath, sourceWasDirectory));
            TryNotifyShell(() => _shell.NotifyUpdated(destinationPath));
            return Record(action, sourcePath, destinationPath, FileActionStatus.Succeeded,
                "The previous destination was staged for rollback, the new item took its name, the previous item was sent to the Recycle Bin, and Windows Explorer was refreshed.");
        }
        catch (Exception ex)
        {
            string rollback = TryRollback(sourcePath, destinationPath, stage, destinationStaged, sourceMoved);
            // Cancelled here means the replacement was fully undone, and Failed means the rollback
            // did not report a full restore.
            var status = rollback.StartsWith("Rollback restored", StringComparison.Ordinal)
                ? FileActionStatus.Cancelled
                : FileActionStatus.Failed;
            return Record(action, sourcePath, destinationPath, status, $"Replacement failed: {ex.Message} {rollback}".Trim());
        }
    }

    /// <summary>
    /// Works in reverse order: first the source goes back, then the staged item goes back to the
    /// destination. Each move happens only when its target is free. Success is judged afterwards by
    /// checking which paths exist. For example, if the second move threw, the first step is
    /// skipped, the stage returns to destination, and Exists(destination) reports a restore.
    /// </summary>
    private static string TryRollback(
        string originalSource, string destination, string stage, bool destinationStaged, bool sourceMoved)
    {
        try
        {
            if (sourceMoved && Exists(destination) && !Exists(originalSource)) MovePath(destination, originalSource);
            if (destinationStaged && Exists(stage) && !Exists(destination)) MovePath(stage, destination);
            if ((!sourceMoved || Exists(originalSource)) && (!destinationStaged || Exists(destination)))
            {
                return "Rollback restored the original state.";
            }
            return "Rollback could not prove that the original state was fully restored; inspect the paths in Activity History.";
        }
        catch (Exception rollbackEx) { return $"Rollback also failed: {rollbackEx.Message}"; }
    }

    /// <summary>
    /// Runs an Explorer notification and ignores any exception from it.
    /// </summary>
    private static void TryNotifyShell(Action notification)
    {
        try { notification(); }
        catch { /* The file operation has already completed. Explorer refresh is cosmetic. */ }
    }

    /// <summary>
    /// Every result passes through here, so the history gets one entry per outcome. If writing to
    /// the history fails, the result is still returned.
    /// </summary>
    private FileActionResult Record(string action, string source, string destination, FileActionStatus status, string message)
    {
        try { _history.Append(new ActivityRecord { Action = action, SourcePath = source, DestinationPath = destination, Status = status.ToString(), Details = message, TimestampUtc = DateTime.UtcNow }); }
        catch { /* Swallow audit-write failures so UI actions cannot crash the app. */ }
        return new FileActionResult(action, source, destination, status, message);
    }
    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);
    /// <summary>
    /// The kind is chosen from the source. File.Move without overwrite throws if the destination
    /// exists.
    /// </summary>
    private static void MovePath(string source, string destination) { if (Directory.Exists(source)) Directory.Move(source, destination); else File.Move(source, destination); }
}
