using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Fenroria;

/// <summary>
/// Only one Fenroria may run per account: a second launch hands its links to the
/// first instance over a named pipe and exits.
/// </summary>
public static class SingleInstance
{
    private static Mutex? mutex;
    private static readonly List<string> pending = [];

    private static string Name
    {
        get
        {
            // changes with the data folder so the harness's instances are independent
            var key = Environment.UserName + "|" + Paths.Data;
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16];
            return "Fenroria-" + hash;
        }
    }

    /// <summary>
    /// Only "fenroria:" is matched ignoring case; "dl1:" uses the default culture-sensitive,
    /// case-sensitive comparison, and any argument containing "/get/" also counts as a link.
    /// </summary>
    public static IEnumerable<string> Links(string[] args) =>
        args.Where(a => a.StartsWith("fenroria:", StringComparison.OrdinalIgnoreCase) || a.StartsWith("dl1:") || a.Contains("/get/"));

    /// <summary>False means another instance owns the account and will receive the links.</summary>
    public static bool Claim(string[] args)
    {
        // The Local\ prefix limits the mutex to this login session. Keeping it in a static field
        // holds ownership for the process's lifetime.
        mutex = new Mutex(true, OperatingSystem.IsWindows() ? @"Local\" + Name : Name, out var first);
        if (first)
        {
            lock (pending) pending.AddRange(Links(args));
            // The server runs in the background, so Claim returns at once.
            _ = Task.Run(Serve);
            return true;
        }
        try
        {
            using var client = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            // Waits at most 2000 ms for the owner. Any failure is swallowed and still returns
            // false, so this launch never becomes a second owner.
            client.Connect(2000);
            using var writer = new StreamWriter(client);
            var links = Links(args).ToList();
            // a nothing launch from the login item comes second to a user who click-launched, so
            // it never buries a share they just clicked
            if (links.Count == 0 && args.Contains(StartWithWindows.Flag)) return false;
            // Links go one per line, matching the server's line-by-line read. An empty launch
            // still sends a line.
            writer.WriteLine(links.Count == 0 ? "show" : string.Join("\n", links));
            writer.Flush();
        }
        catch { }
        return false;
    }

    public static Action<string>? OnLink;

    /// <summary>Links that arrived before the UI was ready. Each is returned exactly once.</summary>
    public static List<string> TakePending()
    {
        lock (pending)
        {
            // Copying and clearing under the same lock that Serve uses means a concurrent link
            // lands in exactly one batch.
            var all = pending.ToList();
            pending.Clear();
            return all;
        }
    }

    private static async Task Serve()
    {
        while (true)
        {
            // After any pipe error it waits 500 ms before creating a new server, so a lasting
            // failure doesn't spin.
            try
            {
                // Only one server instance exists, and a new one is made after each client
                // disconnects. Launches that arrive meanwhile wait inside Connect.
                await using var server = new NamedPipeServerStream(Name, PipeDirection.In, 1);
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server);
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    var link = line.Trim();
                    if (link.Length == 0) continue;
                    // Hand it straight to the app if the handler is wired, otherwise keep it
                    // until the UI takes the pending links. The handler is read under the lock
                    // TakePending uses, so a link can't land in pending after the UI took them.
                    Action<string>? handler;
                    lock (pending) { handler = OnLink; if (handler == null) pending.Add(link); }
                    handler?.Invoke(link);
                }
            }
            catch { await Task.Delay(500); }
        }
    }
}
