using Microsoft.Win32.SafeHandles;

namespace Fenroria;

/// <summary>
/// The one open file that pieces are being written to. Positional writes on one handle, so
/// pieces may arrive in any order. A piece for a path other than the open one is refused.
/// </summary>
public sealed class SyncWriter
{
    private readonly object gate = new();
    private string? path;
    private SafeFileHandle? handle;
    private int pieceSize = 1;

    public bool Begin(string path, string partPath, int pieceSize)
    {
        lock (gate)
        {
            // Starting a new file drops the previous handle without flushing it. FileMode.Create
            // truncates any existing part file.
            handle?.Dispose();
            try { handle = File.OpenHandle(partPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read); }
            catch { handle = null; }
            // The path is set only on success, so writes after a failed open are refused.
            this.path = handle != null ? path : null;
            this.pieceSize = pieceSize;
            return handle != null;
        }
    }

    public bool Write(string path, int index, ReadOnlySpan<byte> data)
    {
        lock (gate)
        {
            if (path != this.path || handle == null) return false;
            // The multiplication is done in long: index 5000 × pieceSize 1048576 = 5,242,880,000,
            // which is past int.MaxValue.
            try { RandomAccess.Write(handle, data, (long)index * pieceSize); return true; }
            catch { return false; }
        }
    }

    public void End()
    {
        lock (gate)
        {
            if (handle != null)
            {
                // A failed flush is ignored, and the handle is closed regardless.
                try { RandomAccess.FlushToDisk(handle); } catch { }
                handle.Dispose();
            }
            handle = null;
            path = null;
        }
    }
}
