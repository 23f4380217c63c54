namespace Fenroria;

/// <summary>
/// Everything about keeping the synced folders in step: adopting computers that dial in, dialling
/// out, watching the local folders, deciding what differs, moving files, and noticing when the link goes.
/// One of these lives for the whole run; per-folder work piles up on the folder's peer state.
/// </summary>
public sealed class Syncer
{
    // The shares as this machine knows them (also held by the app model for the UI and for saving).
    public List<SyncShare> Shares = new();
    public readonly KeyTable Keys = new();

    /// One folder's live state on this machine.
    public sealed class Status
    {
        public bool Connected;
        public int PendingFiles;
        public long BatchBytes;
        public long BatchDone;
        public string Current;              // the file in hand, nil between files
        public Readout Readout;             // the rate and time left for the batch in hand, nil between batches
        /// <summary>
        /// Null while there is no batch, so no bar is drawn; capped at 1 so a done count that runs
        /// past the total still reads as full.
        /// </summary>
        public double? Fraction => BatchBytes > 0 ? Math.Min(1.0, (double)BatchDone / BatchBytes) : null;
        public bool Busy => PendingFiles > 0;
        public string Text = "";
    }
    public readonly Dictionary<Guid, Status> Statuses = new();

    /// One file to fetch from the other side.
    private sealed class Job
    {
        public bool ConflictFirst;          // both sides changed it and theirs is newer: keep ours as a conflict copy
        public FileState LocalBefore;       // what the file looked like here when the job was planned
        public string Path = "";
        public FileState State = new FileState();
    }

    /// The live link with the other computer for one folder.
    private sealed class Peer
    {
        public PeerLink Main;
        public string Host;
        public int Port;
        public bool Near;
        public bool Dialing;
        public int Attempts;
        public int Opening;
        public DateTime? WaitingSince;
        public CancellationTokenSource Retry;
        public Dictionary<string, FileState> RemoteList;
        public Dictionary<string, FileState> LocalList;
        public Dictionary<string, FileState> SentList;
        public bool Scanning;
        public bool Stopped;                // the other side's stopped word, which comes on every link, was handled
        public bool? Rescan;
        public Job Job;
        public int Pieces;
        public int Next;
        public long BatchDone;
        public bool Serving;
        public long ServedDone;
        public long ServedTotal;
        public int ServedCount;
        public List<PeerLink> Links = new();
        public DateTime LastCallback = DateTime.MinValue;
        public DateTime LastScan = DateTime.MinValue;
        public List<Job> Jobs = new();
        public int PieceSize = 1024 * 1024;
        public HashSet<int> Done = new();
        public Dictionary<int, DateTime> Requested = new();
        public Dictionary<PeerLink, HashSet<int>> InFlight = new();
        public RateMeter Meter = new();
        public DateTime ReadoutAt = DateTime.MinValue;
        public readonly SyncWriter Writer = new();
        public HashSet<string> ServedFiles = new();
        public DateTime LastServe = DateTime.MinValue;
        public DateTime ServeReadoutAt = DateTime.MinValue;
        public RateMeter ServeMeter = new();
    }

    public AppModel App;
    public void Start()
    {
        // Only folders that aren't paused get a key, so connections for paused folders aren't
        // taken in.
        foreach (var s in Shares.Where(s => s.paused == false)) Keys.Set(s.Crypto, s.id);
        timer = MainThread.Every(2, Tick);
        // Only the guest dials. A guest that hasn't accepted yet has nowhere to put files, so it
        // waits.
        foreach (var s in Shares.Where(s => s.role == SyncRole.guest && s.accepted && !s.paused).ToList()) Connect(s.id);
        foreach (var s in Shares) SetStatus(s.id, st => st.Text = IdleText(s));
    }

    // --- the folder list is the app's ---------------------------------------------------------------

    private SyncShare Find(Guid id) => Shares.FirstOrDefault(s => s.id == id);
    private readonly Dictionary<Guid, Peer> live = new();

    /// <summary>
    /// Made on first use. Teardown removes the entry, so a later call gets a fresh Peer; async code
    /// compares references to notice that it was paused or removed.
    /// </summary>
    private Peer PeerFor(Guid id) => live.TryGetValue(id, out var p) ? p : (live[id] = new Peer());

    /// The status for a folder, for the UI.
    public Status StatusFor(Guid id) => Statuses.TryGetValue(id, out var s) ? s : new Status();

    private void SetStatus(Guid id, Action<Status> change)
    {
        if (!Statuses.TryGetValue(id, out var s)) Statuses[id] = s = new Status();
        change(s);
        App?.Changed();
    }

    // Called when the data changes in a way that should reach the disk soon.
    private void Changed() => dirty = true;

    /// What a folder should say when nothing is in hand: who it's with, or what it's waiting on.
    private string IdleText(SyncShare s)
    {
        if (s.paused) return "Paused";
        if (s.role == SyncRole.guest && !s.accepted) return "Waiting for you to accept";
        if (live.TryGetValue(s.id, out var peer) && peer.Links.Count > 0)
            return s.lastSynced is { } t ? $"Up to date · last change {t.ToLocalTime():MMM d, h:mm tt}" : "Up to date";
        return s.role == SyncRole.host
            ? s.peerName is null ? "Waiting for the other person to open the link" : $"Waiting for {s.peerName} to open Fenroria"
            : $"Waiting for {s.hostName}’s computer (Waiting for Sender Availability)";
    }

    // --- creating ------------------------------------------------------------------------------------

    public SyncShare Create(string folder, bool readWrite, string name, string company, List<string> recipients)
    {
        var s = new SyncShare
        {
            id = Guid.NewGuid(),
            role = SyncRole.host,
            readWrite = readWrite,
            name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            secret = WireCrypto.NewSecret(),
            linkID = Links.NewID(),
            folder = folder,
            hostName = name,
            company = company.Length == 0 ? null : company,
            recipients = recipients,
            accepted = true,
        };
        // The newest folder goes to the top of the list.
        Shares.Insert(0, s);
        Keys.Set(s.Crypto, s.id);
        SetStatus(s.id, st => st.Text = IdleText(s));
        Changed();
        return s;
    }

    /// The link payload for this folder (advertised address + account + folder name), for the link
    /// store and the composer.
    public LinkPayload Payload(SyncShare s)
    {
        var m = App?.PortMapper;
        return new LinkPayload
        {
            t = s.id, s = s.secret, h = NetworkInfo.LinkHosts(m?.PublicAddress), p = Prefs.Port, q = m?.PublicPort,
            u = App?.Account.Uid is { Length: > 0 } u ? u : null, d = Prefs.InstallID, n = s.hostName, c = s.company,
            j = s.name, k = "sync", rw = s.readWrite,
        };
    }

    /// Adopt a shared folder from a link (as the guest). Returns an error message, or nil. The local
    /// folder isn't chosen here: it goes in Fenroria's own base folder once the person accepts.
    public string Open(LinkPayload p, string linkID)
    {
        if (Find(p.t) is { } existing)
        {
            if (existing.role == SyncRole.host) return "That’s a folder you’re sharing yourself.";
            App?.Select(AppModel.PaneKind.Sync, p.t);
            if (existing.paused) Resume(p.t); // opening the link again picks a paused folder back up
            return null;
        }
        var s = new SyncShare
        {
            id = p.t, role = SyncRole.guest, readWrite = p.rw ?? false, name = p.j, secret = p.s, linkID = linkID,
            code = p.Code, hostName = p.n, company = p.c, accepted = false,
        };
        Shares.Insert(0, s);
        Keys.Set(s.Crypto, s.id);
        App?.Select(AppModel.PaneKind.Sync, s.id);
        SetStatus(s.id, st => st.Text = "Waiting for you to accept");
        Changed();
        App?.Save(); // the code is what lets the link survive a change of the host's address later
        Connect(s.id);
        return null;
    }

    /// The person accepted: match the host's folder name (so the host's tags stay valid for everyone),
    /// making it unique inside the synced-folders base if needed; remember where it actually lives.
    public void Accept(Guid id, string baseFolder)
    {
        if (Find(id) is not { } s) return;
        var folder = Path.Combine(baseFolder, SafeName(s.name));
        // A name already taken by a folder or a file gets a unique variant, so an existing folder
        // is never synced into.
        if (Directory.Exists(folder) || File.Exists(folder)) folder = Receiver.Unique(folder);
        try { Directory.CreateDirectory(folder); }
        catch (Exception e) { SetStatus(id, st => st.Text = "Couldn’t make the folder: " + e.Message); return; }
        s.folder = folder;
        s.accepted = true;
        Changed();
        App?.Save();
        if (live.TryGetValue(id, out var peer) && peer.Links.Count > 0) ScanSoon(id, force: true);
        else Connect(id);
    }

    private static string SafeName(string name)
    {
        // The characters Windows refuses are replaced on every system. Trailing dots are trimmed,
        // and a name left empty becomes "Synced Folder".
        var bad = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        var clean = new string(name.Select(c => bad.Contains(c) ? '-' : c).ToArray()).Trim().TrimEnd('.');
        return clean.Length > 0 ? clean : "Synced Folder";
    }

    private WireMessage Hello() => WireMessage.Make(WireKind.syncHello, new SyncHelloHeader
    {
        peerID = Prefs.InstallID, name = App?.DisplayName ?? "Someone", email = App?.Account.IsVerified == true ? App.Account.Email : null,
    });

    // --- connecting (the dialling computer) ----------------------------------------------------------

    /// Dial the computer that shares this folder at the addresses its link names; if nothing answers,
    /// wait and try again. Every other attempt re-reads the link file first: the host's address may
    /// have changed since, and a link the directory reports as expired ends the attempts.
    public void Connect(Guid id)
    {
        if (Find(id) is not { role: SyncRole.guest } s || s.paused || s.Payload is not { } p || s.Crypto is not { } crypto) return;
        var peer = PeerFor(id);
        if (peer.Dialing || peer.Main is not null) return;
        peer.Dialing = true;
        peer.Retry?.Cancel();
        var hello = Hello();
        MainThread.Run(async () =>
        {
            // Every other attempt can find a fresher address in the link file than the stored one.
            if (s.linkID is not null && peer.Attempts > 0 && peer.Attempts % 2 == 0)
                switch (await Links.Lookup(s.linkID))
                {
                    // The stored payload is replaced only when the code differs; an identical link
                    // leaves everything as it was.
                    case (Links.LookupResult.Found, { } fresh) when fresh.Code != p.Code:
                        s.code = fresh.Code; p = fresh; break;
                    case (Links.LookupResult.Expired, _):
                        peer.Dialing = false; Pause(id, false);
                        SetStatus(id, st => st.Text = $"Expired: {s.hostName} stopped sharing this folder. Your copy stays as it is.");
                        return;
                }
            // Every retry after the first also asks the host to call back. PostCallback lets at
            // most one through every 20 seconds.
            if (peer.Attempts > 0) PostCallback(id, p);
            var sameComputer = NetworkInfo.LocalIPv4Addresses().ToHashSet(); // this computer's own addresses
            var sameComputerAsUs = p.h.Any(sameComputer.Contains);
            var ownPublic = App?.PortMapper.PublicAddress;
            var list = new List<(string host, int port, double timeout)>();
            void add(string h)
            {
                if (list.Any(x => x.host == h)) return;
                // Loopback is dialled only when the link lists one of this computer's own
                // addresses. Our own public address is skipped unless that is so, or unless we
                // don't know our public address.
                if (!(h == "127.0.0.1" ? sameComputerAsUs : sameComputerAsUs || ownPublic is null || h != ownPublic)) return; // our own public address comes back as ourselves otherwise
                var local = NetworkInfo.IsPrivate(h) || h == "127.0.0.1";
                // an IPv6 address isn't reachable through the port mapping we opened (IGD opens a rule per
                // local IPv4), so dial those at the port they're listening on
                list.Add((h, (local || NetworkInfo.IsIPv6(h)) ? p.p : (p.q ?? p.p), local ? 1.5 : 6.0));
            }
            // the address we actually used last time first (nat loopback may fail later)
            if (s.lastHost is not null && p.h.Contains(s.lastHost)) add(s.lastHost);
            // the host's own local addresses: on its internet these fail quickly (nothing listens there);
            // from a second computer on the host's own network they work
            foreach (var h in p.h.Where(NetworkInfo.IsPrivate)) add(h);
            // the public ones, if the host's router maps its port
            foreach (var h in p.h.Where(h => !NetworkInfo.IsPrivate(h) && h != "127.0.0.1")) add(h);
            // a sender on this same computer also listens on loopback
            if (p.h.Contains("127.0.0.1")) add("127.0.0.1");
            // Checked again after the awaits: an inbound link may have attached meanwhile.
            if (peer.Main is null && await Dialer.Race(list, crypto, hello, waitForReply: true) is { } won)
            {
                var (link, host, port) = won;
                if (!live.TryGetValue(id, out var now) || !ReferenceEquals(now, peer)) { link.Cancel(); return; } // the folder was paused or removed meanwhile
                peer.Host = host; peer.Port = port; peer.Near = NetworkInfo.IsPrivate(host) || host == "127.0.0.1";
                s.lastHost = host;
                // If an inbound link became Main during the race, this one joins as an extra
                // connection.
                Attach(id, link, main: peer.Main is null);
                peer.Dialing = false; peer.Attempts = 0; peer.WaitingSince = null;
            }
            else
            {
                peer.Dialing = false;
                if (peer.Main is null) WaitForHost(id);
            }
        });
    }

    /// When to rescan a folder anyway: without a watcher every few seconds; with one, soon after the
    /// changes it saw have settled, and otherwise after a while as a safety net (sooner on network
    /// shares, which can silently lose change events).
    private bool NeedsScan(Guid id, Peer p)
    {
        var age = (DateTime.UtcNow - p.LastScan).TotalSeconds;
        // Tick runs every 2 seconds, so polled folders are rescanned roughly every 6 seconds.
        if (!watchers.TryGetValue(id, out var w)) return age > 5; // poll mode
        // A change seen after the last scan triggers a scan once 3 seconds pass with nothing
        // newer, so a file still being written isn't listed half-done.
        if (changedAt.TryGetValue(id, out var c) && c > p.LastScan && (DateTime.UtcNow - c).TotalSeconds > 3) return true;
        // With a watcher, rescan anyway after 10 minutes on local drives and after 1 minute
        // elsewhere.
        return age > (w.local ? 600 : 60);
    }

    // --- watching the folders ------------------------------------------------------------------------

    private static readonly bool PollOnly = Environment.GetEnvironmentVariable("FENRORIA_SYNC_POLL") is not null || !OperatingSystem.IsWindows();
    /// <summary>
    /// Matched without regard to case. Scan skips these along with dot-names.
    /// </summary>
    private static readonly HashSet<string> skipNames = new(StringComparer.OrdinalIgnoreCase) { "desktop.ini", "thumbs.db", "Icon\r" };
    private readonly Dictionary<Guid, (string folder, FileSystemWatcher watcher, bool local)> watchers = new();
    private readonly Dictionary<Guid, DateTime> changedAt = new(); // when each folder last saw a file change, for the quick rescans

    private void UpdateWatchers()
    {
        if (PollOnly) return;
        var wanted = Shares.Where(s => s.accepted && !s.paused && s.folder is not null).ToDictionary(s => s.id, s => s.folder);
        foreach (var (id, w) in watchers.ToList())
            if (!wanted.TryGetValue(id, out var folder) || folder != w.folder) { w.watcher.Dispose(); watchers.Remove(id); changedAt.Remove(id); }
        foreach (var (id, folder) in wanted)
        {
            if (watchers.ContainsKey(id) || !Directory.Exists(folder)) continue;
            try
            {
                var w = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = true, InternalBufferSize = 64 * 1024,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                // Watcher events arrive on other threads. Posting keeps changedAt touched only on
                // the interface thread.
                void changed() => MainThread.Post(() => changedAt[id] = DateTime.UtcNow);
                w.Changed += (_, _) => changed(); w.Created += (_, _) => changed(); w.Deleted += (_, _) => changed();
                w.Renamed += (_, _) => changed();
                // An error usually means events were lost. Counting it as a change makes NeedsScan
                // rescan.
                w.Error += (_, _) => changed();
                w.EnableRaisingEvents = true;
                var local = true;
                // If the drive type can't be read, the folder counts as local.
                try { local = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).DriveType is DriveType.Fixed or DriveType.Removable; } catch { }
                if (folder.StartsWith(@"\\")) local = false; // a network share can silently lose change events
                watchers[id] = (folder, w, local);
                // Counts as a change so the first scan comes about 3 seconds after watching
                // starts.
                changedAt[id] = DateTime.UtcNow; // catch what happened while it wasn't watching
                Log.Debug($"sync: watching {folder} (local: {local})");
            }
            catch (Exception e) { Log.Debug("sync: can't watch " + folder + ": " + e.Message); }
        }
    }

    // --- retrying ------------------------------------------------------------------------------------

    private void WaitForHost(Guid id)
    {
        if (Find(id) is not { } st || st.paused) return;
        var peer = PeerFor(id);
        // Counts consecutive failures. It sets the retry delay and paces the link lookups in
        // Connect.
        peer.Attempts++;
        SetStatus(id, x => { x.Connected = false; x.Text = IdleText(st); });
        if (st.Payload is { } p) PostCallback(id, p); // ask the host to come find us where we are
        peer.Retry?.Cancel();
        var cts = new CancellationTokenSource(); peer.Retry = cts;
        // Keeps the moment waiting began across retries. Only a successful dial clears it.
        peer.WaitingSince ??= DateTime.UtcNow;
        // A retry cancelled meanwhile (by a new connection, RetryWaitingNow or Teardown) does not
        // dial.
        MainThread.After(Receiver.RetryDelay(peer.Attempts, (DateTime.UtcNow - peer.WaitingSince.Value).TotalSeconds), () => { if (!cts.IsCancellationRequested) Connect(id); });
    }

    /// Dial every folder that is waiting for its host right away instead of at its next retry.
    public void RetryWaitingNow()
    {
        foreach (var s in Shares.Where(s => s.role == SyncRole.guest && s.accepted && !s.paused).ToList())
            if (live.TryGetValue(s.id, out var peer) && !peer.Dialing && peer.Main is null)
            {
                peer.Retry?.Cancel();
                Connect(s.id);
            }
    }

    /// A callback only helps when this account is verified, the link names its owner, and this
    /// computer might be reachable from outside.
    private void PostCallback(Guid id, LinkPayload p)
    {
        if (App is not { } app || !app.Account.IsVerified || p.u is null || !app.PortMapper.MightBeReachable) return;
        var peer = PeerFor(id);
        // At most one callback every 20 seconds per folder.
        if ((DateTime.UtcNow - peer.LastCallback).TotalSeconds <= 20) return;
        peer.LastCallback = DateTime.UtcNow;
        var hosts = NetworkInfo.LinkHosts(app.PortMapper.PublicAddress).Where(h => h != "127.0.0.1").Reverse().ToList();
        var req = new CallbackRequest { share = Time.Upper(id), hosts = hosts, port = app.PortMapper.PublicPort ?? Prefs.Port, at = Time.Now };
        var owner = p.u;
        MainThread.Run(async () =>
        {
            if (await app.Account.TryToken() is { } tok) await Callbacks.Post(req, owner, tok);
        });
    }

    /// A guest asked to be dialled for a folder we share: try its addresses in turn with the folder's
    /// key and keep the first connection that answers.
    public void DialBack(CallbackRequest r)
    {
        // Only the sharing computer answers callbacks, and only for a folder it still has and
        // hasn't paused.
        if (!Guid.TryParse(r.share, out var id) || Find(id) is not { role: SyncRole.host, paused: false } || Find(id).Crypto is not { } crypto) return;
        MainThread.Run(async () =>
        {
            // Addresses are tried one after another, never in parallel. The first connection that
            // answers is kept and the rest aren't tried.
            foreach (var host in r.hosts.Where(h => h != "127.0.0.1"))
            {
                var link = await Dialer.Attempt(host, r.port, crypto,
                    WireMessage.Make(WireKind.ping, new PingHeader { bulk = false }), timeout: NetworkInfo.IsPrivate(host) ? 1.5 : 5);
                if (link is not null) { Attach(id, link, main: false); return; }
            }
        });
    }

    /// An inbound computer dialled us: if it was for a folder we know, adopt the link.
    public void Adopt(PeerLink link)
    {
        // TransferID names the folder. Unknown or paused folders are refused.
        if (link.TransferID is not { } id || Find(id) is not { paused: false }) { link.Cancel(); return; }
        var peer = PeerFor(id);
        if (link.RemoteHost is { } from) peer.Near = NetworkInfo.IsPrivate(from) || from == "127.0.0.1";
        Attach(id, link, main: peer.Main is null);
        // A count of 1 means this is the first link, so the greeting goes out once.
        if (Find(id) is { role: SyncRole.guest } && peer.Links.Count == 1) link.Send(Hello()); // they wouldn't have dialled us otherwise
    }

    // --- the shared connection ------------------------------------------------------------------------

    private void Attach(Guid id, PeerLink link, bool main)
    {
        var peer = PeerFor(id);
        peer.Links.Add(link);
        // An explicit main always takes over; otherwise a link becomes Main only when there is
        // none.
        if (main || peer.Main is null) peer.Main = link;
        peer.Retry?.Cancel();
        link.SetHandlers(m =>
        {
            // File pieces are megabytes each: they are written on the connection's own thread rather
            // than queued behind the interface thread; everything else is handled on the interface thread.
            if (m.Kind == WireKind.syncPiece) { Piece(id, peer, m, link); return; }
            MainThread.Post(() => Handle(id, m, link));
        },
            why => MainThread.Post(() => Closed(id, link)));
        SetStatus(id, st => st.Connected = true);
        // Only an accepted guest starts scanning on connect. The host waits for the guest's list.
        if (Find(id) is { } s) { SetStatus(id, st => st.Text = IdleText(s)); if (s.role == SyncRole.guest && s.accepted && main) ScanSoon(id, force: true); }
        OpenMore(id); // the extra connections that carry the pieces
    }

    /// Keep a fixed number of connections to the host for moving pieces (more when it's far away):
    /// dial them ourselves when we know where it answers, or else ask it to dial us.
    private void OpenMore(Guid id)
    {
        if (Find(id) is not { role: SyncRole.guest, accepted: true } || Find(id).Crypto is not { } crypto) return; // only the guest dials
        var peer = PeerFor(id);
        // Target is 8 connections near and 16 far, minus those open and being opened. Example:
        // near, 3 open and 2 opening gives 3 to open.
        var missing = (peer.Near ? 8 : 16) - peer.Links.Count - peer.Opening;
        if (missing <= 0 || peer.Main is null) return;
        // We don't know where the host answers (it dialled us): send it our addresses and ask it to
        // open the connections itself.
        if (peer.Host is not { } host || peer.Port == 0)
        {
            if (App is not { } appDialBack) return;
            var hosts = NetworkInfo.LinkHosts(appDialBack.PortMapper.PublicAddress).Where(h => h != "127.0.0.1").ToList();
            peer.Main!.Send(WireMessage.Make(WireKind.dialBack, new DialBackHeader { count = missing, hosts = hosts, port = appDialBack.PortMapper.PublicPort ?? Prefs.Port }));
            // Counted as opening so the next call doesn't ask twice. The reset below frees the
            // count after 15 seconds.
            peer.Opening += missing;
            MainThread.After(15, () => peer.Opening = 0); // the host had a while to answer; assume any attempts of theirs failed
            return;
        }
        for (var i = 0; i < missing; i++)
        {
            peer.Opening++;
            MainThread.Run(async () =>
            {
                var link = await Dialer.Attempt(host, peer.Port, crypto,
                    WireMessage.Make(WireKind.ping, new PingHeader { bulk = true, receiverID = Prefs.InstallID }), timeout: 5);
                // Decremented before the null check, so a failed dial frees its slot too.
                peer.Opening--;
                if (link is null) return;
                if (live.TryGetValue(id, out var now) && ReferenceEquals(now, peer)) { Attach(id, link, main: false); Schedule(id); }
                else link.Cancel();
            });
        }
    }

    private void Closed(Guid id, PeerLink link)
    {
        if (!live.TryGetValue(id, out var peer)) return;
        peer.Links.Remove(link);
        // The dropped link's unanswered pieces are forgotten. Next goes back to 0 so Schedule asks
        // for them again; it skips pieces already done or requested.
        if (peer.InFlight.Remove(link, out var lost)) // its pieces are up for grabs again
        {
            foreach (var i in lost) peer.Requested.Remove(i);
            if (lost.Count > 0) peer.Next = 0;
        }
        // Another open link takes over as Main.
        if (ReferenceEquals(peer.Main, link)) peer.Main = peer.Links.FirstOrDefault();
        if (peer.Links.Count == 0)
        {
            peer.Main = null;
            // With no list from the other side, Plan does nothing until a new connection sends
            // one. What was sent over the closed links counts as unsent.
            peer.RemoteList = null; // the next connection sends its list afresh
            peer.SentList = null;
            peer.Stopped = false;
            SetStatus(id, s => s.Connected = false);
            if (Find(id) is { } st)
            {
                SetStatus(id, x => x.Text = IdleText(st));
                if (st.role == SyncRole.guest && st.accepted && !st.paused) WaitForHost(id);
            }
        }
        else Schedule(id);
    }

    // --- receiving the other side's words ------------------------------------------------------------

    private void Handle(Guid id, WireMessage m, PeerLink link)
    {
        if (Find(id) is not { } s) { link.Cancel(); return; }
        if (s.paused) return; // a paused folder reads nothing more from the links that are closing
        var peer = PeerFor(id);
        switch (m.Kind)
        {
            case WireKind.syncHello:
                if (s.role != SyncRole.host) break;
                if (m.Decode<SyncHelloHeader>() is not { } h) break;
                // The error is sent first and the link is closed a second later so the message has
                // time to leave.
                if (s.peerID is { } known && known != h.peerID) // a different computer with our stored code (forged link, reinstall...)
                { link.Send(WireMessage.Make(WireKind.error, new ErrorHeader { message = "This folder is already linked with another computer. Ask " + s.hostName + " for a new link." })); MainThread.After(1.0, link.Cancel); break; }
                if (s.peerID is null) App?.Notify(h.name + " opened your synced folder", s.name, null);
                s.peerID = h.peerID; s.peerName = h.name;
                peer.Stopped = false; // resumed within the second that its paused links stay open: its next word counts again
                ContactBook.Note(h.email, h.name);
                Changed();
                link.Send(WireMessage.Make(WireKind.syncInfo, new SyncInfoHeader { name = s.name, readWrite = s.readWrite, hostName = s.hostName, company = s.company }));
                SetStatus(id, st => st.Text = IdleText(s));
                break;
            case WireKind.syncInfo:
                if (s.role != SyncRole.guest) break;
                if (m.Decode<SyncInfoHeader>() is not { } info) break;
                var firstInfo = s.peerName is null;
                s.name = info.name; s.readWrite = info.readWrite; s.hostName = info.hostName; s.company = info.company;
                s.peerName = info.hostName;
                Changed();
                if (firstInfo && !s.accepted) App?.Notify(info.hostName + " shared a folder with you", info.name + " (" + (info.readWrite ? "read & write" : "read only") + "). Open Fenroria to accept.");
                if (s.accepted) ScanSoon(id, force: true);
                SetStatus(id, st => st.Text = IdleText(s));
                break;
            case WireKind.syncList:
                if (m.Decode<SyncListHeader>() is not { } list) break;
                peer.RemoteList = list.files;
                // SentList is null until this side has sent its own list. The host scans and sends
                // it; Plan runs after that scan.
                if (s.role == SyncRole.host && peer.SentList is null) { ScanSoon(id, force: true); break; } // the host's first word: its list is what the first scan has to wait for
                Plan(id);
                break;
            case WireKind.syncGet:
                if (m.Decode<SyncGetHeader>() is not { } get || s.folder is not { } root) break;
                Serve(get, root, link);
                NoteServing(id, get);
                break;
            case WireKind.ping:
                // A bulk link becomes Main only when none is left.
                if (m.Decode<PingHeader>() is { bulk: true } && peer.Main is null) peer.Main = link; // it may have been the only one left
                break;
            case WireKind.dialBack: // the guest can't reach us: open the connections it asked for
                if (s.role != SyncRole.host) break;
                if (m.Decode<DialBackHeader>() is not { } dial || s.Crypto is not { } backCrypto) break;
                // The address this connection came from is preferred when the guest listed it;
                // otherwise its first listed address.
                var host = link.RemoteHost is { } from && dial.hosts.Contains(from) ? from : dial.hosts.FirstOrDefault();
                if (host is null) break;
                // At most 64 dials, whatever count was asked for.
                for (var i = 0; i < Math.Min(dial.count, 64); i++) MainThread.Run(async () =>
                {
                    var extra = await Dialer.Attempt(host, dial.port, backCrypto,
                        WireMessage.Make(WireKind.ping, new PingHeader { bulk = true }), timeout: 5);
                    if (extra is not null) Attach(id, extra, main: false);
                });
                break;
            case WireKind.stopped:
                // Only the first of the words counts. A pause leaves this side as it is: the links
                // close, and the guest dials again until the other side resumes. A removal's later
                // words find the folder paused and are not read.
                if (peer.Stopped) break;
                peer.Stopped = true;
                var who = s.peerName ?? "The other person";
                if (m.Decode<StoppedHeader>()?.paused == true) { App?.Notify("Folder sync paused", $"{who} paused syncing “{s.name}”. It carries on when they resume."); break; }
                App?.Notify("Folder sync stopped", $"{who} stopped syncing “{s.name}”. Your copy stays as it is.");
                Pause(id, notify: false);
                SetStatus(id, st => st.Text = $"Stopped by {who}. Your copy stays as it is.");
                break;
            case WireKind.error:
                if (m.Decode<ErrorHeader>() is { } e) SetStatus(id, st => st.Text = e.message);
                break;
        }
    }

    /// Note that this computer sent somebody a piece: once the sending begins, the speed, the time left,
    /// and the file in hand belong to the upload as a whole until everything that was owed has gone out.
    private void NoteServing(Guid id, SyncGetHeader h)
    {
        if (Find(id) is not { } s || !live.TryGetValue(id, out var peer)) return;
        // The bytes in this piece. Example: a 2.5 MB file with 1 MB pieces sends 0.5 MB at index
        // 2, and 0 for an index past the end.
        var start = (long)h.index * h.pieceSize;
        var n = Math.Max(0, Math.Min(h.pieceSize, h.state.size - start));
        if (!peer.Serving)
        {
            // A fresh batch: what the other person still lacks after comparing the lists (at least one
            // file), the speed and the time left read over this one.
            peer.Serving = true;
            peer.ServedDone = 0;
            peer.ServedFiles = new HashSet<string>();
            peer.ServeMeter.Reset();
            var mine = peer.LocalList ?? s.local;
            var theirs = peer.RemoteList ?? new Dictionary<string, FileState>();
            // The total is estimated from what the two lists say differs, because the other side
            // asks one piece at a time.
            var pending = mine.Where(kv => !FileState.Same(kv.Value, theirs.GetValueOrDefault(kv.Key))).ToList();
            // At least one file, since a piece is being sent.
            peer.ServedCount = Math.Max(1, pending.Count);
            peer.ServedTotal = pending.Sum(kv => kv.Value.size);
            Log.Debug($"sync sending {peer.ServedCount} file(s), {peer.ServedTotal} bytes");
        }
        peer.LastServe = DateTime.UtcNow;
        peer.ServedDone += n;
        peer.ServedFiles.Add(h.path);
        // The total is raised so done never passes it.
        peer.ServedTotal = Math.Max(peer.ServedTotal, peer.ServedDone); // the other person may ask again after a backup scan
        peer.ServeMeter.Add(peer.ServedDone);
        // Our own transfers on this folder win the status line: the batches interleave on the
        // connection either way, and this one's words would cover theirs.
        if (peer.Job is not null || peer.Jobs.Count > 0) return;
        var who = s.peerName ?? "them";
        var name = h.path.Split('/').Last();
        var total = peer.ServedTotal; var done = peer.ServedDone;
        // Example: 5 files expected and 2 touched so far leaves 4, counting the one in hand.
        var left = Math.Max(1, peer.ServedCount - peer.ServedFiles.Count + 1); // at least the one in hand
        Readout readout = null;
        // The rate and time left are refreshed at most every 5 seconds.
        if ((DateTime.UtcNow - peer.ServeReadoutAt).TotalSeconds >= 5 && peer.ServeMeter.Rate is { } r)
        { peer.ServeReadoutAt = DateTime.UtcNow; readout = new Readout(r, Math.Max(0, total - done)); }
        SetStatus(id, st => { st.Text = $"Sending {name} to {who}…"; st.Current = h.path; st.PendingFiles = left; st.BatchBytes = total; st.BatchDone = done; if (readout != null) st.Readout = readout; });
    }

    /// Everything the other person asked for has been sent: count the batch and give the status line back.
    private void EndServing(Guid id)
    {
        if (Find(id) is not { } s || !live.TryGetValue(id, out var peer) || !peer.Serving) return;
        peer.Serving = false;
        Log.Debug($"sync sending done, {peer.ServedDone} bytes");
        s.lastSynced = DateTime.UtcNow;
        Changed();
        if (peer.Job is not null || peer.Jobs.Count > 0) return;
        SetStatus(id, st => { st.PendingFiles = 0; st.BatchBytes = 0; st.BatchDone = 0; st.Current = null; st.Readout = null; st.Text = IdleText(s); });
    }

    private static void Serve(SyncGetHeader h, string root, PeerLink link)
    {
        _ = Task.Run(() =>
        {
            byte[] data = null;
            var full = Resolve(root, h.path);
            // Sent only if the file still has the size and time the other side planned for.
            // Otherwise the reply has ok false, and the receiver drops the job.
            if (full is not null && State(full) is { } now && FileState.Same(now, h.state))
            {
                var start = (long)h.index * h.pieceSize;
                if (start < now.size)
                {
                    var n = (int)Math.Min(h.pieceSize, now.size - start);
                    try
                    {
                        // Shared for reading, writing and deleting, so sending doesn't block
                        // another app using the file.
                        using var fh = File.OpenHandle(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        var buffer = new byte[n]; var got = 0;
                        // Reads can come back short. A file that shrank ends the loop early, and
                        // the piece goes out as not ok.
                        while (got < n) { var k = RandomAccess.Read(fh, buffer.AsSpan(got), start + got); if (k <= 0) break; got += k; }
                        if (got == n) data = buffer;
                    }
                    catch { }
                }
            }
            link.Send(WireMessage.Make(WireKind.syncPiece, new SyncPieceHeader { path = h.path, index = h.index, ok = data is not null }, data ?? Array.Empty<byte>()));
        });
    }

    /// A piece arrived: write it on the connection's thread, then let the interface thread count it.
    private void Piece(Guid id, Peer peer, WireMessage m, PeerLink link)
    {
        if (m.Decode<SyncPieceHeader>() is not { } h) return;
        // A piece the writer couldn't store counts as failed, just like one the sender refused.
        var ok = h.ok && peer.Writer.Write(h.path, h.index, m.Payload.Span);
        var count = m.Payload.Length;
        MainThread.Post(() => Arrived(id, h, ok, count, link));
    }

    // --- scanning ------------------------------------------------------------------------------------

    private void ScanSoon(Guid id, bool force = false)
    {
        var folder = Find(id)?.folder; if (folder is null || Find(id) is not { accepted: true } || !live.TryGetValue(id, out var p) || p.Links.Count == 0) return;
        // Scans requested while one runs fold into one follow-up. It is forced if any of those
        // requests was.
        if (p.Scanning) { p.Rescan = (p.Rescan ?? false) || force; return; }
        p.Scanning = true; p.LastScan = DateTime.UtcNow;
        MainThread.Run(async () =>
        {
            var local = await Task.Run(() => Scan(folder)); // walking a big folder is slow: keep the interface thread free
            p.Scanning = false;
            // A folder that can't be read now (an unplugged drive) sends nothing: as an empty list
            // it would delete every file on the other side. A later scan tries again.
            if (local is null) return;
            p.LocalList = local;
            // An unforced scan sends the list only when some size or time differs from the last
            // list sent.
            if (force || !SameList(p.SentList, local)) // tell the other end only when there's something new
            {
                // A copy, so later updates to LocalList don't change what counts as already sent.
                p.SentList = new Dictionary<string, FileState>(local);
                Log.Debug($"sync list sent {local.Count} files (main {(p.Main is null ? "none" : "ok")})");
                p.Main?.Send(WireMessage.Make(WireKind.syncList, new SyncListHeader { files = local }));
            }
            Plan(id);
            if (p.Rescan is { } again) { p.Rescan = null; ScanSoon(id, force: again); }
        });
    }

    private static bool SameList(Dictionary<string, FileState> a, Dictionary<string, FileState> b)
    {
        // With nothing sent yet the lists never match, so the first list always goes out. Only
        // size and time are compared.
        if (a is null || a.Count != b.Count) return false;
        foreach (var (path, st) in b) if (!a.TryGetValue(path, out var o) || o.size != st.size || o.mtime != st.mtime) return false;
        return true;
    }

    public static Dictionary<string, FileState> Scan(string root)
    {
        var output = new Dictionary<string, FileState>();
        void walk(DirectoryInfo dir, string prefix)
        {
            IEnumerable<FileSystemInfo> entries;
            // An unreadable folder below the top is left out; the top itself makes the result null.
            try { entries = dir.EnumerateFileSystemInfos().ToList(); } catch { if (prefix.Length == 0) output = null; return; }
            foreach (var e in entries)
            {
                // Dot-names, the names above, hidden and system entries on Windows, linked folders
                // and part files stay out of the list. Keys use "/" on every system.
                if (e.Name.StartsWith('.') || skipNames.Contains(e.Name)) continue;
                if (OperatingSystem.IsWindows() && (e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                if (e is DirectoryInfo d) { if ((d.Attributes & FileAttributes.ReparsePoint) == 0) walk(d, prefix + d.Name + "/"); }
                else if (e is FileInfo f && !f.Name.EndsWith(".dlpart", StringComparison.OrdinalIgnoreCase))
                    output[prefix + f.Name] = new FileState { size = f.Length, mtime = Time.Seconds(f.LastWriteTimeUtc) };
            }
        }
        walk(new DirectoryInfo(root), "");
        return output;
    }

    /// The size and modification time of a file, or nil if it isn't there.
    public static FileState State(string path)
    {
        try
        {
            var f = new FileInfo(path);
            return f.Exists ? new FileState { size = f.Length, mtime = Time.Seconds(f.LastWriteTimeUtc) } : null;
        }
        catch { return null; }
    }

    /// The full path for a path inside the folder, or nil if the path would go outside it (the other
    /// end isn't to be trusted with this; and Windows file names that aren't plain are refused).
    public static string Resolve(string root, string rel)
    {
        // Accepted only when relative, not empty, and free of "." and "..".
        if (rel.StartsWith('/')) return null;
        var parts = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(x => x == ".." || x == ".")) return null;
        // On Windows, parts with reserved characters, control characters, or a trailing dot or
        // space are refused.
        if (OperatingSystem.IsWindows() && parts.Any(x => x.IndexOfAny(badChars) >= 0 || x.EndsWith('.') || x.EndsWith(' ') || x.Any(c => c < ' '))) return null;
        return Path.Combine(new[] { root }.Concat(parts).ToArray());
    }
    private static readonly char[] badChars = { '\\', ':', '*', '?', '"', '<', '>', '|' };

    // --- planning ------------------------------------------------------------------------------------

    private void Plan(Guid id)
    {
        // A plan needs both lists. A folder that can't pull never plans.
        if (Find(id) is not { } s || !s.CanPull || !s.accepted || s.folder is not { } root || !live.TryGetValue(id, out var peer)) return;
        if (peer.RemoteList is not { } remote || peer.LocalList is not { } local) return;
        var jobs = new List<Job>();
        var hostWins = s.role == SyncRole.guest && !s.readWrite; // read-only copy: the host's version stands, local changes are discarded
        bool changed = false;
        // Files known from the last sync are included, so a file gone from the host's list is seen
        // as deleted. Ordinal order keeps the job order stable.
        foreach (var rel in remote.Keys.Union(s.remote.Keys).OrderBy(x => x, StringComparer.Ordinal).ToList())
        {
            // host is their version now and last is theirs at the last sync; now is ours now and
            // before is ours at the last sync.
            remote.TryGetValue(rel, out var host); s.remote.TryGetValue(rel, out var last);
            local.TryGetValue(rel, out var now); s.local.TryGetValue(rel, out var before);
            if (FileState.Same(host, last) || Resolve(root, rel) is null) continue; // nothing changed on the other side since last time
            // On a read-only guest this is always false, so every change on the host is fetched
            // over local edits.
            var localMoved = !hostWins && !FileState.Same(now, before);
            if (host is not null && now is not null && FileState.Same(now, host)) // arrived already (by hand, or a move we haven't seen yet)
            { s.local[rel] = now; s.remote[rel] = host; changed = true; continue; }
            // Ours unchanged: fetch theirs, or bin ours if they deleted it. Both changed: the
            // cases below decide.
            if (!localMoved)
            {
                if (host is not null) jobs.Add(new Job { Path = rel, State = host, LocalBefore = now });
                else
                {
                    if (now is not null && Resolve(root, rel) is { } gone) Trash.Move(gone); // the other side deleted it: our copy goes to the bin
                    s.local.Remove(rel); s.remote.Remove(rel); changed = true;
                }
            }
            else if (host is null) { s.remote.Remove(rel); changed = true; } // deleted there, changed here: ours stays
            else if (now is null) jobs.Add(new Job { Path = rel, State = host }); // deleted here, changed there: theirs comes back
            else if (host.mtime > now.mtime) jobs.Add(new Job { Path = rel, State = host, ConflictFirst = true, LocalBefore = now }); // both changed, theirs is newer: ours is kept as a conflict copy
            else { s.remote[rel] = host; changed = true; } // both changed, ours is newer: it stands
        }
        if (changed) Changed();
        // A pass may be underway for a file the fresh lists no longer want it as it is (moved on the
        // host, or newer now): that pass's words can't arrive again, so stop it and let the next one
        // ask for the new version.
        if (peer.Job is { } current)
        {
            var still = jobs.FirstOrDefault(x => x.Path == current.Path);
            // The pass in hand is dropped if the new plan doesn't want it, or wants a different
            // version.
            if (still is null || !FileState.Same(still.State, current.State) || still.State.mtime != current.State.mtime)
                CancelJob(id);
        }
        // The job in hand isn't queued again.
        peer.Jobs = jobs.Where(x => x.Path != peer.Job?.Path).ToList();
        var total = jobs.Sum(x => x.State.size);
        SetStatus(id, st =>
        {
            st.PendingFiles = jobs.Count;
            if (jobs.Count == 0) { st.BatchBytes = 0; st.BatchDone = 0; st.Current = null; st.Readout = null; }
            else if (st.BatchBytes == 0 || total > st.BatchBytes - st.BatchDone) st.BatchBytes = st.BatchDone + total;
        });
        if (jobs.Count == 0) SetStatus(id, st => st.Text = IdleText(s));
        StartNextJob(id);
    }

    // --- moving files ---------------------------------------------------------------------------------

    private void StartNextJob(Guid id)
    {
        var root = Find(id)?.folder;
        // While a job is in hand, only more pieces are asked for.
        if (root is null || !live.TryGetValue(id, out var peer) || peer.Job is not null || peer.Links.Count == 0) { Schedule(id); return; }
        if (peer.Jobs.Count == 0) return;
        var job = peer.Jobs[0]; peer.Jobs.RemoveAt(0);
        var full = Resolve(root, job.Path);
        // A path that no longer resolves is skipped.
        if (full is null) { StartNextJob(id); return; }
        try { Directory.CreateDirectory(Path.GetDirectoryName(full)); } catch { }
        if (job.State.size == 0) { FinishFile(id, job, null, full); return; } // an empty file is finished the moment it exists
        // 1 MiB pieces near, 4 MiB far. Example: a 10 MiB file far away takes 3 pieces, the last
        // one 2 MiB.
        peer.PieceSize = peer.Near ? 1024 * 1024 : 4 * 1024 * 1024;
        peer.Pieces = (int)((job.State.size + peer.PieceSize - 1) / peer.PieceSize);
        peer.Done = new HashSet<int>(); peer.Next = 0; peer.Requested = new Dictionary<int, DateTime>(); peer.InFlight = new Dictionary<PeerLink, HashSet<int>>();
        // Pieces go to a ".dlpart" file beside the target, which Scan leaves out of the list.
        if (!peer.Writer.Begin(job.Path, full + ".dlpart", peer.PieceSize))
        { SetStatus(id, st => st.Text = "Couldn’t write in the folder. Check it still exists and has space."); return; }
        peer.Job = job;
        SetStatus(id, st => { st.Current = job.Path; st.Text = "Syncing " + job.Path.Split('/').Last() + "…"; });
        Schedule(id);
    }

    private void Schedule(Guid id)
    {
        if (!live.TryGetValue(id, out var p) || p.Job is not { } job || p.Links.Count == 0) return;
        // At least 8 pieces outstanding, or 4 per link. Example: 16 links allow 64.
        var limit = Math.Max(8, p.Links.Count * 4);
        while (p.Requested.Count < limit)
        {
            while (p.Next < p.Pieces && (p.Done.Contains(p.Next) || p.Requested.ContainsKey(p.Next))) p.Next++;
            if (p.Next >= p.Pieces) break;
            var i = p.Next++;
            // Each piece goes to the link with the fewest unanswered pieces.
            var link = p.Links.MinBy(l => p.InFlight.TryGetValue(l, out var s) ? s.Count : 0)!;
            p.Requested[i] = DateTime.UtcNow;
            if (!p.InFlight.TryGetValue(link, out var set)) p.InFlight[link] = set = new HashSet<int>(); set.Add(i);
            link.Send(WireMessage.Make(WireKind.syncGet, new SyncGetHeader { path = job.Path, state = job.State, index = i, pieceSize = p.PieceSize }));
        }
    }

    private void Arrived(Guid id, SyncPieceHeader h, bool ok, int bytes, PeerLink link)
    {
        if (!live.TryGetValue(id, out var p) || p.Job is not { } job || job.Path != h.path) return; // late answer for something no longer in hand
        if (p.InFlight.TryGetValue(link, out var set)) set.Remove(h.index);
        p.Requested.Remove(h.index);
        // A refused piece ends the job. The next plan asks for the file again if it is still
        // wanted.
        if (!ok) { CancelJob(id); StartNextJob(id); return; }
        // A piece answered twice after being asked again counts its bytes once.
        if (p.Done.Add(h.index))
        {
            p.BatchDone += bytes;
            p.Meter.Add(p.BatchDone);
            var st0 = StatusFor(id); st0.BatchDone += bytes;
            if ((DateTime.UtcNow - p.ReadoutAt).TotalSeconds >= 5 && p.Meter.Rate is { } r) { p.ReadoutAt = DateTime.UtcNow; st0.Readout = new Readout(r, Math.Max(0, st0.BatchBytes - st0.BatchDone)); }
            Statuses[id] = st0;
        }
        if (p.Done.Count == p.Pieces && Find(id)?.folder is { } root && Resolve(root, job.Path) is { } full)
        {
            // Also done before cancelling a job, so the part file isn't held open while it is
            // moved or deleted.
            p.Writer.End(); // flush and close the part file before it's moved into place
            FinishFile(id, job, full + ".dlpart", full);
        }
        else Schedule(id);
    }

    private void FinishFile(Guid id, Job job, string part, string full)
    {
        if (Find(id) is not { } s || !live.TryGetValue(id, out var peer)) return;
        // Whether the file changed here since the job was planned: ask the disk, not the last scan.
        bool localMoved = (s.role != SyncRole.guest || s.readWrite)
            && !FileState.Same(State(full), job.LocalBefore); // read-only copy: the host's version unconditionally
        try
        {
            // The copy is named after this computer and the minute, and made unique if taken. The
            // incoming file then takes the original name.
            if ((job.ConflictFirst || localMoved) && File.Exists(full)) // keep the version we made
            {
                var ext = Path.GetExtension(full);
                var baseName = Path.GetFileNameWithoutExtension(full);
                var conflict = $"{baseName} (conflict from {Environment.MachineName} {DateTime.Now:yyyy-MM-dd HH.mm}){ext}";
                var dest = Path.Combine(Path.GetDirectoryName(full), conflict);
                if (File.Exists(dest)) dest = Receiver.Unique(dest);
                File.Move(full, dest);
            }
            if (part is not null) File.Move(part, full, true); else File.Create(full).Close(); // an empty file has nothing to copy over it
            // Given the host's time so the next scan reads the same size and time as the host's
            // list. Otherwise the file would look changed here and be sent back.
            File.SetLastWriteTimeUtc(full, DateTime.UnixEpoch.AddSeconds(job.State.mtime));
        }
        catch (Exception e) // usually the file is open in another app: drop it for now, a later plan asks for it again
        {
            Log.Debug("sync finish " + job.Path + " failed: " + e.Message);
            peer.Job = null;
            try { if (part is not null) File.Delete(part); } catch { }
            SetStatus(id, st => st.Text = "Couldn’t update " + job.Path.Split('/').Last() + " (is it open in another app?). Trying again shortly.");
            StartNextJob(id);
            return;
        }
        // The state is read after the move and recorded as the agreed version on both sides.
        if (State(full) is { } local) s.local[job.Path] = local; else s.local.Remove(job.Path);
        s.remote[job.Path] = job.State; s.lastSynced = DateTime.UtcNow;
        if (peer.LocalList is not null && State(full) is { } l) peer.LocalList[job.Path] = l;
        peer.Job = null;
        Changed();
        SetStatus(id, st => st.PendingFiles = Math.Max(0, st.PendingFiles - 1));
        // At the end of a batch, the meters and status clear and a scan runs to send the new list.
        if (peer.Jobs.Count == 0) { SetStatus(id, st => { st.BatchBytes = 0; st.BatchDone = 0; st.Current = null; st.Readout = null; st.PendingFiles = 0; st.Text = IdleText(s); }); peer.BatchDone = 0; peer.Meter.Reset(); ScanSoon(id); }
        StartNextJob(id);
    }

    private void CancelJob(Guid id)
    {
        if (!live.TryGetValue(id, out var peer) || peer.Job is not { } job) return;
        // The writer lets go of the part file before it is deleted.
        peer.Writer.End();          // let go of the part file first
        if (Find(id)?.folder is { } root && Resolve(root, job.Path) is { } full) { try { File.Delete(full + ".dlpart"); } catch { } }
        peer.Job = null; peer.Requested = new(); peer.InFlight = new(); // late answers will find nothing
    }

    // --- pausing, resuming, removing ------------------------------------------------------------------

    public void Pause(Guid id, bool notify = true)
    {
        if (Find(id) is not { } s) return;
        s.paused = true;
        if (notify && live.TryGetValue(id, out var peer))
        {
            foreach (var l in peer.Links) l.Send(WireMessage.Make(WireKind.stopped, new StoppedHeader { bySender = s.role == SyncRole.host, name = App?.DisplayName, paused = true }));
            // The links close a second later so the stopped words can leave first.
            var links = peer.Links.ToList(); peer.Links.Clear();
            MainThread.After(1.0, () => links.ForEach(l => l.Cancel()));
        }
        Teardown(id);
        // With the key gone, connections for this folder aren't taken.
        Keys.Set(null, id); // no connections are taken for it while paused
        // Replaced whole, so counts and meters from before the pause are cleared.
        Statuses[id] = new() { Text = "Paused" };
        Changed();
        App?.Save(); App?.Changed();
    }

    public void Resume(Guid id)
    {
        if (Find(id) is not { } s) return;
        s.paused = false;
        Keys.Set(s.Crypto, id);
        SetStatus(id, st => st.Text = IdleText(s));
        Changed();
        if (s.role == SyncRole.guest) Connect(id);
        App?.Save();
    }

    public void Remove(Guid id)
    {
        if (Find(id) is not { } s) return;
        if (live.TryGetValue(id, out var peer))
            foreach (var l in peer.Links) l.Send(WireMessage.Make(WireKind.stopped, new StoppedHeader { bySender = s.role == SyncRole.host, name = App?.DisplayName }));
        // Teardown waits a second so the stopped messages can leave first.
        MainThread.After(1.0, () => Teardown(id));
        Keys.Set(null, id);
        var app = App;
        if (s.role == SyncRole.host && s.linkID is { } linkID && app is { } a && a.Account.IsVerified)
            MainThread.Run(async () => { if (await a.Account.TryToken() is { } tok) await Links.Remove(linkID, tok); });
        Shares.Remove(s);
        Statuses.Remove(id);
        Changed();
        App?.Save(); App?.Changed();
    }

    private void Teardown(Guid id)
    {
        if (!live.Remove(id, out var peer)) return;
        peer.Retry?.Cancel();
        peer.Writer.End();
        foreach (var l in peer.Links.ToList()) l.Cancel();
    }

    // --- upkeep ---------------------------------------------------------------------------------------

    /// True while any folder is mid-transfer (the idle timer can stand down meanwhile).
    public bool IsBusy => Statuses.Values.Any(s => s.Busy);

    private int ticks;
    private void Tick()
    {
        ticks++;
        foreach (var (id, peer) in live.ToList())
        {
            bool idle = peer.Job is null && !peer.Serving;
            foreach (var l in peer.Links.ToList())
            {
                // A link silent for 25 seconds is closed. Pings go every tick (about 2 s) while
                // busy, and every 4th tick (about 8 s) while idle.
                if ((DateTime.UtcNow - l.LastReceived).TotalSeconds > 25) l.Cancel();
                else if (!idle || ticks % 4 == 0) l.Send(WireMessage.Make(WireKind.ping, new PingHeader { bulk = false })); // busy links every tick, idle ones every few
            }
            if (peer.Links.Count == 0) { if (peer.Serving) EndServing(id); continue; }
            // Sending counts as over 4 seconds after the last piece was asked for.
            if (peer.Serving && (DateTime.UtcNow - peer.LastServe).TotalSeconds > 4)
                EndServing(id); // the other person went quiet (stopped, lost the link...): give the status line back
            if (peer.Job is not null)
            {
                // A piece unanswered for 90 seconds is asked for again, and Next moves back to
                // reach it.
                foreach (var (i, t) in peer.Requested.ToList()) if ((DateTime.UtcNow - t).TotalSeconds > 90) // a piece that never came: ask for it again
                { peer.Requested.Remove(i); foreach (var set in peer.InFlight.Values) set.Remove(i); peer.Next = Math.Min(peer.Next, i); }
                Schedule(id);
            }
            // No scans while a file is coming in.
            if (peer.Job is null && NeedsScan(id, peer)) ScanSoon(id);
        }
        // Watchers are checked every 5 ticks, about every 10 seconds.
        if (ticks % 5 == 0) UpdateWatchers();
        if (Statuses.Values.Any(s => s.Busy)) App?.Changed(); // the meters speak every few seconds while there's something moving
        // Everything changed since the last tick is saved at once.
        if (dirty) { dirty = false; App?.Save(); }
    }
    private IDisposable timer;
    private bool dirty;
}
