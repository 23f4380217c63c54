using System.Linq;
using System.Net.Http;

namespace Fenroria;

/// <summary>The inbox: files sent straight to an email address.
/// Kept at fenroria_inbox/&lt;email key&gt;/&lt;id&gt;; an entry not collected within a month lapses.</summary>
public sealed class InboxItem
{
    public string link { get; set; } = "";
    public string from { get; set; } = "";      // the sender
    public string project { get; set; } = "";
    public string? company { get; set; }
    public string? details { get; set; }
    public long bytes { get; set; }
    public int files { get; set; }
    public double created { get; set; }
    public string? email { get; set; }
    public string? via { get; set; }
}

public static class Inbox
{
    public const string Root = "fenroria_inbox";

    public static string Key(string email)
    {
        // Lowercase, with dots turned into commas.
        string k = email.Trim().ToLowerInvariant().Replace(".", ",");
        var sb = new System.Text.StringBuilder();
        // ASCII letters and digits and -._~!$&'()*+,;=:@ stay as they are; the rest is percent-encoded byte by byte.
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(k))
        {
            char c = (char)b;
            // Every byte at or above 0x80 is percent-encoded on its own, so "é" becomes "%C3%A9";
            // '%' itself becomes "%25".
            bool literal = b < 0x80 && (char.IsAsciiLetterOrDigit(c) || "-._~!$&'()*+,;=:@".Contains(c));
            sb.Append(literal ? c.ToString() : $"%{b:X2}");
        }
        return sb.ToString();
    }

    public static async Task Post(InboxItem item, string email, string token) =>
        await Cloud.Request(HttpMethod.Post, $"{Root}/{Key(email)}", token, Json.Encode(item));

    /// <summary>Read the inbox, clearing out expired entries on the way. Null on failure.</summary>
    public static async Task<List<(string id, InboxItem item)>?> Pending(string email, string token)
    {
        string k = Key(email);
        Dictionary<string, InboxItem>? items;
        try
        {
            var data = await Cloud.Request(HttpMethod.Get, $"{Root}/{k}", token);
            items = Json.Decode<Dictionary<string, InboxItem>>(data);
        }
        catch (HttpRequestException)
        {
            return null;                                 // a real failure: callers must not take it for an empty inbox
        }
        catch { return new List<(string, InboxItem)>(); }
        if (items == null) return new List<(string, InboxItem)>();
        // Thirty days in seconds: 30 × 86,400 = 2,592,000.
        double monthAgo = Time.Now - 30 * 86400;
        // Deletes run over a snapshot; a failed delete is ignored, and the item is still left out
        // of the result.
        foreach (var kv in items.Where(p => p.Value.created <= monthAgo).ToList())
            try { await Cloud.Request(HttpMethod.Delete, $"{Root}/{k}/{kv.Key}", token); } catch { }
        return items.Where(p => p.Value.created > monthAgo).OrderBy(p => p.Value.created).Select(p => (p.Key, p.Value)).ToList();
    }

    const int SeenCap = 1000;
    public static HashSet<string> Seen
    {
        get => Prefs.GetList("inboxSeen").ToHashSet();
        // Keeps the last 1000 ids in sorted order, not the 1000 most recently seen.
        set => Prefs.SetList("inboxSeen", value.OrderBy(x => x).TakeLast(SeenCap).ToList());
    }
}
