namespace DownloadsDetective.Services;

public interface IRecycleBin
{
    void RecycleFile(string path);
    void RecycleDirectory(string path);
}

public interface IShellChangeNotifier
{
    void NotifyRenamed(string oldPath, string newPath, bool isDirectory);
    void NotifyDeleted(string path, bool wasDirectory);
    void NotifyUpdated(string path);
    void NotifyDirectoryChanged(string directoryPath);
}
