using System.Net.Http.Headers;
using System.Text;

namespace Fenroria;

/// The account's room — the same Realtime Database the other ways of sending use, read and written
/// over the database's own REST interface. The ticket goes in the address: that way every read and
/// every write is checked against the rules file as the user it says it is, and nobody else's room
/// shows up, whatever they type.
public static class Cloud
{
    /// The same project the other ways of sending use.
    public static string Db => AccountConfig.DatabaseURL;

    /// Appended to a path for a request or a listen. Without the ticket, this is the public room.
    public static string Url(string path, string token = null)
        => Db + "/" + path + ".json" + (token == null ? "" : "?auth=" + token);

    /// <summary>
    /// This client is shared, including by Account's sign-in calls. The 30 s limit suits short
    /// requests only; streams use StreamHttp.
    /// </summary>
    public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    /// A single request; throws if it doesn't go through. Callers that want a retry do it themselves.
    public static async Task<byte[]> Request(HttpMethod method, string path, string token, byte[] body = null)
    {
        var req = new HttpRequestMessage(method, Url(path, token));
        if (body != null)
        {
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        var resp = await Http.SendAsync(req);
        var content = await resp.Content.ReadAsByteArrayAsync();
        if (!resp.IsSuccessStatusCode)
            throw new FenroriaException(Encoding.UTF8.GetString(content).Contains("Permission denied")
                ? "The database rules don’t allow " + path.Split('/')[0] + " yet (see firebase/database.rules.json)."
                : $"Database error {(int)resp.StatusCode}");
        return content;
    }

    /// A read of the database, forever: the server pushes "this path changed", and the caller asks the
    /// place again, because any one notice doesn't say exactly what's there now. Whoever wants to stop,
    /// cancels the returned source.
    ///
    /// Forever is the point: a listen that can only ever start again is one mistake away from never
    /// working again. A closed reader, a refused request, a revoked ticket, or a two-minute stretch
    /// without anything arriving all end in the same place: wait a little, ask for the path and a
    /// ticket again, and reconnect.
    ///
    /// The path and the ticket are asked for on the main thread (a null path = off); no ticket is
    /// waited out the same way, and asked for again later.
    public static CancellationTokenSource Listen(Func<string> path, Func<Task<string>> token, Action onChange)
    {
        var cts = new CancellationTokenSource();
        // The loop stops only through cancellation of the returned source, checked at each turn
        // and during every wait.
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                string p = null, t = null;
                var got = new TaskCompletionSource();
                // The loop thread waits on got until the main thread has read both path and
                // ticket; a ticket that fails to come counts as no ticket.
                MainThread.Run(async () =>
                {
                    try { p = path(); t = p == null ? null : await token(); }
                    finally { got.TrySetResult(); }
                });
                await got.Task;
                // A null path or ticket means waiting 30 s and asking again. Cancelling during the
                // wait ends the loop.
                if (p == null || t == null) { try { await Task.Delay(30000, cts.Token); } catch { break; } continue; }
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, Url(p, t));
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                    {
                        using var resp = await StreamHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                        if (resp.IsSuccessStatusCode)
                        {
                            using var stream = await resp.Content.ReadAsStreamAsync(linked.Token);
                            using var reader = new StreamReader(stream);
                            while (!cts.IsCancellationRequested)
                            {
                                var readTask = reader.ReadLineAsync(linked.Token).AsTask();
                                // A line not arriving within 120 s counts as a dead connection.
                                var done = await Task.WhenAny(readTask, Task.Delay(120000, cts.Token));
                                if (done != readTask) break; // silence — reconnect
                                var line = await readTask;
                                if (line == null) break; // closed — reconnect
                                // Only the event name is read. The data line is ignored, because
                                // onChange reads the path again itself.
                                if (line.StartsWith("event: put") || line.StartsWith("event: patch")) MainThread.Post(onChange);
                                else if (line.StartsWith("event: auth_revoked") || line.StartsWith("event: cancel")) break;
                            }
                        }
                    }
                }
                catch { }
                // There are 5 s between attempts after every ending, so refused requests never
                // retry faster.
                try { await Task.Delay(5000, cts.Token); } catch { break; }
            }
        });
        return cts;
    }

    /// For the streaming connection: no whole-request deadline; an idle stretch is ended by the
    /// reader's own wait instead.
    private static readonly HttpClient StreamHttp = new HttpClient
    {
        Timeout = Timeout.InfiniteTimeSpan
    };
}
