using System.Linq;
using System.Net.Http;

namespace Fenroria;

/// <summary>站内信箱 —— 把文件直接寄到一个邮箱。
/// 存在 fenroria_inbox/&lt;邮箱键&gt;/&lt;编号&gt;；一个月还没收的作废。</summary>
public sealed class InboxItem
{
    public string link { get; set; } = "";
    public string from { get; set; } = "";      // 发件人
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
        // 小写、点换逗号。
        string k = email.Trim().ToLowerInvariant().Replace(".", ",");
        var sb = new System.Text.StringBuilder();
        // ASCII 字母数字与 -._~!$&'()*+,;=:@ 原样，其余逐字节百分号编码。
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

    /// <summary>读邮箱；顺手清掉过期的。失败返回 null。</summary>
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
            return null;                                 // 真失败 —— 调用方不许把它当「邮箱为空」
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
