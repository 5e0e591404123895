/*
 * Sends files and folders to the Windows Recycle Bin through the Visual Basic FileSystem API,
 * showing only error dialogs and no progress or confirmation UI.
 */
using Microsoft.VisualBasic.FileIO;

namespace DownloadsDetective.Services;

public sealed class WindowsRecycleBin : IRecycleBin
{
    public void RecycleFile(string path)
    {
        FileSystem.DeleteFile(
            path,
            UIOption.OnlyErrorDialogs,
            RecycleOption.SendToRecycleBin);
    }

    public void RecycleDirectory(string path)
    {
        FileSystem.DeleteDirectory(
            path,
            UIOption.OnlyErrorDialogs,
            RecycleOption.SendToRecycleBin);
    }
}
