using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Fenroria;

/// <summary>
/// Every request to Google Drive and Dropbox (and their sign-in pages) goes through here. Its own
/// client, with no overall cap: a part can be hundreds of megabytes, so each request gets a
/// deadline sized to its body. A failure always comes out as a CloudException with a sentence for
/// the user; only the caller's own cancellation surfaces as OperationCanceledException.
/// </summary>
public static class CloudHTTP
{
    static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Where the provider hosts are reached: unset, the real ones; set (cloudBase), each
    /// https://host/path becomes {cloudBase}/host/path.</summary>
    public static string? Base => Prefs.Get("cloudBase")?.TrimEnd('/');

    public static string Address(string url) =>
        Base is { } b && url.StartsWith("https://") ? b + "/" + url["https://".Length..] : url;

    /// <summary>The reply as JSON; a non-2xx reply throws, marked Full or Gone where it says so.</summary>
    public static async Task<JsonNode?> Json(string url, HttpMethod method, string? token, JsonNode? json = null,
        byte[]? data = null, IDictionary<string, string>? headers = null, string? contentType = null,
        CancellationToken cancel = default)
    {
        var (body, status, _) = await Send(url, method, token, json, data, headers, contentType, cancel);
        if (status is < 200 or >= 300) throw Failure(status, body);
        if (body.Length == 0) return null;
        try { return JsonNode.Parse(body); } catch { return null; }
    }

    /// <summary>The reply whatever its status; only the network failing throws.</summary>
    public static async Task<(byte[] Body, int Status, HttpResponseMessage Response)> Send(string url, HttpMethod method,
        string? token, JsonNode? json = null, byte[]? data = null, IDictionary<string, string>? headers = null,
        string? contentType = null, CancellationToken cancel = default)
    {
        using var req = new HttpRequestMessage(method, Address(url));
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json != null) req.Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json");
        else if (data != null)
        {
            req.Content = new ByteArrayContent(data);
            req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType ?? "application/octet-stream");
        }
        foreach (var (k, v) in headers ?? new Dictionary<string, string>())
            if (k.StartsWith("Content-", StringComparison.OrdinalIgnoreCase)) req.Content?.Headers.TryAddWithoutValidation(k, v);
            else req.Headers.TryAddWithoutValidation(k, v);
        // A minute, plus a second for every 256 KiB going up.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(TimeSpan.FromSeconds(60 + (data?.Length ?? 0) / (256 * 1024)));
        try
        {
            var resp = await client.SendAsync(req, deadline.Token);
            var body = await resp.Content.ReadAsByteArrayAsync(deadline.Token);
            return (body, (int)resp.StatusCode, resp);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new CloudException("the cloud didn’t answer in time");
        }
        catch (HttpRequestException e) { throw new CloudException("can’t reach the cloud (" + e.Message + ")"); }
    }

    /// <summary>The failure a reply stands for: Full for a quota reply, Gone for what isn't there.</summary>
    public static CloudException Failure(int status, byte[] body)
    {
        var text = Encoding.UTF8.GetString(body);
        if (status == 507 || text.Contains("uotaExceeded") || text.Contains("insufficient_space")) return CloudException.NoSpace();
        if (status is 404 or 410 || (status == 409 && text.Contains("not_found")))
            return new CloudException($"the cloud copy is gone ({status})", gone: true);
        return new CloudException($"the cloud refused ({status})");
    }

    /// <summary>JSON for the Dropbox-API-Arg header, with every character past ASCII escaped.</summary>
    public static string Arg(JsonNode arg)
    {
        var sb = new StringBuilder();
        foreach (var c in arg.ToJsonString())
            if (c >= 0x7F) sb.Append($"\\u{(int)c:x4}"); else sb.Append(c);
        return sb.ToString();
    }
}
