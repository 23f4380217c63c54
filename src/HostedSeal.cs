using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Fenroria
{
    /// <summary>
    /// The seal that keeps a hosted drop's details off the server: AES-GCM under a key
    /// the server never holds.
    /// </summary>
    public static class HostedSeal
    {
        /// <summary>
        /// This is bound into every tag. Any value sealed under a different string fails to open,
        /// so changing it orphans everything already sealed.
        /// </summary>
        static readonly byte[] Aad = Encoding.UTF8.GetBytes("fenroria-hosted");

        /// <summary>Seal a value as the wire format: base64(nonce ‖ ciphertext ‖ tag).</summary>
        public static string Seal<T>(T value, byte[] key)
        {
            var data = Json.Encode(value);
            // A fresh 12-byte random nonce for each seal; reusing a nonce under the same key
            // breaks GCM.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var ct = new byte[data.Length];
            var tag = new byte[16];
            // AesGcm rejects keys that aren't 16, 24 or 32 bytes; the tag is always 16 bytes.
            using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, data, ct, tag, Aad);
            // Worked example: 100 bytes of JSON becomes 12 + 100 + 16 = 128 bytes, which is 172
            // base64 characters.
            var raw = new byte[nonce.Length + ct.Length + tag.Length];
            var i = 0;
            foreach (var b in nonce) raw[i++] = b;
            foreach (var b in ct) raw[i++] = b;
            foreach (var b in tag) raw[i++] = b;
            return Convert.ToBase64String(raw);
        }

        /// <summary>Open one wire value, or null for anything not sealed under this key.</summary>
        public static T Open<T>(string text, byte[] key) where T : class
        {
            try
            {
                var raw = Convert.FromBase64String(text);
                // Anything under 28 bytes can't hold a nonce and a tag; exactly 28 bytes is an
                // empty plaintext.
                if (raw.Length < 12 + 16) return null;
                var data = new byte[raw.Length - 12 - 16];
                using (var gcm = new AesGcm(key, 16))
                    gcm.Decrypt(raw.AsSpan(0, 12), raw.AsSpan(12, data.Length), raw.AsSpan(^16), data, Aad);
                return Json.Decode<T>(data);
            }
            catch { return null; }
        }
    }
}
