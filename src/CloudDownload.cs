using System.Net.Http;
using System.Text.Json.Nodes;

namespace Fenroria;

/// <summary>
/// Reading a cloud copy back. An own copy is read anonymously (Google by the app's API key, Dropbox by
/// its shared link); a hosted copy, which lives in this computer's own account, with its own token.
/// Runs on pool threads.
/// </summary>
public static class CloudDownload
{
    /// <summary>This computer's token for a provider, for hosted copies it reads out of its own account.</summary>
    public static Func<CloudProvider, Task<string>>? OwnToken { get; set; }

    /// <summary>A Dropbox shared link as the direct download it stands for; anything else as it is.</summary>
    public static string DropboxDirect(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Host != "www.dropbox.com") return url;
        var query = string.Join("&", u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith("dl=")));
        return "https://dl.dropboxusercontent.com" + u.AbsolutePath + (query.Length > 0 ? "?" + query : "");
    }

    /// <summary>Exactly length bytes of an object from offset on; a copy that is gone throws CloudException with Gone.</summary>
    public static async Task<byte[]> Fetch(CloudProvider provider, string cell, long offset, int length, bool own)
    {
        var body = await Read(provider, cell, own, offset, length);
        if (body.Length < length) throw new CloudException("the cloud copy came back short");
        return body.Length == length ? body : body[..length];
    }

    /// <summary>A whole object, such as the manifest.</summary>
    public static Task<byte[]> Whole(CloudProvider provider, string cell, bool own) => Read(provider, cell, own, 0, null);

    static async Task<byte[]> Read(CloudProvider provider, string cell, bool own, long offset, int? length)
    {
        if (provider == CloudProvider.test)
        {
            if (!File.Exists(cell)) throw new CloudException("the test cloud copy is gone", gone: true);
            await using var f = File.OpenRead(cell);
            f.Position = offset;
            var buf = new byte[length ?? f.Length - offset];
            var n = await f.ReadAtLeastAsync(buf, buf.Length, false);
            return buf[..n];
        }
        var range = length is int len ? new Dictionary<string, string> { ["Range"] = $"bytes={offset}-{offset + len - 1}" } : new();
        var token = own ? await (OwnToken ?? throw new CloudException("not connected"))(provider) : null;
        string url; HttpMethod method = HttpMethod.Get;
        if (provider == CloudProvider.google)
            url = "https://www.googleapis.com/drive/v3/files/" + cell + "?alt=media" + (own ? "" : "&key=" + GoogleConfig.ApiKey);
        else if (cell.StartsWith("https://")) url = cell;
        else
        {
            url = "https://content.dropboxapi.com/2/files/download";
            method = HttpMethod.Post;
            range["Dropbox-API-Arg"] = CloudHTTP.Arg(new JsonObject { ["path"] = cell });
        }
        var (body, status, _) = await CloudHTTP.Send(url, method, token, headers: range);
        if (status is < 200 or >= 300) throw CloudHTTP.Failure(status, body);
        // A server that ignores Range sends the whole object: take the stretch asked for.
        if (status == 200 && length is int want && offset > 0)
            return offset >= body.Length ? [] : body[(int)offset..(int)Math.Min(body.Length, offset + want)];
        return body;
    }
}
