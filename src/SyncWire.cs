/*
 * Plain property types for the sync protocol: headers for hello, info, file list, piece request
 * and piece reply, plus SyncShare, which keeps one membership's settings and its local and remote
 * file pictures. FileState.Same is the comparison rule for two pictures of a file, and SyncShare
 * derives its crypto, link payload, pull permission and mode label from its stored fields on every
 * read.
 */
namespace Fenroria;

/// <summary>One file's state, for comparing a member's picture with mine.</summary>
public sealed class FileState
{
    public long size { get; set; }
    public double mtime { get; set; }

    /// <summary>
    /// Two missing states count as the same, but one missing never does; otherwise sizes must match
    /// exactly and mtimes must differ by under a second, so 1000.2 against 1000.9 matches while
    /// 1000.0 against 1001.0 does not.
    /// </summary>
    public static bool Same(FileState? a, FileState? b)
    {
        if (a == null && b == null) return true;
        return a != null && b != null && a.size == b.size && Math.Abs(a.mtime - b.mtime) < 1.0;
    }
}

public sealed class SyncHelloHeader
{
    public Guid peerID { get; set; }
    public string name { get; set; } = "";
    public string? email { get; set; }
}

public sealed class SyncInfoHeader
{
    public string name { get; set; } = "";
    public string hostName { get; set; } = "";
    public bool readWrite { get; set; }
    public string? company { get; set; }
}

public sealed class SyncListHeader
{
    public Dictionary<string, FileState> files { get; set; } = [];
}

public sealed class SyncGetHeader
{
    public string path { get; set; } = "";
    /// <summary>
    /// SyncWriter writes a piece at index times pieceSize, so index 3 with 65536-byte pieces starts
    /// at byte 196608.
    /// </summary>
    public int index { get; set; }
    public int pieceSize { get; set; }
    public FileState state { get; set; } = new();
}

public sealed class SyncPieceHeader
{
    public string path { get; set; } = "";
    public int index { get; set; }
    public bool ok { get; set; }
}

/// <summary>One sync membership, mine or shared with me.</summary>
public sealed class SyncShare
{
    public Guid id { get; set; }
    public string name { get; set; } = "";
    public string secret { get; set; } = "";
    public SyncRole role { get; set; }
    public bool readWrite { get; set; }
    public string hostName { get; set; } = "";
    public List<string> recipients { get; set; } = [];
    public string? linkID { get; set; }
    public string? code { get; set; }
    public string? folder { get; set; }
    public string? company { get; set; }
    public Guid? peerID { get; set; }
    public string? peerName { get; set; }
    public bool accepted { get; set; }
    public bool paused { get; set; }
    public DateTime? lastSynced { get; set; }
    public string? lastHost { get; set; }
    public DateTime created { get; set; } = DateTime.UtcNow;
    public Dictionary<string, FileState> local { get; set; } = [];
    public Dictionary<string, FileState> remote { get; set; } = [];

    /// <summary>
    /// Built anew from id and secret on each access.
    /// </summary>
    public WireCrypto Crypto => WireCrypto.FromSecret(id, secret);
    public LinkPayload? Payload => code != null ? LinkPayload.FromCode(code) : null;
    /// <summary>
    /// A guest may always pull; a host may pull only on a read-write share.
    /// </summary>
    public bool CanPull => role == SyncRole.guest || readWrite;
    /// <summary>
    /// readWrite is checked before role, so a read-write host and a read-write guest get the same
    /// label.
    /// </summary>
    public string ModeText => readWrite ? "Read & Write"
        : role == SyncRole.host ? "Read only (they get your changes)"
        : "Read only (you get their changes)";
}
