/*
 * Defines the wire message, its JSON header shapes and its encrypted envelope. A message is a kind
 * byte, a header encoded with the shared wire options and a raw payload. WireCrypto lays a message
 * out as a plaintext frame and encrypts it with AES-GCM under a key hashed from a shared secret.
 * It then prefixes the length and transfer ID. Open reverses this and returns null for a short,
 * tampered or malformed body.
 */
using System.Security.Cryptography;
using System.Text;
using System.Buffers.Binary;
using System.Text.Json;

namespace Fenroria;

/// <summary>
/// Property names are lower case because the wire options apply no naming policy, so these C# names
/// are the JSON keys.
/// </summary>
public sealed class DialBackHeader
{
    public int count { get; set; }
    public List<string> hosts { get; set; } = [];
    public ushort port { get; set; }
}

public sealed class ErrorHeader
{
    public string message { get; set; } = "";
}

public sealed class EmptyHeader { }

public sealed class DropOfferHeader
{
    public string code { get; set; } = "";
    public string? linkID { get; set; }
    public string from { get; set; } = "";
    public string project { get; set; } = "";
    public long bytes { get; set; }
    public int files { get; set; }
}

public sealed class DropAckHeader
{
    public bool ok { get; set; }
    public string? message { get; set; }
}

/// <summary>
/// Header and Payload are memory views; Parse makes them slices of the decrypted buffer rather than
/// copies.
/// </summary>
public sealed class WireMessage(WireKind kind, ReadOnlyMemory<byte> header,
    ReadOnlyMemory<byte> payload = default)
{
    public WireKind Kind = kind;
    public ReadOnlyMemory<byte> Header = header;
    public ReadOnlyMemory<byte> Payload = payload;
    public static WireMessage Make<T>(WireKind kind, T header, ReadOnlyMemory<byte> payload = default) =>
        new(kind, Json.Encode(header), payload);
    public T? Decode<T>() where T : class
    {
        try { return JsonSerializer.Deserialize<T>(Header.Span, Json.Wire); }
        catch { return null; }
    }

    // --- Plaintext framing: [kind:1][header_len:4][header JSON][payload raw] ---
    public int PlainLength => 5 + Header.Length + Payload.Length;
    /// <summary>
    /// into must hold at least PlainLength bytes. A 10-byte header and a 100-byte payload need 115
    /// bytes, with the header at 5 to 14 and the payload from 15.
    /// </summary>
    public void WritePlain(Span<byte> into)
    {
        into[0] = (byte)Kind;
        BinaryPrimitives.WriteUInt32BigEndian(into.Slice(1, 4), (uint)Header.Length);
        Header.Span.CopyTo(into.Slice(5));
        Payload.Span.CopyTo(into.Slice(5 + Header.Length));
    }
    public static WireMessage? Parse(byte[] plain)
    {
        // Kinds outside 1 to 20 are rejected before the length is read.
        if (plain.Length < 5 || plain[0] is < 1 or > 20) return null;
        // The length is read as a long, so 5 + hl cannot overflow before the bounds check; a huge
        // length simply fails that check.
        long hl = BinaryPrimitives.ReadUInt32BigEndian(plain.AsSpan(1, 4));
        if (5 + hl > plain.Length) return null;
        int len = (int)hl;
        return new WireMessage((WireKind)plain[0], new ReadOnlyMemory<byte>(plain, 5, len),
            new ReadOnlyMemory<byte>(plain, 5 + len, plain.Length - 5 - len));
    }
}

/// Encrypted message envelope: [length:4 BE][transferID:16][nonce:12][ct][tag:16].
public sealed class WireCrypto(Guid transferID, byte[] key)
{
    public Guid TransferID { get; } = transferID;
    public byte[] Key { get; } = key;
    /// <summary>
    /// The secret must decode from Base64 to at least 16 bytes; invalid Base64 or a shorter secret
    /// gives null.
    /// </summary>
    public static WireCrypto? FromSecret(Guid transferID, string secretBase64)
    {
        try
        {
            var secret = Convert.FromBase64String(secretBase64);
            return secret.Length < 16 ? null : new WireCrypto(transferID, KeyFromSecret(secret));
        }
        catch { return null; }
    }
    public static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
    /// <summary>
    /// The key is SHA-256 over the UTF-8 salt followed by the raw secret, giving a 32-byte AES-256
    /// key that both ends derive the same way.
    /// </summary>
    public static byte[] KeyFromSecret(byte[] secret)
    {
        var salt = Encoding.UTF8.GetBytes("fenroria-transfer-v1");
        var input = new byte[salt.Length + secret.Length];
        salt.CopyTo(input, 0);
        secret.CopyTo(input, salt.Length);
        return SHA256.HashData(input);
    }
    public byte[] Seal(WireMessage m)
    {
        int plainLen = m.PlainLength;
        // The body length counts the transfer ID, nonce, ciphertext and tag, but not the 4-byte
        // prefix. A 115-byte frame gives bodyLen 159 and a 163-byte array.
        int bodyLen = 16 + 12 + plainLen + 16;
        var data = new byte[4 + bodyLen];
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(0, 4), (uint)bodyLen);
        TransferID.TryWriteBytes(data.AsSpan(4, 16), bigEndian: true, out _);
        var nonce = data.AsSpan(20, 12);
        // Each message gets a fresh random 12-byte nonce, stored in the output so Open can read it
        // back at offset 16 of the body.
        RandomNumberGenerator.Fill(nonce);
        var plain = new byte[plainLen];
        m.WritePlain(plain);
        using var gcm = new AesGcm(Key, 16);
        // The ciphertext starts at offset 32 and is as long as the plaintext, with the 16-byte tag
        // right after it.
        gcm.Encrypt(nonce, plain, data.AsSpan(32, plainLen), data.AsSpan(32 + plainLen, 16));
        return data;
    }
    /// Decrypt a body (everything after the length prefix). Null on any failure — a bad tag is
    /// not an error, it is evidence something tampered with the message.
    public WireMessage? Open(ReadOnlySpan<byte> body)
    {
        // The minimum body is 16 ID + 12 nonce + 5 frame + 16 tag = 49 bytes.
        if (body.Length < 16 + 12 + 5 + 16) return null;
        var nonce = body.Slice(16, 12);
        var ct = body.Slice(28, body.Length - 28 - 16);
        var tag = body.Slice(body.Length - 16, 16);
        var plain = new byte[ct.Length];
        try
        {
            using var gcm = new AesGcm(Key, 16);
            gcm.Decrypt(nonce, ct, tag, plain);
        }
        catch { return null; }
        // A frame that decrypts but fails Parse's checks also yields null.
        return WireMessage.Parse(plain);
    }
}

public sealed class FenroriaException(string m) : Exception(m);
