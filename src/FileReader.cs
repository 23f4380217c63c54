namespace Fenroria
{

using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;

/// Reads byte ranges out of source files, keeping one open handle per path until closed.
public sealed class FileReader
{
    private readonly object gate = new();
    private readonly Dictionary<string, SafeFileHandle> handles = new();

    /// Exactly <paramref name="length"/> bytes from <paramref name="offset"/>, or null when
    /// the file cannot be opened or ends early.
    public byte[] Read(string path, long offset, int length)
    {
        SafeFileHandle handle;
        // Only the handle lookup is under the lock. RandomAccess.Read takes an explicit offset, so
        // concurrent reads on one handle share no file position.
        lock (gate)
        {
            if (!handles.TryGetValue(path, out handle))
            {
                try
                {
                    // Sharing write and delete lets the source be edited, renamed or deleted by
                    // others while it is being served.
                    handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                                             FileShare.Read | FileShare.Write | FileShare.Delete);
                    handles[path] = handle;
                }
                catch { return null; }
            }
        }

        byte[] buffer = new byte[length];
        int done = 0;
        try
        {
            while (done < length)
            {
                int n = RandomAccess.Read(handle, buffer.AsSpan(done), offset + done);
                // A zero-byte read means the file ended before length bytes, and the whole read
                // returns null rather than a short buffer.
                if (n <= 0) return null;
                done += n;
            }
        }
        catch { return null; }
        return buffer;
    }

    public void Close(IEnumerable<string> paths)
    {
        lock (gate)
        {
            foreach (string p in paths)
                if (handles.Remove(p, out var h)) h.Dispose();
        }
    }
}
}
