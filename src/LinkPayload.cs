using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Fenroria;

// The connection code: one self-contained line that says who sent, where to send, what to call it,
// what it costs, and what's needed to get in.
//
// The fields are short single letters because they are the wire's names.
public sealed class LinkPayload
{
    /// <summary>
    /// t and s together are what Crypto derives the wire keys from.
    /// </summary>
    public Guid t { get; set; }
    public ushort p { get; set; }
    public ushort? q { get; set; }           // alternate port, if allowed
    public string s { get; set; } = "";      // secret, base64url
    // "ws" or "bonjour" = a service of this kind; anything else, the address to send to
    public string u { get; set; }
    public Guid? d { get; set; }             // sender's id — remembered by the receiving side, kept through changes
    public string n { get; set; } = "";      // name the sender shows
    public List<string> h { get; set; } = new();  // all sender addresses — shown so the menu on the other end can match
    public string c { get; set; } = "";      // what this connection costs: "" free, or "meter"
    public string j { get; set; } = "";      // ... the meter's name, e.g. "iPhone"
    public long? b { get; set; }             // ... bytes the meter had left when the code was made
    public int? f { get; set; }              // ... that whole pot, the day it was made
    public string k { get; set; }            // ... when it was made (UTC); "" = it doesn't run out
    public bool? rw { get; set; }            // the editable copy — safe to open in an editing sender without adopting
    public CloudInfo o { get; set; }         // the cloud the sender is in: project, the sender's uid, its name

    // where this line came from: "account" is the Save / Copy code button, "memory" is the laptop's
    // own copy (sessions.json), "esp" is the ESP32 sketch's copy. Written by whatever made the line;
    // something made with old source has no source and reads as it always did.
    public string r { get; set; }

    /// <summary>
    /// The computed properties are left out of the JSON so they don't encode themselves.
    /// </summary>
    [JsonIgnore]
    public string Code
    {
        get
        {
            // base64url: no + / = in it, so no URL-unsafe bytes sneak in
            var bytes = Json.Encode(this);
            // For example, Base64 "ab+/cd==" becomes "dl1:ab-_cd".
            return "dl1:" + Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
    }

    public static LinkPayload FromCode(string code)
    {
        var s = code.Trim();
        if (!s.StartsWith("dl1:")) return null;
        // The standard alphabet and padding are restored. For example, a length of 6 gains "==" to
        // reach 8. A malformed length makes FromBase64String throw, which gives null.
        s = s[4..].Replace('-', '+').Replace('_', '/');
        while (s.Length % 4 != 0) s += '=';
        try
        {
            var p = Json.Decode<LinkPayload>(Convert.FromBase64String(s));
            // An explicit JSON null overrides the defaults, so these fields are checked. t and p
            // can't be null.
            return p == null || p.s == null || p.n == null || p.j == null || p.h == null ? null : p;
        }
        catch { return null; }
    }

    [JsonIgnore]
    public WireCrypto Crypto
    {
        get { return WireCrypto.FromSecret(t, s); }
    }

    /// Same connection on the same terms — what "this code is already paired" means. Exact match on
    /// purpose: a change of terms should say so rather than save in silence, so the comparison is
    /// the whole line, word for word.
    public bool SameAs(LinkPayload o) => Code == o.Code;
}
