// STAND-IN, not part of Fenroria: one small local server that takes the place of the outside
// services the program talks to, which can't be reached here — the sign-in service and its token
// renewal (Firebase Auth's REST interface), the Realtime Database (REST and its event stream), the
// update site, and Google Drive and Dropbox with their OAuth. It serves on 127.0.0.1 only, keeps
// its state in memory and the cloud files in a folder. Point the program at it with its prefs:
//   databaseURL = http://127.0.0.1:PORT/db       authBase = http://127.0.0.1:PORT/v1/
//   tokenURL    = http://127.0.0.1:PORT/token    webBase  = http://127.0.0.1:PORT/site/get/
//   cloudBase   = http://127.0.0.1:PORT/cloud
// Usage: dotnet run --project stubs/Fenroria.Stubs -- PORT DATA-FOLDER [SITE-FOLDER] [--user EMAIL] [--quota BYTES]
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Fenroria.Stubs;

public sealed partial class Server : IDisposable
{
    public readonly int Port;
    public readonly string Data;
    readonly string? site;
    /// <summary>Who signs in at the Google and Dropbox consent pages, and how much each cloud account holds.</summary>
    public string CloudUser = "person@example.com";
    public long Quota = 15L * 1024 * 1024 * 1024;
    readonly HttpListener listener = new();
    readonly object gate = new();
    readonly Timer keepAlive;

    public string Base => $"http://127.0.0.1:{Port}";

    public Server(int port, string data, string? site = null)
    {
        Port = port; Data = data; this.site = site;
        Directory.CreateDirectory(data);
        listener.Prefixes.Add(Base + "/");
        listener.Start();
        keepAlive = new Timer(_ => KeepStreamsAlive(), null, 30_000, 30_000);
        _ = Task.Run(Loop);
    }

    public static void Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: PORT DATA-FOLDER [SITE-FOLDER] [--user EMAIL] [--quota BYTES]"); Environment.Exit(2); }
        var rest = args.Skip(2).ToList();
        string? Option(string name) { var i = rest.IndexOf(name); if (i < 0 || i + 1 >= rest.Count) return null; var v = rest[i + 1]; rest.RemoveRange(i, 2); return v; }
        var user = Option("--user"); var quota = Option("--quota");
        using var s = new Server(int.Parse(args[0]), args[1], rest.FirstOrDefault());
        if (user != null) s.CloudUser = user;
        if (quota != null) s.Quota = long.Parse(quota);
        Console.WriteLine($"stand-in serving on {s.Base}");
        Thread.Sleep(Timeout.Infinite);
    }

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        try
        {
            if (path.StartsWith("/db/")) Database(ctx, path[4..]);
            else if (path.StartsWith("/v1/accounts:") || path == "/token" || path == "/confirm" || path == "/reset") Accounts(ctx, path);
            else if (path.StartsWith("/cloud/")) Cloud(ctx, path[7..]);
            else if (path.StartsWith("/site/") && site != null && File.Exists(Path.Combine(site, path[6..])) && !path.Contains(".."))
                Reply(ctx, 200, File.ReadAllBytes(Path.Combine(site, path[6..])), "application/octet-stream");
            else Reply(ctx, 404, "{\"error\":\"not found\"}");
        }
        catch (Exception e)
        {
            try { Reply(ctx, 500, new JsonObject { ["error"] = e.Message }.ToJsonString()); } catch { }
        }
    }

    // ----- Helpers ---------------------------------------------------------------------------

    static byte[] Body(HttpListenerContext ctx)
    {
        var ms = new MemoryStream();
        ctx.Request.InputStream.CopyTo(ms);
        return ms.ToArray();
    }

    static JsonNode? JsonBody(HttpListenerContext ctx)
    {
        try { return JsonNode.Parse(Body(ctx)); } catch { return null; }
    }

    static Dictionary<string, string> Form(HttpListenerContext ctx) =>
        Encoding.UTF8.GetString(Body(ctx)).Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')),
                p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");

    static void Reply(HttpListenerContext ctx, int status, string body, string type = "application/json") =>
        Reply(ctx, status, Encoding.UTF8.GetBytes(body), type);

    static void Reply(HttpListenerContext ctx, int status, byte[] body, string type)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }

    static void Reply(HttpListenerContext ctx, int status, JsonNode? body) => Reply(ctx, status, body?.ToJsonString() ?? "null");

    /// <summary>A file's bytes, or the stretch a Range header asks for (206).</summary>
    static void Content(HttpListenerContext ctx, string file)
    {
        var all = File.ReadAllBytes(file);
        var range = ctx.Request.Headers["Range"];
        if (range is { } r && r.StartsWith("bytes=") && r[6..].Split('-') is [var a, var b] && long.TryParse(a, out var from))
        {
            var to = long.TryParse(b, out var end) ? Math.Min(end, all.Length - 1) : all.Length - 1;
            if (from >= all.Length) { Reply(ctx, 416, ""); return; }
            ctx.Response.AddHeader("Content-Range", $"bytes {from}-{to}/{all.Length}");
            Reply(ctx, 206, all[(int)from..(int)(to + 1)], "application/octet-stream");
            return;
        }
        Reply(ctx, 200, all, "application/octet-stream");
    }

    static string NewKey(int n = 20) =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(n)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public void Dispose()
    {
        keepAlive.Dispose();
        try { listener.Stop(); listener.Close(); } catch { }
    }
}
