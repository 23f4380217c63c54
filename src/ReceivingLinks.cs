using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Fenroria;

/// <summary>
/// The receiving links of this copy: permanent and projects. Saving one publishes it. Removing one
/// removes the published link too. Uploads to the owner's cloud are tracked in <i>hostedFolders</i>
/// until they have come down, and in <i>hostedKeep</i> until they may be deleted.
/// </summary>
public sealed class ReceivingLinks
{
    private const string FoldersKey = "hostedFolders";
    private const string KeepKey = "hostedKeep";

    public List<ReceiveBox> Boxes
    {
        get => boxes;
        // Replacing the list loads the keys of its boxes right away.
        set { boxes = value; RefreshKeys(); }
    }
    public readonly KeyTable Keys = new();
    public readonly KeyTable DeliveryKeys = new();  // the links we deliver to, by box key
    private readonly HashSet<PeerLink> heldLinks = []; // connections we're adopting
    private readonly HashSet<Guid> delivering = [];    // transfers being dialed now

    public AppModel? App;
    private List<ReceiveBox> boxes = [];
    private IDisposable? timer;

    // When did we last ask someone to call us back, per box key? A dial that fails doesn't open the
    // move to the Internet again, so without this a stranger throwing dials at the box would make us
    // throw a callback each time.
    private readonly Dictionary<Guid, DateTime> lastCallback = [];

    public ReceiveBox? Permanent => Boxes.FirstOrDefault(b => b.kind == BoxKind.permanent);
    public List<ReceiveBox> Projects => Boxes.Where(b => b.kind == BoxKind.project).ToList();

    // --- Uploads to the owner's cloud --------------------------------------------------------

    /// <summary>Upload folders made for senders, by transfer key: provider|folder|box.</summary>
    private static Dictionary<string, string> HostedFolders
    {
        get
        {
            // Missing or unreadable prefs read as empty. Every get parses afresh, so changes only
            // stick when they are written back through the setter.
            try { return JsonSerializer.Deserialize<Dictionary<string, string>>(Prefs.Get(FoldersKey) ?? "{}") ?? new Dictionary<string, string>(); }
            catch { return new Dictionary<string, string>(); }
        }
        set => Prefs.Set(FoldersKey, JsonSerializer.Serialize(value));
    }

    private static List<string> StringList(string key)
    {
        try { return JsonSerializer.Deserialize<List<string>>(Prefs.Get(key) ?? "[]") ?? new List<string>(); }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// A sender asks where to upload to this link's cloud; the sealed request rides as the second
    /// host. The answer goes back sealed with the link's key, through the callback service.
    /// </summary>
    public void SlotRequest(CallbackRequest r)
    {
        var app = App;
        // The sealed request must be in the second host, so fewer than two hosts means there is
        // nothing to read.
        if (app is null || r.hosts.Count < 2 || !Guid.TryParse(r.share, out var boxID)) return;
        if (Boxes.FirstOrDefault(x => x.id == boxID) is not { } b || Keys.Lookup(boxID) is not { } crypto) return;
        if (HostedSeal.Open<HostedRequest>(r.hosts[1], crypto.Key) is not { } req) return;
        MainThread.Run(async () =>
        {
            var reply = await Mint(b, req);
            var cb = new CallbackRequest
            {
                share = Time.Upper(req.t),
                hosts = [HostedMarker.SlotsFor, HostedSeal.Seal(reply, crypto.Key)],
                port = 0, at = Time.Now,
            };
            // With no token the reply is never posted, and the sender gets no answer.
            if (await app.Account.TryToken() is { } t) await Callbacks.Post(cb, req.u, t);
            Log.Debug($"hosted: gave {req.n} {reply.slots.Count} upload address{(reply.slots.Count == 1 ? "" : "es")}{(reply.ok ? "" : " (refused: " + reply.message + ")")}");
        });
    }

    /// <summary>
    /// Upload addresses for one sender: a folder of its own in the link's cloud (made the first
    /// time, when there is room), and one address per file name.
    /// </summary>
    private async Task<HostedReply> Mint(ReceiveBox b, HostedRequest req)
    {
        var app = App;
        if (app is null) return new HostedReply { ok = false };
        var name = app.DisplayName;
        // The test provider skips the connection check here and in Payload.
        if (b.cloud is not { } p)
            return new HostedReply { ok = false, message = name + "’s link no longer takes uploads to their cloud. Send it Peer to Peer instead." };
        var c = app.Clouds.Account(p);
        if (p != CloudProvider.test && !c.IsConnected)
            return new HostedReply { ok = false, message = name + "’s " + CloudProviders.Title(p) + " isn’t connected. Send it Peer to Peer instead." };
        // The limit is decimal: 10^12 bytes.
        if (req.b > SyncConstants.MaxTransferBytes)
            return new HostedReply { ok = false, message = "That’s more than 1 TB." };
        try
        {
            var token = await c.Token();
            var folders = HostedFolders;
            // An entry has the form provider|folder|box. An entry with no second field gives null,
            // and a new folder is made.
            var folder = folders.TryGetValue(Time.Upper(req.t), out var entry) ? entry.Split('|').ElementAtOrDefault(1) : null;
            if (folder is null)
            {
                // If the free space can't be read (null), there is no check and the folder is made
                // anyway. The margin is one MiB on top of the sealed size, which is counted in 4
                // MiB chunks.
                if (await CloudUpload.FreeSpace(p, token) is { } free && free < CloudSeal.SealedSize(req.b, AppModel.CloudPiece) + 1024 * 1024)
                {
                    app.Notify("No room for “" + req.j + "”",
                        $"{req.n} wants to upload {Format.Bytes(req.b)} to your {CloudProviders.Title(p)}, but only {Format.Bytes(free)} is free.");
                    return new HostedReply { ok = false,
                        message = $"{name}’s {CloudProviders.Title(p)} doesn’t have room ({Format.Bytes(free)} free). Send it Peer to Peer instead." };
                }
                folder = await CloudUpload.MakeFolder(p, $"{req.j} - {req.n} - {DateTime.Now:yyyy-MM-dd HH.mm}", req.t, token);
                // Read the folders again after the awaits above. Writing back the copy taken
                // before MakeFolder would drop any entry that another request saved in the
                // meantime.
                folders = HostedFolders;
                // Another request of the same sender's may have made its folder meanwhile: that one
                // is kept, so the whole upload lands, and is later deleted, in one folder.
                if (folders.TryGetValue(Time.Upper(req.t), out var made) && made.Split('|').ElementAtOrDefault(1) is { } first)
                {
                    await CloudUpload.DeleteFolder(p, folder, token);
                    folder = first;
                }
                else
                {
                    // The key is the upper-case transfer ID, the same form used by the lookups in Mint
                    // and HostedArrived.
                    folders[Time.Upper(req.t)] = $"{CloudProviders.Code(p)}|{folder}|{Time.Upper(b.id)}";
                    HostedFolders = folders;
                    app.Notify("Incoming to your " + CloudProviders.Title(p) + ": " + req.j,
                        $"{req.n} is uploading {req.f} file{(req.f == 1 ? "" : "s")} ({Format.Bytes(req.b)}). It downloads here when it’s up.");
                }
            }
            var reply = new HostedReply { ok = true, days = CloudPrefs.KeepDays };
            var locs = new Dictionary<string, string>();
            // At most 16 names get an address. Names containing '/', '\' or ".." are left out, so
            // they never show up in the reply's slots.
            foreach (var n in req.names.Take(AppModel.HostedBatch).Where(n => !n.Contains('/') && !n.Contains('\\') && !n.Contains("..")))
            {
                var (slot, loc) = await CloudUpload.MintSlot(p, n, folder, token);
                reply.slots[n] = slot;
                if (loc is not null) locs[n] = loc;
            }
            reply.locs = locs.Count == 0 ? null : locs;
            return reply;
        }
        catch (Exception x)
        {
            return new HostedReply
            {
                ok = false,
                message = $"{name}’s {CloudProviders.Title(p)}: {x.Message}",
            };
        }
    }

    /// <summary>
    /// A sender says its upload to our cloud is complete: take it like any offer, and keep the
    /// folder for the kept days before it may be deleted.
    /// </summary>
    public void HostedArrived(CallbackRequest r)
    {
        if (r.hosts.Count < 2 || !Guid.TryParse(r.share, out var boxID) || Keys.Lookup(boxID) is not { } crypto) return;
        if (HostedSeal.Open<HostedDone>(r.hosts[1], crypto.Key) is not { } done) return;
        // Only payloads with o.a set are taken, and only for transfers we made a folder for.
        if (LinkPayload.FromCode(done.code) is not { o.a: true } p) return;
        var folders = HostedFolders;
        if (!folders.TryGetValue(Time.Upper(p.t), out var entry)) return;
        var ack = Take(boxID, new DropOfferHeader
        {
            code = done.code, linkID = done.linkID, from = p.n, project = p.j,
            bytes = p.b ?? 0, files = p.f ?? 0,
        });
        Log.Debug($"hosted: {p.n}'s upload is up; taking it ({(ack.ok ? "ok" : ack.message ?? "no")})");
        // On refusal the entry stays in hostedFolders. A later arrival for the same transfer can
        // still be taken.
        if (!ack.ok) return;
        var parts = entry.Split('|');
        // The keep line is provider|folder|expiry in seconds, so it needs the first two fields.
        if (parts.Length >= 2)
        {
            var keep = StringList(KeepKey);
            var span = double.TryParse(Environment.GetEnvironmentVariable("FENRORIA_HOSTED_KEEP_SECONDS"), out var seconds)
                ? TimeSpan.FromSeconds(seconds) : TimeSpan.FromDays(CloudPrefs.KeepDays);
            // The time is written invariant so that ExpireHosted's invariant parse reads it back
            // in any culture.
            keep.Add($"{parts[0]}|{parts[1]}|{Time.Seconds(DateTime.UtcNow + span).ToString(CultureInfo.InvariantCulture)}");
            Prefs.Set(KeepKey, JsonSerializer.Serialize(keep));
        }
        folders.Remove(Time.Upper(p.t));
        HostedFolders = folders;
    }

    /// <summary>Kept upload folders whose time is up move to the cloud's pending deletes.</summary>
    public void ExpireHosted()
    {
        var keep = StringList(KeepKey);
        if (keep.Count == 0) return;
        var left = new List<string>();
        var expired = new List<string>();
        var now = Time.Now;
        foreach (var line in keep)
        {
            var parts = line.Split('|');
            // A line without exactly three fields, or whose time doesn't parse, stays in the list
            // forever. For example, "x|f|100" at time 200 moves on as "x|f".
            if (parts.Length == 3 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var until) && until < now)
                expired.Add(parts[0] + "|" + parts[1]);
            else left.Add(line);
        }
        if (expired.Count == 0) return;
        // The keep list is rewritten only when something has expired.
        Prefs.Set(KeepKey, JsonSerializer.Serialize(left));
        var deletes = StringList("cloudPendingDeletes");
        deletes.AddRange(expired);
        Prefs.Set("cloudPendingDeletes", JsonSerializer.Serialize(deletes));
    }

    public void Start()
    {
        RefreshKeys();
        timer = MainThread.Every(20, DeliverAll);   // a receiving computer that was off when we started
        MainThread.After(3, DeliverAll);            // a receiving computer that arrived on this WiFi
    }

    /// <summary>Load each receive link's key into <c>Keys</c>, so connections to it can be read.</summary>
    public void RefreshKeys()
    {
        foreach (var b in boxes) Keys.Set(WireCrypto.FromSecret(b.id, b.secret), b.id);
    }

    private void Changed() => App?.Save();

    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters.
    /// </summary>
    public static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>What a published link carries: its key, where to reach this computer, and who it's from.</summary>
    public LinkPayload Payload(ReceiveBox b)
    {
        var port = App?.PortMapper;
        var company = Recents.List(Recents.Field.company).FirstOrDefault();
        return new LinkPayload
        {
            t = b.id, s = b.secret,
            h = NetworkInfo.LinkHosts(port?.PublicAddress),
            p = Prefs.Port, q = port?.PublicPort,
            u = App?.Account.Uid is { Length: > 0 } uid ? uid : null,
            d = Prefs.InstallID,
            n = App?.DisplayName ?? "Someone", c = string.IsNullOrEmpty(company) ? null : company,
            j = b.kind == BoxKind.permanent ? "" : b.name,
            k = b.kind == BoxKind.permanent ? "drop" : "dropProject",
            r = b.cloud is { } p && (p == CloudProvider.test || (App?.Clouds.Account(p).IsConnected ?? false))
                ? CloudProviders.Code(p) : null,
        };
    }

    /// <summary>Keep this link, new or changed, and publish it.</summary>
    public async Task<string?> Save(ReceiveBox box)
    {
        var i = boxes.FindIndex(b => b.id == box.id);
        // A changed box keeps its place in the list, and a new one is appended.
        if (i >= 0) boxes[i] = box; else boxes.Add(box);
        RefreshKeys();
        Changed();
        return await Publish(box);
    }

    public async Task<string?> Publish(ReceiveBox b)
    {
        var app = App;
        if (app is null || !app.Account.IsVerified) return "Sign in to make a link.";
        try
        {
            var t = await app.Account.ServiceToken();
            await Links.Publish(b.linkID, Payload(b), app.Account.Uid!, t);
            return null;
        }
        catch (Exception x) { return x.Message; }
    }

    /// <summary>
    /// Change this link's name and key: the old name is removed and the link published under the
    /// new one. People with the old one hear nothing until they get the new one.
    /// </summary>
    public async Task<string?> ChangeCode(Guid id)
    {
        var b = boxes.FirstOrDefault(x => x.id == id);
        if (b is null) return null;
        // The old name is kept so it can be removed after the new one is assigned. With no token,
        // the old name stays published, but the new secret means its key no longer matches.
        var old = b.linkID;
        b.linkID = Links.NewID();
        b.secret = NewSecret();
        RefreshKeys();
        Changed();
        if (App is not null && await App.Account.TryToken() is { } t) await Links.Remove(old, t);
        return await Publish(b);
    }

    public void Remove(Guid id)
    {
        var b = boxes.FirstOrDefault(x => x.id == id);
        if (b is null) return;
        boxes.Remove(b);
        // RefreshKeys only sets keys and never clears them. The removed box's key has to be
        // cleared here, or Lookup would still find it for incoming connections.
        Keys.Set(null, id);
        Changed();
        var app = App;
        if (app is null) return;
        MainThread.Run(async () =>
        {
            if (await app.Account.TryToken() is { } t) await Links.Remove(b.linkID, t);
        });
    }

    /// <summary>After sign-in: publish everything again under this account.</summary>
    public void RepublishAll()
    {
        // A copy is iterated, so the live list isn't enumerated while publishes are started.
        foreach (var b in boxes.ToList()) MainThread.Run(() => Publish(b));
    }

    /// <summary>The folder where a transfer this big still fits; the second folder if the first is full.</summary>
    public static string? Folder(ReceiveBox b, long bytes)
    {
        // The primary folder is tried before the secondary, and null folders are skipped.
        foreach (var folder in new[] { b.primary, b.secondary })
            if (folder is not null && Usable(folder, bytes)) return folder;
        return null;
    }

    public static bool Usable(string path, long bytes)
        => Directory.Exists(path) && Writable(path) && (FreeSpace(path) is not { } free || free > bytes + 500_000_000);

    private static bool Writable(string path)
    {
        try
        {
            // Each probe has a unique name, so checks running at the same time can't collide.
            // Writing and deleting an empty file is the whole test.
            var probe = Path.Combine(path, $".fenroria-probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    public static long? FreeSpace(string path)
    {
        // Any failure gives null, which callers treat as no known limit.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch { return null; }
    }

    public static string Describe(string path)
        => !Directory.Exists(path) ? "Offline" : !Writable(path) ? "Can’t write here" :
           FreeSpace(path) is not { } free ? "Ready" : $"{Format.Bytes(free)} free";

    /// <summary>A finished exchange with someone's HELLO: this link is theirs, so what they send here is ours.</summary>
    public void Adopt(PeerLink link)
    {
        var id = link.TransferID;
        // A connection whose ID is not one of our boxes is cancelled.
        if (id is not { } k || !boxes.Any(b => b.id == k)) { link.Cancel(); return; }
        Hold(link, (m, l) => OwnerHandle(k, m, l));
    }

    // --- Callbacks: failed dials -------------------------------------------------------------

    /// <summary>
    /// Someone's dial to one of our links failed and they asked us to call back: dial the hosts
    /// they gave, at most once every five seconds per link, and treat the connection that comes
    /// up like one they opened.
    /// </summary>
    public void DialBack(CallbackRequest r)
    {
        if (!Guid.TryParse(r.share, out var id) || Keys.Lookup(id) is not { } crypto) return;
        // The time is stamped before dialing, so a failed dial also counts toward the five
        // seconds.
        if (lastCallback.TryGetValue(id, out var t) && (DateTime.UtcNow - t).TotalSeconds < 5) return;
        lastCallback[id] = DateTime.UtcNow;
        MainThread.Run(async () =>
        {
            // Loopback is dropped. Private hosts weigh 2 and public ones 6, the same as in
            // Deliver.
            var targets = r.hosts.Where(h => h != "127.0.0.1")
                .Select(h => (h, port: (int)r.port, weight: NetworkInfo.IsPrivate(h) ? 2.0 : 6.0)).ToList();
            var allow = WireMessage.Make(WireKind.dropHello, new EmptyHeader());
            if (await Dialer.Race(targets, crypto, allow, true) is (var link, _, _))
                Hold(link, (m, l) => OwnerHandle(id, m, l));
        });
    }

    /*
     * An offer arriving on a link to one of our boxes: take it, answer, and hang up two seconds
     * later.
     */
    private void OwnerHandle(Guid id, WireMessage m, PeerLink link)
    {
        if (m.Kind != WireKind.dropOffer || m.Decode<DropOfferHeader>() is not { } h) return;
        var ack = Take(id, h);
        link.Send(WireMessage.Make(WireKind.dropAck, ack));
        // The two-second delay gives the ack a chance to go out before the link is cancelled.
        MainThread.After(2, link.Cancel);
    }

    internal DropAckHeader Take(Guid id, DropOfferHeader h)
    {
        if (App is not { } app || boxes.FirstOrDefault(x => x.id == id) is not { } box)
            return new DropAckHeader { ok = false, message = "Expired" };
        if (LinkPayload.FromCode(h.code) is not { Crypto: not null } p)
            return new DropAckHeader { ok = false, message = "That transfer’s code didn’t read." };
        // A transfer that is already open is acknowledged again without being counted or notified
        // twice. The sender's retries and repeated HELLOs then do no harm.
        if (app.Receiver.Transfers.Any(t => t.id == p.t)) return new DropAckHeader { ok = true };

        var folder = Folder(box, h.bytes);
        if (folder is null)
        {
            app.Notify("Couldn’t receive “" + h.project + "”",
                $"{h.from} is sending {Format.Bytes(h.bytes)} to your {box.Title}, but its folders are offline or full.");
            return new DropAckHeader { ok = false,
                message = app.DisplayName + "’s receiving folders are offline or full. It will try again." };
        }

        app.Receiver.OpenDrop(p, h.linkID, folder, box.Title);
        box.received += 1;
        box.lastReceived = DateTime.UtcNow;
        Changed();
        app.Notify("Incoming: " + h.project,
            $"{h.from} is sending {h.files} file{(h.files == 1 ? "" : "s")} ({Format.Bytes(h.bytes)}) to your {box.Title}.");
        return new DropAckHeader { ok = true };
    }

    /// <summary>
    /// Opening someone else's link: it becomes where the share pane sends to. Our own link is
    /// refused.
    /// </summary>
    public string? Open(LinkPayload p, string linkID)
    {
        // The install ID shows whether the link was made by this copy.
        if (p.d is { } mine && mine == Prefs.InstallID)
            return "That’s your own receiving link: others use it to send files to you.";
        if (App is not null) { App.DropTarget = new DropTarget(p, linkID); App.Select(AppModel.PaneKind.NewTransfer); }
        return null;
    }

    // --- Offering (sender side) ------------------------------------------------------------

    /// <summary>
    /// Offer one transfer to the link it's addressed to: dial its hosts, and when nobody answers
    /// ask the owner's computers to call back and say we're waiting.
    /// </summary>
    public void Deliver(Guid id)
    {
        var app = App;
        var t = app?.Sender.Transfers.FirstOrDefault(x => x.id == id);
        if (app is null || t?.dropTo is null || t.dropDelivered == true || t.state == OutState.cancelled) return;
        // Transfers that go through the owner's cloud aren't dialed.
        if (t.cloud?.hostedBy is not null) return;
        var box = LinkPayload.FromCode(t.dropTo);
        // Only one dial runs per transfer at a time. DeliverAll fires every 20 seconds and would
        // otherwise start a second race while one is still running. The finally block clears the
        // mark even when the race throws.
        if (box?.Crypto is not { } crypto || delivering.Contains(id)) return;
        // The key is registered so that AdoptDelivery can read a connection the owner opens back
        // to us.
        DeliveryKeys.Set(crypto, box.t);
        delivering.Add(id);
        var offer = WireMessage.Make(WireKind.dropOffer, OfferHeader(t));
        MainThread.Run(async () =>
        {
            try
            {
                var targets = new List<(string, int, double)>();
                foreach (var h in box.h)
                {
                    if (targets.Any(x => x.Item1 == h)) continue;
                    var local = NetworkInfo.IsPrivate(h) || h == "127.0.0.1";
                    // Public IPv4 hosts are dialed on the mapped public port, and only fall back
                    // to p without one. Private and IPv6 hosts always use p. For example, with q =
                    // 41000 and p = 5000, a public IPv4 address is dialed on 41000 and a 192.168
                    // address on 5000.
                    int port = !local && !NetworkInfo.IsIPv6(h) ? (box.q ?? box.p) : box.p;
                    targets.Add((h, port, local ? 2 : 6));
                }
                if (await Dialer.Race(targets, crypto, offer, true) is (var link, _, _))
                {
                    Hold(link, (m, l) => SenderHandle(id, m, l));
                    return;
                }
                PostCallback(box);
                // The notice is set only when there isn't one, so an earlier refusal from the
                // owner is kept.
                if (app.Sender.Transfers.FirstOrDefault(x => x.id == id) is { notice: null } waiting)
                {
                    waiting.notice = "Waiting for " + box.n + "’s computer. It starts as soon as it’s online.";
                    app.Changed();
                }
            }
            finally { delivering.Remove(id); }
        });
    }

    private DropOfferHeader OfferHeader(OutgoingTransfer t) => new()
    {
        code = App?.Sender.Payload(t).Code ?? "", linkID = t.linkID, from = t.fromName,
        project = t.project, bytes = t.TotalBytes, files = t.files.Count,
    };

    /// <summary>Post the request for callbacks to every computer of the named owner now on the Internet.</summary>
    private void PostCallback(LinkPayload box)
    {
        var app = App;
        if (app is null || box.u is null || !app.PortMapper.MightBeReachable) return;
        // Posting is limited to once a minute per box. DeliverAll runs every 20 seconds, so
        // without this limit an offline owner would get about three requests a minute. This
        // dictionary is shared with DialBack's five-second limit.
        if (lastCallback.TryGetValue(box.t, out var t) && (DateTime.UtcNow - t).TotalSeconds < 60) return;
        lastCallback[box.t] = DateTime.UtcNow;
        // Loopback is left out of the hosts we ask the owner to dial.
        var hosts = NetworkInfo.LinkHosts(app.PortMapper.PublicAddress).Where(h => h != "127.0.0.1").Reverse().ToList();
        var req = new CallbackRequest
        {
            share = Time.Upper(box.t), hosts = hosts,
            port = app.PortMapper.PublicPort ?? Prefs.Port, at = Time.Now,
        };
        var owner = box.u;
        MainThread.Run(async () =>
        {
            if (await app.Account.TryToken() is { } t) await Callbacks.Post(req, owner, t);
        });
    }

    // --- Delivery (sender side) ------------------------------------------------------------

    /// <summary>
    /// The owner of a link we're delivering to has connected: find the transfer for that link,
    /// answer their HELLO with our offer, and hand everything else to <c>SenderHandle</c>.
    /// </summary>
    public void AdoptDelivery(PeerLink link)
    {
        var boxID = link.TransferID;
        var app = App;
        // A transfer is only taken when its link's t equals this connection's transfer ID. A code
        // that doesn't read matches only a null ID, and a null ID is cancelled below anyway. The
        // first match wins, so one connection serves one transfer.
        if (app?.Sender.Transfers.FirstOrDefault(x => x.dropDelivered != true && x.state != OutState.cancelled
            && x.dropTo is not null && (LinkPayload.FromCode(x.dropTo) is not { } withCode
                ? boxID is null : boxID is { } want && withCode.t == want)) is not { } t || app is null
            || boxID is null)
        { link.Cancel(); return; }
        var id = t.id;
        Hold(link, (m, l) =>
        {
            // The HELLO is answered with an offer built from the transfer's current state.
            if (m.Kind != WireKind.dropHello) { SenderHandle(id, m, l); return; }
            if (app.Sender.Transfers.FirstOrDefault(x => x.id == id) is { } hello)
                l.Send(WireMessage.Make(WireKind.dropOffer, OfferHeader(hello)));
        });
    }

    /// <summary>
    /// The owner's ANSWER to our offer, arriving back on the link we sent it on. `ok` settles
    /// it; not OK puts why under the transfer's row. Either way the link then ends.
    /// </summary>
    private void SenderHandle(Guid id, WireMessage m, PeerLink link)
    {
        if (m.Kind != WireKind.dropAck || m.Decode<DropAckHeader>() is not { } ack || App is not { } app) return;
        if (app.Sender.Transfers.FirstOrDefault(x => x.id == id) is not { } t) return;
        // A refusal leaves dropDelivered unset, so DeliverAll offers the transfer again.
        if (ack.ok) { t.dropDelivered = true; t.notice = null; }
        else t.notice = ack.message ?? "Their computer couldn’t take it yet. Trying again.";
        // Saving persists dropDelivered, so a delivered transfer isn't offered again after a
        // restart.
        app.Save();
        app.Changed();
        MainThread.After(2, link.Cancel);
    }

    /// <summary>Try to deliver every transfer put toward a receiving link that isn't done yet.</summary>
    public void DeliverAll()
    {
        if (App is null) return;
        // Paused transfers are skipped here, but Deliver itself doesn't check for pause.
        foreach (var t in App.Sender.Transfers
                     .Where(t => t.dropTo is not null && t.dropDelivered != true && t.state != OutState.cancelled && t.paused != true).ToList())
            Deliver(t.id);
    }

    /// <summary>
    /// Take the connection away from the read loop to watch this one: handlers, and a cancel after
    /// thirty seconds if it's still held.
    /// </summary>
    private void Hold(PeerLink link, Action<WireMessage, PeerLink> handle)
    {
        heldLinks.Add(link);
        // Messages and closes are handled on the main thread, where heldLinks and the transfer
        // lists are also changed.
        link.SetHandlers(m => MainThread.Post(() => handle(m, link)), _ => MainThread.Post(() => heldLinks.Remove(link)));
        // Remove returns true only while the link is still held. A link that closed earlier, and
        // was already dropped from the set, isn't cancelled again.
        MainThread.After(30, () => { if (heldLinks.Remove(link)) link.Cancel(); });
    }
}
