using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Fenroria;

/// <summary>
/// Sending a package to a connected cloud, using a provider's own API in place of the Fenroria server.
///
///   Google Drive  One folder "Fenroria" at the top of the drive, one inside it per package. A small file
///                 is shared as "anyone with the link can read".
///
///   Dropbox       Files keep their own names in a folder named after the package, which Dropbox makes on
///                 first upload. A small file is known by its public shared link.
/// </summary>
public static class CloudUpload
{
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes.
    /// </summary>
    public const int Chunk = 16 * 1024 * 1024;
    /// <summary>
    /// Pieces per cloud part. FENRORIA_CLOUD_PART_PIECES overrides it.
    /// </summary>
    public static readonly int PartPieces = int.TryParse(
        Environment.GetEnvironmentVariable("FENRORIA_CLOUD_PART_PIECES"), out var p) && p > 0 ? p : 64;

    internal static long? ReadLong(JsonNode? n)
    {
        if (n is null) return null;
        try { return n.GetValue<long>(); } catch { }
        // Accepts either a JSON number or a numeric string, because some APIs send 64-bit values
        // as strings. Any other shape gives null.
        try { return long.TryParse(n.GetValue<string>(), out var v) ? v : (long?)null; } catch { return null; }
    }

    /// <summary>Free bytes in the account, or null when the quota can't be read – "couldn't tell"
    /// isn't the same as "doesn't fit".</summary>
    public static async Task<long?> FreeSpace(CloudProvider provider, string token)
    {
        try
        {
            switch (provider)
            {
                case CloudProvider.google:
                    var g = await CloudHTTP.Json("https://www.googleapis.com/drive/v3/about?fields=storageQuota",
                        HttpMethod.Get, token);
                    var limit = ReadLong(g?["storageQuota"]?["limit"]);
                    var used = ReadLong(g?["storageQuota"]?["usage"]);
                    // Both values must be present, or the result is null. The result is clamped at
                    // zero, so a limit of 15 with usage of 16 gives 0 rather than -1.
                    return limit is long l && used is long u ? Math.Max(0L, l - u) : null;
                case CloudProvider.dropbox:
                    var d = await CloudHTTP.Json("https://api.dropboxapi.com/2/users/get_space_usage" ,
                        HttpMethod.Post, token);
                    var allocated = ReadLong(d?["allocation"]?["allocated"]);
                    var usedBytes = ReadLong(d?["used"]);
                    return allocated is long a && usedBytes is long u2 ? Math.Max(0L, a - u2) : null;
                default: return null;
            }
        }
        catch { return null; }
    }

    /// <summary>Make the package's folder and return what every part and the record call its parent.</summary>
    public static async Task<string> MakeFolder(CloudProvider provider, string name, Guid id, string token)
    {
        switch (provider)
        {
            case CloudProvider.google:
                var root = await GoogleRoot(token);
                var f = await CloudHTTP.Json("https://www.googleapis.com/drive/v3/files?fields=id", HttpMethod.Post, token,
                    new JsonObject { ["name"] = name, ["mimeType"] = "application/vnd.google-apps.folder",
                        ["parents"] = new JsonArray(root) });
                return f?["id"]?.GetValue<string?>() ?? throw new CloudException("Couldn’t make a Google Drive folder");
            case CloudProvider.test:
                // The folder is named after the id, either under the chosen test directory or
                // under the temp directory.
                var t = Path.Combine(CloudPrefs.TestDir ?? Path.GetTempPath(), Time.Upper(id));
                Directory.CreateDirectory(t);
                return t;
            default:
                // Only a path is returned here; nothing is created until the first upload.
                return "/" + Time.Upper(id);   // Dropbox makes it with the first file
        }
    }

    static async Task<string> GoogleRoot(string token)
    {
        /* Fenroria's own folder, made the first time something goes up. Remembered by id; a folder the
           user has since trashed is ignored, so another one is made rather than writing into the trash. */
        if (Prefs.Get("googleRoot") is string remembered)
            try
            {
                var meta = await CloudHTTP.Json(
                    "https://www.googleapis.com/drive/v3/files/" + remembered + "?fields=trashed", HttpMethod.Get, token);
                if (meta is not null && meta["trashed"]?.GetValue<bool>() != true) return remembered;
            }
            catch { }
        // A remembered id that can't be read at all also ends up here, and the new folder's id
        // replaces the remembered one.
        var f = await CloudHTTP.Json("https://www.googleapis.com/drive/v3/files?fields=id", HttpMethod.Post, token,
            new JsonObject { ["name"] = "Fenroria", ["mimeType"] = "application/vnd.google-apps.folder" });
        var root = f?["id"]?.GetValue<string?>()
            ?? throw new CloudException("Couldn’t make the Fenroria folder on Google Drive");
        Prefs.Set("googleRoot", root);
        return root;
    }

    /// <summary>
    /// One owned slot, ready to write: a Google resumable-session URI or a Dropbox temporary upload link,
    /// with the Dropbox path it lands at.
    /// </summary>
    public static async Task<(string Slot, string Loc)> MintSlot(CloudProvider provider, string name, string folder, string token)
    {
        switch (provider)
        {
            case CloudProvider.google:
            {
                var m = await CloudHTTP.Send("https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&fields=id",
                    HttpMethod.Post, token, new JsonObject
                    {
                        ["name"] = name, ["parents"] = new JsonArray(folder), ["mimeType"] = "application/octet-stream",
                    }, headers: new Dictionary<string, string> { ["X-Upload-Content-Type"] = "application/octet-stream" });
                // Matching "uotaExceeded" without its first letter catches both "quotaExceeded"
                // and "storageQuotaExceeded", so either spelling becomes a quota error rather than
                // a generic failure.
                if (Encoding.UTF8.GetString(m.Body).Contains("uotaExceeded"))
                    throw new CloudException("there isn’t enough free space in the account", full: true);
                // Google has no path to return, so Loc is null.
                return (m.Response.Headers.Location?.ToString()
                    ?? throw new CloudException($"Google Drive wouldn’t open an upload ({m.Status})"), null);
            }
            default:
            {
                var path = folder + "/" + name;
                // The overwrite mode means a second slot for the same path replaces the earlier
                // file rather than failing.
                var t = await CloudHTTP.Json("https://api.dropboxapi.com/2/files/get_temporary_upload_link",
                    HttpMethod.Post, token, new JsonObject
                    {
                        ["commit_info"] = new JsonObject { ["path"] = path, ["mode"] = "overwrite", ["mute"] = true },
                        ["duration"] = 4 * 3600,
                    });
                return (t?["link"]?.GetValue<string?>()
                    ?? throw new CloudException("Dropbox wouldn’t open an upload"), path);
            }
            // Case order doesn't matter in a switch: the test provider is matched by its own label
            // and never reaches the Dropbox default above it.
            case CloudProvider.test: { var t = Path.Combine(folder, name); return (t, t); }
        }
    }

    /// <summary>Small and sealed in one round trip – the folder record. The returned id is what the
    /// record is known by: Google's file id, Dropbox's shared link.</summary>
    public static async Task<string> UploadSmall(CloudProvider provider, byte[] data, string name, string folder,
        string token)
    {
        switch (provider)
        {
            case CloudProvider.google:
            {
                var m = await CloudHTTP.Send("https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&fields=id",
                    HttpMethod.Post, token, new JsonObject
                    {
                        ["name"] = name, ["parents"] = new JsonArray(folder), ["mimeType"] = "application/octet-stream",
                    });
                var dest = m.Response.Headers.Location ?? throw new CloudException("Google Drive refused the upload");
                // No token is sent; the session URI from the Location header is used on its own
                // for the PUT.
                var (body, _, _) = await CloudHTTP.Send(dest.ToString(), HttpMethod.Put, null, null, data, null, "application/octet-stream");
                var id = JsonNode.Parse(body)?["id"]?.GetValue<string?>()
                    ?? throw new CloudException("Upload to Google Drive failed");
                // The link can only be shared once the upload has returned the file id, so this
                // has to come last.
                await CloudHTTP.Json("https://www.googleapis.com/drive/v3/files/" + id + "/permissions", HttpMethod.Post, token,
                    new JsonObject { ["role"] = "reader", ["type"] = "anyone" });
                return id;
            }
            case CloudProvider.test:
                var dest2 = Path.Combine(folder, name);
                await File.WriteAllBytesAsync(dest2, data);
                return dest2;
            default:
            {
                var path = folder + "/" + name;
                await CloudHTTP.Json("https://content.dropboxapi.com/2/files/upload", HttpMethod.Post, token, null, data,
                    new Dictionary<string, string>
                    {
                        ["Dropbox-API-Arg"] = CloudHTTP.Arg(new JsonObject { ["path"] = path, ["mode"] = "overwrite", ["mute"] = true }),
                    }, "application/octet-stream");
                return await DropboxShare(path, token);
            }
        }
    }

    /// <summary>The shareable address of a Dropbox path: a fresh link forced "anyone can see", or the
    /// account's own link if one already exists (Dropbox says which one and gives it back).</summary>
    static async Task<string> DropboxShare(string path, string token)
    {
        var (b, status, _) = await CloudHTTP.Send("https://api.dropboxapi.com/2/sharing/create_shared_link_with_settings",
            HttpMethod.Post, token, new JsonObject
            {
                ["path"] = path,
                ["settings"] = new JsonObject { ["requested_visibility"] = "public", ["audience"] = "public", ["access"] = "viewer" },
            });
        JsonNode? j = null;
        // A body that isn't JSON leaves j null, which ends in the exception below.
        try { j = JsonNode.Parse(b); } catch { }
        // A fresh link only counts on a 2xx status; otherwise the error body may still carry the
        // account's existing link.
        if (status is >= 200 and < 300 && j?["url"]?.GetValue<string?>() is string url) return CloudDownload.DropboxDirect(url);
        if (j?["error"]?["shared_link_already_exists"]?["metadata"]?["url"]?.GetValue<string?>() is string existing)
            return CloudDownload.DropboxDirect(existing);
        throw new CloudException($"Dropbox wouldn’t make a link ({status})");
    }

    public static async Task DeleteFolder(CloudProvider provider, string folder, string token)
    {
        switch (provider)
        {
            case CloudProvider.google:
                var (_, gone, _) = await CloudHTTP.Send("https://www.googleapis.com/drive/v3/files/" + folder, HttpMethod.Delete,
                    token);
                // A 404 is accepted so that deleting an already-removed folder, or deleting twice,
                // still succeeds.
                if (gone is not (>= 200 and < 300 or 404))
                    throw new CloudException($"Google Drive wouldn’t delete it ({gone})");
                break;
            default:
                var (db, dbStatus, _) = await CloudHTTP.Send("https://api.dropboxapi.com/2/files/delete_v2", HttpMethod.Post, token,
                    new JsonObject { ["path"] = folder });
                // The "or" binds inside the pattern, so this throws only on a non-2xx status whose
                // body lacks "not_found"; a folder that is already gone counts as deleted.
                if (dbStatus is < 200 or >= 300 && !Encoding.UTF8.GetString(db).Contains("not_found"))
                    throw new CloudException($"Dropbox wouldn’t delete it ({dbStatus})");
                break;
            // Test folders land here rather than in the Dropbox default, even though this label
            // comes after it.
            case CloudProvider.test:
                // Errors are swallowed, so a missing or locked test folder never fails the delete.
                try { Directory.Delete(folder, true); } catch { }
                break;
        }
    }

    /// <summary>
    /// Seal pieces [firstPiece, firstPiece + pieces) of a file, stopping at its end, and upload them end to
    /// end as one object: into a host's slot when one is given (this computer's own account isn't asked
    /// then), else into this account's folder. Returns what the manifest knows the part by.
    /// </summary>
    public static async Task<string> UploadPart(CloudProvider provider, string path, long fileSize, int file, int firstPiece,
        int pieces, string name, string folder, byte[] key, int pieceSize, Func<Task<string>> token,
        Action<long> progress, CancellationToken cancel, string? slot = null, string? loc = null)
    {
        var last = (int)Math.Min(firstPiece + (long)pieces, (fileSize + pieceSize - 1) / pieceSize);
        var plainTotal = Math.Min(fileSize, (long)last * pieceSize) - (long)firstPiece * pieceSize;
        var sealedTotal = CloudSeal.SealedSize(plainTotal, pieceSize);
        await using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var next = firstPiece;
        var pending = new MemoryStream();
        long handed = 0;
        // Stretches of exactly Chunk bytes (the last one shorter), as resumable uploads want them.
        byte[] Next()
        {
            cancel.ThrowIfCancellationRequested();
            while (next < last && pending.Length < Chunk)
            {
                var plain = new byte[(int)Math.Min(pieceSize, fileSize - (long)next * pieceSize)];
                f.Position = (long)next * pieceSize;
                f.ReadExactly(plain);
                pending.Write(CloudSeal.Seal(plain, key, CloudSeal.Aad(file, next)));
                next++;
            }
            var all = pending.ToArray();
            var take = Math.Min(all.Length, Chunk);
            pending = new MemoryStream();
            pending.Write(all, take, all.Length - take);
            handed += take;
            return all[..take];
        }
        void Sent() => progress(sealedTotal == 0 ? 0 : (long)(plainTotal * ((double)handed / sealedTotal)));

        if (slot != null) return await UploadToSlot(provider, slot, loc, sealedTotal, Next, Sent, cancel);
        switch (provider)
        {
            case CloudProvider.test:
                return await UploadToSlot(provider, Path.Combine(folder, name), null, sealedTotal, Next, Sent, cancel);
            case CloudProvider.google:
            {
                var (upload, _) = await MintSlot(provider, name, folder, await token());
                var id = await UploadToSlot(provider, upload, null, sealedTotal, Next, Sent, cancel);
                await CloudHTTP.Json("https://www.googleapis.com/drive/v3/files/" + id + "/permissions", HttpMethod.Post, await token(),
                    new JsonObject { ["role"] = "reader", ["type"] = "anyone" }, cancel: cancel);
                return id;
            }
            default:
            {
                // Dropbox takes at most 150 MB a request, so a part goes up as an upload session.
                var dest = folder + "/" + name;
                const string content = "https://content.dropboxapi.com/2/files/upload_session/";
                var started = await CloudHTTP.Json(content + "start", HttpMethod.Post, await token(), null, Next(),
                    new Dictionary<string, string> { ["Dropbox-API-Arg"] = CloudHTTP.Arg(new JsonObject { ["close"] = false }) },
                    "application/octet-stream", cancel);
                var session = started?["session_id"]?.GetValue<string>() ?? throw new CloudException("Dropbox wouldn’t start an upload");
                Sent();
                for (var data = Next(); ; data = Next())
                {
                    // The session holds everything handed out before this stretch.
                    var cursor = new JsonObject { ["session_id"] = session, ["offset"] = handed - data.Length };
                    var done = handed >= sealedTotal;
                    JsonObject arg = done
                        ? new JsonObject { ["cursor"] = cursor, ["commit"] = new JsonObject { ["path"] = dest, ["mode"] = "overwrite", ["mute"] = true } }
                        : new JsonObject { ["cursor"] = cursor, ["close"] = false };
                    await CloudHTTP.Json(content + (done ? "finish" : "append_v2"), HttpMethod.Post, await token(), null, data,
                        new Dictionary<string, string> { ["Dropbox-API-Arg"] = CloudHTTP.Arg(arg) }, "application/octet-stream", cancel);
                    Sent();
                    if (done) break;
                }
                return await DropboxShare(dest, await token());
            }
        }
    }

    /// <summary>
    /// Write a body pulled through next (an empty array ends it) into a slot: a Google resumable session,
    /// a Dropbox temporary upload link or a test path. sent ticks after each stretch goes up. Returns what
    /// the object is known by: Google's file id, the Dropbox path (loc) or the test path.
    /// </summary>
    public static async Task<string> UploadToSlot(CloudProvider provider, string slot, string? loc, long length,
        Func<byte[]> next, Action sent, CancellationToken cancel)
    {
        switch (provider)
        {
            case CloudProvider.test:
            {
                var aside = slot + ".part";
                await using (var f = File.Create(aside))
                    for (var data = next(); data.Length > 0; data = next()) { await f.WriteAsync(data, cancel); sent(); }
                File.Move(aside, slot, true);
                return slot;
            }
            case CloudProvider.google:
            {
                long offset = 0;
                for (var data = next(); ; data = next())
                {
                    var at = 0;
                    // The session may take only part of a stretch: send the rest until it has it all.
                    while (true)
                    {
                        var piece = data[at..];
                        var range = piece.Length == 0 ? $"bytes */{length}" : $"bytes {offset}-{offset + piece.Length - 1}/{length}";
                        var (body, status, resp) = await CloudHTTP.Send(slot, HttpMethod.Put, null, null, piece,
                            new Dictionary<string, string> { ["Content-Range"] = range }, "application/octet-stream", cancel);
                        if (status is 200 or 201)
                            return JsonNode.Parse(body)?["id"]?.GetValue<string?>() ?? throw new CloudException("Upload to Google Drive failed");
                        if (status != 308) throw CloudHTTP.Failure(status, body);
                        var taken = resp.Headers.TryGetValues("Range", out var r) && r.First() is var v && v.Contains('-')
                            ? long.Parse(v[(v.IndexOf('-') + 1)..]) + 1 : 0;
                        at += (int)(taken - offset);
                        offset = taken;
                        if (at >= data.Length) break;
                    }
                    sent();
                    if (data.Length == 0) throw new CloudException("Google Drive didn’t finish the upload");
                }
            }
            default:
            {
                // A temporary upload link takes the whole body in one request.
                var body = new MemoryStream();
                for (var data = next(); data.Length > 0; data = next()) body.Write(data);
                var (reply, status, _) = await CloudHTTP.Send(slot, HttpMethod.Post, null, null, body.ToArray(), null,
                    "application/octet-stream", cancel);
                if (status is < 200 or >= 300) throw CloudHTTP.Failure(status, reply);
                sent();
                return loc ?? slot;
            }
        }
    }
}
