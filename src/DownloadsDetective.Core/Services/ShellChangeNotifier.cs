using System.IO;
using System.Runtime.InteropServices;

namespace DownloadsDetective.Services;

/// <summary>
/// Broadcasts Windows shell file-system events after file-management actions.
/// Explorer usually watches the same folders itself; this notification closes
/// the gap for renames, moves, replacements, and other fast file operations.
/// </summary>
public sealed class WindowsShellChangeNotifier : IShellChangeNotifier
{
    private const uint ShcneRenameItem = 0x00000001;
    private const uint ShcneDelete = 0x00000004;
    private const uint ShcneRmdir = 0x00000010;
    private const uint ShcneUpdateDir = 0x00001000;
    private const uint ShcneUpdateItem = 0x00002000;
    private const uint ShcneRenameFolder = 0x00020000;
    /// <summary>
    /// ShcnfPathW matches the UTF-16 strings from StringToHGlobalUni in TryNotify. Changing one
    /// requires changing the other.
    /// </summary>
    private const uint ShcnfPathW = 0x00000005;
    private const uint ShcnfFlush = 0x00001000;

    /// <summary>
    /// Sends the rename event, refreshes the old and new parent folders, then marks the new path
    /// updated.
    /// </summary>
    public void NotifyRenamed(string oldPath, string newPath, bool isDirectory)
    {
        if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath)) return;

        uint eventId = isDirectory ? ShcneRenameFolder : ShcneRenameItem;
        TryNotify(eventId, oldPath, newPath);
        NotifyParentDirectory(oldPath);
        // Skipped when both paths share a parent, so that folder is not refreshed twice.
        if (!SameDirectory(oldPath, newPath)) NotifyParentDirectory(newPath);
        NotifyUpdated(newPath);
    }

    public void NotifyDeleted(string path, bool wasDirectory)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        TryNotify(wasDirectory ? ShcneRmdir : ShcneDelete, path);
        NotifyParentDirectory(path);
    }

    public void NotifyUpdated(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        TryNotify(Directory.Exists(path) ? ShcneUpdateDir : ShcneUpdateItem, path);
        NotifyParentDirectory(path);
    }

    public void NotifyDirectoryChanged(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath)) return;
        TryNotify(ShcneUpdateDir, directoryPath);
    }

    private void NotifyParentDirectory(string path)
    {
        try
        {
            // GetFullPath resolves relative paths to their real parent. A root has no parent and
            // is skipped.
            string? parent = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrWhiteSpace(parent)) NotifyDirectoryChanged(parent);
        }
        catch { /* Ignore malformed or unreachable paths. */ }
    }

    /// <summary>
    /// Compared case-insensitively with trailing separators trimmed. Any path error returns false,
    /// so both parents get notified.
    /// </summary>
    private static bool SameDirectory(string left, string right)
    {
        try
        {
            string? leftParent = Path.GetDirectoryName(Path.GetFullPath(left))?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string? rightParent = Path.GetDirectoryName(Path.GetFullPath(right))?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(leftParent, rightParent, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static void TryNotify(uint eventId, string firstPath, string? secondPath = null)
    {
        // Does nothing off Windows, where shell32 is unavailable.
        if (!OperatingSystem.IsWindows()) return;

        // Zero means nothing was allocated. A blank path is passed as zero, and finally frees only
        // what was allocated.
        nint firstPointer = IntPtr.Zero;
        nint secondPointer = IntPtr.Zero;
        try
        {
            if (!string.IsNullOrWhiteSpace(firstPath)) firstPointer = Marshal.StringToHGlobalUni(firstPath);
            if (!string.IsNullOrWhiteSpace(secondPath)) secondPointer = Marshal.StringToHGlobalUni(secondPath);
            SHChangeNotify(eventId, ShcnfPathW | ShcnfFlush, firstPointer, secondPointer);
        }
        catch { /* File operation has already succeeded; notification is cosmetic. */ }
        finally
        {
            if (firstPointer != IntPtr.Zero) Marshal.FreeHGlobal(firstPointer);
            if (secondPointer != IntPtr.Zero) Marshal.FreeHGlobal(secondPointer);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);
}
