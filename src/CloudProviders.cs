using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Fenroria;

/// <summary>The cloud providers' short codes and display names.</summary>
public static class CloudProviders
{
    /// <summary>
    /// Code and FromCode must stay inverse; every provider other than google and dropbox encodes as
    /// "t", and an unknown code gives null.
    /// </summary>
    public static string Code(this CloudProvider p) => p switch { CloudProvider.google => "g", CloudProvider.dropbox => "d", _ => "t" };
    public static CloudProvider? FromCode(string? c) => c switch { "g" => CloudProvider.google, "d" => CloudProvider.dropbox, "t" => CloudProvider.test, _ => null };
    public static string Title(this CloudProvider p) => p switch { CloudProvider.google => "Google Drive", CloudProvider.dropbox => "Dropbox", _ => "Test Cloud" };
}

public sealed class CloudInfo
{
    /// <summary>When it expires, in Unix seconds.</summary>
    public double x { get; set; }
    [JsonIgnore]
    public CloudProvider? Provider => CloudProviders.FromCode(v);
    [JsonIgnore]
    public bool Expired => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 > x;
    public string v { get; set; } = "";
    public string m { get; set; } = "";
    public int z { get; set; }
    public bool? a { get; set; }
}

public sealed class CloudManifest
{
    public ManifestHeader header { get; set; } = new();
    public List<string> files { get; set; } = new();
    /// <summary>
    /// parts and y are left out of the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<List<string>>? parts { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? y { get; set; }
}

/// <summary>An encrypted copy uploaded to the cloud.</summary>
public sealed class CloudCopy
{
    public CloudProvider provider { get; set; }
    public int pieceSize { get; set; }
    public string? folder { get; set; }
    public List<List<string>>? parts { get; set; }
    public List<string> files { get; set; } = new();
    public string? manifest { get; set; }
    public long uploadedBytes { get; set; }
    public DateTime? uploadedAt { get; set; }
    public string? problem { get; set; }
    /// <summary>The manifest is no longer in the account.</summary>
    public bool? deleted { get; set; }
    public bool? held { get; set; }
    public string? then { get; set; }
    /// <summary>Whose account the copy lives in; null is the sender's own.</summary>
    public string? hostedBy { get; set; }
    public Dictionary<string, string>? slots { get; set; }
    public Dictionary<string, string>? slotLocs { get; set; }
    /// <summary>How many days it is kept when it lives in someone else's account.</summary>
    public int? hostDays { get; set; }

    /// <summary>Without a manifest it counts as never uploaded.</summary>
    [JsonIgnore]
    public bool Ready => uploadedAt != null && manifest != null && deleted != true;

    [JsonIgnore]
    public string Place => hostedBy == null ? provider.Title() : hostedBy + "’s " + provider.Title();

    /// <summary>
    /// Null when never uploaded.
    /// </summary>
    public DateTime? Expires(int keepDays) => uploadedAt?.AddDays(keepDays);
}

public static class CloudSeal
{
    public static readonly byte[] ManifestAad = Encoding.UTF8.GetBytes("fenroria-cloud:manifest");
    /// <summary>
    /// The AAD ties each ciphertext to its file and piece index, so a piece moved to another slot
    /// fails to open; the manifest has its own label.
    /// </summary>
    public static byte[] Aad(int file, int piece) => Encoding.UTF8.GetBytes($"fenroria-cloud:{file}:{piece}");

    // AES-GCM's sealed layout is nonce + ciphertext + 16-byte tag.
    public const int Overhead = 28;

    public static byte[] Seal(ReadOnlySpan<byte> plain, byte[] key, byte[] aad)
    {
        var box = new byte[Overhead + plain.Length];
        RandomNumberGenerator.Fill(box.AsSpan(0, 12));
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(box.AsSpan(0, 12), plain, box.AsSpan(12, plain.Length), box.AsSpan(12 + plain.Length, 16), aad);
        return box;
    }

    public static byte[]? Open(byte[] sealedBox, byte[] key, byte[] aad)
    {
        // Anything shorter can't hold a nonce and a tag; every failure, including a bad key or
        // tag, gives null, never an exception.
        if (sealedBox.Length < Overhead) return null;
        var plain = new byte[sealedBox.Length - Overhead];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(sealedBox.AsSpan(0, 12), sealedBox.AsSpan(12, plain.Length), sealedBox.AsSpan(12 + plain.Length, 16), plain, aad);
            return plain;
        }
        catch { return null; }
    }

    /// <summary>A file's total size once sealed piece by piece: each piece adds one Overhead.</summary>
    public static long SealedSize(long size, int piece) => size + (size + piece - 1) / piece * Overhead;

    public static (long offset, int length) Range(int i, long fileSize, int piece)
    {
        // Offsets assume every earlier piece is full: piece 4, size 10, i = 2 gives offset 64 and
        // length 2 + 28 = 30, ending at 94, the sealed size; i must stay below the piece count.
        int plainLength = (int)Math.Min(piece, fileSize - (long)i * piece);
        // Fixed-width layout: every piece takes a full piece plus its Overhead.
        return ((long)i * (piece + Overhead), plainLength + Overhead);
    }
}

public static class CloudPrefs
{
    public static CloudProvider Preferred { get => CloudProviders.FromCode(Prefs.Get("cloudProvider")) ?? CloudProvider.google; set => Prefs.Set("cloudProvider", value.Code()); }

    /// <summary>
    /// Reads 15 when the value is missing, unparsable or not positive; writes are clamped to 1–365.
    /// </summary>
    public static int KeepDays { get => int.TryParse(Prefs.Get("cloudKeepDays"), out var d) && d > 0 ? d : 15; set => Prefs.Set("cloudKeepDays", Math.Clamp(value, 1, 365).ToString()); }

    /// <summary>Null means peer to peer. sendMethod is the current setting; without it, the older cloudFirst is read instead.</summary>
    public static CloudProvider? Method { get => Prefs.Get("sendMethod") is { } s ? CloudProviders.FromCode(s) : (Prefs.Get("cloudFirst") == "1" ? Preferred : (CloudProvider?)null); set => Prefs.Set("sendMethod", value?.Code() ?? "p2p"); }

    /// <summary>The test cloud's root folder.</summary>
    public static readonly string? TestDir = Environment.GetEnvironmentVariable("FENRORIA_CLOUD_TEST_DIR");
}

/// <summary>The Dropbox app's settings; the dropboxAppKey setting overrides its key at run time.</summary>
static class DropboxConfig
{
    public const string BuiltInKey = "YOUR_DROPBOX_APP_KEY";
    public const int Port = 53689;     // the OAuth callback port
    public static string AppKey => Prefs.Get("dropboxAppKey") ?? BuiltInKey;
    /// <summary>
    /// The loopback redirect must use the same port as the OAuth callback listener.
    /// </summary>
    public static string Redirect => $"http://127.0.0.1:{Port}/dropbox";
}

/// <summary>A cloud failure the user sees: only ever thrown with a sentence meant for them.</summary>
public sealed class CloudException(string m, bool gone = false, bool full = false) : Exception(m)
{
    public bool Gone { get; } = gone;

    public bool Full { get; } = full;

    public static CloudException NoSpace() => new("there isn’t enough free space in the account", full: true);
}
