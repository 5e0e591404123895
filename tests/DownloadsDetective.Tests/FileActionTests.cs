/*
 * Runs the file-action services against a per-test temp folder, using a DemoRecycleBin that puts
 * recycled files in .SimulatedRecycleBin under that folder. The same ActivityHistoryStore is given
 * to SafeFileActionService and later to UndoService, so moves recorded by one can be undone by the
 * other. Each test writes files with Write, performs one action or check, and asserts statuses and
 * file contents. Also covered are ignore-list persistence, folder equality checks and how move
 * selections expand duplicate groups.
 */
using DownloadsDetective.Models;
using DownloadsDetective.Services;

namespace DownloadsDetective.Tests;

public sealed class FileActionTests
{
    /// <summary>
    /// A fresh folder per test instance, so recycled-file and history counts start at zero.
    /// </summary>
    private readonly string _root = TestEnvironment.NewFolder("actions");
    private readonly ActivityHistoryStore _history;
    private readonly SafeFileActionService _service;

    public FileActionTests()
    {
        _history = new ActivityHistoryStore(Path.Combine(_root, ".demo-activity-history.jsonl"));
        _service = new SafeFileActionService(new DemoRecycleBin(_root), _history, null, new WindowsShellChangeNotifier());
    }

    /// <summary>
    /// Creates parent folders, so relative paths such as "Filed/a.txt" work.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task MoveHonoursEachCollisionPolicy()
    {
        var destination = Directory.CreateDirectory(Path.Combine(_root, "Filed")).FullName;
        Write("Filed/a.txt", "old a");
        Write("Filed/b.txt", "old b");
        Write("Filed/c.txt", "old c");

        // a.txt already exists in Filed, so KeepBoth gives the moved file the name "a (1).txt" and
        // leaves the old one.
        var keepBoth = await _service.MoveAsync(Write("a.txt", "new a"), destination, _root, MoveCollisionPolicy.KeepBoth);
        Assert.Equal(FileActionStatus.Succeeded, keepBoth.Status);
        Assert.Equal(Path.Combine(destination, "a (1).txt"), keepBoth.DestinationPath);
        Assert.Equal("old a", File.ReadAllText(Path.Combine(destination, "a.txt")));

        // Skip leaves both files untouched and reports Skipped rather than Failed.
        var skip = await _service.MoveAsync(Write("b.txt", "new b"), destination, _root, MoveCollisionPolicy.Skip);
        Assert.Equal(FileActionStatus.Skipped, skip.Status);
        Assert.Equal("new b", File.ReadAllText(Path.Combine(_root, "b.txt")));
        Assert.Equal("old b", File.ReadAllText(Path.Combine(destination, "b.txt")));

        // With Replace, the displaced old c.txt is recycled under a name containing
        // "~DownloadsDetectiveRollback_" instead of being deleted.
        var replace = await _service.MoveAsync(Write("c.txt", "new c"), destination, _root, MoveCollisionPolicy.Replace);
        Assert.Equal(FileActionStatus.Succeeded, replace.Status);
        Assert.Equal("new c", File.ReadAllText(Path.Combine(destination, "c.txt")));
        Assert.False(File.Exists(Path.Combine(_root, "c.txt")));
        var recycled = Directory.GetFiles(Path.Combine(_root, ".SimulatedRecycleBin")).Single();
        Assert.Contains("~DownloadsDetectiveRollback_", recycled);
        Assert.Equal("old c", File.ReadAllText(recycled));
        // Three history entries for three moves, so the skipped move is recorded too.
        Assert.Equal(3, _history.Load(10).Count);
    }

    [Fact]
    public async Task RenameNewDownloadRenamesAndRefusesUnsafeTargets()
    {
        var download = Write("Report (1).pdf", "new");
        Write("Report.pdf", "old");
        var outside = TestEnvironment.NewFolder("outside");

        // A target name that is already taken and a target outside the root both fail, and neither
        // failure moves the download.
        var taken = await _service.RenameNewDownloadAsync(download, Path.Combine(_root, "Report.pdf"), _root);
        Assert.Equal(FileActionStatus.Failed, taken.Status);
        var escaped = await _service.RenameNewDownloadAsync(download, Path.Combine(outside, "Report.pdf"), _root);
        Assert.Equal(FileActionStatus.Failed, escaped.Status);
        Assert.True(File.Exists(download));

        var renamed = await _service.RenameNewDownloadAsync(download, Path.Combine(_root, "Report March.pdf"), _root);
        Assert.True(renamed.Succeeded);
        Assert.Equal("new", File.ReadAllText(Path.Combine(_root, "Report March.pdf")));
    }

    [Fact]
    public async Task UndoPutsTheLatestMoveBack()
    {
        var destination = Directory.CreateDirectory(Path.Combine(_root, "Filed")).FullName;
        var source = Write("notes.txt", "notes");
        await _service.MoveAsync(source, destination, _root, MoveCollisionPolicy.KeepBoth);

        // UndoService reads the history written by the move. After one undo nothing undoable
        // remains.
        var undo = new UndoService(_history, new WindowsShellChangeNotifier());
        var candidate = undo.FindLatestUndoable();
        Assert.NotNull(candidate);
        Assert.Equal(source, candidate.OriginalPath);
        Assert.True(undo.Undo(candidate).Succeeded);
        Assert.True(File.Exists(source));
        Assert.Null(undo.FindLatestUndoable());
    }

    [Fact]
    public async Task CleanupKeepsOneCopyAndRecyclesOnlyVerifiedDuplicates()
    {
        var keep = Write("x.png", "pixels");
        var copy = Write("x - Copy.png", "pixels");
        var changed = Write("x (1).png", "pixelz");
        var finding = new DownloadFinding { Kind = FindingKind.ExactDuplicate, Name = "x.png", FullPath = keep, Reason = "", RelatedPaths = [keep, copy, changed] };

        // Each related path other than keep is handled in order: the byte-identical copy is
        // recycled (Succeeded), while "x (1).png", which differs in one byte, is Skipped.
        var results = await _service.RecycleDuplicateCopiesAsync(finding, keep);

        Assert.Equal([FileActionStatus.Succeeded, FileActionStatus.Skipped], results.Select(x => x.Status));
        Assert.True(File.Exists(keep) && File.Exists(changed) && !File.Exists(copy));
        Assert.Equal("x - Copy.png", Path.GetFileName(Directory.GetFiles(Path.Combine(_root, ".SimulatedRecycleBin")).Single()));
    }

    [Fact]
    public void IgnoredFindingsStayIgnoredUntilRemoved()
    {
        var path = Write("old.txt", "old");
        var finding = new DownloadFinding { Kind = FindingKind.OldFile, Name = "old.txt", FullPath = path, Reason = "" };
        var storePath = Path.Combine(_root, "ignored.json");
        // Written through one instance and checked through a new one, which proves the entry is
        // persisted to storePath.
        new FindingIgnoreStore(storePath).Add(finding);

        var store = new FindingIgnoreStore(storePath);
        Assert.True(store.IsIgnored(finding));
        // The same path with a different finding kind is not ignored, so entries depend on kind as
        // well as path.
        Assert.False(store.IsIgnored(new DownloadFinding { Kind = FindingKind.LargeFile, Name = "old.txt", FullPath = path, Reason = "" }));
        store.Remove(Assert.Single(store.Entries).Key);
        Assert.False(new FindingIgnoreStore(storePath).IsIgnored(finding));
    }

    [Fact]
    public async Task FolderVerificationIgnoresDesktopIniAndEmptyFolders()
    {
        // B also holds desktop.ini and an empty folder, yet A and B still compare equal, so both
        // are left out of the comparison.
        Write("A/sub/x.bin", "same");
        Write("B/sub/x.bin", "same");
        Write("B/desktop.ini", "[.ShellClassInfo]");
        Directory.CreateDirectory(Path.Combine(_root, "B", "empty"));
        var verifier = new ExactDuplicateVerifier();

        Assert.True(await verifier.DirectoriesEqualAsync(Path.Combine(_root, "A"), Path.Combine(_root, "B")));
        // "diff" has the same length as "same", so the shape-and-length check still passes and
        // only the content comparison tells them apart.
        Write("B/sub/x.bin", "diff");
        Assert.True(verifier.DirectoriesHaveSameShapeAndLengths(Path.Combine(_root, "A"), Path.Combine(_root, "B")));
        Assert.False(await verifier.DirectoriesEqualAsync(Path.Combine(_root, "A"), Path.Combine(_root, "B")));
    }

    [Fact]
    public void MoveSelectionExpandsGroupsButNotSingleItems()
    {
        var a = Write("x.png", "1");
        var b = Write("x - Copy.png", "1");
        var old = Write("old.txt", "2");
        var group = new DownloadFinding { Kind = FindingKind.ExactDuplicate, Name = "x.png", FullPath = a, Reason = "", RelatedPaths = [a, b] };
        var single = new DownloadFinding { Kind = FindingKind.OldFile, Name = "old.txt", FullPath = old, Reason = "", RelatedPaths = [old, a] };

        // The duplicate group expands to its related paths (x.png and the copy), while the single
        // finding contributes only its FullPath and not its RelatedPaths, giving 3 candidates.
        var candidates = MoveSelectionResolver.Resolve([group, single]);

        Assert.Equal(3, candidates.Count);
        Assert.True(candidates.Single(x => x.FullPath == b).CameFromGroup);
        Assert.False(candidates.Single(x => x.FullPath == old).CameFromGroup);
    }
}
