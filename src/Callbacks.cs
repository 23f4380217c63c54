/*
 * Passes callback requests through an account's mailbox: Post adds one, and Take removes and
 * returns those whose share GUID the mine predicate accepts. With TestDir set, the mailbox is a
 * folder of JSON files; otherwise it is the cloud path callbacks/<uid>, where Take also prunes
 * expired entries and sorts the rest by at. Failures come back as false or as an empty list rather
 * than as exceptions.
 */
using System.Linq;
using System.Net.Http;

namespace Fenroria;

/// <summary>Callback requests, delivered through the cloud.</summary>
public static class Callbacks
{
    public const string DoneMarker = "@done";

    /// <summary>
    /// Set only when Account.TestUID is non-null; otherwise both methods go to the cloud.
    /// </summary>
    public static readonly string? TestDir = Account.TestUID != null ? Environment.GetEnvironmentVariable("FENRORIA_CALLBACK_DIR") : null;

    public static async Task<bool> Post(CallbackRequest r, string ownerUID, string token)
    {
        if (TestDir is { } dir)
        {
            var box = Path.Combine(dir, ownerUID);
            Directory.CreateDirectory(box);
            Log.Debug("callback posted to " + ownerUID);
            try
            {
                // A fresh uppercase GUID name per request keeps separate posts in separate files.
                await File.WriteAllBytesAsync(Path.Combine(box, Guid.NewGuid().ToString().ToUpperInvariant() + ".json"), Json.Encode(r));
                return true;
            }
            catch { return false; }
        }
        try { await Cloud.Request(HttpMethod.Post, $"callbacks/{ownerUID}", token, Json.Encode(r)); return true; }
        catch { return false; }
    }

    /// <summary>Take the requests that belong to these shares, and clear out expired ones.</summary>
    public static async Task<List<CallbackRequest>> Take(string uid, string token, Func<Guid, bool> mine)
    {
        if (TestDir is { } dir)
        {
            var found = new List<CallbackRequest>();
            var box = Path.Combine(dir, uid);
            if (!Directory.Exists(box)) return found;
            foreach (var file in Directory.GetFiles(box, "*.json"))
            {
                CallbackRequest? req = null;
                try { req = Json.Decode<CallbackRequest>(await File.ReadAllBytesAsync(file)); } catch { }
                if (req != null && Guid.TryParse(req.share, out var g) && mine(g))
                {
                    try { File.Delete(file); } catch { }
                    found.Add(req);
                    req = null;
                }
            }
            return found;
        }
        Dictionary<string, CallbackRequest>? items;
        try
        {
            var data = await Cloud.Request(HttpMethod.Get, $"callbacks/{uid}", token);
            items = Json.Decode<Dictionary<string, CallbackRequest>>(data);
        }
        catch { return new List<CallbackRequest>(); }
        var taken = new List<CallbackRequest>();
        if (items == null) return taken;
        double now = Time.Now;
        foreach (var (key, r) in items)
        {
            bool ours = Guid.TryParse(r.share, out var g) && mine(g);
            // a "downloaded" note is kept for a year
            bool message = r.hosts.FirstOrDefault()?.StartsWith('@') == true;
            // Ages are in seconds. A first host equal to DoneMarker lasts 366 days, any other
            // first host starting with '@' lasts 7 days, and anything else lasts 300 seconds, so a
            // plain request posted 400 s ago is expired.
            bool expired = now - r.at > (r.hosts.FirstOrDefault() == DoneMarker ? 366 * 86400 : message ? 7 * 86400 : 300);
            if (ours || expired)
            {
                try { await Cloud.Request(HttpMethod.Delete, $"callbacks/{uid}/{key}", token); } catch { }
                // Every entry that is ours or expired is deleted, but a plain request of ours is
                // returned only if it is under 120 s old: one at 200 s is deleted without being
                // returned. Messages of ours are returned at any age.
                if (ours && (now - r.at < 120 || message)) taken.Add(r);
            }
        }
        return taken.OrderBy(s => s.at).ToList();
    }
}
