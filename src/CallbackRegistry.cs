/*
 * Keeps, under one lock, the WireCrypto expected for each incoming transfer, keyed by its
 * TransferID, for ten minutes after Expect; Stop drops one early.
 */
using System;
using System.Collections.Generic;

namespace Fenroria;

public sealed class CallbackRequest
{
    public string share { get; set; } = "";
    public List<string> hosts { get; set; } = new();
    public ushort port { get; set; }
    public double at { get; set; }
}

public sealed class CallbackRegistry
{
    public static readonly CallbackRegistry Shared = new();
    readonly object gate = new();
    readonly Dictionary<Guid, (WireCrypto crypto, DateTime expires)> expected = [];
    public void Expect(WireCrypto c) { lock (gate) expected[c.TransferID] = (c, DateTime.UtcNow.AddMinutes(10)); }
    public void Stop(Guid id) { lock (gate) expected.Remove(id); }
    /// <summary>
    /// Expired entries are not removed here; they just read as null.
    /// </summary>
    public WireCrypto? CryptoFor(Guid id) { lock (gate) return expected.TryGetValue(id, out var e) && e.expires > DateTime.UtcNow ? e.crypto : null; }
}
