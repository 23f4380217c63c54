/*
 * Makes and reads short link IDs. NewID draws twelve random Alphabet characters, Pretty groups
 * them in fours for the app and web addresses, and IdIn recovers the bare ID from pasted text.
 * Publish stores an Entry carrying the payload's code at links/<id>, Remove deletes it, and Lookup
 * rebuilds the LinkPayload from that code.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Fenroria;

/// <summary>Short links: their IDs, app and web addresses, and their record in the cloud.</summary>
public static class Links
{
    public const string Scheme = "fenroria://get/";
    public static string WebBase => Prefs.Get("webBase") ?? "https://links.example/get/";
    /// <summary>
    /// 31 symbols: the digits 2–9 and the uppercase letters without I, L and O.
    /// </summary>
    const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    public static string NewID()
    {
        var sb = new System.Text.StringBuilder(12);
        for (int i = 0; i < 12; i++) sb.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        return sb.ToString();
    }

    public static string Pretty(string id)
    {
        var list = new List<string>();
        // A twelve-character ID becomes, for example, ABCD-EFGH-JKMN.
        for (int i = 0; i < id.Length; i += 4) list.Add(id.Substring(i, Math.Min(4, id.Length - i)));
        return string.Join("-", list);
    }

    public static string AppURL(string id) => Scheme + Pretty(id);
    public static string WebURL(string id) => WebBase + Pretty(id);

    static string? Clean(string s)
    {
        // Uppercases the text, then drops hyphens, spaces and the Unicode dash variants, so
        // abcd-efgh-jkmn yields ABCDEFGHJKMN. A result that is not twelve long, or that holds a
        // character outside Alphabet, gives null.
        string str = new string(s.ToUpperInvariant().Where(ch => !"- ‐‑–—".Contains(ch)).ToArray());
        return str.Length == 12 && str.All(ch => Alphabet.Contains(ch)) ? str : null;
    }

    /// <summary>
    /// The zero-width lookahead lets candidates overlap; it accepts any letter, leaving Clean to
    /// reject I, L and O.
    /// </summary>
    static readonly Regex Embedded = new(@"(?<![A-Za-z0-9])(?=([A-Za-z2-9]{4}[- ]?[A-Za-z2-9]{4}[- ]?[A-Za-z2-9]{4})(?![A-Za-z0-9]))");

    /// <summary>Fish a short link's ID out of a piece of text. It lives in emails, chats and documents, or is the code itself.</summary>
    public static string? IdIn(string text)
    {
        var s = text.Trim();
        var i = s.IndexOf("/get/", StringComparison.OrdinalIgnoreCase);
        if (i >= 0)
        {
            s = s[(i + 5)..];
            // Cuts the ID at the first query, fragment, path, whitespace, quote or bracket
            // character.
            var cut = s.IndexOfAny("?#/ \n\t<>\"')],;".ToCharArray());
            if (cut >= 0) s = s[..cut];
            try { s = Uri.UnescapeDataString(s); } catch { }
        }
        if (Clean(s) is string whole) return whole;
        // Falls back to scanning the untrimmed original text.
        foreach (Match m in Embedded.Matches(text))
            if (Clean(m.Groups[1].Value) is string id) return id;
        return null;
    }

    public sealed class Entry
    {
        public string owner { get; set; } = "";     // the owner's account
        public string code { get; set; } = "";
        public string from { get; set; } = "";
        public string title { get; set; } = "";
        public double updated { get; set; }
        public string? app { get; set; }
    }

    public static async Task Publish(string id, LinkPayload payload, string uid, string token)
    {
        var entry = new Entry { owner = uid, code = payload.Code, from = payload.n, title = payload.j, updated = Time.Now, app = "fenroria" };
        await Cloud.Request(HttpMethod.Put, $"links/{id}", token, Json.Encode(entry));
    }

    public static async Task Remove(string id, string token)
    {
        try { await Cloud.Request(HttpMethod.Delete, $"links/{id}", token); } catch { }
    }

    public enum LookupResult { Found, Expired, Offline }

    public static async Task<(LookupResult, LinkPayload?)> Lookup(string id)
    {
        try
        {
            var resp = await Cloud.Http.GetAsync(Cloud.Url($"links/{id}"));
            // Any status other than 200, a missing record included, is reported as Offline.
            if (resp.StatusCode != System.Net.HttpStatusCode.OK) return (LookupResult.Offline, null);
            var entry = Json.Decode<Entry>(await resp.Content.ReadAsByteArrayAsync());
            var payload = entry == null ? null : LinkPayload.FromCode(entry.code);
            return payload == null ? (LookupResult.Expired, null) : (LookupResult.Found, payload);
        }
        catch { return (LookupResult.Offline, null); }
    }
}
