using System.Runtime.CompilerServices;

namespace DownloadsDetective.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at one temporary folder for the whole run,
/// so AppDataPaths.AppFolder never touches the real profile; each test takes its own sub-folder.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// A fresh GUID per run keeps concurrent runs out of each other's folders.
    /// </summary>
    public static string DataHome { get; } = Path.Combine(Path.GetTempPath(), "dd-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A module initializer runs before any test, so no code reads the app folder before it is
    /// redirected.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        // Clean-up at exit is best-effort; an IOException leaves the folder in temp.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(DataHome, recursive: true); } catch (IOException) { } };
    }

    public static string NewFolder(string? name = null) =>
        Directory.CreateDirectory(Path.Combine(DataHome, "work", (name ?? "t") + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;
}

/// <summary>Tests that read or write the shared app folder (settings.json, the demo workspace) run one at a time.</summary>
[CollectionDefinition("AppFolder", DisableParallelization = true)]
public sealed class AppFolderCollection;
