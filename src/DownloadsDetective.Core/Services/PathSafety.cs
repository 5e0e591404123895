/*
 * Path checks for containment, equality and reparse points; each returns false instead of throwing
 * when a path is invalid or unreadable.
 */
namespace DownloadsDetective.Services;

public static class PathSafety
{
    /// <summary>
    /// Both paths are made absolute and compared case-insensitively as text. The separator added to
    /// the root means "C:\Data" does not contain "C:\Database\x", and the root itself, "C:\Data",
    /// is not counted as within it.
    /// </summary>
    public static bool IsWithinRoot(string rootPath, string candidatePath)
    {
        try
        {
            var root = EnsureTrailingSeparator(Path.GetFullPath(rootPath));
            var candidate = Path.GetFullPath(candidatePath);
            return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsSamePath(string first, string second)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(first),
                Path.GetFullPath(second),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Junctions and symbolic links carry the ReparsePoint attribute; a missing path makes
    /// GetAttributes throw, which gives false.
    /// </summary>
    public static bool IsReparsePoint(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            return (attributes & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return false;
        }
    }

    private static string EnsureTrailingSeparator(string path)
        => path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar)
            ? path
            : path + Path.DirectorySeparatorChar;
}
