namespace Fenroria
{

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// An outgoing transfer as kept across restarts: everything needed to serve its files
/// again after a restart, and to show where it has got to.
public sealed class OutgoingTransfer
{
    /// <summary>
    /// These property names are the keys in transfers.json. Renaming one changes the key it is
    /// saved under, and older files lose that value.
    /// </summary>
    public Guid   id        { get; set; }
    public string linkID    { get; set; } = "";
    public string secret    { get; set; } = "";
    public string fromName  { get; set; } = "";
    public string company   { get; set; } = "";
    public string project   { get; set; } = "";
    public string details   { get; set; } = "";
    public string fromEmail { get; set; } = "";
    public List<string> recipients { get; set; } = new();
    public List<FileEntry> files { get; set; } = new();
    public DateTime created { get; set; }

    public OutState state { get; set; }
    public long sentBytes { get; set; }
    /// <summary>
    /// The fields below have no defaults, so they read back as null when absent from the file.
    /// </summary>
    public string receiverName { get; set; }
    public DateTime? completed { get; set; }

    /// Paused — stops serving without cancelling.
    public bool? paused { get; set; }

    /// A one-line account of the most recent failed pass.
    public string notice { get; set; }

    /// The source paths these files came from.
    public List<string> paths { get; set; } = new();

    public string dropTo        { get; set; }
    public bool?  dropDelivered { get; set; }
    public string dropName      { get; set; }

    [JsonIgnore] public long TotalBytes => files.Sum(f => f.size);
    /// <summary>
    /// This is capped at 1. For example, 750 of 1,000 bytes sent gives 0.75. With no bytes at all,
    /// it is 1 only once done.
    /// </summary>
    [JsonIgnore] public double Fraction => TotalBytes > 0 ? Math.Min(1, (double)sentBytes / TotalBytes)
                                                          : (state == OutState.done ? 1 : 0);

    /// The wire cipher for this transfer. Derived, never stored: the secret lives in
    /// the transfers file and this does not.
    [JsonIgnore] public WireCrypto Crypto => WireCrypto.FromSecret(id, secret);

    /// The cloud-saved copy, if any.
    public CloudCopy cloud { get; set; }
}

/// A received transfer — persisted all the way through so a restart resumes it.
public sealed class IncomingTransfer
{
    public Guid id { get; set; }
    public string code { get; set; } = "";
    public string linkID { get; set; }
    public string company   { get; set; }
    public string fromName  { get; set; } = "";
    public string fromEmail { get; set; }
    public string project   { get; set; } = "";
    public string details   { get; set; }

    public List<FileEntry> files { get; set; } = new();
    /// <summary>
    /// These are kept separately from files. WantedBytes starts from totalBytes, not from the files
    /// list.
    /// </summary>
    public long totalBytes { get; set; }
    public int fileCount { get; set; }

    public InState state { get; set; }
    public bool accepted { get; set; }

    /// The folder this transfer saved into — fixed at acceptance.
    public string folder { get; set; }

    /// Bytes already fully landed on disk, kept across restarts.
    public long receivedBytes { get; set; }

    /// The session's piece size, remembered so a resume doesn't depend on the sender being
    /// reachable to ask.
    public int? pieceSize { get; set; }

    /// "host:port" the sender was last reached at, for resuming.
    public string lastHost { get; set; }

    /// <summary>Indices of the files that have finished, kept across restarts.</summary>
    public HashSet<int> filesDone { get; set; } = new();

    /// <summary>For files still in flight, keyed by file index.</summary>
    public Dictionary<int, HashSet<int>> partial { get; set; } = new();

    /// <summary>
    /// A saved record without this key gets the time it was loaded, because the initializer runs
    /// before the stored values are applied.
    /// </summary>
    public DateTime added { get; set; } = DateTime.UtcNow;
    public int? queuePosition { get; set; }

    /// A message to show while waiting.
    public string note { get; set; }
    public bool? warn { get; set; }
    public bool? hasLogo { get; set; }

    /// The title of the inbox box this arrived through.
    public string box { get; set; }

    /// Files the user chose not to take; kept across a restart.
    public HashSet<int> skipped { get; set; }

    /// When delivery began.
    public DateTime? started { get; set; }

    /// The timestamp shown on the Completed line.
    public DateTime? completed { get; set; }

    /// Which cloud service delivered whatever work remains.
    public string viaCloud { get; set; }

    /// The cloud copy failed, so cloud resume must not be retried.
    public bool? cloudFailed { get; set; }

    /// <summary>
    /// Skipped files are matched by their index field, not by list position. For example,
    /// totalBytes of 10 MB with a skipped 4 MB file gives 6 MB.
    /// </summary>
    [JsonIgnore]
    public long WantedBytes => skipped is { Count: > 0 }
        ? totalBytes - files.Where(f => skipped.Contains(f.index)).Sum(f => f.size)
        : totalBytes;
    [JsonIgnore]
    public int WantedCount  => files.Count - (skipped?.Count ?? 0);
    /// <summary>
    /// This count is right only while every skipped index is also recorded in filesDone.
    /// </summary>
    [JsonIgnore]
    public int WantedDone   => filesDone.Count - (skipped?.Count ?? 0);

    /// Bytes over total, read live against the wanted files.
    [JsonIgnore]
    public double Fraction => WantedBytes > 0 ? Math.Min(1, (double)receivedBytes / WantedBytes)
                                              : (state == InState.done ? 1 : 0);
    /// <summary>
    /// Only an accepted transfer in one of these four states counts as active. Done and any other
    /// state do not.
    /// </summary>
    [JsonIgnore] public bool IsActive => accepted &&
        (state == InState.receiving || state == InState.connecting ||
         state == InState.waitingForSender || state == InState.queued);

    /// The link payload, parsed back out of the stored code.
    [JsonIgnore] public LinkPayload Payload => LinkPayload.FromCode(code);
}

/// A permanent receiving link or a temporary inbox box.
public sealed class ReceiveBox
{
    public Guid id { get; set; }
    public BoxKind kind { get; set; }
    public string name { get; set; } = "";
    public string secret { get; set; } = "";
    public string linkID { get; set; } = "";
    public string primary { get; set; } = "";
    public string secondary { get; set; }
    public DateTime created { get; set; }
    public int received { get; set; }
    public DateTime? lastReceived { get; set; }
    public CloudProvider? cloud { get; set; }

    /// <summary>
    /// The landing-page kind always shows this fixed title, and its name is ignored.
    /// </summary>
    [JsonIgnore] public string Title => kind is BoxKind.permanent ? "Permanent Receiving Link" : name;
}

/// The on-disk form of saved transfers.
public sealed class SavedState
{
    public List<OutgoingTransfer> outgoing { get; set; } = new();
    public List<IncomingTransfer> incoming { get; set; } = new();
    public List<ReceiveBox>       boxes    { get; set; } = new();
    public List<SyncShare> syncs { get; set; } = new();

    /// <summary>
    /// A corrupt or unreadable file loads as an empty state, and the next Save replaces it.
    /// </summary>
    public static SavedState Load()
    {
        try
        {
            // Under the self-test the store must start empty: a transfer left behind by an
            // earlier run would otherwise reappear in this one's "Recent transfers" and
            // break any assertion over the rows it renders. A run that points FENRORIA_HOME
            // somewhere is using its own folder and keeps whatever it left there.
            if (Environment.GetEnvironmentVariable("FENRORIA_SELFTEST") is not null
                && Environment.GetEnvironmentVariable("FENRORIA_HOME") is null)
                return new SavedState();
            // A missing file is simply the first run: every field carries its own default.
            return JsonSerializer.Deserialize<SavedState>(File.ReadAllBytes(FilePath), options) ?? new SavedState();
        }
        catch { return new SavedState(); }
    }

    public void Save()
    {
        // The state is written to a temporary file and then moved over the old one. An interrupted
        // write therefore leaves the previous transfers.json intact. A failed save is only logged,
        // and the in-memory state is unchanged.
        try
        {
            string tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(this, options));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e) { Log.Debug("save failed: " + e.Message); }
    }

    /// The transfers file. Under the self-test it points at a scratch file of its own so
    /// loading one never drags in the developer's real transfers, and saving one never
    /// writes into them.
    private static string FilePath => Path.Combine(Paths.Data,
        Environment.GetEnvironmentVariable("FENRORIA_SELFTEST") is not null
            && Environment.GetEnvironmentVariable("FENRORIA_HOME") is null
            ? "selftest-transfers.json" : "transfers.json");

    // The enum is stored as its on-disk string so a reordered enum cannot reinterpret a saved state.
    private static readonly JsonSerializerOptions options = MakeOptions();
    private static JsonSerializerOptions MakeOptions()
    {
        // This copies Json.Wire, so adding the enum converter leaves the shared options untouched.
        var wire = new JsonSerializerOptions(Json.Wire);
        // The file is written compactly even if the wire options indent.
        wire.WriteIndented = false;
        wire.Converters.Add(new JsonStringEnumConverter());
        return wire;
    }
}
}
