using System.Text.Json.Serialization;

namespace Fenroria;

// The connection code: one self-contained line that says who sent, where to reach them, what to call
// it, how big it is, and what's needed to get in.
//
// The fields are short single letters because they are the wire's names.
public sealed class LinkPayload
{
    /// <summary>
    /// t and s together are what Crypto derives the wire keys from.
    /// </summary>
    public Guid t { get; set; }
    public ushort p { get; set; }            // the port the sender listens on
    public ushort? q { get; set; }           // the port the router opened for it, for public addresses
    public string s { get; set; } = "";      // secret, base64
    // the owner's account, asked to call back when the sender can't be reached; null when not signed in
    public string u { get; set; }
    public Guid? d { get; set; }             // the install ID of the computer that made it
    public string n { get; set; } = "";      // name the sender shows
    public List<string> h { get; set; } = new();  // every address the sender can be dialled at
    public string c { get; set; } = "";      // the sender's company
    public string j { get; set; } = "";      // the project, or the link's or folder's title
    public long? b { get; set; }             // total bytes
    public int? f { get; set; }              // file count
    public string k { get; set; }            // what it opens: null for a transfer, "sync", "drop" or "dropProject"
    public bool? rw { get; set; }            // a synced folder that both sides may change
    public CloudInfo o { get; set; }         // the cloud copy, when there is one

    // a receiving link's cloud (its provider code), where senders may upload first; null when it
    // takes no uploads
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
