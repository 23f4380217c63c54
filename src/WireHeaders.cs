using System.Text.Json.Serialization;

namespace Fenroria;

// --- Wire messages (JSON) ---

public sealed class HelloHeader
{
    /// <summary>
    /// The property names are the JSON keys on the wire, so renaming one changes the format the
    /// other side reads.
    /// </summary>
    public string name { get; set; } = "";
    public Guid receiverID { get; set; }
    public int version { get; set; } = 1;
    public string? email { get; set; }
}

public sealed class FileEntry
{
    public int index { get; set; }
    public long size { get; set; }
    public string path { get; set; } = ""; // relative, '/' separators, "name/file" for folders
    /// <summary>
    /// This is the last segment of path: "Reports/q3.pdf" gives "q3.pdf", and a path ending in '/'
    /// gives "".
    /// </summary>
    [JsonIgnore] public string Name => path.Split('/').LastOrDefault() ?? path;
}

public sealed class ManifestHeader
{
    public Guid transferID { get; set; }
    public string fromName { get; set; } = "";
    public string? fromEmail { get; set; }
    public string company { get; set; } = "";
    public string project { get; set; } = "";
    public string details { get; set; } = "";
    public DateTime created { get; set; }
    public List<FileEntry> files { get; set; } = new();
    /// <summary>
    /// System.Text.Json sends a byte array as a base64 string.
    /// </summary>
    public byte[]? logo { get; set; }
    /// <summary>
    /// Computed from the entries and never sent, so it can't disagree with them.
    /// </summary>
    [JsonIgnore] public long TotalBytes => files.Sum(f => f.size);
}

public sealed class QueuedHeader
{
    public int position { get; set; }
    public string? current { get; set; }
}

public sealed class RequestHeader
{
    public int file { get; set; }
    public List<int> indices { get; set; } = new();
    public int pieceSize { get; set; }
}

public sealed class PieceHeader
{
    public int file { get; set; }
    public int index { get; set; }
}

public sealed class ProgressHeader
{
    public long receivedBytes { get; set; }
    public long totalBytes { get; set; }
    public int filesDone { get; set; }
    public int filesTotal { get; set; }
    public double? bytesPerSecond { get; set; }
}

public sealed class StoppedHeader
{
    public bool bySender { get; set; }
    public string? name { get; set; }

    /// <summary>True when the sender ended it so a fix can be applied and it resume.</summary>
    public bool? paused { get; set; }
}

public sealed class PingHeader
{
    /// <summary>A transfer wakes a sleeping laptop and brings it to the front, so asking
    /// which machines are there has to be able to avoid it.</summary>
    public bool bulk { get; set; }

    /// <summary>Who asked. Anyone can reach a ping on a shared network, and for a bulk
    /// one the reply names where every receiver lives, so the client asked has to be on
    /// the sender's list.</summary>
    public Guid? receiverID { get; set; }
}
