namespace Fenroria;

using System;
using System.IO;
using Microsoft.VisualBasic.FileIO;

/// Moves a file or folder to the Recycle Bin or Trash. A failure is logged and otherwise
/// ignored.
public static class Trash
{
    public static void Move(string path)
    {
        try
        {
            // Only Windows and macOS are handled. On any other OS the item stays where it is.
            if (OperatingSystem.IsWindows())
            {
                if (Directory.Exists(path))
                    FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else if (File.Exists(path))
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            else if (OperatingSystem.IsMacOS())
            {
                // No public API for this on macOS, so move it by hand.
                string dest = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Trash"),
                                           Path.GetFileName(path));
                // A name clash inside .Trash gets a unique name rather than overwriting what is
                // already there.
                if (Directory.Exists(dest) || File.Exists(dest)) dest = Receiver.Unique(dest);
                if (Directory.Exists(path)) Directory.Move(path, dest);
                else if (File.Exists(path)) File.Move(path, dest);
            }
        }
        catch (Exception e)
        {
            Log.Debug("trash failed: " + e.Message);
        }
    }
}
