namespace Fenroria
{

using System;
using System.Collections.Generic;

/// The wire cipher of each transfer being served, by transfer id.
public sealed class KeyTable
{
    private readonly object gate = new();
    private readonly Dictionary<Guid, WireCrypto> keys = new();

    /// Records the cipher for a transfer; a null cipher forgets it.
    public void Set(WireCrypto c, Guid id)
    {
        // One lock guards the dictionary, so callers on different threads can set and look up
        // ciphers.
        lock (gate)
        {
            // Forgetting an id that was never set does nothing.
            if (c is null) { keys.Remove(id); return; }
            keys[id] = c;
        }
    }

    public WireCrypto Lookup(Guid id)
    {
        // An unknown id gives null.
        lock (gate) { return keys.TryGetValue(id, out var c) ? c : null; }
    }
}
}
