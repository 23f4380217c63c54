using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenroria;

/// <summary>One peer-to-peer TCP connection. Handshake happens outside this class; Run() is the steady-state loop.</summary>
public sealed class PeerLink
{
    public WireCrypto Crypto { get; private set; }
    public Func<Guid, WireCrypto> KeyLookup;
    public Action OnReady;
    public Action<string> OnClosedEarly;
    // Fires (on the reader thread) the moment any frame arrives before SetHandlers, so a dialer
    // knows a peer answered while the app has not yet wired its handlers.
    public Action OnEarly;

    private Action<WireMessage> onMessage;
    private Action<string> onClosed;
    // Until the app wires its handlers, frames that arrive (the transfer request usually lands before
    // the recipient has even accepted) are queued here and replayed by SetHandlers.
    private readonly List<WireMessage> early = new();
    private readonly object deliver = new(), gate = new();
    private volatile bool closed;
    // Set under deliver once Close has handed its reason on, so a close is told only once.
    private bool closeTold;
    public bool IsClosed => closed;
    public bool DidBecomeReady { get; private set; }
    public bool GotMessage { get; private set; }
    private long lastReceivedTicks = DateTime.UtcNow.Ticks;
    public DateTime LastReceived => new(Interlocked.Read(ref lastReceivedTicks), DateTimeKind.Utc);
    private long bytesIn;
    // Bytes that came off the wire, counted as they arrive, before any frame is parsed.
    public long BytesIn => Interlocked.Read(ref bytesIn);
    // Writes are split so control frames jump the queue ahead of file pieces.
    private readonly Queue<WireMessage> controlOut = new(), piecesOut = new();
    private readonly SemaphoreSlim writeSignal = new(0);
    private readonly string connectHost;
    private readonly int connectPort;
    public string RemoteHost { get; }
    public Guid? TransferID => Crypto?.TransferID;
    private Socket sock;
    private bool started;

    public void SetHandlers(Action<WireMessage> onMessage, Action<string> onClosed)
    {
        lock (deliver)
        {
            this.onMessage = onMessage;
            this.onClosed = onClosed;
            // Once the app owns the link, later frames no longer count as the dialer's early sign
            // of life.
            OnEarly = null;
            var queued = early.ToList();
            early.Clear();
            foreach (var m in queued)
            {
                if (closed) break; // the handler that just ran may cancel us; late frames go nowhere
                onMessage(m);
            }
            // A Close that already ran went to OnClosedEarly, so the app hears of it here; one
            // still waiting for the lock tells the new handler itself.
            if (closeTold) onClosed(null);
        }
    }

    /// <summary>Outbound: host + port known, Start() connects. Inbound: accepted upfront, Start() just runs.</summary>
    public PeerLink(string host, int port, WireCrypto crypto) { RemoteHost = host; connectHost = host; connectPort = port; Crypto = crypto; }
    public PeerLink(Socket accepted, string remote) { sock = accepted; RemoteHost = remote; }

    public void Start()
    {
        // Start is idempotent; only the first call launches Run.
        lock (gate) { if (started) return; started = true; }
        _ = Task.Run(Run);
    }

    public void Send(WireMessage m)
    {
        lock (gate)
        {
            // Messages sent after close are dropped without notice.
            if (closed) return;
            (m.Kind == WireKind.piece ? piecesOut : controlOut).Enqueue(m);
        }
        writeSignal.Release();
    }
    public void Cancel() => Task.Run(() => Close(null)); // never runs close callbacks inline on the caller

    private static void Configure(Socket s)
    {
        s.NoDelay = true;
        try
        {
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // Keepalive after 5 s idle, probing every 3 s, 3 probes: a silent peer is dropped
            // after roughly 5 + 3 × 3 = 14 s.
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 5);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 3);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch { /* not on every OS */ }
        // Grow both buffers to at least 1 MiB.
        s.SendBufferSize = Math.Max(s.SendBufferSize, 1 << 20);
        s.ReceiveBufferSize = Math.Max(s.ReceiveBufferSize, 1 << 20);
    }

    private async Task Run()
    {
        try
        {
            if (sock == null)
            {
                // Only the first resolved address is tried.
                if (!IPAddress.TryParse(connectHost, out var ip))
                {
                    ip = (await Dns.GetHostAddressesAsync(connectHost)).FirstOrDefault();
                    if (ip == null) { Close("Couldn’t find " + connectHost); return; }
                }
                var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // If Close ran before the socket was assigned, it had nothing to shut. So the new
                // socket is disposed here instead of connecting.
                lock (gate) { if (closed) { s.Dispose(); return; } sock = s; }
                Configure(s);
                await s.ConnectAsync(new IPEndPoint(ip, connectPort));
            }
            else Configure(sock);
            // Close may have run during connect; a closed link must not report ready or start its
            // loops.
            if (closed) return; // Cancel() won if this was a dial loser
            DidBecomeReady = true;
            OnReady?.Invoke();
            _ = Task.Run(WriteLoop);
            await ReadLoop();
        }
        catch (Exception e) { Close(e.Message); }
    }

    private async Task WriteLoop()
    {
        var s = sock; // Close shuts this socket to unblock us
        try
        {
            while (!closed)
            {
                // Each Send adds one signal, but one wake drains both queues. Surplus signals just
                // find empty queues and go back to waiting.
                await writeSignal.WaitAsync();
                while (!closed)
                {
                    WireMessage m;
                    lock (gate)
                    {
                        if (controlOut.Count > 0) m = controlOut.Dequeue();
                        else if (piecesOut.Count > 0) m = piecesOut.Dequeue();
                        else break;
                    }
                    var c = Crypto;
                    if (c == null) continue; // no key yet; the frame can't be sealed
                    byte[] frame = c.Seal(m);
                    for (int sent = 0; sent < frame.Length;)
                    {
                        // SendAsync may take only part of the frame, so keep sending from the
                        // offset until it is all written.
                        int n = await s.SendAsync(frame.AsMemory(sent), SocketFlags.None);
                        if (n <= 0) { Close(null); return; }
                        sent += n;
                    }
                }
            }
        }
        catch (Exception e) { Close(e.Message); }
    }

    private async Task ReadLoop()
    {
        var s = sock;
        int want = 512 << 10;
        var buf = new byte[want];
        int start = 0, end = 0; // buf[start..end] is buffered, unparsed wire bytes
        while (!closed)
        {
            // Every receive gets at least 64 KiB of room. Unparsed bytes are first slid to the
            // front, and the buffer doubles only if that still leaves less than 64 KiB.
            if (buf.Length - end < 64 << 10)
            {
                Buffer.BlockCopy(buf, start, buf, 0, end - start);
                end -= start; start = 0;
                if (buf.Length - end < 64 << 10) Array.Resize(ref buf, buf.Length * 2);
            }
            int n = await s.ReceiveAsync(buf.AsMemory(end), SocketFlags.None);
            if (n <= 0) { Close(null); return; }
            end += n;
            // Updated on every receive, even when it holds only part of a frame.
            Interlocked.Exchange(ref lastReceivedTicks, DateTime.UtcNow.Ticks);
            Interlocked.Add(ref bytesIn, n);
            while (!closed && end - start >= 4)
            {
                long announced = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(start, 4));
                // A length of 44 or less, or 32 MiB or more, closes the link, so every body passed
                // on is at least 45 bytes and always holds the 16-byte transfer ID read in
                // HandleFrame.
                if (announced <= 44 || announced >= 32 << 20) { Close("Bad frame"); return; }
                int total = 4 + (int)announced;
                if (end - start < total)
                {
                    // The frame fits in the buffer from start onward, so just wait for more bytes.
                    // Otherwise grow: with a 512 KiB buffer and a 600 KiB frame, the new buffer is
                    // max(512, 600 + 512) = 1112 KiB.
                    if (buf.Length - start >= total) break;
                    var grown = new byte[Math.Max(buf.Length, total + want)]; // one piece can exceed the old high-water
                    Buffer.BlockCopy(buf, start, grown, 0, end - start);
                    end -= start; start = 0; buf = grown; break;
                }
                HandleFrame(buf.AsSpan(start + 4, (int)announced));
                start += total;
            }
            // Everything buffered was parsed, so rewind to the front and skip the next compaction
            // copy.
            if (start == end) { start = 0; end = 0; }
        }
    }

    private void HandleFrame(ReadOnlySpan<byte> body)
    {
        // The body opens with the 16-byte transfer ID in big-endian order.
        var tid = new Guid(body[..16], bigEndian: true);
        if (Crypto == null)
        {
            // Inbound links start without a key. The first frame's transfer ID picks one through
            // KeyLookup, and a null result closes the link.
            Crypto = KeyLookup?.Invoke(tid);
            if (Crypto == null) { Close("Unknown or cancelled transfer"); return; }
        }
        // A frame carrying a different transfer ID than the link's key is rejected the same way as
        // one that fails to decrypt.
        var m = tid == Crypto.TransferID ? Crypto.Open(body) : null;
        if (m == null) { Close("Could not decrypt: the link may have been cancelled"); return; }
        GotMessage = true;
        // Delivery and SetHandlers share this lock. A frame can't slip between the replay of
        // queued frames and the handler taking over, so arrival order is kept.
        lock (deliver)
            if (onMessage != null) onMessage(m);
            else { early.Add(m); OnEarly?.Invoke(); }
    }

    private void Close(string reason)
    {
        lock (gate)
        {
            if (closed) return;
            closed = true;
            controlOut.Clear();
            piecesOut.Clear();
        }
        writeSignal.Release(); // let WriteLoop observe closed and exit
        try { sock?.Shutdown(SocketShutdown.Both); } catch { }
        try { sock?.Close(); } catch { }
        // Before SetHandlers, the close reason goes to OnClosedEarly, which the dialer uses. A
        // null reason means the peer ended the stream or the link was cancelled.
        lock (deliver) { closeTold = true; if (onClosed != null) onClosed(reason); else OnClosedEarly?.Invoke(reason); }
    }
}

public sealed class SocketListener
{
    private readonly Socket socket;
    private volatile bool cancelled;
    private SocketListener(Socket s) { socket = s; }
    public static SocketListener Start(int port, Action<Socket, string> onAccept)
    {
        Socket s = null;
        try
        {
            // Dual-mode, so one listener takes both IPv4 and IPv6 peers.
            s = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
            s.DualMode = true;
            if (OperatingSystem.IsWindows()) s.ExclusiveAddressUse = true; // someone else holding our port must fail us now
            s.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
            s.Listen(128);
        }
        catch (Exception e) { s?.Dispose(); Log.Debug($"listen {port} failed: {e.Message}"); return null; }
        var l = new SocketListener(s);
        _ = Task.Run(async () =>
        {
            while (!l.cancelled)
            {
                // onAccept runs on the accept loop, so a slow callback delays the next accept.
                try { var c = await s.AcceptAsync(); onAccept(c, Address(c.RemoteEndPoint)); }
                catch { if (l.cancelled) return; await Task.Delay(50); } // transient accept error
            }
        });
        return l;
    }
    public void Cancel() { cancelled = true; try { socket.Close(); } catch { } }

    /// <summary>
    /// Socket→string with IPv4-mapped v6 normalized back to dotted-quad.
    /// </summary>
    public static string Address(EndPoint ep)
    {
        if (ep is not IPEndPoint p) return null;
        var ip = p.Address.IsIPv4MappedToIPv6 ? p.Address.MapToIPv4() : p.Address;
        return ip.ToString();
    }
}

/// <summary>Local network addresses and the host lists used for dialing.</summary>
public static class NetworkInfo
{
    /// <summary>Every local IPv4 address on interfaces that are up.</summary>
    public static List<string> LocalIPv4Addresses()
    {
        var result = new List<string>();
        try
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != OperationalStatus.Up) continue;
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ua in iface.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(ua.Address)) continue;
                    var str = ua.Address.ToString();
                    if (!result.Contains(str)) result.Add(str);
                }
            }
        }
        catch { }
        return result;
    }


    /// <summary>
    /// Global unicast IPv6 (2000::/3) on active interfaces; link-local and scoped addresses
    /// excluded, tunnels skipped, and the list capped at three.
    /// </summary>
    public static List<string> GlobalIPv6Addresses()
    {
        var result = new List<string>();
        try
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != OperationalStatus.Up) continue;
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                // Tunnel and peer-link interfaces that don't report as Tunnel are matched by name.
                var nm = iface.Name.ToLowerInvariant();
                if (nm.StartsWith("utun") || nm.StartsWith("ipsec") || nm.StartsWith("awdl") || nm.StartsWith("llw")) continue;
                foreach (var ua in iface.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetworkV6) continue;
                    var s = ua.Address.ToString();
                    if (IsGlobalIPv6(s) && !result.Contains(s)) result.Add(s);
                }
            }
        }
        catch { }
        // The cap keeps the first three distinct addresses in interface enumeration order.
        return result.Take(3).ToList();
    }

    public static bool IsIPv6(string host) => host.Contains(':');
    public static bool IsGlobalIPv6(string host)
    {
        // A '%' marks a zone-scoped address, which is never treated as global.
        if (!IsIPv6(host) || host.Contains('%') || host.Length == 0) return false;
        var b0 = char.ToLowerInvariant(host[0]);
        // Only the first character is checked: "2001:…" passes and "fe80::…" fails.
        return b0 == '2' || b0 == '3'; // 2000::/3 global unicast
    }

    /// <summary>
    /// True for private IPv4 ranges (10/8, 172.16/12, 192.168/16) and IPv4 link-local (169.254/16).
    /// </summary>
    public static bool IsPrivate(string host)
    {
        var d = host.Split('.');
        if (d.Length != 4 || !d.All(x => int.TryParse(x, out _))) return false;
        var o0 = int.Parse(d[0]); var o1 = int.Parse(d[1]);
        return o0 == 10 || (o0 == 192 && o1 == 168) || (o0 == 172 && o1 >= 16 && o1 <= 31) || (o0 == 169 && o1 == 254);
    }

    /// <summary>
    /// Hosts to try, in order: local IPv4 addresses, the public host, global IPv6 addresses
    /// (see <see cref="GlobalIPv6Addresses"/>), then loopback. <see cref="TestHosts"/> replaces the list when set.
    /// </summary>
    public static List<string> LinkHosts(string publicHost)
    {
        // A copy, so callers can change the list without touching TestHosts.
        if (TestHosts != null) return new(TestHosts);
        var hosts = LocalIPv4Addresses();
        // The public host is skipped when it is already one of the local addresses.
        if (!string.IsNullOrEmpty(publicHost) && !hosts.Contains(publicHost)) hosts.Add(publicHost);
        foreach (var v6 in GlobalIPv6Addresses())
            if (!hosts.Contains(v6)) hosts.Add(v6);
        // Loopback is always added, and always last.
        hosts.Add("127.0.0.1");
        return hosts;
    }

    public static string DefaultGateway()
    {
        try
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var g in iface.GetIPProperties().GatewayAddresses)
                    if (g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)) return g.Address.ToString();
            }
        }
        catch { }
        // On macOS, fall back to asking the routing table for the default route.
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/sbin/route", "-n get default")
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
                string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
                foreach (var line in output.Split('\n'))
                    if (line.Contains("gateway:"))
                    {
                        var gw = line.Split(':', 2)[1].Trim();
                        // Only a value of four dot-separated parts is taken as the gateway.
                        if (gw.Split('.').Length == 4) return gw;
                    }
            }
            catch { }
        }
        return null;
    }
    /// <summary>
    /// $FENRORIA_TEST_HOSTS, comma-separated; replaces the whole host list when set.
    /// </summary>
    public static readonly List<string> TestHosts = Environment.GetEnvironmentVariable("FENRORIA_TEST_HOSTS")?.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
}

/// <summary>One outbound connection attempt: host + first message out, and ready/closed/timeout → completion.</summary>
public static class Dialer
{
    public static Task<PeerLink> Attempt(string host, int port, WireCrypto crypto, WireMessage first, bool waitForReply = false, double timeout = 5)
    {
        var link = new PeerLink(host, port, crypto);
        // Continuations run asynchronously, so the awaiting code never runs inline inside Finish
        // on a socket thread.
        var tcs = new TaskCompletionSource<PeerLink>(TaskCreationOptions.RunContinuationsAsynchronously);
        int fired = 0;
        void Finish(bool ok)
        {
            // Only the first outcome counts: ready, an early frame, an early close, or either
            // timer. Later calls do nothing.
            if (Interlocked.Exchange(ref fired, 1) != 0) return;
            Log.Debug($"dial {host}:{port} {(ok ? "worked" : "failed")}");
            if (!ok) link.Cancel();
            tcs.TrySetResult(ok ? link : null);
        }
        // With waitForReply, a finished TCP connect is not enough; success waits for a frame from
        // the peer through OnEarly.
        link.OnReady = () => { if (!waitForReply) Finish(true); };
        link.OnClosedEarly = why => { Log.Debug("dial " + host + " closed: " + (why ?? "-")); Finish(false); };
        link.OnEarly = () => Finish(true); // any frame at all proves a Fenroria on the other end
        // Queued before Start; WriteLoop seals and sends it once the socket connects, using the
        // key given to the constructor.
        link.Send(first);
        link.Start();
        // This timer only fails dials that never connected. A connected dial that waits for a
        // reply runs until the hard cap.
        _ = Task.Delay(TimeSpan.FromSeconds(timeout)).ContinueWith(_ => { if (!link.DidBecomeReady) Finish(false); });
        // Hard cap six seconds later, even when the socket did become ready.
        _ = Task.Delay(TimeSpan.FromSeconds(timeout + 6)).ContinueWith(_ => Finish(false));
        return tcs.Task;
    }

    /// <summary>First candidate to handshake wins; the rest are cancelled.</summary>
    /// <remarks>Candidates start 150 ms apart (capped at 600 ms), in the order given.</remarks>
    public static async Task<(PeerLink link, string host, int port)?> Race(List<(string host, int port, double timeout)> candidates, WireCrypto crypto, WireMessage first, bool waitForReply = true)
    {
        if (candidates.Count == 0) return null;
        // One candidate needs no stagger or winner bookkeeping.
        if (candidates.Count == 1)
        {
            var c = candidates[0];
            var solo = await Attempt(c.host, c.port, crypto, first, waitForReply, c.timeout);
            return solo == null ? null : (solo, c.host, c.port);
        }
        var tcs = new TaskCompletionSource<(PeerLink, string, int)?>(TaskCreationOptions.RunContinuationsAsynchronously);
        object gate = new(); int left = candidates.Count; bool won = false;

        for (var idx = 0; idx < candidates.Count; idx++)
        {
            var (host, port, timeout) = candidates[idx];
            // Stagger per index: 0, 150, 300, 450 ms, then 600 ms for the fifth candidate and
            // every later one.
            int delay = Math.Min(idx, 4) * 150;
            _ = Task.Run(async () =>
            {
                if (delay > 0) await Task.Delay(delay);
                var link = await Attempt(host, port, crypto, first, waitForReply, timeout);
                bool winner, lastOne;
                // The first non-null link wins and later successes are cancelled. If every attempt
                // fails, the last to finish resolves the race with null.
                lock (gate) { left--; winner = link != null && !won; if (winner) won = true; lastOne = left == 0 && !won; if (lastOne) won = true; }
                if (winner) tcs.TrySetResult((link, host, port));
                else link?.Cancel();
                if (lastOne) tcs.TrySetResult(null);
            });
        }
        return await tcs.Task;
    }
}
