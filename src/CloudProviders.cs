using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Fenroria;

/// <summary>云服务提供者的短码与显示名。</summary>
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
    /// <summary>过期的绝对时刻（Unix 秒）。</summary>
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

/// <summary>上传到云端的一份密文副本。</summary>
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
    /// <summary>账户里已没有清单。</summary>
    public bool? deleted { get; set; }
    public bool? held { get; set; }
    public string? then { get; set; }
    /// <summary>这个空间落在谁的账户里 —— null 即发送者自己。</summary>
    public string? hostedBy { get; set; }
    public Dictionary<string, string>? slots { get; set; }
    public Dictionary<string, string>? slotLocs { get; set; }
    /// <summary>落在别人名下时的保留日数。</summary>
    public int? hostDays { get; set; }

    /// <summary>没有清单就等于从没上传过。</summary>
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

    // AES-GCM 的密文布局是「随机数 + 密文 + 16 字节标签」。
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

    /// <summary>文件按片加密后的总大小 —— 每片多出一份 Overhead。</summary>
    public static long SealedSize(long size, int piece) => size + (size + piece - 1) / piece * Overhead;

    public static (long offset, int length) Range(int i, long fileSize, int piece)
    {
        // Offsets assume every earlier piece is full: piece 4, size 10, i = 2 gives offset 64 and
        // length 2 + 28 = 30, ending at 94, the sealed size; i must stay below the piece count.
        int plainLength = (int)Math.Min(piece, fileSize - (long)i * piece);
        // 等宽布局：每片都是「满片 + 帽子」。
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

    /// <summary>null 表示点对点发送。sendMethod 是现行设置；没有它时按旧的 cloudFirst 翻译。</summary>
    public static CloudProvider? Method { get => Prefs.Get("sendMethod") is { } s ? CloudProviders.FromCode(s) : (Prefs.Get("cloudFirst") == "1" ? Preferred : (CloudProvider?)null); set => Prefs.Set("sendMethod", value?.Code() ?? "p2p"); }

    /// <summary>测试沙盒根。</summary>
    public static readonly string? TestDir = Environment.GetEnvironmentVariable("FENRORIA_CLOUD_TEST_DIR");
}

/// <summary>Dropbox 应用配置；运行时可用 dropboxAppKey 覆盖密钥。</summary>
static class DropboxConfig
{
    public const string BuiltInKey = "YOUR_DROPBOX_APP_KEY";
    public const int Port = 53689;     // OAuth 回调端口
    public static string AppKey => Prefs.Get("dropboxAppKey") ?? BuiltInKey;
    /// <summary>
    /// The loopback redirect must use the same port as the OAuth callback listener.
    /// </summary>
    public static string Redirect => $"http://127.0.0.1:{Port}/dropbox";
}

/// <summary>用户可见的云端失败 —— 只会带着给用户看的句子抛出。</summary>
public sealed class CloudException(string m, bool gone = false, bool full = false) : Exception(m)
{
    public bool Gone { get; } = gone;

    public bool Full { get; } = full;

    public static CloudException NoSpace() => new("there isn’t enough free space in the account", full: true);
}
