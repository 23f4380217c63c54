// STAND-IN (see Server.cs): Google Drive v3 and Dropbox v2, with their OAuth consent pages and
// token endpoints, under /cloud/<host>/…. The consent page signs in CloudUser at once and sends the
// browser back with a code; PKCE is checked when the code is exchanged. Files live on disk under
// DATA/google and DATA/dropbox, one tree per user, each user holding at most Quota bytes.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Fenroria.Stubs;

public sealed partial class Server
{
    sealed class GFile
    {
        public string Id = NewKey(12), Name = "", Owner = "", Parent = "";
        public bool Folder, Anyone;
    }

    readonly Dictionary<string, (string challenge, string redirect, string user)> codes = new();
    readonly Dictionary<string, string> accessTokens = new(), cloudRefresh = new();  // token → user
    readonly Dictionary<string, GFile> gfiles = new();
    readonly Dictionary<string, (string owner, string name, string parent, string file)> gsessions = new();
    readonly Dictionary<string, (string owner, string file)> dsessions = new();
    readonly Dictionary<string, (string owner, string path)> uploadLinks = new();
    readonly Dictionary<string, (string owner, string path)> sharedLinks = new();

    string GooglePath(string id) => Path.Combine(Data, "google", id);
    string DropboxRoot(string user) => Path.Combine(Data, "dropbox", user);
    string DropboxPath(string user, string path) => Path.Combine(DropboxRoot(user), path.TrimStart('/'));

    long Used(string user)
    {
        var google = gfiles.Values.Where(f => f.Owner == user && !f.Folder && File.Exists(GooglePath(f.Id))).Sum(f => new FileInfo(GooglePath(f.Id)).Length);
        var dropbox = Directory.Exists(DropboxRoot(user)) ? Directory.GetFiles(DropboxRoot(user), "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0;
        return google + dropbox;
    }

    static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    void Cloud(HttpListenerContext ctx, string rest)
    {
        var slash = rest.IndexOf('/');
        var (host, path) = (rest[..slash], rest[slash..]);
        var q = ctx.Request.QueryString;
        lock (gate)
        {
            // OAuth: consent, code and refresh exchange, revoke.
            if (path is "/o/oauth2/v2/auth" or "/oauth2/authorize")
            {
                var code = NewKey();
                codes[code] = (q["code_challenge"] ?? "", q["redirect_uri"] ?? "", CloudUser);
                ctx.Response.Redirect(q["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(q["state"] ?? ""));
                ctx.Response.Close();
                return;
            }
            if (path is "/token" or "/oauth2/token")
            {
                var f = Form(ctx);
                string? user = null;
                // The client ID and secret in the form are ignored here, while Google and Dropbox
                // reject an exchange from an unknown client.
                if (f.GetValueOrDefault("grant_type") == "authorization_code" && codes.Remove(f.GetValueOrDefault("code") ?? "", out var c)
                    && c.redirect == f.GetValueOrDefault("redirect_uri") && c.challenge == Challenge(f.GetValueOrDefault("code_verifier") ?? ""))
                    user = c.user;
                else if (f.GetValueOrDefault("grant_type") == "refresh_token") user = cloudRefresh.GetValueOrDefault(f.GetValueOrDefault("refresh_token") ?? "");
                if (user == null) { Reply(ctx, 400, "{\"error\":\"invalid_grant\"}"); return; }
                var access = NewKey();
                accessTokens[access] = user;
                // Access tokens never expire here, though expires_in says 3600; Google's stop
                // working after that many seconds.
                var reply = new JsonObject { ["access_token"] = access, ["expires_in"] = 3600, ["token_type"] = "bearer" };
                if (f["grant_type"] == "authorization_code") { var r = NewKey(); cloudRefresh[r] = user; reply["refresh_token"] = r; }
                Reply(ctx, 200, reply);
                return;
            }
            if (path == "/revoke") { cloudRefresh.Remove(Form(ctx).GetValueOrDefault("token") ?? ""); Reply(ctx, 200, "{}"); return; }

            var bearer = ctx.Request.Headers["Authorization"]?.Replace("Bearer ", "");
            var me = bearer != null ? accessTokens.GetValueOrDefault(bearer) : null;
            if (path == "/2/auth/token/revoke" && bearer != null) { accessTokens.Remove(bearer); Reply(ctx, 200, "null"); return; }
            if (host == "www.googleapis.com") Google(ctx, path, me);
            else Dropbox(ctx, host, path, me);
        }
    }

    static void GoogleError(HttpListenerContext ctx, int status, string reason, string message) =>
        Reply(ctx, status, new JsonObject { ["error"] = new JsonObject
        {
            ["code"] = status, ["message"] = message, ["errors"] = new JsonArray(new JsonObject { ["reason"] = reason }),
        } });

    void Google(HttpListenerContext ctx, string path, string? me)
    {
        var q = ctx.Request.QueryString;
        var method = ctx.Request.HttpMethod;
        // An upload session's address is its own credential.
        if (path == "/upload/drive/v3/files" && q["upload_id"] is { } sid)
        {
            if (!gsessions.TryGetValue(sid, out var s)) { GoogleError(ctx, 404, "notFound", "Upload session not found"); return; }
            var body = Body(ctx);
            // Without Content-Range, the body is the whole file in one request.
            var range = (ctx.Request.Headers["Content-Range"] ?? $"bytes 0-{body.Length - 1}/{body.Length}").Replace("bytes ", "").Split('/');
            var total = long.Parse(range[1]);
            var have = File.Exists(s.file) ? new FileInfo(s.file).Length : 0;
            if (range[0] != "*")
            {
                // Chunks of any size are accepted here; Drive requires every chunk but the last to
                // be a multiple of 256 KiB.
                var from = long.Parse(range[0].Split('-')[0]);
                var fresh = body.AsSpan((int)Math.Min(body.Length, Math.Max(0, have - from)));
                if (Used(s.owner) + fresh.Length > Quota) { GoogleError(ctx, 403, "storageQuotaExceeded", "The user's Drive storage quota has been exceeded."); return; }
                using (var f = new FileStream(s.file, FileMode.Append)) f.Write(fresh);
                have += fresh.Length;
            }
            if (have < total)
            {
                if (have > 0) ctx.Response.AddHeader("Range", $"bytes=0-{have - 1}");
                Reply(ctx, 308, "");
                return;
            }
            var made = new GFile { Name = s.name, Owner = s.owner, Parent = s.parent };
            gfiles[made.Id] = made;
            File.Move(s.file, GooglePath(made.Id));
            gsessions.Remove(sid);
            Reply(ctx, 200, new JsonObject { ["id"] = made.Id });
            return;
        }
        var fileId = path.StartsWith("/drive/v3/files/") ? path["/drive/v3/files/".Length..].Split('/')[0] : null;
        var file = fileId != null ? gfiles.GetValueOrDefault(fileId) : null;
        // Anyone may read what is shared with anyone, by the app's key; everything else is its owner's.
        if (path.EndsWith("/" + fileId) && q["alt"] == "media" && file is { Anyone: true, Folder: false } && me == null)
        { Content(ctx, GooglePath(file.Id)); return; }
        if (me == null) { GoogleError(ctx, 401, "authError", "Invalid Credentials"); return; }
        if (fileId != null && (file == null || file.Owner != me)) { GoogleError(ctx, 404, "notFound", "File not found: " + fileId); return; }
        Directory.CreateDirectory(Path.Combine(Data, "google"));
        switch (method, path)
        {
            // The fields parameter is ignored and both objects always come back; Drive's about.get
            // rejects a request that names no fields.
            case ("GET", "/drive/v3/about"):
                Reply(ctx, 200, new JsonObject
                {
                    ["user"] = new JsonObject { ["emailAddress"] = me },
                    ["storageQuota"] = new JsonObject { ["limit"] = Quota.ToString(), ["usage"] = Used(me).ToString() },
                });
                return;
            // Every metadata-only create makes a folder here, whatever mimeType the body gives;
            // Drive creates an item of the requested type.
            case ("POST", "/drive/v3/files"):
            {
                var meta = JsonBody(ctx);
                var folder = new GFile
                {
                    Name = meta?["name"]?.GetValue<string>() ?? "", Owner = me, Folder = true,
                    Parent = meta?["parents"]?[0]?.GetValue<string>() ?? "",
                };
                gfiles[folder.Id] = folder;
                Reply(ctx, 200, new JsonObject { ["id"] = folder.Id });
                return;
            }
            case ("POST", "/upload/drive/v3/files"):
            {
                if (Used(me) >= Quota) { GoogleError(ctx, 403, "storageQuotaExceeded", "The user's Drive storage quota has been exceeded."); return; }
                var meta = JsonBody(ctx);
                var id = NewKey();
                gsessions[id] = (me, meta?["name"]?.GetValue<string>() ?? "", meta?["parents"]?[0]?.GetValue<string>() ?? "",
                    Path.Combine(Data, "google", "upload-" + id));
                ctx.Response.AddHeader("Location", $"{Base}/cloud/www.googleapis.com/upload/drive/v3/files?uploadType=resumable&upload_id={id}");
                Reply(ctx, 200, "");
                return;
            }
        }
        if (file == null) { GoogleError(ctx, 404, "notFound", "Not found"); return; }
        if (method == "GET" && q["alt"] == "media") Content(ctx, GooglePath(file.Id));
        else if (method == "GET") Reply(ctx, 200, new JsonObject { ["id"] = file.Id, ["name"] = file.Name, ["trashed"] = false });
        else if (method == "POST" && path.EndsWith("/permissions"))
        {
            // Any permission request makes the file readable by anyone here, whatever role and
            // type the body asks for; Drive applies the permission that is sent.
            file.Anyone = true;
            Reply(ctx, 200, new JsonObject { ["id"] = "anyoneWithLink", ["type"] = "anyone", ["role"] = "reader" });
        }
        else if (method == "DELETE")
        {
            void Drop(GFile f)
            {
                foreach (var child in gfiles.Values.Where(c => c.Parent == f.Id).ToList()) Drop(child);
                gfiles.Remove(f.Id);
                File.Delete(GooglePath(f.Id));
            }
            Drop(file);
            Reply(ctx, 204, "");
        }
        else GoogleError(ctx, 400, "badRequest", "Not supported here");
    }

    static void DropboxError(HttpListenerContext ctx, string summary) =>
        Reply(ctx, 409, new JsonObject { ["error_summary"] = summary, ["error"] = new JsonObject { [".tag"] = summary.Split('/')[0] } });

    void Dropbox(HttpListenerContext ctx, string host, string path, string? me)
    {
        // A temporary upload link and a shared link are their own credentials.
        if (path.StartsWith("/apitul/1/"))
        {
            if (!uploadLinks.Remove(path[10..], out var up)) { Reply(ctx, 410, "{\"error\":\"expired\"}"); return; }
            var body = Body(ctx);
            if (Used(up.owner) + body.Length > Quota) { DropboxError(ctx, "path/insufficient_space/"); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(DropboxPath(up.owner, up.path))!);
            File.WriteAllBytes(DropboxPath(up.owner, up.path), body);
            Reply(ctx, 200, new JsonObject { ["path_display"] = up.path, ["size"] = body.Length });
            return;
        }
        if (host == "dl.dropboxusercontent.com")
        {
            var id = path.Split('/', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(2) ?? "";
            if (sharedLinks.TryGetValue(id, out var shared) && File.Exists(DropboxPath(shared.owner, shared.path)))
                Content(ctx, DropboxPath(shared.owner, shared.path));
            else Reply(ctx, 404, "{\"error\":\"not found\"}");
            return;
        }
        if (me == null) { Reply(ctx, 401, "{\"error_summary\":\"invalid_access_token/\",\"error\":{\".tag\":\"invalid_access_token\"}}"); return; }
        var arg = JsonNode.Parse(ctx.Request.Headers["Dropbox-API-Arg"] ?? "null");
        var data = host == "content.dropboxapi.com" && path != "/2/files/download" ? Body(ctx) : [];
        var json = host == "api.dropboxapi.com" ? JsonBody(ctx) : null;
        string? At(JsonNode? n) => n?["path"]?.GetValue<string>();
        bool Fits(long more) => Used(me) + more <= Quota;
        void Write(string p, Action<FileStream> write)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DropboxPath(me, p))!);
            using var f = new FileStream(DropboxPath(me, p), FileMode.Create);
            write(f);
        }
        JsonObject Meta(string p) => new() { ["name"] = Path.GetFileName(p), ["path_display"] = p, ["size"] = new FileInfo(DropboxPath(me, p)).Length };
        switch (path)
        {
            case "/2/users/get_space_usage":
                Reply(ctx, 200, new JsonObject { ["used"] = Used(me), ["allocation"] = new JsonObject { [".tag"] = "individual", ["allocated"] = Quota } });
                return;
            case "/2/users/get_current_account":
                Reply(ctx, 200, new JsonObject { ["email"] = me, ["account_id"] = "dbid:" + me });
                return;
            case "/2/files/upload":
                if (!Fits(data.Length)) { DropboxError(ctx, "path/insufficient_space/"); return; }
                Write(At(arg)!, f => f.Write(data));
                Reply(ctx, 200, Meta(At(arg)!));
                return;
            case "/2/files/upload_session/start":
            {
                var id = NewKey();
                var file = Path.Combine(Data, "dropbox-session-" + id);
                File.WriteAllBytes(file, data);
                dsessions[id] = (me, file);
                Reply(ctx, 200, new JsonObject { ["session_id"] = id });
                return;
            }
            case "/2/files/upload_session/append_v2" or "/2/files/upload_session/finish":
            {
                var cursor = arg?["cursor"];
                if (!dsessions.TryGetValue(cursor?["session_id"]?.GetValue<string>() ?? "", out var s) || s.owner != me)
                { DropboxError(ctx, "lookup_failed/not_found/"); return; }
                // The error here carries no correct_offset, which Dropbox includes with
                // incorrect_offset so that a client can resume from the right place.
                if (new FileInfo(s.file).Length != cursor!["offset"]!.GetValue<long>()) { DropboxError(ctx, "lookup_failed/incorrect_offset/"); return; }
                if (!Fits(new FileInfo(s.file).Length + data.Length)) { DropboxError(ctx, "path/insufficient_space/"); return; }
                using (var f = new FileStream(s.file, FileMode.Append)) f.Write(data);
                if (path.EndsWith("append_v2")) { Reply(ctx, 200, "null"); return; }
                var dest = At(arg!["commit"])!;
                Directory.CreateDirectory(Path.GetDirectoryName(DropboxPath(me, dest))!);
                File.Move(s.file, DropboxPath(me, dest), true);
                dsessions.Remove(cursor["session_id"]!.GetValue<string>());
                Reply(ctx, 200, Meta(dest));
                return;
            }
            case "/2/files/get_temporary_upload_link":
            {
                var id = NewKey();
                uploadLinks[id] = (me, At(json?["commit_info"])!);
                Reply(ctx, 200, new JsonObject { ["link"] = $"{Base}/cloud/content.dropboxapi.com/apitul/1/{id}" });
                return;
            }
            case "/2/sharing/create_shared_link_with_settings":
            {
                var p = At(json)!;
                if (!File.Exists(DropboxPath(me, p))) { DropboxError(ctx, "path/not_found/"); return; }
                var existing = sharedLinks.FirstOrDefault(l => l.Value == (me, p)).Key;
                string Url(string id) => $"https://www.dropbox.com/scl/fi/{id}/{Uri.EscapeDataString(Path.GetFileName(p))}?rlkey={id[..6]}&dl=0";
                if (existing != null)
                {
                    Reply(ctx, 409, new JsonObject
                    {
                        ["error_summary"] = "shared_link_already_exists/metadata/",
                        ["error"] = new JsonObject
                        {
                            [".tag"] = "shared_link_already_exists",
                            ["shared_link_already_exists"] = new JsonObject { [".tag"] = "metadata", ["metadata"] = new JsonObject { ["url"] = Url(existing) } },
                        },
                    });
                    return;
                }
                var link = NewKey(12);
                sharedLinks[link] = (me, p);
                Reply(ctx, 200, new JsonObject { ["url"] = Url(link), ["path_lower"] = p.ToLowerInvariant() });
                return;
            }
            case "/2/files/download":
                if (!File.Exists(DropboxPath(me, At(arg) ?? ""))) { DropboxError(ctx, "path/not_found/"); return; }
                ctx.Response.AddHeader("Dropbox-API-Result", Meta(At(arg)!).ToJsonString());
                Content(ctx, DropboxPath(me, At(arg)!));
                return;
            case "/2/files/delete_v2":
            {
                var p = At(json) ?? "";
                var full = DropboxPath(me, p);
                if (File.Exists(full)) File.Delete(full);
                else if (Directory.Exists(full) && p.Trim('/').Length > 0) Directory.Delete(full, true);
                else { DropboxError(ctx, "path_lookup/not_found/"); return; }
                Reply(ctx, 200, new JsonObject { ["metadata"] = new JsonObject { ["path_display"] = p } });
                return;
            }
        }
        Reply(ctx, 400, "{\"error_summary\":\"unsupported/\"}");
    }
}
