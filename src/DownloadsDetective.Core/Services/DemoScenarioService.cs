/*
 * Builds a throwaway tutorial workspace under the app folder and presents it.
 * DemoScenarioService.ResetWorkspace wipes the previous demo folder and fills a fresh session
 * folder with fixed files: duplicates, name and move collisions, near-identical folders, an
 * archive beside its extracted copy, old installers and a partial download. It returns their key
 * paths. DemoRecycleBin moves tutorial deletions into a folder inside the demo root and refuses
 * paths outside it. DemoPresentation rewrites displayed paths so the demo root, profile folder and
 * user name appear as neutral placeholders.
 */
using System.IO.Compression;
using DownloadsDetective.Models;

namespace DownloadsDetective.Services;

/// <summary>
/// Provides presentation paths that resemble a normal downloads folder while still mapping to the
/// isolated demo workspace internally. The owner can therefore show realistic paths without exposing
/// a real profile name or account username.
/// </summary>
public static class DemoPresentation
{
    /// <summary>
    /// Shown in place of the real demo root, since SanitizePath maps every match of the full demo
    /// root path to this value.
    /// </summary>
    public const string DisplayRoot = @"C:\Demo\Downloads";

    /// <summary>
    /// Replaces the isolated demo root, the current operating-system profile path, and the username with
    /// neutral presentation values.
    /// </summary>
    public static string SanitizePath(string actualRoot, string? value)
    {
        // Null comes back as an empty string, and empty or whitespace text is returned unchanged.
        if (string.IsNullOrWhiteSpace(value)) return value ?? "";
        var result = value;
        if (!string.IsNullOrWhiteSpace(actualRoot))
        {
            // The root is made absolute and stripped of trailing separators so it matches with or
            // without a final slash. Root replacement runs before profile replacement, so a root
            // lying inside the profile folder becomes DisplayRoot rather than a path under
            // C:\Users\Demo.
            var normalizedRoot = Path.GetFullPath(actualRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            result = ReplaceIgnoreCase(result, normalizedRoot, DisplayRoot);
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userProfile))
            result = ReplaceIgnoreCase(result, userProfile.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), @"C:\Users\Demo");

        // The user name is replaced last, case-insensitively, anywhere in the text, including
        // inside longer words or file names.
        var userName = Environment.UserName;
        if (!string.IsNullOrWhiteSpace(userName))
            result = ReplaceIgnoreCase(result, userName, "DemoUser");
        return result;
    }

    /// <summary>
    /// Replaces each case-insensitive match from left to right and resumes the search after the
    /// inserted text, so replacement text is never rescanned. For example, "ab-AB" with oldValue
    /// "ab" and newValue "X" becomes "X-AB" (resume at 1) and then "X-X" (resume at 3).
    /// </summary>
    private static string ReplaceIgnoreCase(string source, string oldValue, string newValue)
    {
        // An empty oldValue would match at every position, so the source is returned unchanged
        // instead.
        if (string.IsNullOrEmpty(oldValue)) return source;
        var searchIndex = 0;
        var current = source;
        while ((searchIndex = current.IndexOf(oldValue, searchIndex, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            current = current[..searchIndex] + newValue + current[(searchIndex + oldValue.Length)..];
            searchIndex += newValue.Length;
        }

        return current;
    }
}

/// <summary>
/// Confines recycle operations to the demo workspace so that Demo Mode remains reversible and cannot
/// mutate profile files.
/// </summary>
public sealed class DemoRecycleBin : IRecycleBin
{
    private readonly string _root;
    private readonly string _bin;
    public DemoRecycleBin(string demoRoot)
    {
        _root = Path.GetFullPath(demoRoot);
        _bin = Path.Combine(_root, ".SimulatedRecycleBin");
    }

    public void RecycleFile(string path)
    {
        Validate(path);
        Directory.CreateDirectory(_bin);
        // The target name comes from FileNameRules.GetUniquePath on the bin path, and the
        // two-argument move does not overwrite, so it throws if that target exists.
        var target = FileNameRules.GetUniquePath(Path.Combine(_bin, Path.GetFileName(path)), false);
        File.Move(path, target);
    }

    public void RecycleDirectory(string path)
    {
        Validate(path);
        Directory.CreateDirectory(_bin);
        var target = FileNameRules.GetUniquePath(Path.Combine(_bin, Path.GetFileName(path)), true);
        Directory.Move(path, target);
    }

    private void Validate(string path)
    {
        // Refuses any path outside the demo root and also the root itself, so the whole workspace
        // cannot be recycled in one call.
        if (!PathSafety.IsWithinRoot(_root, path) || PathSafety.IsSamePath(_root, path))
            throw new InvalidOperationException("Demo recycle safety check refused a path outside the isolated demo workspace.");
    }
}

/// <summary>
/// Builds deterministic files for the first-run tutorial. It intentionally contains no external data,
/// no user personal information, and no executable payloads beyond harmless placeholder setup files.
/// </summary>
public sealed class DemoScenarioService
{
    public string DemoRoot => Path.Combine(AppDataPaths.AppFolder, "DemoWorkspace");

    public DemoWorkspace ResetWorkspace()
    {
        var root = Path.GetFullPath(DemoRoot);
        // The demo root must resolve to a path inside the app folder before the recursive delete
        // below may run.
        if (!PathSafety.IsWithinRoot(AppDataPaths.AppFolder, root)) throw new InvalidOperationException("Demo workspace safety check failed.");
        // Deletion failures are ignored, and a fresh Session_ folder named with a 32-digit hex
        // GUID is created anyway, so leftovers from an earlier session cannot collide with the new
        // files.
        try { if (Directory.Exists(root)) Directory.Delete(root, recursive: true); } catch { }
        var sessionRoot = Path.Combine(root, "Session_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(sessionRoot);

        var exactDuplicateA = Path.Combine(sessionRoot, "Castle Screenshot.png");
        var exactDuplicateB = Path.Combine(sessionRoot, "Castle Screenshot - Copy.png");
        // Both files are written from one 64 KiB array made from seed 17, so they are
        // byte-identical despite their different names.
        var sameBytes = CreateDeterministicBytes(64 * 1024, 17);
        File.WriteAllBytes(exactDuplicateA, sameBytes);
        File.WriteAllBytes(exactDuplicateB, sameBytes);

        var canonicalReport = Path.Combine(sessionRoot, "Monthly Report.pdf");
        File.WriteAllText(canonicalReport, "ORIGINAL MONTHLY REPORT\nThis is the existing clean-name file used by the Naming Assistant tutorial.");

        var moveSource = Path.Combine(sessionRoot, "Move me.txt");
        File.WriteAllText(moveSource, "This is the newer file that will be moved during the tutorial.");

        // The destination folder already holds files named like the move source and both
        // screenshots, so moves into it collide.
        var moveDestination = Directory.CreateDirectory(Path.Combine(sessionRoot, "Filed Documents")).FullName;
        File.WriteAllText(Path.Combine(moveDestination, "Move me.txt"), "Older destination copy for Keep Both / Replace demonstrations.");
        File.WriteAllText(Path.Combine(moveDestination, "Castle Screenshot.png"), "destination collision placeholder A");
        File.WriteAllText(Path.Combine(moveDestination, "Castle Screenshot - Copy.png"), "destination collision placeholder B");

        var folderA = Directory.CreateDirectory(Path.Combine(sessionRoot, "JRPG Video Project")).FullName;
        var folderB = Directory.CreateDirectory(Path.Combine(sessionRoot, "JRPG Video Project Backup")).FullName;
        PopulateMatchingProject(folderA);
        CopyDirectory(folderA, folderB);
        // The backup folder differs from its copy only by this desktop.ini file.
        File.WriteAllText(Path.Combine(folderB, "desktop.ini"), "demo metadata that should not affect package identity");

        var similarOld = Directory.CreateDirectory(Path.Combine(sessionRoot, "Video Making Draft")).FullName;
        var similarNew = Directory.CreateDirectory(Path.Combine(sessionRoot, "Whatever")).FullName;
        // The newer folder keeps 19 of the 20 asset files byte-identical, has near_03.bin
        // rewritten from seed 990 and gains one extra text file.
        PopulateSimilarityProject(similarOld, "near", 20);
        CopyDirectory(similarOld, similarNew);
        File.WriteAllBytes(Path.Combine(similarNew, "Assets", "near_03.bin"), CreateDeterministicBytes(8192, 990));
        File.WriteAllText(Path.Combine(similarNew, "notes-new.txt"), "one extra file in the newer folder");

        var photoSetOld = Directory.CreateDirectory(Path.Combine(sessionRoot, "Photo Export Old")).FullName;
        var photoSetNew = Directory.CreateDirectory(Path.Combine(sessionRoot, "Photo Export Current")).FullName;
        PopulateSimilarityProject(photoSetOld, "photo", 12);
        CopyDirectory(photoSetOld, photoSetNew);
        // The current photo folder has the 12 shared assets plus three extra files of 4096, 4127
        // and 4158 bytes.
        for (var i = 0; i < 3; i++)
            File.WriteAllBytes(Path.Combine(photoSetNew, "Assets", $"photo_extra_{i:00}.bin"), CreateDeterministicBytes(4096 + i * 31, 1200 + i));

        var extractedFolder = Directory.CreateDirectory(Path.Combine(sessionRoot, "Sample Pack")).FullName;
        File.WriteAllText(Path.Combine(extractedFolder, "README.txt"), "Sample extracted package");
        Directory.CreateDirectory(Path.Combine(extractedFolder, "Assets"));
        File.WriteAllBytes(Path.Combine(extractedFolder, "Assets", "sample.dat"), CreateDeterministicBytes(16 * 1024, 29));
        var pairedArchive = Path.Combine(sessionRoot, "Sample Pack.zip");
        // This overload zips the folder's contents without the folder itself, so the archive
        // entries match the extracted files.
        ZipFile.CreateFromDirectory(extractedFolder, pairedArchive);

        var oldInstaller = Path.Combine(sessionRoot, "Old Driver Setup.exe");
        File.WriteAllBytes(oldInstaller, CreateDeterministicBytes(32 * 1024, 31));
        // Last-write times are set back 120, 160 and 14 days for the three aged files so that
        // age-based checks have old items to find.
        File.SetLastWriteTimeUtc(oldInstaller, DateTime.UtcNow.AddDays(-120));

        var helperSetupOld = Path.Combine(sessionRoot, "Friction Helper 1.2.0 Setup.exe");
        var helperSetupNew = Path.Combine(sessionRoot, "Friction Helper 1.4.0 Setup.exe");
        File.WriteAllBytes(helperSetupOld, CreateDeterministicBytes(24 * 1024, 32));
        File.WriteAllBytes(helperSetupNew, CreateDeterministicBytes(25 * 1024, 33));

        var oldDownload = Path.Combine(sessionRoot, "Notes from last year.txt");
        File.WriteAllText(oldDownload, "Old but not automatically safe to delete.");
        File.SetLastWriteTimeUtc(oldDownload, DateTime.UtcNow.AddDays(-160));

        var partial = Path.Combine(sessionRoot, "unfinished-video.crdownload");
        File.WriteAllBytes(partial, CreateDeterministicBytes(8 * 1024, 43));
        File.SetLastWriteTimeUtc(partial, DateTime.UtcNow.AddDays(-14));

        Directory.CreateDirectory(Path.Combine(sessionRoot, "Empty Folder"));
        File.WriteAllText(Path.Combine(sessionRoot, "desktop.ini"), "[.ShellClassInfo]");

        // CreateNamingCollision and RemoveNamingCollision read NamingRepeatedPath from the
        // returned workspace.
        return new DemoWorkspace
        {
            RootPath = sessionRoot,
            MoveDestinationPath = moveDestination,
            MoveSourcePath = moveSource,
            NamingCanonicalPath = canonicalReport,
            ExactDuplicateA = exactDuplicateA,
            ExactDuplicateB = exactDuplicateB,
            DuplicateFolderA = folderA,
            DuplicateFolderB = folderB
        };
    }

    /// <summary>
    /// Deletes any earlier file at the workspace's NamingRepeatedPath, writes the given content
    /// there and returns that path, and RemoveNamingCollision undoes it.
    /// </summary>
    public string CreateNamingCollision(DemoWorkspace workspace, string content =
        "NEW MONTHLY REPORT\nThis simulates the browser's newly completed repeated-name download.")
    {
        var path = workspace.NamingRepeatedPath;
        if (File.Exists(path)) File.Delete(path);
        File.WriteAllText(path, content);
        return path;
    }

    public void RemoveNamingCollision(DemoWorkspace workspace)
    {
        if (File.Exists(workspace.NamingRepeatedPath)) File.Delete(workspace.NamingRepeatedPath);
    }

    /// <summary>
    /// Writes twelve clips of 4096 + 37·i bytes (4096 up to 4503) from seeds 100 to 111, plus a
    /// project file, a scene file and an empty generated folder.
    /// </summary>
    private static void PopulateMatchingProject(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, "Assets"));
        Directory.CreateDirectory(Path.Combine(root, "Project", "Scenes"));
        File.WriteAllText(Path.Combine(root, "project.fcproject"), "demo-project-v1");
        for (var i = 0; i < 12; i++)
            File.WriteAllBytes(Path.Combine(root, "Assets", $"clip_{i:00}.bin"), CreateDeterministicBytes(4096 + i * 37, 100 + i));
        File.WriteAllText(Path.Combine(root, "Project", "Scenes", "scene.json"), "{\"scene\":1}");
        Directory.CreateDirectory(Path.Combine(root, "Project", "EmptyGeneratedFolder"));
    }

    /// <summary>
    /// Each asset is 8192 bytes from seeds 500 upward, so two folders built with the same prefix
    /// and count are identical until one is changed.
    /// </summary>
    private static void PopulateSimilarityProject(string root, string prefix, int count)
    {
        Directory.CreateDirectory(Path.Combine(root, "Assets"));
        for (var i = 0; i < count; i++)
            File.WriteAllBytes(Path.Combine(root, "Assets", $"{prefix}_{i:00}.bin"), CreateDeterministicBytes(8192, 500 + i));
        File.WriteAllText(Path.Combine(root, "project.txt"), prefix + " project marker");
    }

    private static byte[] CreateDeterministicBytes(int length, int seed)
    {
        var bytes = new byte[length];
        // A seeded Random gives the same byte sequence for the same seed, so each run produces the
        // same file contents.
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        // Directories are created before files so that empty subfolders such as
        // EmptyGeneratedFolder are reproduced in the copy.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }
}
