/*
 * These tests run DownloadFolderScanner.ScanAsync on real folders. The demo test resets the
 * tutorial workspace and checks the members of each finding kind. It then adds a naming collision
 * and scans again with the third argument set to true, which forces a fresh scan. ScannerRuleTests
 * write small files into a fresh folder and each checks one rule: quick mode reads no content, and
 * one changed byte breaks an exact match. Containment outranks a near duplicate, and a reloaded
 * hash index yields cache hits. The navigation cache returns the same result object until the scan
 * is forced or the settings differ.
 */
using DownloadsDetective.Models;
using DownloadsDetective.Services;

namespace DownloadsDetective.Tests;

[Collection("AppFolder")]
public sealed class DemoWorkspaceScanTests
{
    [Fact]
    public async Task NormalScanOfTheTutorialWorkspaceFindsEveryScenario()
    {
        var demo = new DemoScenarioService();
        var workspace = demo.ResetWorkspace();
        // A null index means no hash index is read or written.
        var scanner = new DownloadFolderScanner(null);

        var result = await scanner.ScanAsync(workspace.RootPath, new ScanSettings { Mode = ScanMode.Normal }, false, null, null, CancellationToken.None);

        // This flattens the members of every finding of one kind into bare names. The asserts that
        // follow therefore check both membership and order.
        string[] Names(FindingKind kind) => result.Findings.Where(x => x.Kind == kind).SelectMany(x => x.Members).Select(Path.GetFileName).ToArray()!;
        Assert.Equal(["Castle Screenshot.png", "Castle Screenshot - Copy.png"], Names(FindingKind.ExactDuplicate));
        Assert.Equal(["JRPG Video Project", "JRPG Video Project Backup"], Names(FindingKind.ExactDuplicateFolder));
        Assert.Equal(["Video Making Draft", "Whatever"], Names(FindingKind.NearDuplicateFolder));
        Assert.Equal(["Photo Export Old", "Photo Export Current"], Names(FindingKind.ContainedFolder));
        Assert.Equal(["Sample Pack.zip", "Sample Pack"], Names(FindingKind.VerifiedExtractedArchive));
        Assert.Equal(["Friction Helper 1.4.0 Setup.exe", "Friction Helper 1.2.0 Setup.exe"], Names(FindingKind.InstallerVersionFamily));
        Assert.Equal(["Old Driver Setup.exe"], Names(FindingKind.OldInstaller));
        Assert.Equal(["Notes from last year.txt"], Names(FindingKind.OldFile));
        Assert.Equal(["unfinished-video.crdownload"], Names(FindingKind.IncompleteDownload));
        Assert.Equal(["Empty Folder"], Names(FindingKind.EmptyFolder));
        // Exactly ten findings, one per kind above, so no extra finding appears.
        Assert.Equal(10, result.Findings.Count);
        // desktop.ini files are never reported as members.
        Assert.DoesNotContain(result.Findings.SelectMany(x => x.Members), x => x.EndsWith("desktop.ini"));
        var near = result.Findings.Single(x => x.Kind == FindingKind.NearDuplicateFolder);
        // Each comparison item is a status plus a relative path: one changed file and one file
        // found only in "Whatever".
        Assert.Equal(["Changed Assets/near_03.bin", "Only in Whatever notes-new.txt"], near.ComparisonItems!.Select(x => x.Status + " " + x.RelativePath));
        // Only the screenshot pair is counted as a duplicate file group.
        Assert.True(result.TotalFiles >= 2 && result.DuplicateFileGroupCount == 1);

        demo.CreateNamingCollision(workspace);
        var again = await scanner.ScanAsync(workspace.RootPath, new ScanSettings(), true, null, null, CancellationToken.None);
        var family = again.Findings.Single(x => x.Kind == FindingKind.RepeatedDownloadNameFamily);
        // The name without the copy number comes first, then the numbered copy.
        Assert.Equal(["Monthly Report.pdf", "Monthly Report (1).pdf"], family.Members.Select(Path.GetFileName));
        // The collision adds one finding to the earlier ten.
        Assert.Equal(11, again.Findings.Count);
    }
}

public sealed class ScannerRuleTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test scans its own empty folder.
    /// </summary>
    private readonly string _root = TestEnvironment.NewFolder("scan");

    /// <summary>
    /// Parent folders are created first so nested paths like "Pack/x.txt" can be written.
    /// </summary>
    private void Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public async Task QuickModeReadsNoContent()
    {
        Write("a.bin", "same bytes");
        Write("b.bin", "same bytes");
        Write("Pack/x.txt", "x");
        // The zip and its unpacked "Pack" folder form an archive/folder pair.
        System.IO.Compression.ZipFile.CreateFromDirectory(Path.Combine(_root, "Pack"), Path.Combine(_root, "Pack.zip"));
        // The index file sits next to the scan root rather than inside it, so the scan never lists
        // it.
        var index = new HashIndexStore(Path.Combine(_root, "..", Path.GetFileName(_root) + "-index.json"));
        var phases = new List<string>();

        var result = await new DownloadFolderScanner(index).ScanAsync(_root, new ScanSettings { Mode = ScanMode.Quick }, false,
            new SyncProgress(p => phases.Add(p.Phase)), null, CancellationToken.None);

        // a.bin and b.bin are identical, but quick mode reports no exact duplicate because it
        // never reads content.
        Assert.DoesNotContain(result.Findings, x => x.Kind == FindingKind.ExactDuplicate);
        // The archive pair is matched without checking contents, so it gets the unverified kind.
        Assert.Equal(FindingKind.ArchiveWithExtractedFolder, Assert.Single(result.Findings).Kind);
        Assert.Equal(["Inventory", "Done"], phases.Distinct());
        // A zero-length index file means no hashes were stored.
        Assert.Equal(0, index.GetIndexFileSize());
    }

    [Fact]
    public async Task AChangedByteBreaksAnExactPair()
    {
        // Same length, last byte differs, so size alone must not produce a match. A/f.txt and
        // B/f.txt differ the same way.
        Write("a.bin", "0123456789");
        Write("b.bin", "0123456788");
        Write("A/f.txt", "abc");
        Write("B/f.txt", "abd");

        var result = await new DownloadFolderScanner(null).ScanAsync(_root, new ScanSettings(), false, null, null, CancellationToken.None);

        Assert.Empty(result.Findings);
        Assert.Equal(0, result.DuplicateFileGroupCount);
    }

    [Fact]
    public async Task AContainedFolderWinsOverANearDuplicate()
    {
        // "Album full" has every file in "Album" plus p10 and p11, so "Album" is contained in it.
        // "Album edit" matches "Album" on nine of ten files. The containment finding must suppress
        // any near-duplicate finding.
        for (var i = 0; i < 10; i++)
        {
            Write($"Album/p{i}.jpg", "photo " + i);
            Write($"Album full/p{i}.jpg", "photo " + i);
            Write($"Album edit/p{i}.jpg", i == 9 ? "edited" : "photo " + i);
        }
        Write("Album full/p10.jpg", "extra 10");
        Write("Album full/p11.jpg", "extra 11");

        var result = await new DownloadFolderScanner(null).ScanAsync(_root, new ScanSettings(), false, null, null, CancellationToken.None);

        var contained = Assert.Single(result.Findings, x => x.Kind == FindingKind.ContainedFolder);
        // The smaller, contained folder is listed first.
        Assert.Equal(["Album", "Album full"], contained.Members.Select(Path.GetFileName));
        Assert.DoesNotContain(result.Findings, x => x.Kind == FindingKind.NearDuplicateFolder);
    }

    [Fact]
    public async Task ASecondScanWithTheIndexCountsCacheHits()
    {
        Write("a.bin", "same bytes");
        Write("b.bin", "same bytes");
        var index = new HashIndexStore(Path.Combine(_root, "..", Path.GetFileName(_root) + "-index.json"));
        // Starting at -1 shows whether any progress report arrived, since the handler keeps only
        // the last CacheHits value.
        long hits = -1;
        var progress = new SyncProgress(p => hits = p.CacheHits);

        await new DownloadFolderScanner(index).ScanAsync(_root, new ScanSettings(), false, progress, null, CancellationToken.None);
        Assert.Equal(0, hits);
        Assert.True(index.GetIndexFileSize() > 0);
        // A new store on the same path must reload from disk, so these two hits come from the
        // saved file.
        var second = await new DownloadFolderScanner(new HashIndexStore(index.IndexPath)).ScanAsync(_root, new ScanSettings(), false, progress, null, CancellationToken.None);
        Assert.Equal(2, hits);
        Assert.Equal(1, second.DuplicateFileGroupCount);

        // "different!" has the same length as "same bytes", so the size is unchanged. Only a.bin
        // may still hit the cache, and the pair breaks.
        File.WriteAllText(Path.Combine(_root, "b.bin"), "different!");
        var third = await new DownloadFolderScanner(new HashIndexStore(index.IndexPath)).ScanAsync(_root, new ScanSettings(), false, progress, null, CancellationToken.None);
        Assert.Equal(1, hits);
        Assert.Equal(0, third.DuplicateFileGroupCount);

        // After Clear the file is empty and the next scan starts with no hits.
        index.Clear();
        Assert.Equal(0, index.GetIndexFileSize());
        await new DownloadFolderScanner(new HashIndexStore(index.IndexPath)).ScanAsync(_root, new ScanSettings(), false, progress, null, CancellationToken.None);
        Assert.Equal(0, hits);
    }

    [Fact]
    public async Task TheNavigationCacheAnswersUntilForcedOrChanged()
    {
        Write("a.bin", "same bytes");
        Write("b.bin", "same bytes");
        using var cache = new NavigationScanCache();
        var scanner = new DownloadFolderScanner(null);
        var settings = new ScanSettings();

        var first = await scanner.ScanAsync(_root, settings, false, null, cache, CancellationToken.None);
        // Same settings and no force return the very same cached object.
        Assert.Same(first, await scanner.ScanAsync(_root, settings, false, null, cache, CancellationToken.None));
        // Quick-mode settings do not reuse the normal-mode result.
        Assert.NotSame(first, await scanner.ScanAsync(_root, new ScanSettings { Mode = ScanMode.Quick }, false, null, cache, CancellationToken.None));
        var forced = await scanner.ScanAsync(_root, settings, true, null, cache, CancellationToken.None);
        Assert.NotSame(first, forced);
        // The forced result replaced the cached entry, so an unforced scan now returns it.
        Assert.Same(forced, await scanner.ScanAsync(_root, settings, false, null, cache, CancellationToken.None));
    }

    /// <summary>Reports on the scanning thread, unlike Progress&lt;T&gt;, so the test sees every report before the scan returns.</summary>
    private sealed class SyncProgress(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        /// <summary>
        /// Calls the handler at once on the reporting thread, with no posting to a context.
        /// </summary>
        public void Report(ScanProgress value) => report(value);
    }
}
