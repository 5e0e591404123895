using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

/// <summary>
/// Scans a Downloads folder. Its top-level entries are the user's downloads; a folder is judged as a whole
/// by its content. Group findings come strongest first and each path joins at most one of them; the
/// single-item rules (old, large, incomplete, empty) then run on what no group claimed. Quick mode reads
/// no content: only the name, size and date rules run.
/// </summary>
public sealed class DownloadFolderScanner
{
    /// <summary>Share of files (by relative path, byte-identical) two folders must have in common to be near duplicates.</summary>
    public const double NearDuplicateThreshold = 0.8;

    private static readonly string[] InstallerExtensions = [".exe", ".msi", ".msix", ".msixbundle", ".appx"];
    private static readonly string[] ArchiveExtensions = [".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".tar.gz", ".tar.bz2", ".tar.xz"];
    /// <summary>
    /// Two or more dot-separated numbers with an optional "v": "Setup 1.4.0" matches "1.4.0", a
    /// lone "7" does not.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"\bv?(\d+(?:\.\d+)+)\b", RegexOptions.IgnoreCase);

    private readonly HashIndexStore? _index;

    public DownloadFolderScanner(HashIndexStore? index) => _index = index;

    public async Task<DownloadScanResult> ScanAsync(
        string rootPath, ScanSettings settings, bool forceRescan, IProgress<ScanProgress>? progress,
        NavigationScanCache? cache, CancellationToken cancellationToken)
    {
        // A fresh cached result is returned unless forceRescan; a forced scan still replaces the
        // cache entry.
        if (cache is not null && !forceRescan && cache.TryGetFresh(rootPath, settings, out var cached) && cached is not null)
            return cached;
        // The token passed to Task.Run only stops a run that has not started; ScanRun checks it
        // itself while working.
        var result = await Task.Run(() => new ScanRun(this, rootPath, settings, progress, cancellationToken).Run(), cancellationToken);
        cache?.Put(rootPath, settings, result);
        return result;
    }

    /// <summary>
    /// The app's own working items; Inventory skips them so they never become findings or count
    /// toward totals.
    /// </summary>
    public static bool IsWorkingEntry(string name) =>
        ExactDuplicateVerifier.IsShellMetadata(name)
        || name.Equals(".DownloadsDetectiveBrowserStage", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("~DownloadsDetectiveRollback_", StringComparison.OrdinalIgnoreCase)
        || name.Equals(".SimulatedRecycleBin", StringComparison.OrdinalIgnoreCase)
        || name.Equals(".demo-activity-history.jsonl", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares the compound extension, so list entries such as ".tar.gz" can match.
    /// </summary>
    private static bool HasExtension(string name, string[] extensions) =>
        extensions.Contains(FileNameRules.GetCompoundExtension(name), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A file has empty Files and FileCount 1. A folder maps identity-file relative paths to full
    /// paths, while Size and FileCount cover every file beneath it.
    /// </summary>
    private sealed record Entry(string Path, string Name, bool IsDirectory, long Size, DateTime LastWriteUtc, int FileCount,
        Dictionary<string, string> Files);

    private sealed class ScanRun(DownloadFolderScanner owner, string rootPath, ScanSettings settings,
        IProgress<ScanProgress>? progress, CancellationToken token)
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Per-run memo by path: a file compared in several phases is read once.
        /// </summary>
        private readonly Dictionary<string, string> _hashes = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _claimed = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<DownloadFinding> _findings = [];
        private long _files, _folders, _bytes, _cacheHits;
        private int _processed, _total;
        private bool Normal => settings.Mode == ScanMode.Normal;

        public DownloadScanResult Run()
        {
            var root = Path.GetFullPath(rootPath);
            var entries = Inventory(root);
            var files = entries.Where(x => !x.IsDirectory).ToList();
            var folders = entries.Where(x => x.IsDirectory).ToList();
            var duplicateGroups = 0;
            // Order sets precedence. Content-verified groups claim first, then archive pairs,
            // installer families and name families, each taking only unclaimed entries.
            if (Normal)
            {
                duplicateGroups = FindExactDuplicateFiles(files);
                FindFolderRelations(folders);
            }
            FindArchivePairs(files, folders);
            FindInstallerFamilies(files);
            FindNameFamilies(files, FindingKind.RepeatedDownloadNameFamily, "downloads");
            FindNameFamilies(folders, FindingKind.RelatedFolderFamily, "folders");
            foreach (var entry in entries.Where(x => !_claimed.Contains(x.Path))) AddSingleItemFinding(entry);
            owner._index?.Save();
            Report("Done", root);
            return new DownloadScanResult
            {
                RootPath = root, Findings = _findings, TotalFiles = _files, TotalFolders = _folders, TotalBytes = _bytes,
                DuplicateFileGroupCount = duplicateGroups
            };
        }

        private List<Entry> Inventory(string root)
        {
            var entries = new List<Entry>();
            foreach (var info in new DirectoryInfo(root).EnumerateFileSystemInfos())
            {
                token.ThrowIfCancellationRequested();
                if (IsWorkingEntry(info.Name)) continue;
                Report("Inventory", info.FullName);
                if (info is FileInfo file)
                {
                    _files++; _bytes += file.Length;
                    entries.Add(new Entry(file.FullName, file.Name, false, file.Length, file.LastWriteTimeUtc, 1, []));
                    continue;
                }
                var all = new DirectoryInfo(info.FullName).EnumerateFiles("*", SearchOption.AllDirectories).ToList();
                // The 1 counts the top-level folder itself besides its descendants.
                _folders += 1 + Directory.EnumerateDirectories(info.FullName, "*", SearchOption.AllDirectories).LongCount();
                _files += all.Count;
                var size = all.Sum(x => x.Length);
                _bytes += size;
                // Append keeps Max from failing on a folder with no files, which then takes its
                // own date.
                var lastWrite = all.Select(x => x.LastWriteTimeUtc).Append(info.LastWriteTimeUtc).Max();
                entries.Add(new Entry(info.FullName, info.Name, true, size, lastWrite, all.Count, ExactDuplicateVerifier.GetIdentityFiles(info.FullName)));
            }
            return entries;
        }

        private int FindExactDuplicateFiles(List<Entry> files)
        {
            // Only files sharing a size with another are hashed. Empty files are left out, since
            // they would all hash alike.
            var sameSize = files.Where(x => x.Size > 0).GroupBy(x => x.Size).Where(g => g.Count() > 1).SelectMany(g => g).ToList();
            StartPhase(sameSize.Count);
            var groups = 0;
            foreach (var group in sameSize.GroupBy(x => (x.Size, Hash: Hash(x.Path, "Verifying duplicates"))).Where(g => g.Count() > 1))
            {
                // The first member names the finding: a name equal to its canonical form, then
                // shorter, then alphabetical.
                var members = group.OrderBy(x => FileNameRules.GetCanonicalName(x.Name) == x.Name ? 0 : 1).ThenBy(x => x.Name.Length).ThenBy(x => x.Name).ToList();
                Claim(FindingKind.ExactDuplicate, members,
                    $"{members.Count} files of {FileSizeFormatter.Format(group.Key.Size)} each have the same SHA-256 content; {FileSizeFormatter.Format(group.Key.Size * (members.Count - 1))} is taken by extra copies.");
                groups++;
            }
            return groups;
        }

        private void FindFolderRelations(List<Entry> folders)
        {
            var withFiles = folders.Where(x => x.Files.Count > 0).ToList();
            var pairs = new List<(Entry A, Entry B, int Shared)>();
            for (var i = 0; i < withFiles.Count; i++)
                for (var j = i + 1; j < withFiles.Count; j++)
                {
                    // Cheap check without hashing: same-path, same-length files must reach 80% of
                    // the smaller folder. Pairing is quadratic in folders with files.
                    var shared = SharedShape(withFiles[i], withFiles[j]).Count();
                    if (shared > 0 && shared >= NearDuplicateThreshold * Math.Min(withFiles[i].Files.Count, withFiles[j].Files.Count))
                        pairs.Add((withFiles[i], withFiles[j], shared));
                }
            // Assumes two hashes per shared file; memoised hashes make the real count lower.
            StartPhase(pairs.Sum(p => p.Shared * 2));
            var judged = pairs.Select(p =>
            {
                var identical = SharedShape(p.A, p.B).Count(rel => Hash(p.A.Files[rel], "Comparing folders") == Hash(p.B.Files[rel], "Comparing folders"));
                var union = p.A.Files.Keys.Union(p.B.Files.Keys, StringComparer.OrdinalIgnoreCase).Count();
                // Exact when every file in the union is identical, contained when every file of
                // the smaller side is, near when identical files reach 80% of the union.
                var kind = identical == union ? FindingKind.ExactDuplicateFolder
                    : identical == Math.Min(p.A.Files.Count, p.B.Files.Count) ? FindingKind.ContainedFolder
                    : identical >= NearDuplicateThreshold * union ? FindingKind.NearDuplicateFolder : (FindingKind?)null;
                return (p.A, p.B, identical, union, kind);
            }).Where(x => x.kind is not null)
                .OrderBy(x => x.kind switch { FindingKind.ExactDuplicateFolder => 0, FindingKind.ContainedFolder => 1, _ => 2 })
                .ThenByDescending(x => x.identical).ToList();
            foreach (var (a, b, identical, union, kind) in judged)
            {
                if (_claimed.Contains(a.Path) || _claimed.Contains(b.Path)) continue;
                if (kind == FindingKind.ExactDuplicateFolder)
                {
                    var members = new[] { a, b }.OrderBy(x => x.Name.Length).ThenBy(x => x.Name).ToList();
                    Claim(FindingKind.ExactDuplicateFolder, members,
                        $"Both folders hold the same {a.Files.Count:N0} files ({FileSizeFormatter.Format(a.Size)}) byte-for-byte; desktop.ini, Thumbs.db and empty folders are ignored.");
                }
                else if (kind == FindingKind.ContainedFolder)
                {
                    var (small, large) = a.Files.Count < b.Files.Count ? (a, b) : (b, a);
                    Claim(FindingKind.ContainedFolder, [small, large],
                        $"All {small.Files.Count:N0} files of '{small.Name}' ({FileSizeFormatter.Format(small.Size)}) stand with the same relative paths and bytes in '{large.Name}', which has {large.Files.Count:N0} files.");
                }
                else
                {
                    AddNearDuplicate(a, b, identical, union);
                }
            }
        }

        private void AddNearDuplicate(Entry a, Entry b, int identical, int union)
        {
            var comparison = new List<FindingComparisonItem>();
            long sameBytes = 0;
            foreach (var rel in a.Files.Keys.Union(b.Files.Keys, StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
            {
                var inA = a.Files.TryGetValue(rel, out var pathA);
                var inB = b.Files.TryGetValue(rel, out var pathB);
                if (inA && inB && new FileInfo(pathA!).Length == new FileInfo(pathB!).Length && Hash(pathA!, "Comparing folders") == Hash(pathB!, "Comparing folders"))
                    sameBytes += new FileInfo(pathA!).Length;
                else if (inA && inB)
                    comparison.Add(new("Changed", rel, new FileInfo(pathB!).Length, $"Content differs ({FileSizeFormatter.Format(new FileInfo(pathA!).Length)} in '{a.Name}')."));
                else
                    comparison.Add(new("Only in " + (inA ? a.Name : b.Name), rel, new FileInfo(inA ? pathA! : pathB!).Length, "Found on one side only."));
            }
            // Byte share uses the larger folder, and Max(1, …) avoids dividing by zero: 90 KB
            // shared of a 100 KB larger side reads 90%.
            var bytePercent = 100.0 * sameBytes / Math.Max(1, Math.Max(a.Size, b.Size));
            Claim(FindingKind.NearDuplicateFolder, [a, b],
                $"'{a.Name}' and '{b.Name}' share {identical:N0} of {union:N0} files byte-for-byte ({100.0 * identical / union:0}% of files, {bytePercent:0}% of bytes; near duplicates share at least {NearDuplicateThreshold * 100:0}% of files).",
                comparison);
        }

        private void FindArchivePairs(List<Entry> files, List<Entry> folders)
        {
            foreach (var archive in files.Where(x => HasExtension(x.Name, ArchiveExtensions) && !_claimed.Contains(x.Path)))
            {
                // Strips the whole compound extension: "Sample Pack.tar.gz" looks for a folder
                // named "Sample Pack".
                var baseName = archive.Name[..^FileNameRules.GetCompoundExtension(archive.Name).Length];
                var folder = folders.FirstOrDefault(x => x.Name.Equals(baseName, StringComparison.OrdinalIgnoreCase) && !_claimed.Contains(x.Path));
                if (folder is null) continue;
                var isZip = archive.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                var entryCount = 0;
                // Only ZIPs in a Normal scan are read; every other case gives -1 and an unverified
                // pair.
                var mismatch = Normal && isZip ? CountZipMismatches(archive.Path, folder, out entryCount) : -1;
                // Only the archive's own files are checked, so extra files in the folder still
                // allow verification.
                if (mismatch == 0)
                {
                    Claim(FindingKind.VerifiedExtractedArchive, [archive, folder],
                        $"Every one of the {entryCount:N0} files in '{archive.Name}' stands in '{folder.Name}' with the same relative path, size and SHA-256; the archive can go.");
                    continue;
                }
                var why = mismatch > 0 ? $"{mismatch:N0} of its files are missing or differ in the folder"
                    : !Normal ? "its contents were not read in a Quick scan"
                    : isZip ? "the archive could not be read" : "this archive type cannot be verified";
                Claim(FindingKind.ArchiveWithExtractedFolder, [archive, folder],
                    $"'{archive.Name}' ({FileSizeFormatter.Format(archive.Size)}) sits beside the folder '{folder.Name}' of the same name, but {why}.");
            }
        }

        /// <summary>Files of the ZIP that are absent from or different in the folder; -1 when the ZIP cannot be read or has no files.</summary>
        private int CountZipMismatches(string zipPath, Entry folder, out int entryCount)
        {
            entryCount = 0;
            try
            {
                using var zip = ZipFile.OpenRead(zipPath);
                // Directory entries have an empty Name.
                var fileEntries = zip.Entries.Where(x => x.Name.Length > 0).ToList();
                entryCount = fileEntries.Count;
                StartPhase(fileEntries.Count);
                var mismatches = 0;
                foreach (var entry in fileEntries)
                {
                    token.ThrowIfCancellationRequested();
                    var rel = entry.FullName.Replace('\\', '/');
                    Report("Verifying archive", zipPath + "|" + rel, _processed);
                    // Length is compared before hashing, so missing or resized files are counted
                    // unread; _processed is bumped by hand because Hash is not called.
                    if (!folder.Files.TryGetValue(rel, out var path) || new FileInfo(path).Length != entry.Length) { mismatches++; _processed++; continue; }
                    using var stream = entry.Open();
                    // Both sides are uppercase hex from Convert.ToHexString, the format Hash
                    // produces.
                    if (Convert.ToHexString(SHA256.HashData(stream)) != Hash(path, "Verifying archive")) mismatches++;
                }
                // A ZIP with no files gives -1, never a verified pair.
                return entryCount == 0 ? -1 : mismatches;
            }
            catch (InvalidDataException) { return -1; }
        }

        private void FindInstallerFamilies(List<Entry> files)
        {
            var families = files.Where(x => HasExtension(x.Name, InstallerExtensions) && !_claimed.Contains(x.Path))
                .GroupBy(x => Regex.Replace(VersionPattern.Replace(x.Name, " "), @"\s+", " ").Trim().ToLowerInvariant())
                .Where(g => g.Count() > 1);
            foreach (var family in families)
            {
                var members = family.OrderByDescending(x => ParseVersion(x.Name)).ThenByDescending(x => x.LastWriteUtc).ToList();
                // Empty when the newest member has no version; its name is shown instead.
                var newest = VersionPattern.Match(members[0].Name).Groups[1].Value;
                Claim(FindingKind.InstallerVersionFamily, members,
                    $"{members.Count} installers differ only by version number; the newest is {(newest.Length > 0 ? newest : members[0].Name)}, so the older ones are probably not needed.");
            }
        }

        private static Version ParseVersion(string name)
        {
            var match = VersionPattern.Match(name);
            // No version, or one Version cannot parse (more than four parts), sorts as 0.0.
            return match.Success && Version.TryParse(match.Groups[1].Value, out var version) ? version : new Version(0, 0);
        }

        private void FindNameFamilies(List<Entry> entries, FindingKind kind, string noun)
        {
            foreach (var family in entries.Where(x => !_claimed.Contains(x.Path))
                         .GroupBy(x => FileNameRules.GetCanonicalName(x.Name, x.IsDirectory), StringComparer.OrdinalIgnoreCase)
                         .Where(g => g.Count() > 1))
            {
                var members = family.OrderBy(x => x.Name.Equals(family.Key, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(x => x.Name.Length).ThenBy(x => x.Name).ToList();
                Claim(kind, members,
                    $"{members.Count} {noun} share the name '{family.Key}' ({FileSizeFormatter.Format(members.Sum(x => x.Size))} in all){(Normal ? " without being byte-identical" : "")}: repeated downloads of the same thing.");
            }
        }

        private void AddSingleItemFinding(Entry entry)
        {
            if (entry.IsDirectory)
            {
                if (entry.FileCount == 0) Add(FindingKind.EmptyFolder, entry, "The folder contains no files, in it or in any sub-folder.");
                return;
            }
            // Whole days, truncated: 13.9 days counts as 13.
            var days = (int)(DateTime.UtcNow - entry.LastWriteUtc).TotalDays;
            var age = $"Last changed {days:N0} days ago";
            // First matching rule wins. Partial downloads use ">=" and never reach the size rule;
            // other age limits use ">". Installers and archives under their own limit skip OldFile
            // and can still be large.
            if (FileNameRules.IsPartialDownload(entry.Name))
            {
                if (days >= settings.IncompleteDownloadDays) Add(FindingKind.IncompleteDownload, entry, $"Unfinished browser download; {age.ToLowerInvariant()} (limit {settings.IncompleteDownloadDays} days), so it will not complete.");
            }
            else if (HasExtension(entry.Name, InstallerExtensions) && days > settings.OldInstallerDays)
                Add(FindingKind.OldInstaller, entry, $"{age}, more than the {settings.OldInstallerDays} days after which an installer is usually no longer needed.");
            else if (HasExtension(entry.Name, ArchiveExtensions) && days > settings.OldArchiveDays)
                Add(FindingKind.OldArchive, entry, $"{age}, more than the {settings.OldArchiveDays}-day limit for archives.");
            else if (!HasExtension(entry.Name, InstallerExtensions) && !HasExtension(entry.Name, ArchiveExtensions) && days > settings.OldFileDays)
                Add(FindingKind.OldFile, entry, $"{age}, more than the {settings.OldFileDays}-day limit for files.");
            else if (entry.Size >= settings.LargeFileBytes)
                Add(FindingKind.LargeFile, entry, $"{FileSizeFormatter.Format(entry.Size)}, at or above the {FileSizeFormatter.Format(settings.LargeFileBytes)} large-file threshold.");
        }

        private void Claim(FindingKind kind, IReadOnlyList<Entry> members, string reason, IReadOnlyList<FindingComparisonItem>? comparison = null)
        {
            // Each path joins at most one group.
            foreach (var member in members) _claimed.Add(member.Path);
            _findings.Add(new DownloadFinding
            {
                Kind = kind, Name = members[0].Name, FullPath = members[0].Path, SizeBytes = members.Sum(x => x.Size), Reason = reason,
                RelatedPaths = members.Select(x => x.Path).ToList(), ComparisonItems = comparison
            });
        }

        private void Add(FindingKind kind, Entry entry, string reason) =>
            _findings.Add(new DownloadFinding { Kind = kind, Name = entry.Name, FullPath = entry.Path, SizeBytes = entry.Size, Reason = reason });

        private static IEnumerable<string> SharedShape(Entry a, Entry b) =>
            a.Files.Where(x => b.Files.TryGetValue(x.Key, out var other) && new FileInfo(x.Value).Length == new FileInfo(other).Length).Select(x => x.Key);

        private string Hash(string path, string phase)
        {
            if (_hashes.TryGetValue(path, out var known)) return known;
            token.ThrowIfCancellationRequested();
            var info = new FileInfo(path);
            // An index hit needs the same full path, length and last write time; otherwise the
            // file is hashed and stored.
            if (owner._index?.TryGet(info.FullName, info.Length, info.LastWriteTimeUtc, out var indexed) == true) { _cacheHits++; known = indexed; }
            else
            {
                using (var stream = info.OpenRead()) known = Convert.ToHexString(SHA256.HashData(stream));
                owner._index?.Put(info.FullName, info.Length, info.LastWriteTimeUtc, known);
            }
            Report(phase, path, ++_processed);
            return _hashes[path] = known;
        }

        private void StartPhase(int total) { _processed = 0; _total = total; }

        private void Report(string phase, string path, int processed = 0) =>
            progress?.Report(new ScanProgress(phase, path, _files, _folders, _bytes, processed, _total, _cacheHits, _clock.Elapsed));
    }
}
