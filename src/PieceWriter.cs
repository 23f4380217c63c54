using Microsoft.Win32.SafeHandles;

namespace Fenroria;

// Writes file pieces at their offsets. Per file id:
// Open opens the file once; Write writes at index * PieceSize (positional
// write, no shared offset); Close flushes and closes. The handle map is
// lock-guarded; writes run outside the lock.
public sealed class PieceWriter
{
    public readonly int PieceSize;
    readonly object gate = new();
    readonly Dictionary<int, SafeFileHandle> handles = new();

    public PieceWriter(int pieceSize) => PieceSize = pieceSize;

    // Open for a file's lifetime.
    public bool Open(int file, string path)
    {
        lock (gate)
        {
            // A repeat Open keeps the first handle and ignores the new path.
            if (handles.ContainsKey(file)) return true;
            try
            {
                // OpenOrCreate keeps existing content, so pieces already written stay.
                handles[file] = File.OpenHandle(path, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.ReadWrite);
                return true;
            }
            catch { return false; }
        }
    }

    public bool Write(int file, int index, ReadOnlySpan<byte> data)
    {
        SafeFileHandle? h;
        // Only the lookup is locked, so writes at different offsets can overlap.
        lock (gate) handles.TryGetValue(file, out h);
        if (h == null || h.IsClosed) return false;
        // The long cast avoids int overflow: index 5000 with 1 MiB pieces is 5,242,880,000.
        try { RandomAccess.Write(h, data, (long)index * PieceSize); return true; }
        catch { return false; }
    }

    public void Close(int file)
    {
        lock (gate)
        {
            // Once removed, a later Write finds no handle and returns false.
            if (!handles.Remove(file, out var h)) return;
            try
            {
                // Disposing the stream also closes the handle.
                using var s = new FileStream(h, FileAccess.ReadWrite);
                s.Flush(flushToDisk: true);
            }
            catch { h.Dispose(); }
        }
    }

    public void CloseAll()
    {
        lock (gate)
        {
            foreach (var h in handles.Values) h.Dispose();
            handles.Clear();
        }
    }
}

// Registry: id -> PieceWriter. Setting null removes the entry.
public sealed class WriterTable
{
    public void Set(PieceWriter? w, Guid id)
    {
        lock (gate)
        {
            if (w is null) table.Remove(id);
            else table[id] = w;
        }
    }

    public PieceWriter? Get(Guid id) { lock (gate) return table.TryGetValue(id, out var w) ? w : null; }

    readonly object gate = new();
    readonly Dictionary<Guid, PieceWriter> table = new();
}
