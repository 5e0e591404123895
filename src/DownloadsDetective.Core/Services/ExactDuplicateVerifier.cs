namespace DownloadsDetective.Services;

/// <summary>
/// Byte-level verification of files and folders. A folder's identity is its files by relative path:
/// desktop.ini, Thumbs.db and empty sub-folders do not count.
/// </summary>
public sealed class ExactDuplicateVerifier
{
    private const int BufferSize = 81920;

    public static bool IsShellMetadata(string fileName) =>
        fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) || fileName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase);

    /// <summary>Relative path → full path of every file that makes up the folder's identity.</summary>
    public static Dictionary<string, string> GetIdentityFiles(string folder)
    {
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            if (!IsShellMetadata(Path.GetFileName(file)))
                files[Path.GetRelativePath(folder, file).Replace('\\', '/')] = file;
        }
        return files;
    }

    public bool FilesHaveSameLength(string first, string second) =>
        File.Exists(first) && File.Exists(second) && new FileInfo(first).Length == new FileInfo(second).Length;

    public async Task<bool> FilesEqualAsync(string first, string second, CancellationToken cancellationToken = default)
    {
        if (!FilesHaveSameLength(first, second)) return false;
        await using var a = new FileStream(first, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        await using var b = new FileStream(second, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        var bufferA = new byte[BufferSize];
        var bufferB = new byte[BufferSize];
        while (true)
        {
            var read = await a.ReadAtLeastAsync(bufferA, BufferSize, throwOnEndOfStream: false, cancellationToken);
            var readB = await b.ReadAtLeastAsync(bufferB, BufferSize, throwOnEndOfStream: false, cancellationToken);
            if (read != readB || !bufferA.AsSpan(0, read).SequenceEqual(bufferB.AsSpan(0, readB))) return false;
            if (read == 0) return true;
        }
    }

    public bool DirectoriesHaveSameShapeAndLengths(string first, string second)
    {
        if (!Directory.Exists(first) || !Directory.Exists(second)) return false;
        var a = GetIdentityFiles(first);
        var b = GetIdentityFiles(second);
        return a.Count == b.Count && a.All(x => b.TryGetValue(x.Key, out var other) && FilesHaveSameLength(x.Value, other));
    }

    public async Task<bool> DirectoriesEqualAsync(string first, string second, CancellationToken cancellationToken = default)
    {
        if (!DirectoriesHaveSameShapeAndLengths(first, second)) return false;
        var b = GetIdentityFiles(second);
        foreach (var (relative, path) in GetIdentityFiles(first))
        {
            if (!await FilesEqualAsync(path, b[relative], cancellationToken)) return false;
        }
        return true;
    }
}
