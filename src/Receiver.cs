using System.Globalization;
using System.IO;

namespace Fenroria;

public sealed partial class Receiver
{
    IDisposable? timer;
    bool dirty;
    public AppModel? App;
    public Action? OnChange;
    public const string Expired = "Expired. This link or code is no longer valid: it was cancelled, replaced, or mistyped. Ask the sender for a new one.";

    public List<IncomingTransfer> Transfers = [];
    public readonly Dictionary<Guid, Readout> Readouts = [];
    readonly Dictionary<Guid, DateTime> readoutAt = [];
    readonly Dictionary<Guid, Live> live = [];

    /// <summary>When each transfer last had to give up on its cloud copy, so as not to keep trying every time.</summary>
    readonly Dictionary<Guid, DateTime> cloudFailedAt = [];

    /// <summary>How long to wait before trying the cloud copy again, after connecting has failed.</summary>
    static readonly double CloudRetrySeconds =
        double.TryParse(Environment.GetEnvironmentVariable("FENRORIA_CLOUD_RETRY_SECONDS"), out var v) ? v : 120;

    /// <summary>Which transfer each open file belongs to, so that the thread writing the data can find it.</summary>
    public readonly WriterTable Writers = new();
    DateTime lastSave = DateTime.UtcNow;

    // ----- Starting --------------------------------------------------------

    public void Start()
    {
        // Transfers that were in progress when we quit are waiting again.
        foreach (var t in Transfers.Where(t => t.state is InState.connecting or
            InState.receiving or InState.queued))
        {
            // Connections don't survive a restart, so these go back to waiting.
            t.state = InState.waitingForSender;
        }

        timer = MainThread.Every(2, Tick);

        // The accepted ones start trying at once.
        foreach (var t in Transfers.Where(t => t.accepted && t.state == InState.waitingForSender).ToList())
        {
            Connect(t.id);
        }
    }

    private Live LiveFor(Guid id)
    {
        if (!live.TryGetValue(id, out var l)) live[id] = l = new Live();
        return l;
    }
    private IncomingTransfer? Find(Guid id) => Transfers.FirstOrDefault(t => t.id == id);

    // ----- Opening a link --------------------------------------------------

    /// <returns>null on success, or a message for the person to read.</returns>
    public async Task<string?> Open(string text, InboxItem? fromInbox = null)
    {
        // A code carries everything in itself.
        var p = LinkPayload.FromCode(text);
        string? linkID = null;
        if (p == null)
        {
            // A record link carries the id, not the address. Look it up.
            if (Links.IdIn(text) is not { } id) return Expired;
            var (result, fetched) = await Links.Lookup(id);
            if (result == Links.LookupResult.Expired) return Expired;
            if (result == Links.LookupResult.Offline) return "Couldn’t check that link. Is this computer online?";
            p = fetched;
            linkID = id;
        }
        // A payload without crypto can't be connected to, so it's treated as expired.
        if (p?.Crypto == null) return Expired;

        // Sync and drop links are handled elsewhere.
        if (p.k == "sync") return App?.Syncer.Open(p, linkID);
        if (p.k is "drop" or "dropProject") return App?.Links.Open(p, linkID);

        // Already here: ask it to connect, rather than making a second transfer out of it.
        if (Find(p.t) is { } existing)
        {
            // A finished or stopped transfer is reconnected. One still in progress is only
            // selected.
            if (existing.state is InState.done or InState.stopped) { existing.state = InState.connecting; Connect(p.t); }
            App?.Select(AppModel.PaneKind.Incoming, p.t);
            return null;
        }

        var t = new IncomingTransfer
        {
            id = p.t, linkID = linkID, code = p.Code,
            fromName = p.n, company = p.c, project = p.j,
            details = fromInbox?.details,
            totalBytes = p.b ?? 0, fileCount = p.f ?? 0,
        };
        Transfers.Insert(0, t);
        App?.Select(AppModel.PaneKind.Incoming, t.id);
        Changed();
        Connect(t.id);
        return null;
    }

    /// <summary>A drop folder has arrived whole: the inbox already read the manifest, so there's nothing to ask
    /// and no waiting. It's accepted at once and fetched straight into the box it came to.</summary>
    public void OpenDrop(LinkPayload p, string linkID, string baseFolder, string box)
    {
        // A transfer already in the list is left alone.
        if (Find(p.t) != null) return;
        var t = new IncomingTransfer
        {
            id = p.t, linkID = linkID, code = p.Code,
            fromName = p.n, company = p.c, project = p.j,
            totalBytes = p.b ?? 0, fileCount = p.f ?? 0, box = box,
        };
        Transfers.Insert(0, t);
        Changed();
        Accept(p.t, baseFolder);
    }

    // ----- Connecting ------------------------------------------------------

    WireMessage Hello() => WireMessage.Make(WireKind.hello, new HelloHeader
    {
        receiverID = Prefs.InstallID,
        name = App?.DisplayName ?? Environment.MachineName,
        email = (App?.Account.IsVerified == true) ? App.Account.Email : null,
    });

    static List<(string Host, int Port, double Sort)> Candidates(
        IncomingTransfer t, LinkPayload p, string? ownPublic)
    {
        var list = new List<(string Host, int Port, double Sort)>();
        void add(string h)
        {
            // The first add of a host wins, so the last working host keeps its place at the front.
            if (list.Any(x => x.Host == h)) return;
            var priv = NetworkInfo.IsPrivate(h) || h == "127.0.0.1";
            // Private and IPv6 addresses use port p.p. Public IPv4 addresses use p.q when it's
            // present, otherwise p.p. Private addresses get a Sort of 1.5, and public ones 6.
            list.Add((h, priv || NetworkInfo.IsIPv6(h) ? p.p : (int)(p.q ?? p.p), priv ? 1.5 : 6));
        }

        // Worked out once, before the loops.
        var own = new HashSet<string>(NetworkInfo.LocalIPv4Addresses());
        // The sender is on this computer when it lists one of our own local IPv4 addresses.
        var sameComputer = p.h.Any(own.Contains);

        // A connection that worked before goes first, so that resuming is quick.
        // But not when it's our own public address reflected back to us.
        if (t.lastHost is { } last && p.h.Contains(last) && Allowed(last))
        {
            add(last);
        }
        // Then the addresses that need no help at all.
        foreach (var h in p.h.Where(NetworkInfo.IsPrivate)) add(h);
        // Then the public addresses.
        foreach (var h in p.h.Where(h => !NetworkInfo.IsPrivate(h) && h != "127.0.0.1" && Allowed(h))) add(h);
        // Last, loopback: only when the sender is this same computer.
        if (p.h.Contains("127.0.0.1") && Allowed("127.0.0.1")) add("127.0.0.1");
        return list;

        bool Allowed(string h)
        {
            // Loopback is offered only for the same computer. Our own public address is skipped
            // unless the sender is here, or our public address isn't known.
            if (h == "127.0.0.1") return sameComputer;
            return sameComputer || ownPublic is null || h != ownPublic;
        }
    }

    public void Connect(Guid id)
    {
        if (Find(id) is not { } t || t.Payload is not { } p || p.Crypto is not { } crypto) return;

        // A copy in the cloud needs no address at all, so it's tried first, unless it has already failed.
        if (t.cloudFailed != true && p.o is { } ro && !ro.Expired && ro.Provider is not null)
        { CloudConnect(id, ro, crypto); return; }

        var l = LiveFor(id);
        // At most one dial runs per transfer. Every exit from the task below clears Dialing again.
        if (l.Dialing || l.Main != null) return;
        l.Dialing = true;
        l.RetryTask?.Cancel();
        // A transfer already waiting stays in that state while it retries, so its note stays on
        // screen.
        if (t.state != InState.waitingForSender) t.state = InState.connecting;

        var hello = Hello();
        MainThread.Run(async () =>
        {
            PeerLink? link = null; string host = ""; int port = 0;

            // A record link's address was read once. After a run of failures it reads the record again:
            // if the sender has moved since, reconnect there. If the link is gone, stop trying.
            if (t.linkID != null && l.Attempts > 0 && l.Attempts % 2 == 0)
            {
                var (r, fresh) = await Links.Lookup(t.linkID);
                if (r == Links.LookupResult.Found && fresh != null && !fresh.SameAs(p))
                {
                    // Only the stored code changes here. The payload is read back from the
                    // transfer just below.
                    if (Find(id) is { } again) { again.code = fresh.Code; }
                }
                else if (r == Links.LookupResult.Expired)
                {
                    l.Dialing = false;
                    if (Find(id) is { state: not InState.done } gone)
                    { gone.state = InState.stopped; gone.note = "Expired: deleted by the sender."; gone.warn = true; Teardown(id); Changed(); }
                    return;
                }
            }

            // The link may have become a different one since this began.
            var payload = Find(id)?.Payload ?? p;
            // The first attempt only dials. Retries also ask the sender to call back, which
            // PostCallback limits to once per 20 s.
            if (l.Attempts > 0) PostCallback(id, payload);
            // Main is checked again because a callback may have attached a main link during the
            // lookup above. In that case the dialled link joins as a bulk link below.
            if (l.Main == null &&
                await Dialer.Race(Candidates(t, payload, App?.PortMapper.PublicAddress), crypto, hello, waitForReply: true) is { } won)
            {
                (link, host, port) = won;
            }

            if (link != null)
            {
                if (l.Main != null) AttachBulk(id, link); else AttachMain(id, link, host, port);
                l.Dialing = false; l.Attempts = 0; l.WaitingSince = null;
                return;
            }

            l.Dialing = false;
            if (l.Main == null) WaitForSender(id);
        });
    }

    void WaitForSender(Guid id)
    {
        var t = Find(id);
        if (t == null || t.state is InState.done or InState.stopped or InState.failed or InState.paused) return;

        // The cloud copy failed before: after CloudRetrySeconds it gets another chance.
        if (t.cloudFailed == true && t.Payload?.o is { } ro && !ro.Expired && ro.Provider is not null
            && (DateTime.UtcNow - (cloudFailedAt.GetValueOrDefault(id, DateTime.MinValue))).TotalSeconds > CloudRetrySeconds)
        {
            t.cloudFailed = null;
            Log.Debug("receiver: sender unreachable, trying the cloud copy again");
            Connect(id); return;
        }

        var l = LiveFor(id);
        t.state = InState.waitingForSender;
        // A warning note, such as a pause or an expiry, is kept. Other notes are replaced by the
        // waiting note.
        if (t.warn != true) t.note = null;

        l.Attempts++;
        if (t.Payload is { } payload)
        {
            var why = PostCallback(id, payload);
            if (t.warn != true) t.note = WaitingNote(why, t.fromName);
            Log.Debug($"waiting ({why}): {t.note}");
        }
        Changed();

        l.RetryTask?.Cancel();
        var cts = l.RetryTask = new CancellationTokenSource();
        // WaitingSince is set only at the start of a wait and cleared when a link attaches, so it
        // measures the whole time spent waiting.
        l.WaitingSince ??= DateTime.UtcNow;
        var waited = (DateTime.UtcNow - l.WaitingSince.Value).TotalSeconds;
        Task.Delay(TimeSpan.FromSeconds(RetryDelay(l.Attempts, waited)), cts.Token).ContinueWith(task =>
        {
            if (task.IsCanceled) return;
            // The token is checked again on the main thread. A retry cancelled after its delay had
            // already finished must not still connect.
            MainThread.Post(() => { if (!cts.IsCancellationRequested) Connect(id); });
        });
    }

    /// <summary>The delay grows with the time spent waiting.
    /// Fixed values lose one way or the other: 60 s is irritating over office wifi, but 15 s for half an hour is
    /// noise.
    /// So retry quickly at first, then once a minute, then every five minutes.</summary>
    public static double RetryDelay(int attempts, double waited)
    {
        // When FENRORIA_RETRY_SECONDS parses as a number, it replaces the whole schedule.
        if (double.TryParse(Environment.GetEnvironmentVariable("FENRORIA_RETRY_SECONDS"), out var v)) return v;
        if (waited < 120) return Math.Min(10, 3 + attempts * 2); // 5 s the first time, then 7, 9, and 10 from then on
        if (waited < 1800) return 60;
        return 300;
    }

    /// <summary>Try everything waiting for a sender, right now. Wired to the network changing, where
    /// minutes of waiting on back-off would otherwise be wasted.</summary>
    public void RetryWaitingNow()
    {
        foreach (var t in Transfers.Where(t => t.accepted && t.state == InState.waitingForSender).ToList())
        {
            if (!live.TryGetValue(t.id, out var l) || l.Dialing || l.Main != null) continue;
            l.RetryTask?.Cancel();
            // An Attempts of at least 1 makes Connect post a callback as well as dialling.
            l.Attempts = Math.Max(l.Attempts, 1);
            Connect(t.id);
        }
    }

    /// <summary>What asking the sender to connect to us came to.</summary>
    public enum CallbackOutcome { asked, notSignedIn, senderNotSignedIn, unreachableHere }

    /// <summary>Ask the sender, through the account signed in here, to connect to this computer instead.</summary>
    CallbackOutcome PostCallback(Guid id, LinkPayload p)
    {
        if (App is not { } app || !app.Account.IsVerified) return CallbackOutcome.notSignedIn;
        // Without an owner in the link there's nobody to ask.
        if (p.u == null || p.Crypto is not { } crypto) return CallbackOutcome.senderNotSignedIn;
        if (!app.PortMapper.MightBeReachable) return CallbackOutcome.unreachableHere;
        var l = LiveFor(id);
        // Within 20 s of the last request, it still reports asked without posting again, so the
        // note doesn't flicker.
        if ((DateTime.UtcNow - l.LastCallback).TotalSeconds <= 20) return CallbackOutcome.asked;
        l.LastCallback = DateTime.UtcNow;

        // The crypto is registered before the request is posted, so the sender's call can be
        // recognised whenever it comes.
        CallbackRegistry.Shared.Expect(crypto);

        var hosts = NetworkInfo.LinkHosts(app.PortMapper.PublicAddress)
            .Where(h => h != "127.0.0.1").Reverse().ToList();
        var req = new CallbackRequest
        {
            share = Time.Upper(id), hosts = hosts,
            port = app.PortMapper.PublicPort ?? Prefs.Port,
            at = Time.Now,
        };
        string owner = p.u;
        MainThread.Run(async () =>
        {
            if (await app.Account.TryToken() is { } tok) await Callbacks.Post(req, owner, tok);
        });
        return CallbackOutcome.asked;
    }

    static string WaitingNote(CallbackOutcome why, string name)
    {
        var who = string.IsNullOrEmpty(name) ? "The sender" : name;
        return why switch
        {
            CallbackOutcome.asked =>
                $"Can’t reach {who}’s computer directly (common with satellite, mobile or shared internet), " +
                "so Fenroria asked it to connect to you instead. It starts as soon as Fenroria is open there.",
            CallbackOutcome.notSignedIn =>
                $"Can’t reach {who}’s computer directly. Sign in to Fenroria (Account, top right) so it can connect to you instead.",
            CallbackOutcome.senderNotSignedIn =>
                $"Can’t reach {who}’s computer. Fenroria keeps trying; it starts as soon as their computer can be reached.",
            _ => $"Can’t reach {who}’s computer, and it can’t reach this one: both internet connections block " +
                 "incoming connections. Fenroria keeps trying. To fix it, see Settings ▸ Connection on either computer.",
        };
    }

    /// <summary>The sender called us back, and that answers our waiting.</summary>
    public void AdoptCallback(PeerLink link)
    {
        // A link with no transfer id, or one for a transfer not in the list, is closed.
        if (link.TransferID is not { } id || Find(id) == null) { link.Cancel(); return; }
        var l = LiveFor(id);
        l.ViaCallback = true;
        // A callback link is attached with port 0. This makes OpenMore ask the sender to dial back
        // rather than dialling out. Hello goes out here because nothing was sent when this link
        // was made.
        if (l.Main == null) { AttachMain(id, link, link.RemoteHost ?? "", 0); link.Send(Hello()); }
        else AttachBulk(id, link);
    }

    void Handlers(Guid id, PeerLink link)
    {
        // Pieces don't wait for the main thread, and are applied straight onto the file.
        link.SetHandlers(m => { if (m.Kind == WireKind.piece) Piece(id, m, link); else MainThread.Post(() => Handle(id, m, link)); },
                         _ => MainThread.Post(() => Closed(id, link)));
    }

    void AttachMain(Guid id, PeerLink link, string host, int port)
    {
        var l = LiveFor(id);
        l.Main = link; l.Links.Add(link);
        l.Host = host; l.Port = port;
        l.Near = NetworkInfo.IsPrivate(host) || host == "127.0.0.1";
        // Near links start at 8 connections with a ceiling of 32, and far ones at 16 with a
        // ceiling of 64.
        l.Target = l.Near ? 8 : 16;
        l.MaxLinks = l.Near ? 32 : 64;
        l.RetryTask?.Cancel();
        // An accepted transfer moves on to queued. One not yet accepted needs accepting.
        if (Find(id) is { } t) { t.lastHost = host; if (t.warn != true) t.note = null; if (t.state is InState.connecting or InState.waitingForSender) t.state = t.accepted ? InState.queued : InState.needsAccept; }
        Handlers(id, link);
        Changed();
    }

    void AttachBulk(Guid id, PeerLink link)
    {
        LiveFor(id).Links.Add(link);
        Handlers(id, link);
        Schedule(id);
    }

    // ----- Receiving -------------------------------------------------------

    void Handle(Guid id, WireMessage m, PeerLink link)
    {
        if (m.Kind != WireKind.ping) Log.Debug($"receiver got {m.Kind}");
        if (Find(id) is not { } t) { link.Cancel(); return; }

        switch (m.Kind)
        {
            case WireKind.manifest when m.Decode<ManifestHeader>() is { } h:
                ApplyManifest(id, t, h);
                if (t.accepted && t.state != InState.done)
                {
                    link.Send(WireMessage.Make(WireKind.start, new EmptyHeader()));
                    t.state = InState.queued;
                    t.note = "Asking the sender to start…";
                }
                Changed();
                break;

            case WireKind.queued when m.Decode<QueuedHeader>() is { } q:
                // Only for a transfer that asked, and only while it's still wanted.
                if (!t.accepted || t.state == InState.done) break;
                // Position 0 means go. 1 means next. Example: position 3 shows "2 transfers ahead
                // of yours."
                if (q.position == 0)
                {
                    t.queuePosition = null; t.note = null;
                    if (t.state != InState.receiving)
                    {
                        t.state = InState.receiving; t.started ??= DateTime.UtcNow; BeginReceiving(id);
                    } // else: the bulk links came first and are already writing
                }
                else
                {
                    t.state = InState.queued;
                    t.queuePosition = q.position;
                    t.note = q.position == 1 ? "You’re next. The sender is finishing another transfer first."
                                             : $"{q.position - 1} transfer{(q.position == 2 ? "" : "s")} ahead of yours.";
                }
                Changed();
                break;

            case WireKind.stopped:
            {
                var h = m.Decode<StoppedHeader>();
                var who = h?.name ?? t.fromName;
                // A pause keeps the transfer. It waits for the sender again, but only an accepted
                // one actively retries.
                if (h is { paused: true })
                {
                    // A pause is not a deletion.
                    t.note = $"Paused by {who}."; t.warn = true; Log.Debug($"receiver note: Paused by {who}.");
                    Teardown(id);
                    t.state = InState.waitingForSender;
                    if (t.accepted) WaitForSender(id);
                    App?.Notify($"Paused: {t.project}", $"{who} paused sending. It carries on when they resume.");
                }
                else
                {
                    t.state = InState.stopped;
                    t.note = $"Deleted by {who}. The link no longer works.";
                    t.warn = true;
                    Teardown(id);
                    App?.Notify($"Deleted: {t.project}", $"{who} deleted this transfer.");
                }
                Changed();
                break;
            }

            case WireKind.error:
                t.note = m.Decode<ErrorHeader>()?.message; Changed();
                break;
        }
    }

    /// <summary>Drop skipped files that this manifest no longer contains.
    /// The manifest is the source of truth about what exists, and a saved exclusion list can outlive the files it
    /// named, so an out-of-range number would otherwise make the totals disagree with what the table shows.</summary>
    static void ApplySkip(IncomingTransfer t)
    {
        if (t.skipped == null || t.files.Count == 0) return;
        // Only skipped numbers that match a file in this manifest are kept.
        var ok = t.skipped.Where(n => t.files.Any(f => f.index == n)).ToHashSet();
        // If none match, or every file would be skipped, nothing is skipped.
        if (ok.Count == 0 || ok.Count >= t.files.Count) { t.skipped = null; return; } // none of them exist, or everything was skipped
        t.skipped = ok;
        // Skipped files count as done, so the transfer can finish without them.
        t.filesDone.UnionWith(ok);
    }

    void ApplyManifest(Guid id, IncomingTransfer t, ManifestHeader h)
    {
        // No files yet means this is the first manifest. The contact note and the accept
        // notification happen only then.
        var first = t.files.Count == 0;
        if (first) ContactBook.Note(h.fromEmail, h.fromName, h.company, sent: false, received: true);
        t.files = h.files;
        t.totalBytes = h.TotalBytes;
        t.fileCount = h.files.Count;
        ApplySkip(t);
        t.fromName = h.fromName;
        // Empty strings are stored as null.
        t.company = h.company.Length == 0 ? null : h.company;
        t.fromEmail = h.fromEmail;
        t.project = h.project;
        t.details = h.details.Length == 0 ? null : h.details;
        // A new manifest clears any earlier warning.
        t.warn = null;

        if (h.logo != null && Branding.Store(h.logo, id))
        {
            t.hasLogo = true;
            if (t.folder is { } f) Branding.ApplyFolderIcon(f, id);
        }

        // Accepting only matters before we start taking things:
        // once it's underway it keeps going, whatever the manifest says about asking.
        if (!t.accepted)
        {
            t.state = InState.needsAccept;
            if (first) App?.Notify($"Files from {h.fromName}",
                $"{h.project}: {h.files.Count} file{(h.files.Count == 1 ? "" : "s")}, {Format.Bytes(h.TotalBytes)}. Open Fenroria to accept.");
        }
    }

    /// <summary>Fetch the files from the cloud copy, rather than from the sender's computer.</summary>
    void CloudConnect(Guid id, CloudInfo o, WireCrypto crypto)
    {
        if (Find(id) is not { } t || o.Provider is not { } primary) return;

        // If this transfer already has what it needs, start again rather than leaving it stuck.
        var l = LiveFor(id);
        // When the cloud copy is already open with its parts listed, an accepted transfer restarts
        // straight from it.
        if (l.Cloud != null && l.CloudParts.Count > 0)
        {
            if (t.accepted) StartCloud(id);
            return;
        }
        if (l.Dialing) return;
        l.Dialing = true;
        // A transfer that has its manifest but isn't accepted keeps its needsAccept state.
        if (t.files.Count == 0 || t.accepted) t.state = InState.connecting;
        // The key is read here, before the work moves off this method.
        var key = crypto.Key;
        MainThread.Run(() => CloudOpen(id, o, primary, l, key));
    }

    /// <summary>The files come out of the cloud copy.</summary>
    void StartCloud(Guid id)
    {
        if (Find(id) is not { folder: not null } t || !live.TryGetValue(id, out var l)
            || l.Cloud is not { } c || t.state == InState.done) return;
        // Pieces of another size are no use here: start the partial files over, keeping only whole files.
        if (t.pieceSize != c.z) { t.partial = []; t.receivedBytes = t.files.Where(f => t.filesDone.Contains(f.index) && t.skipped?.Contains(f.index) != true).Sum(f => f.size); t.pieceSize = c.z; }

        // CloudOK is reset here, so the 180 s give-up clock counts from the start of cloud
        // fetching, not from when the Live was made.
        t.state = InState.receiving; if (live.TryGetValue(id, out var cur)) cur.CloudOK = DateTime.UtcNow;
        t.started ??= DateTime.UtcNow;
        t.note = null; t.warn = null; Changed();
        BeginReceiving(id);
    }

    /// <summary>Get one piece of the transfer, out of the cloud. Runs off the main thread.</summary>
    void CloudFetch(Guid id, PieceKey key, Live l, IncomingTransfer t)
    {
        // Max(…, 1) guards against a zero CloudPer. At the default of int.MaxValue, every piece is
        // in part 0.
        var part = key.Index / Math.Max(l.CloudPer, 1);
        if (l.Cloud is not { } cloud || cloud.Provider is not { } provider
            || key.File >= l.CloudParts.Count || part >= l.CloudParts[key.File].Count
            || t.Payload?.Crypto is not { } crypto || l.Writer is not { } writer) return;

        var cell = l.CloudParts[key.File][part];
        var (_, want) = CloudSeal.Range(key.Index, t.files[key.File].size, cloud.z);
        // Each piece takes cloud.z + CloudSeal.Overhead bytes inside its object. With CloudPer 4,
        // piece 9 is in part 2 (9 / 4), at offset 1 × (z + Overhead).
        long offset = (long)(key.Index % Math.Max(l.CloudPer, 1)) * (cloud.z + CloudSeal.Overhead);
        byte[] aad = CloudSeal.Aad(key.File, key.Index), key2 = crypto.Key;
        var own = cloud.a == true;
        // Requested is recorded before the task starts, so Schedule's in-flight count already
        // includes this piece.
        l.Requested[key] = DateTime.UtcNow;
        Task.Run(async () =>
        {
            bool ok = false; int n = 0; Exception? fail = null;
            try
            {
                var opened = CloudSeal.Open(await CloudDownload.Fetch(provider, cell, offset, want, own), key2, aad)
                    ?? throw new CloudException("A piece didn’t decrypt");
                ok = writer.Write(key.File, key.Index, opened);
                n = opened.Length;
            }
            catch (Exception e) { fail = e; }
            MainThread.Post(() => CloudArrived(id, l, key, n, ok, fail));
        });
    }

    void CloudArrived(Guid id, Live l, PieceKey key, int count, bool ok, Exception? fail)
    {
        // A piece fetched for a Live that has since been torn down or replaced is ignored. This
        // stops a late download from counting toward a newer attempt.
        if (!live.TryGetValue(id, out var cur) || !ReferenceEquals(cur, l)) return;
        if (fail != null)
        {
            // Put the piece back to be fetched again, after a pause that grows with the failures.
            l.Requested.Remove(key); l.Retry.Enqueue(key);
            l.CloudErrors++;
            Log.Debug($"receiver: cloud piece failed ({l.CloudErrors}): {fail.Message}");
            // Give up on the cloud when the copy is gone, or when nothing has come from it for a long while.
            if (fail is CloudException { Gone: true } || (l.CloudErrors > 40 && (DateTime.UtcNow - l.CloudOK).TotalSeconds > 180))
            {
                CloudGiveUp(id, fail);
            }
            else MainThread.After(Math.Min(l.CloudErrors, 10), () => Schedule(id));
            return;
        }
        l.CloudErrors = 0; l.CloudOK = DateTime.UtcNow;
        Arrived(id, key, count, ok, null);
    }

    /// <summary>The cloud copy can't be used: say so, and fetch from the sender's computer instead.</summary>
    void CloudGiveUp(Guid id, Exception e)
    {
        if (Find(id) is not { } t) return;
        var way = (CloudProviders.FromCode(t.viaCloud ?? t.Payload?.o?.v) is { } cp ? CloudProviders.Title(cp) : null) ?? "the cloud";
        Log.Debug("receiver: cloud copy failed: " + e.Message);
        Teardown(id);
        // The failure time is what WaitForSender compares with CloudRetrySeconds.
        cloudFailedAt[id] = DateTime.UtcNow;
        t.cloudFailed = true;
        t.viaCloud = null; // no longer true of it, so don't keep showing it
        t.note = $"Couldn’t download from {way} ({e.Message}). Getting it from {t.fromName}’s computer instead.";
        if (t.state is not (InState.failed or InState.done or InState.paused)) t.state = InState.connecting;
        Changed();
        Connect(id);
    }

    /// <summary>Tell the sender, through its account, that the cloud copy has been received.</summary>
    void CloudDone(IncomingTransfer t)
    {
        if (App is not { } app || !app.Account.IsVerified || t.Payload?.u is not { } owner) return;
        // Here the callback request carries "@done" and the display name in hosts, with port 0.
        var req = new CallbackRequest { share = Time.Upper(t.id), hosts = [Callbacks.DoneMarker, app.DisplayName],
                                        port = 0, at = Time.Now };
        MainThread.Run(async () => { if (await app.Account.TryToken() is { } tok) await Callbacks.Post(req, owner, tok); });
    }

    // Pieces are written as they arrive, on the thread that received them,
    // which is why the writer table has to be safe to use from there.
    void Piece(Guid id, WireMessage m, PeerLink link)
    {
        // This runs on the link's own thread. When the transfer has been torn down, Get finds no
        // writer and the piece is dropped.
        var h = Json.Decode<PieceHeader>(m.Header.Span);
        var w = Writers.Get(id);
        if (h == null || w == null) return;
        var ok = w.Write(h.file, h.index, m.Payload.Span);
        var count = m.Payload.Length;
        MainThread.Post(() => Arrived(id, new PieceKey(h.file, h.index), count, ok, link));
    }

    // ----- Making the transfer go fast --------------------------------------

    void BeginReceiving(Guid id)
    {
        if (Find(id) is not { folder: not null } t) return;
        var l = LiveFor(id);
        // The piece size is chosen once, and kept when resuming.
        t.pieceSize ??= l.Near ? 1 << 20 : 4 << 20;
        l.Writer ??= new PieceWriter(t.pieceSize.Value);
        Writers.Set(l.Writer, id);

        // A resumed transfer may already have parts of some files.
        l.Done = t.partial.ToDictionary(kv => kv.Key, kv => new HashSet<int>(kv.Value));
        // The cursor starts over at the first file. Pieces already done or requested are skipped
        // as it goes.
        l.CursorFile = 0; l.CursorIndex = 0;
        l.Meter.Reset();
        l.LastAdapt = l.LastPieceAt = DateTime.UtcNow;

        try { Directory.CreateDirectory(t.folder); } catch { }
        // Empty files arrive with no piece at all, so they're made at once,
        // and so a folder of empty files isn't mistaken for a finished transfer.
        foreach (var f in t.files.Where(f => f.size == 0 && !t.filesDone.Contains(f.index)))
        {
            var path = FinalPath(t, f);
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllBytes(path, []); }
            catch (Exception e) { CantSave(t, f, e); return; }
            t.filesDone.Add(f.index);
        }

        // A transfer whose remaining files were all empty or skipped finishes here without
        // requesting anything.
        if (t.filesDone.Count == t.files.Count) { Finish(id); return; }

        OpenMore(id);
        Schedule(id);
    }

    /// <summary>Connect more times, so as to have several links open.</summary>
    void OpenMore(Guid id)
    {
        if (Find(id) is not { state: InState.receiving } t || t.Payload?.Crypto is not { } crypto) return;
        var l = LiveFor(id);
        if (l.Cloud != null) return; // the cloud copy needs no connections
        // Dials still in progress count as links, so a top-up doesn't open more than the target.
        var need = l.Target - l.Links.Count - l.Opening;
        if (need <= 0) return;

        if (l.ViaCallback || l.Port == 0)
        {
            // The sender has to dial us: tell it how many connections, and where to.
            if (App is not { } app) return;
            var hosts = new List<string>();
            hosts.AddRange(NetworkInfo.LinkHosts(app.PortMapper.PublicAddress));

            if (l.Main is { } main)
                main.Send(WireMessage.Make(WireKind.dialBack, new DialBackHeader
                {
                    count = need, hosts = hosts, port = app.PortMapper.PublicPort ?? Prefs.Port,
                }));
            // Dial-backs asked for count as opening for 10 s, then all are forgotten at once. A
            // later top-up can then ask again if they never came.
            l.Opening += need;
            MainThread.After(10, () => l.Opening = 0);
            return;
        }

        if (l.Host is not { } host) return;
        var port = l.Port;
        for (int i = 0; i < need; i++)
        {
            l.Opening++;
            MainThread.Run(async () =>
            {
                var link = await Dialer.Attempt(host, port, crypto, WireMessage.Make(WireKind.ping,
                    new PingHeader { bulk = true, receiverID = Prefs.InstallID }));
                l.Opening--;
                // A link is kept only when the same Live is still current and the transfer is
                // still receiving. Otherwise it's closed.
                if (link is not null && live.TryGetValue(id, out var cur) && ReferenceEquals(cur, l)
                    && Find(id)?.state == InState.receiving) AttachBulk(id, link);
                else link?.Cancel();
            });
        }
    }

    /// <summary>
    /// Rounds up. Example: a 10 MiB file with 4 MiB pieces has 3 pieces. An empty file has 0, which
    /// is why empty files are made separately.
    /// </summary>
    static int PieceCount(FileEntry f, int size) => (int)((f.size + size - 1) / size);

    /// <summary>How many pieces are left, out of all files not done with yet.</summary>
    static int RemainingPieces(IncomingTransfer t, Live l) => t.pieceSize is not { } size ? int.MaxValue
        : t.files.Where(f => !t.filesDone.Contains(f.index)).Sum(f => PieceCount(f, size) - (l.Done.TryGetValue(f.index, out var d) ? d.Count : 0));

    string PartPath(IncomingTransfer t, FileEntry f) => FinalPath(t, f) + ".dlpart";
    static string FinalPath(IncomingTransfer t, FileEntry f)
    {
        // Parts that would climb out of the folder, or are empty, are dropped, and each name is made safe.
        var segments = f.path.Split(['/', '\\']).Where(p => p is not (".." or "." or { Length: 0 })).Select(SafeName);
        var root = t.folder ?? Path.GetTempPath();
        foreach (var name in segments) root = Path.Combine(root, name);
        return root;
    }

    /// <summary>On Windows: replace the characters it doesn't allow in names, trim trailing spaces and dots,
    /// and keep device names such as CON from being used as names. Elsewhere the name is kept as it is.</summary>
    public static string SafeName(string name)
    {
        if (!OperatingSystem.IsWindows()) return name;
        const string bad = "<>:\"|?*";
        // Examples on Windows: "con.txt" becomes "_con.txt", "COM1" becomes "_COM1", "report. "
        // becomes "report", and "..." trims to nothing, so it becomes "_".
        var safe = new string(name.Select(ch => ch < 32 || bad.Contains(ch) ? '_' : ch).ToArray()).TrimEnd(' ', '.');
        var stem = safe.Split('.')[0].ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" ||
            (stem.Length == 4 && (Begins(stem, "COM") || Begins(stem, "LPT")) && char.IsDigit(stem[3])))
            // a device name can't be used as a name on Windows
            safe = "_" + safe;
        return safe.Length == 0 ? "_" : safe;
        static bool Begins(string name, string prefix) => name.StartsWith(prefix);
    }

    /// <summary>The next piece that still needs fetching, or null if all are in hand.</summary>
    PieceKey? NextPiece(IncomingTransfer t, Live l)
    {
        // Retries first, because they're holding up a file that's otherwise finished.
        if (l.Retry.Count > 0) return l.Retry.Dequeue();
        if (t.pieceSize is not { } size || l.Writer is not { } writer) return null;

        while (l.CursorFile < t.files.Count)
        {
            var f = t.files[l.CursorFile];
            // Empty files have no pieces and were already written when receiving began.
            if (t.filesDone.Contains(f.index) || f.size == 0) { l.CursorFile++; l.CursorIndex = 0; continue; }
            var count = PieceCount(f, size);
            while (l.CursorIndex < count)
            {
                // The cursor moves past a piece before checking it. A piece skipped here because
                // it was already requested is never revisited by the cursor; only the Retry queue
                // brings it back.
                var index = l.CursorIndex++;
                var key = new PieceKey(f.index, index);
                if (l.Done.TryGetValue(f.index, out var d) && d.Contains(index)) continue;
                if (l.Requested.ContainsKey(key)) continue;
                var path = PartPath(t, f);
                try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); } catch { }
                // The cursor steps back, so the same piece is the next one tried once the file can
                // be opened.
                if (!writer.Open(f.index, path)) { t.note = $"Couldn’t write {f.Name} here. Check the folder and free space."; l.CursorIndex--; return null; }
                return key;
            }
            l.CursorFile++; l.CursorIndex = 0;
        }
        return null;
    }

    void Schedule(Guid id)
    {
        if (Find(id) is not { state: InState.receiving } t || !live.TryGetValue(id, out var l) || (l.Links.Count == 0 && l.Cloud == null)
            || t.pieceSize is not { } size) return;

        // Cloud: a fixed number of pieces in flight, fewer for Google.
        if (l.Cloud is { } cl)
        {
            int inCloud = cl.Provider == CloudProvider.google ? 8 : 12;
            while (l.Requested.Count < inCloud && NextPiece(t, l) is { } next) CloudFetch(id, next, l, t);
            return;
        }

        // Up to four pieces waiting per connection, and at least eight in all.
        int ahead = Math.Max(8, l.Links.Count * 4);
        while (l.Requested.Count < ahead && NextPiece(t, l) is { } key)
        {
            // The connection that has fewest outstanding.
            var choice = l.Links.MinBy(x => l.InFlight.TryGetValue(x, out var s) ? s.Count : 0)!;
            l.Requested[key] = DateTime.UtcNow;
            if (!l.InFlight.TryGetValue(choice, out var set)) l.InFlight[choice] = set = [];
            set.Add(key);
            choice.Send(WireMessage.Make(WireKind.request,
                new RequestHeader { file = key.File, indices = [key.Index], pieceSize = size }));
        }
    }

    /// <summary>On the main thread, so that changing the meter and progress doesn't fight anything.</summary>
    void Arrived(Guid id, PieceKey key, int bytes, bool ok, PeerLink? link)
    {
        if (Find(id) is not { } t || !live.TryGetValue(id, out var l) || t.state != InState.receiving) return;

        // A piece asked for twice may arrive twice. The second copy only frees its slot and lets
        // more be scheduled.
        foreach (var set in l.InFlight.Values) set.Remove(key);
        l.Requested.Remove(key);
        if (key.File >= 0 && key.File < t.files.Count &&
            (l.Done.TryGetValue(key.File, out var d) && d.Contains(key.Index) || t.filesDone.Contains(key.File)))
        {
            Schedule(id);
            return;
        }
        // A failed write is queued to be fetched again. Scheduling then waits for the next arrival
        // or tick.
        if (!ok) { t.note = "Couldn’t write to the disk. Is it full?"; l.Retry.Enqueue(key); return; }
        if (key.File < 0 || key.File >= t.files.Count) return;

        l.LastPieceAt = DateTime.UtcNow;
        if (!l.Done.TryGetValue(key.File, out d)) l.Done[key.File] = d = [];
        // Bytes are counted only the first time a piece lands.
        if (d.Add(key.Index)) t.receivedBytes += bytes;

        var f = t.files[key.File];
        if (t.pieceSize is { } size && d.Count == PieceCount(f, size)) CompleteFile(t, l, f);

        t.partial = l.Done;
        l.Meter.Add(t.receivedBytes);
        // The readout is refreshed at most every 5 s.
        if ((DateTime.UtcNow - readoutAt.GetValueOrDefault(id)).TotalSeconds >= 5 && l.Meter.Rate is { } v)
        {
            Readouts[id] = new Readout(v, t.WantedBytes - t.receivedBytes);
            readoutAt[id] = DateTime.UtcNow;
        }
        dirty = true;

        if (t.filesDone.Count == t.files.Count) { Finish(id); return; }
        // Progress goes to the sender at most every half second from here. The timer sends it when
        // more than 2 s have passed.
        if ((DateTime.UtcNow - l.LastProgress).TotalSeconds > 0.5) SendProgress(t, l);
        Schedule(id);
    }

    void SendProgress(IncomingTransfer t, Live l)
    {
        l.LastProgress = DateTime.UtcNow;
        l.Main?.Send(WireMessage.Make(WireKind.progress, new ProgressHeader
        {
            receivedBytes = t.receivedBytes, totalBytes = t.WantedBytes,
            filesDone = t.WantedDone, filesTotal = t.WantedCount, bytesPerSecond = l.Meter.Rate,
        }));
    }

    void CompleteFile(IncomingTransfer t, Live l, FileEntry f)
    {
        l.Writer?.Close(f.index);
        var final = FinalPath(t, f);
        // An existing file or folder at the final name leads to "name 2.ext", "name 3.ext" and so
        // on.
        if (File.Exists(final) || Directory.Exists(final)) final = Unique(final);
        // With its entry removed, the file no longer shows up in the saved partial pieces: it is
        // either done, or forgotten so that Resume fetches it again and tries once more.
        l.Done.Remove(f.index);
        try { File.Move(PartPath(t, f), final); }
        catch (Exception e)
        {
            t.receivedBytes -= f.size;
            CantSave(t, f, e);
            return;
        }
        t.filesDone.Add(f.index);
    }

    /// <summary>A file that can't be saved under its name fails the transfer rather than count as received; the sender is told it stopped.</summary>
    void CantSave(IncomingTransfer t, FileEntry f, Exception e)
    {
        Log.Debug($"couldn't save {f.Name}: {e.Message}");
        Stop(t.id);
        t.state = InState.failed;
        t.note = $"Couldn’t save {f.Name} here: {e.Message}";
        t.warn = true;
    }

    void Finish(Guid id)
    {
        if (Find(id) is not { } t || !live.TryGetValue(id, out var l)) return;
        l.Writer?.CloseAll();
        // The counters are set to the wanted totals, and partial pieces are cleared, so a saved
        // finished transfer has no leftovers.
        t.receivedBytes = t.WantedBytes; t.partial = [];
        t.state = InState.done;
        t.completed = DateTime.UtcNow;
        t.note = null;
        WriteReceipt(t);
        SendProgress(t, l);
        l.Main?.Send(WireMessage.Make(WireKind.done, new EmptyHeader()));
        // Only when the bytes came from the cloud copy.
        if (t.viaCloud != null) CloudDone(t);
        CallbackRegistry.Shared.Stop(id);
        var ls = l.Links.ToList();
        // Links close 3 s later rather than at once, after the progress and done messages have
        // been queued on the main link.
        MainThread.After(3, () => { foreach (var x in ls) x.Cancel(); });
        // Removed from live, so pieces still arriving for this transfer are ignored.
        live.Remove(id);
        Writers.Set(null, id);
        Readouts.Remove(id);
        readoutAt.Remove(id);

        App?.Notify($"Received: {t.project}", $"{t.WantedCount} file{(t.WantedCount == 1 ? "" : "s")} from {t.fromName}, {Format.Bytes(t.WantedBytes)}.", t.folder);
        Changed();
        App?.Save();
    }

    void WriteReceipt(IncomingTransfer t)
    {
        if (t.folder is not { } dir) return;
        var lines = new List<string> { "Fenroria transfer", "" };
        string from = t.fromName;
        if (!string.IsNullOrEmpty(t.company)) from += ", " + t.company;
        if (t.fromEmail != null) from += " <" + t.fromEmail + ">";
        lines.Add("From:       " + from);
        lines.Add("Project:    " + t.project);
        // The message is split on either line ending, and each line is indented.
        if (!string.IsNullOrEmpty(t.details)) { lines.Add("Message:"); foreach (var ln in t.details.Replace("\r\n", "\n").Split('\n')) lines.Add("  " + ln); }
        lines.Add("Received by: " + App?.DisplayName + " on " + Environment.MachineName);
        if (t.started is { } st) lines.Add("Started:    " + When(st));
        if (t.completed is { } done) lines.Add("Completed:  " + When(done));
        var skip = t.skipped ?? [];
        lines.Add($"Total:      {t.WantedCount} file{(t.WantedCount == 1 ? "" : "s")}, {Format.Bytes(t.WantedBytes)} ({t.WantedBytes} bytes)");
        lines.Add("");
        lines.Add("Files:");
        foreach (var f in t.files.Where(f => !skip.Contains(f.index))) lines.Add("  " + f.path + "    " + Format.Bytes(f.size));
        if (skip.Count > 0)
        {
            lines.Add(""); lines.Add("Not downloaded (unticked):");
            foreach (var f in t.files.Where(f => skip.Contains(f.index))) lines.Add("  " + f.path + "    " + Format.Bytes(f.size));
        }
        lines.Add("");
        var path = Path.Combine(dir, "Transfer Info.txt");
        // An existing receipt is kept, and the new one is written as "Transfer Info 2.txt".
        if (File.Exists(path)) path = Unique(path);
        // Windows gets CRLF line endings, and other systems LF.
        try { File.WriteAllText(path, string.Join(OperatingSystem.IsWindows() ? "\r\n" : "\n", lines)); } catch { }
    }

    static string When(DateTime u) => u.ToLocalTime().ToString("dddd, MMMM d, yyyy 'at' h:mm:ss tt zzz", CultureInfo.CurrentCulture);

    public static string Unique(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        var ext = Path.GetExtension(path);
        var name = Path.GetFileNameWithoutExtension(path);
        // A folder keeps its whole name. "Project v1.5" becomes "Project v1.5 2", not "Project v1
        // 2.5".
        if (Directory.Exists(path)) { ext = ""; name = Path.GetFileName(path); }
        // Numbers 2 to 9999 are tried. When all of them are taken, the original path comes back
        // unchanged.
        for (int i = 2; i < 10_000; i++)
        {
            var candidate = Path.Combine(dir, ext.Length == 0 ? $"{name} {i}" : $"{name} {i}{ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        return path;
    }

    void Closed(Guid id, PeerLink link)
    {
        if (!live.TryGetValue(id, out var l)) return;
        l.Links.Remove(link);
        // Pieces this link was still carrying go back on the retry queue.
        if (l.InFlight.Remove(link, out var lost))
        {
            foreach (var k in lost) { l.Requested.Remove(k); l.Retry.Enqueue(k); }
        }
        // Another open link, if any, becomes the main one.
        if (ReferenceEquals(l.Main, link)) l.Main = l.Links.FirstOrDefault();

        if (Find(id) is not { } t) return;   // already removed: nothing to reconnect, and nothing to ask
        if (l.Links.Count == 0 && t.state is (InState.connecting or InState.needsAccept or InState.receiving or InState.queued))
        {
            l.Main = null;
            // A transfer that reached needsAccept and hasn't been accepted doesn't go into
            // waiting.
            if (t.accepted || t.state != InState.needsAccept)
                WaitForSender(id);
        }
        else Schedule(id);
    }

    // ----- Actions ---------------------------------------------------------

    public void Accept(Guid id, string baseFolder, ISet<int>? skip = null)
    {
        // Separators become dashes, and the rest is made safe as a name.
        string Clean(string s) => SafeName(s.Replace("/", "-").Replace(":", "-").Replace("\\", "-").Trim());

        if (Find(id) is not { } t) return;
        if (skip is { Count: > 0 }) { t.skipped = skip.ToHashSet(); ApplySkip(t); }
        var when = DateTime.Now.ToString("yyyy-MM-dd HH.mm", CultureInfo.InvariantCulture);
        // Empty parts are dropped along with their dash.
        var name = string.Join(" - ", new[] { Clean(t.project), Clean(t.fromName), when }.Where(x => x.Length > 0 && x != "_"));
        if (name.Length == 0) name = "Fenroria transfer";
        var folder = Path.Combine(baseFolder, name);
        if (Directory.Exists(folder) || File.Exists(folder)) folder = Unique(folder);

        try { Directory.CreateDirectory(folder); }
        catch (Exception e) { t.note = "Couldn’t make a folder in " + Path.GetFileName(baseFolder) + ": " + e.Message; Changed(); return; }

        t.folder = folder;
        if (t.hasLogo == true) Branding.ApplyFolderIcon(folder, id);
        t.accepted = true;
        t.note = null;
        // The connection is already there; ask for it to start.
        if (live.TryGetValue(id, out var l) && l.Main != null)
        {
            l.Main.Send(WireMessage.Make(WireKind.start, new EmptyHeader()));
            t.state = InState.queued;
            t.note = "Asking the sender to start…";
        }
        else
        {
            Connect(id);
        }
        Changed();
    }

    public void Stop(Guid id)
    {
        if (Find(id) is not { } t) return;
        if (live.TryGetValue(id, out var l))
            foreach (var x in l.Links) x.Send(WireMessage.Make(WireKind.stopped, new StoppedHeader { bySender = false, name = App?.DisplayName }));
        t.state = InState.stopped;
        t.note = "You stopped this transfer.";
        t.warn = null;
        Teardown(id);
        Changed();
    }

    /// <summary>Stop, but keep what's here: Resume carries on from where the bytes stopped arriving.
    /// Stop() is the one that ends the transfer.</summary>
    public void Pause(Guid id)
    {
        if (Find(id) is not { state: InState.receiving or InState.queued or InState.connecting or InState.waitingForSender } t) return;
        if (live.TryGetValue(id, out var l))
            foreach (var x in l.Links) x.Send(WireMessage.Make(WireKind.stopped, new StoppedHeader { bySender = false, name = App?.DisplayName, paused = true }));
        t.state = InState.paused;
        t.note = "Paused. Resume picks up where it left off.";
        t.warn = null;
        Teardown(id);
        Changed();
    }

    /// <summary>Connect again, giving a cloud copy that failed another chance while it hasn't expired.</summary>
    public void Resume(Guid id)
    {
        if (Find(id) is not { } t) return;
        if (t.cloudFailed == true && t.Payload?.o is { } retry && !retry.Expired) t.cloudFailed = null;
        t.state = InState.connecting;
        t.note = null; t.warn = null;
        Connect(id);
        Changed();
    }

    /// <summary>Remove from the list.
    /// If it's still going, stop it there too, so the sender finds out.
    /// The files themselves are never deleted from this drive,
    /// only from Fenroria's records.</summary>
    public void Remove(Guid id)
    {
        // Only a transfer still in progress is stopped, and the sender told. A finished one is
        // simply dropped from the list.
        if (Find(id) is { state: not (InState.failed or InState.done or InState.stopped) }) Stop(id);
        Teardown(id);
        Transfers.RemoveAll(x => x.id == id);
        Branding.Forget(id);
        Changed();
    }

    /// <summary>Remove a transfer from the list. One that hasn't finished is stopped,
    /// and what arrived of it is moved to the trash.</summary>
    public void Delete(Guid id)
    {
        if (Find(id) is not { } t) return;
        if (t.state != InState.done)
        {
            // Half a transfer isn't any use to anyone: tell the sender, and tidy up.
            if (live.TryGetValue(id, out var l))
                foreach (var x in l.Links) x.Send(WireMessage.Make(WireKind.stopped, new StoppedHeader { bySender = false, name = App?.DisplayName, paused = false }));
            Teardown(id);
            // Only an unfinished transfer's folder is moved to the trash.
            if (t.folder is { } half) Trash.Move(half);
        }
        Teardown(id);
        Transfers.RemoveAll(x => x.id == id);
        Branding.Forget(id);
        Changed();
    }

    void Teardown(Guid id)
    {
        // The writer is unregistered first, so pieces still arriving on other threads find no
        // writer and are dropped (see Piece) before the writer below is closed.
        Writers.Set(null, id);
        if (!live.Remove(id, out var l)) return;
        l.RetryTask?.Cancel();
        l.Writer?.CloseAll();
        var ls = l.Links.ToList();
        // Links are cancelled 1 s later, after any stopped message has been queued.
        MainThread.After(1, () => { foreach (var x in ls) x.Cancel(); });
        CallbackRegistry.Shared.Stop(id);
        Readouts.Remove(id);
        readoutAt.Remove(id);
    }

    // ----- The timer -------------------------------------------------------

    void Changed() { dirty = true; OnChange?.Invoke(); }

    /// <summary>Every two seconds: drop silent connections, reconnect stalled transfers, ask again for late
    /// pieces, top up and adapt the number of connections, and save when something changed.</summary>
    private void Tick()
    {
        foreach (var (id, l) in live.ToList())
        {
            if (Find(id) is not { } t) continue;

            // A connection that has gone silent is dropped; Closed puts its pieces back.
            foreach (var x in l.Links.ToList())
            {
                // 25 s with nothing received from a link closes it.
                if ((DateTime.UtcNow - x.LastReceived).TotalSeconds > 25) x.Cancel();
            }
            // While nothing is coming in, the sender would take the quiet main link for dead: keep it alive.
            if (t.state != InState.receiving) l.Main?.Send(WireMessage.Make(WireKind.ping, new PingHeader()));

            if (t.state == InState.receiving)
            {
                var now = DateTime.UtcNow;

                // Quiet on its own is not the same as dead: watch the bytes on each connection,
                // not just when the last piece arrived.
                var quiet = l.LastPieceAt;          // the newest movement seen on any of the lot
                foreach (var x in l.Links)
                {
                    var r = x.BytesIn;
                    if (l.Flow.TryGetValue(x, out var s))
                    {
                        // A connection counts as moving only when its byte count grows by more
                        // than 16 KiB since it was last recorded. Trickles below that don't reset
                        // its time.
                        if (r > s.Bytes + 16 * 1024) { l.Flow[x] = (r, now); quiet = now; }
                        else if (s.At > quiet) quiet = s.At;
                    }
                    else l.Flow[x] = (r, DateTime.MinValue);   // unseen: the first pass records, it doesn't judge
                }
                foreach (var k in l.Flow.Keys.Where(k => !l.Links.Contains(k)).ToList()) l.Flow.Remove(k);

                // Requests are outstanding but nothing has moved for 60 s on any connection, so
                // everything is torn down and dialled afresh.
                if (l.Requested.Count > 0 && (now - quiet).TotalSeconds > 60)
                {
                    Log.Debug("receiver: nothing for 60 s, reconnecting");
                    Teardown(id);
                    t.state = InState.connecting;
                    t.note = "Reconnecting to the sender…";
                    Connect(id);
                    Changed();
                    continue;
                }

                if (l.Cloud != null) Schedule(id); else
                {
                    // When only a few pieces are left, a late one is asked for again sooner.
                    var wait = RemainingPieces(t, l) <= Math.Max(4, l.Links.Count) ? 20 : 90;
                    foreach (var (k, sent) in l.Requested.ToList())
                    {
                        if ((now - sent).TotalSeconds <= wait) continue;
                        var holders = l.InFlight.Where(p => p.Value.Contains(k)).Select(p => p.Key).ToHashSet();
                        // A connection holding the piece that is still moving bytes gets up to three minutes.
                        if (holders.Any(h => l.Flow.TryGetValue(h, out var s) && (now - s.At).TotalSeconds < wait)
                            && (now - sent).TotalSeconds < 180) continue;
                        var others = l.Links.Where(x => !holders.Contains(x)).ToList();
                        // Another connection is preferred. If only the holders are open, one of
                        // them is picked at random. With no links at all, the piece goes back on
                        // the retry queue.
                        var c = others.Count > 0 ? others[Random.Shared.Next(others.Count)]
                            : l.Links.Count > 0 ? l.Links[Random.Shared.Next(l.Links.Count)] : null;
                        if (c != null && t.pieceSize is { } size)
                        {
                            l.Requested[k] = now;
                            if (!l.InFlight.TryGetValue(c, out var s)) l.InFlight[c] = s = [];
                            s.Add(k);
                            c.Send(WireMessage.Make(WireKind.request,
                                new RequestHeader { file = k.File, indices = [k.Index], pieceSize = size }));
                            Log.Debug($"receiver: asking again for piece {k.Index} of file {k.File}");
                        }
                        else { l.Requested.Remove(k); foreach (var s in l.InFlight.Values) s.Remove(k); l.Retry.Enqueue(k); }
                    }

                    var now2 = DateTime.UtcNow;
                    // When FENRORIA_TEST_DROP is set, one link other than the main one is
                    // cancelled on each tick while receiving.
                    if (Environment.GetEnvironmentVariable("FENRORIA_TEST_DROP") != null && l.Links.Count > 0)
                    {
                        var nonMain = l.Links.Where(x => !ReferenceEquals(x, l.Main)).ToList();
                        if (nonMain.Count > 0)
                        {
                            Log.Debug($"test: dropping a connection ({l.Links.Count} open)");
                            nonMain[Random.Shared.Next(nonMain.Count)].Cancel();
                        }
                    }

                    // Top-ups happen at most every 4 s, and in-progress dials count toward the
                    // target.
                    if (l.Links.Count + l.Opening < l.Target && (now2 - l.LastTopUp).TotalSeconds > 4)
                    {
                        l.LastTopUp = now2;
                        Log.Debug($"receiver topping up: {l.Links.Count} of {l.Target} connections");
                        OpenMore(id);
                    }

                    // Adapt the number of connections to the measured rate: add more while the rate keeps
                    // rising, then settle. Near connections take smaller steps than far ones.
                    if (!l.Settled && (now2 - l.LastAdapt).TotalSeconds > 12 && l.Meter.Rate is { } rate)
                    {
                        l.LastAdapt = now2;
                        var step = l.Near ? 4 : 8;
                        if (l.LastRate is { } last && rate > last * 1.10 && l.Target < l.MaxLinks)
                        {
                            // Still gaining: try a few more.
                            l.ProbeFrom = l.Target;
                            l.Target = Math.Min(l.MaxLinks, l.Target + step);
                        }
                        else if (l.LastRate is { } last2 && rate < last2 * 0.90)
                        {
                            // Slower: go back to the count before the probe.
                            l.Target = l.ProbeFrom ?? Math.Max(4, l.Target - 4);
                            l.Settled = true;
                        }
                        else if (l.LastRate is not null)
                        {
                            // Flat: keep the count before the probe.
                            l.Target = l.ProbeFrom ?? l.Target;
                            l.Settled = true;
                        }
                        else if (l.Target < l.MaxLinks)
                        {
                            // First reading: probe once to see which side the rate moves with.
                            l.ProbeFrom = l.Target;
                            l.Target = Math.Min(l.MaxLinks, l.Target + step);
                        }
                        else l.Settled = true;          // already at the ceiling

                        l.LastRate = rate;
                        if (l.Settled)
                        {
                            // Close the connections beyond the settled count.
                            foreach (var x in l.Links.Where(x => !ReferenceEquals(x, l.Main)).Skip(Math.Max(0, l.Target - 1)).ToList())
                                x.Cancel();
                            l.ProbeFrom = null; l.SettledAt = now2; l.BestRate = rate; l.SlowSince = null;
                        }

                        OpenMore(id);
                    }
                    // Once settled, adapt again after two minutes, or after 20 s well below the best rate.
                    else if (l.Settled)
                    {
                        if (l.Meter.Rate is { } high)
                        {
                            l.BestRate = Math.Max(l.BestRate, high);
                            if (high < l.BestRate * 0.5) l.SlowSince ??= now2; else l.SlowSince = null;
                            // Adapting starts over after 20 s below half the best rate, or 120 s
                            // after settling, whichever comes first.
                            if (l.SlowSince is { } s && (now2 - s).TotalSeconds > 20 || (now2 - l.SettledAt).TotalSeconds > 120)
                            {
                                l.Settled = false; l.LastRate = null; l.LastAdapt = now2; l.SlowSince = null;
                            }
                        }
                    }

                    if ((DateTime.UtcNow - l.LastProgress).TotalSeconds > 2) SendProgress(t, l);
                    Schedule(id);
                }
            }
        }

        // Saving happens on the timer, at most once every 3 s.
        if (dirty && (DateTime.UtcNow - lastSave).TotalSeconds > 3)
        {
            dirty = false;
            lastSave = DateTime.UtcNow;
            App?.Save();
        }
    }

    /// <summary>
    /// File is a file's index field, but Arrived and CloudFetch also use it as a position in
    /// t.files and CloudParts. Each file's index must therefore equal its place in the manifest
    /// list.
    /// </summary>
    public readonly record struct PieceKey(int File, int Index);

    /// <summary>Everything the receiver knows about one incoming transfer that isn't on disk.</summary>
    private sealed class Live
    {
        public DateTime? WaitingSince;
        public PeerLink? Main;
        public List<PeerLink> Links = [];

        /// <summary>The address the sender was reached on, so that the other connections can go to it too.</summary>
        public string? Host;
        public int Port;
        public bool Near;
        /// <summary>The connections come to us instead. The sender can't be reached directly from here.</summary>
        public bool ViaCallback;
        public bool Dialing;
        public int Opening;

        public PieceWriter? Writer;
        public Dictionary<PeerLink, HashSet<PieceKey>> InFlight = [];
        public Dictionary<PieceKey, DateTime> Requested = [];
        public Queue<PieceKey> Retry = [];
        public Dictionary<int, HashSet<int>> Done = [];
        public RateMeter Meter = new();

        /// <summary>How many connections we're aiming for.</summary>
        public int Target = 8;
        public int MaxLinks = 32;
        public DateTime LastAdapt = DateTime.UtcNow;
        public DateTime SettledAt = DateTime.UtcNow;
        public DateTime LastTopUp = DateTime.MinValue;
        public int CursorFile, CursorIndex;
        public double? LastRate;
        public bool Settled;
        public double BestRate;
        /// <summary>When the rate first fell well below the best it had reached, once settled.</summary>
        public DateTime? SlowSince;
        public int? ProbeFrom;
        /// <summary>When each connection last delivered anything, and how many bytes it had then.</summary>
        public Dictionary<PeerLink, (long Bytes, DateTime At)> Flow = [];
        public DateTime LastPieceAt = DateTime.UtcNow;
        public CancellationTokenSource? RetryTask;
        public int Attempts;
        public DateTime LastProgress = DateTime.MinValue;
        public DateTime LastCallback = DateTime.MinValue;

        // Where the cloud copy is.
        public CloudInfo? Cloud;
        public List<List<string>> CloudParts = [];
        /// <summary>How many pieces each cloud object holds.</summary>
        public int CloudPer = int.MaxValue;
        public int CloudErrors;
        public DateTime CloudOK = DateTime.UtcNow;
    }
}
