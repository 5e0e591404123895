/*
 * Copies the Browser Companion host executable into a destination folder. It first refuses a
 * source that has framework-dependent sidecar files beside it, meaning the same base name plus
 * .dll, .deps.json or .runtimeconfig.json. After the copy, any such sidecars in the destination
 * are deleted and failures are ignored, so no sidecar with the host's base name stays next to the
 * copied executable.
 */
namespace DownloadsDetective.Services;

public static class BrowserHostPayloadInstaller
{
    private static readonly string[] FrameworkDependentSidecars = [".dll", ".deps.json", ".runtimeconfig.json"];

    public static void CopyPayload(string sourceExe, string destinationDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceExe);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        if (!File.Exists(sourceExe))
            throw new FileNotFoundException("Browser Companion native host executable was not found.", sourceExe);

        var sourceDirectory = Path.GetDirectoryName(sourceExe)
            ?? throw new InvalidOperationException("Browser Companion host source folder could not be determined.");
        var baseName = Path.GetFileNameWithoutExtension(sourceExe);
        if (FrameworkDependentSidecars.Any(suffix => File.Exists(Path.Combine(sourceDirectory, baseName + suffix))))
            throw new InvalidOperationException(
                "The Browser Companion host found here is a framework-dependent build output, not the verified self-contained host. " +
                "Run BUILD_RELEASE.cmd successfully and retry setup.");

        Directory.CreateDirectory(destinationDirectory);
        var destination = Path.Combine(destinationDirectory, Path.GetFileName(sourceExe));
        CopyFileWithRetry(sourceExe, destination);

        foreach (var suffix in FrameworkDependentSidecars)
        {
            var stale = Path.Combine(destinationDirectory, baseName + suffix);
            try { if (File.Exists(stale)) File.Delete(stale); }
            catch { }
        }
    }

    private static void CopyFileWithRetry(string source, string destination)
    {
        Exception? last = null;
        // Makes up to eight attempts and retries only IOException and UnauthorizedAccessException,
        // waiting 100, 200 … 800 ms (3.6 s in all, the last wait included). It then gives up and
        // passes on the last error as the inner exception.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            try { File.Copy(source, destination, overwrite: true); return; }
            catch (IOException ex) { last = ex; Thread.Sleep(100 + attempt * 100); }
            catch (UnauthorizedAccessException ex) { last = ex; Thread.Sleep(100 + attempt * 100); }
        }
        throw new IOException("Could not update Browser Companion payload: " + destination, last);
    }
}
