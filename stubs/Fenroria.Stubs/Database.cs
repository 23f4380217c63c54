// STAND-IN (see Server.cs): the Realtime Database — JSON read and written at any path ending in
// .json, a missing path reading null, ?auth= mapped to its user and the owner rules applied, and
// the event stream that says "put" on connect and after every change at or below the path.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Fenroria.Stubs;

public sealed partial class Server
{
    readonly JsonObject tree = new();
    readonly List<(string[] path, HttpListenerResponse stream)> streams = new();

    static string[] Segments(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();

    JsonNode? At(string[] path)
    {
        JsonNode? n = tree;
        foreach (var s in path) n = (n as JsonObject)?[s];
        return n;
    }

    void Set(string[] path, JsonNode? value)
    {
        var parents = new List<JsonObject> { tree };
        foreach (var s in path[..^1])
        {
            if (parents[^1][s] is not JsonObject next) { next = new JsonObject(); parents[^1][s] = next; }
            parents.Add(next);
        }
        if (value is null or JsonObject { Count: 0 }) parents[^1].Remove(path[^1]);
        else parents[^1][path[^1]] = value;
        // As in the real database, an object left empty is no longer there.
        for (var i = parents.Count - 1; i > 0 && parents[i].Count == 0; i--) parents[i - 1].Remove(path[i - 1]);
    }

    /// <summary>The owner rules: links are read by anyone and written by their owner; an inbox and a callback box are read by their owner and pushed to by anyone signed in.</summary>
    static bool Allowed(string method, string[] p, (string uid, string email)? who, JsonNode? existing, JsonNode? incoming)
    {
        if (who?.uid == "*") return true;
        if (p.Length < 2) return false;
        var uid = who?.uid;
        var push = method == "POST" && p.Length == 2;
        switch (p[0])
        {
            case "links":
                if (method == "GET") return p.Length == 2;
                var owner = existing?["owner"]?.GetValue<string>();
                return uid != null && p.Length == 2 && (owner == null || owner == uid)
                       && (method == "DELETE" || (method == "PUT" && incoming?["owner"]?.GetValue<string>() == uid));
            case "fenroria_inbox":
                return push ? uid != null : method is "GET" or "DELETE" && who?.email.Replace('.', ',') == p[1];
            case "callbacks":
                return push ? uid != null : method is "GET" or "DELETE" && uid == p[1];
            default:
                return false;
        }
    }

    void Database(HttpListenerContext ctx, string rest)
    {
        if (!rest.EndsWith(".json")) { Reply(ctx, 404, "{\"error\":\"404 Not Found\"}"); return; }
        var path = Segments(rest[..^5]);
        var method = ctx.Request.HttpMethod;
        var who = Who(ctx.Request.QueryString["auth"]);
        var stream = method == "GET" && (ctx.Request.Headers["Accept"] ?? "").Contains("text/event-stream");
        var incoming = method is "PUT" or "POST" ? JsonBody(ctx) : null;
        lock (gate)
        {
            if (!Allowed(method, path, who, At(path), incoming))
            {
                if (!stream) { Reply(ctx, 401, "{\"error\" : \"Permission denied\"}"); return; }
                var denied = ctx.Response;
                denied.ContentType = "text/event-stream";
                var bytes = Encoding.UTF8.GetBytes("event: cancel\ndata: \"Permission denied\"\n\n");
                denied.OutputStream.Write(bytes);
                denied.Close();
                return;
            }
            switch (method)
            {
                case "GET" when stream:
                    var r = ctx.Response;
                    r.ContentType = "text/event-stream";
                    r.SendChunked = true;
                    streams.Add((path, r));
                    Put(r, path);
                    return;
                case "GET":
                    Reply(ctx, 200, At(path)?.DeepClone());
                    return;
                case "PUT":
                    Set(path, incoming?.DeepClone());
                    Reply(ctx, 200, incoming);
                    break;
                case "POST":
                    var key = DateTime.UtcNow.Ticks.ToString("x") + NewKey(6);
                    path = [.. path, key];
                    Set(path, incoming?.DeepClone());
                    Reply(ctx, 200, new JsonObject { ["name"] = key });
                    break;
                case "DELETE":
                    Set(path, null);
                    Reply(ctx, 200, "null");
                    break;
                default:
                    Reply(ctx, 405, "{\"error\":\"method not allowed\"}");
                    return;
            }
            // Every stream at or above the change hears of it.
            foreach (var (p, r) in streams.ToList())
                if (p.Length <= path.Length && p.SequenceEqual(path[..p.Length])) Put(r, p);
        }
    }

    void Put(HttpListenerResponse r, string[] path) =>
        Send(r, "event: put\ndata: " + new JsonObject { ["path"] = "/", ["data"] = At(path)?.DeepClone() }.ToJsonString() + "\n\n");

    void Send(HttpListenerResponse r, string text)
    {
        try
        {
            r.OutputStream.Write(Encoding.UTF8.GetBytes(text));
            r.OutputStream.Flush();
        }
        catch { streams.RemoveAll(s => s.stream == r); }
    }

    void KeepStreamsAlive()
    {
        lock (gate) foreach (var (_, r) in streams.ToList()) Send(r, "event: keep-alive\ndata: null\n\n");
    }
}
