/*
 * Turns the findings a user selected into a list of existing files and folders to move. Findings
 * of the grouped kinds expand to all their related paths. Other findings, and grouped ones with no
 * related paths, contribute only their own path. Results are deduplicated by full path, ignoring
 * case, and sorted.
 */
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

public static class MoveSelectionResolver
{
    /// <summary>
    /// Finding kinds whose row stands for a set of paths.
    /// </summary>
    private static readonly HashSet<FindingKind> GroupKinds =
    [
        FindingKind.ExactDuplicate, FindingKind.ExactDuplicateFolder, FindingKind.NearDuplicateFolder,
        FindingKind.ContainedFolder, FindingKind.RelatedFolderFamily, FindingKind.RepeatedDownloadNameFamily,
        FindingKind.InstallerVersionFamily, FindingKind.ArchiveWithExtractedFolder, FindingKind.VerifiedExtractedArchive
    ];

    // Multi-select ROW move acts on the selected cards, but a duplicate/family row stands for its GROUP,
    // so the whole group is included rather than just the arbitrary representative.
    public static IReadOnlyList<MoveCandidate> Resolve(IEnumerable<DownloadFinding> selectedFindings)
    {
        // Case-insensitive keys merge the same path reached through different findings.
        var result = new Dictionary<string, MoveCandidate>(StringComparer.OrdinalIgnoreCase);

        foreach (var finding in selectedFindings)
        {
            var expandGroup = GroupKinds.Contains(finding.Kind) && finding.RelatedPaths is { Count: > 0 };
            // A grouped finding whose RelatedPaths is empty or null falls back to its own path.
            var paths = expandGroup ? finding.RelatedPaths! : [finding.FullPath];
            foreach (var path in paths)
            {
                // Blank paths and paths no longer on disk are dropped silently.
                if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
                    continue;
                var full = Path.GetFullPath(path);
                // TryAdd keeps the first finding that reached a path, so its source label and
                // group flag win.
                result.TryAdd(full, new MoveCandidate
                {
                    FullPath = full,
                    SourceFinding = finding.FindingDisplay,
                    CameFromGroup = expandGroup
                });
            }
        }

        return result.Values.OrderBy(x => x.FullPath, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
