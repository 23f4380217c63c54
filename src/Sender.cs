/*
 * Keeps the outgoing transfers, a session for each transfer and receiver pair, and the peer links
 * attached to those sessions. Link events are posted to the main thread, where Handle sets up
 * sessions on hello, queues them on start and serves piece requests only for the active session.
 * UpdateQueue and Queue pick that session: earliest-created transfer first, then earliest request,
 * with the current active session kept at the front. Tick pings links and drops silent or
 * long-lost sessions. A callback sweep dials receivers that asked to be called back.
 */
namespace Fenroria;

// Owns outgoing transfers, the peers connected for each, and the order they're sent in.

public sealed class Sender {
	/// <summary>
	/// One per transfer and receiver pair; a receiver that reconnects with the same receiverID gets
	/// the same Session back. Links holds its hello link plus any bulk links added later.
	/// </summary>
	public sealed class Session {
		public Guid TransferID, ReceiverID;
		public string ReceiverName = "", ReceiverEmail;
		/// <summary>
		/// Transfer part first, so Cancel can find the active session of a transfer by prefix match
		/// on ActiveKey.
		/// </summary>
		public string Key => Time.Upper(TransferID) + "/" + Time.Upper(ReceiverID);
		public List<PeerLink> Links = [];
		public bool WantsStart;
		/// <summary>
		/// Set when the last link closes and cleared when a link rejoins; Tick drops the session
		/// once this is more than 60 seconds old.
		/// </summary>
		public DateTime? LostAt;
		public ProgressHeader? Progress;
		public DateTime AskedAt = DateTime.UtcNow;
		public RateMeter Meter = new();
	}

	public List<OutgoingTransfer> Transfers = [];
	public readonly Dictionary<string, Session> Sessions = [];
	public readonly KeyTable Keys = new();
	readonly FileReader reader = new();
	/// <summary>
	/// Maps each link to its session key, so Handle can find the session for messages that carry no
	/// receiver ID; Closed removes the entry.
	/// </summary>
	readonly Dictionary<PeerLink, string> owner = [];
	readonly HashSet<PeerLink> links = [];
	IDisposable heartbeat;
	IDisposable callbackPoll;
	CancellationTokenSource callbackStream;
	public AppModel App;
	public Action OnChange;
	/// <summary>
	/// Time of the last dial-back per transfer ID; DialBack ignores repeats within 5 seconds.
	/// </summary>
	readonly Dictionary<Guid, DateTime> callbackAsked = [];

	// ── sending ──
	public string ActiveKey { get; private set; }
	public Session Active => ActiveKey != null && Sessions.TryGetValue(ActiveKey, out var s) ? s : null;
	public OutgoingTransfer ActiveTransfer {
		get { var s = Active; return s == null ? null : Transfers.FirstOrDefault(t => t.id == s.TransferID); }
	}
	public Readout Readout { get; private set; }
	/// <summary>
	/// Example: receivedBytes 250 of totalBytes 1000 gives 0.25. With an active session but no
	/// progress yet, or a total of 0, it is 0; with no active session it is null.
	/// </summary>
	public double? ActiveFraction =>
		Active is { Progress: { totalBytes: > 0 } p } ? (double)p.receivedBytes / p.totalBytes :
		Active != null ? 0 : null;
	DateTime readoutAt = DateTime.MinValue;

	/// <summary>
	/// Sessions are not restored, so a transfer left sending or queued has nobody attached and goes
	/// back to waiting. Keys are registered again so incoming links can still decrypt.
	/// </summary>
	public void Start() {
		foreach (var t in Transfers.Where(t => t.state != OutState.cancelled)) Keys.Set(t.Crypto, t.id);
		foreach (var t in Transfers.Where(t => t.state is OutState.sending or OutState.queued)) t.state = OutState.waiting;
		heartbeat = MainThread.Every(5, Tick);
	}

	public OutgoingTransfer Create(string name, string company, string email, string project, string details,
			List<string> recipients, List<PickedFile> items) {
		var t = new OutgoingTransfer {
			id = Guid.NewGuid(), linkID = Links.NewID(), secret = WireCrypto.NewSecret(),
			fromName = name, company = company, fromEmail = email, project = project, details = details,
			recipients = recipients, created = DateTime.UtcNow,
			files = items.Select((it, i) => new FileEntry { index = i, path = it.RelativePath, size = it.Size }).ToList(),
			paths = items.Select(it => it.Path).ToList(),
		};
		// Inserted at the front, so the list runs newest first.
		Transfers.Insert(0, t);
		Keys.Set(t.Crypto, t.id);
		OnChange?.Invoke();
		return t;
	}

	/// <summary>
	/// Builds what a share link carries; the company is null when empty, and the account uid is
	/// included only when it is non-empty.
	/// </summary>
	public LinkPayload Payload(OutgoingTransfer t) {
		var pm = App?.PortMapper;
		var p = new LinkPayload {
			t = t.id, s = t.secret,
			h = NetworkInfo.LinkHosts(pm?.PublicAddress), p = Prefs.Port, q = pm?.PublicPort,
			u = App?.Account.Uid is { Length: > 0 } uid ? uid : null,
			d = Prefs.InstallID,
			n = t.fromName, c = t.company.Length == 0 ? null : t.company, j = t.project,
			b = t.TotalBytes, f = t.files.Count,
		};
		// A cloud copy is only ever advertised while it's reachable.
		if (t.cloud is { Ready: true, manifest: { } m, hostedBy: not null, uploadedAt: { } up }) {
			// The hosted copy is dated from its upload. Without hostDays it lasts 15 days, and
			// past that it isn't advertised.
			var until = up.AddDays(t.cloud.hostDays ?? 15);
			// Example: uploaded on day 0 with no hostDays, it is advertised until day 15 and then
			// left out.
			if (until > DateTime.UtcNow)
				p.o = new CloudInfo { v = CloudProviders.Code(t.cloud.provider), m = m,
					x = Time.Seconds(until), z = t.cloud.pieceSize, a = true };
		} else if (t.cloud is { Ready: true, manifest: { } own }
				&& t.cloud.Expires(CloudPrefs.KeepDays) is { } exp && exp > DateTime.UtcNow) {
			// Our own cloud copy, which expires after the configured keep period rather than a
			// hosting period.
			p.o = new CloudInfo { v = CloudProviders.Code(t.cloud.provider), m = own,
				x = Time.Seconds(exp), z = t.cloud.pieceSize };
		}
		return p;
	}

	public void Cancel(Guid id) {
		var t = Transfers.FirstOrDefault(x => x.id == id);
		if (t == null) return;
		t.state = OutState.cancelled;
		App?.ForgetCloudCopy(t);
		if (t.cloud != null) t.cloud.deleted = true;
		foreach (var s in Sessions.Values.Where(s => s.TransferID == id).ToList()) {
			// The stopped message goes out first, and the links are cancelled a second later so it
			// has time to be sent.
			foreach (var l in s.Links) l.Send(WireMessage.Make(WireKind.stopped, new StoppedHeader {
				bySender = true, name = t.fromName }));
			var ls = s.Links.ToList();
			MainThread.After(1, () => ls.ForEach(l => l.Cancel()));
			Sessions.Remove(s.Key);
		}
		// With the key cleared, DialBack can no longer resolve this transfer.
		Keys.Set(null, id);
		reader.Close(t.paths);
		if (ActiveKey?.StartsWith(Time.Upper(id)) == true) ClearActive();
		UpdateQueue();
		App?.Unpublish(t);
		OnChange?.Invoke();
	}

	public void Pause(Guid id) {
		var t = Transfers.FirstOrDefault(x => x.id == id);
		if (t is null or { state: OutState.done or OutState.cancelled }) return;
		// The flag makes Handle turn away hello, start and request on any later link.
		t.paused = true;
		foreach (var s in Sessions.Values.Where(s => s.TransferID == id).ToList()) {
			foreach (var l in s.Links) l.Send(WireMessage.Make(WireKind.stopped, new StoppedHeader {
				bySender = true, name = t.fromName, paused = true }));
			Finish(s.Key);
		}
		// Sessions are finished above, so nothing is attached and the transfer waits.
		t.state = OutState.waiting;
		OnChange?.Invoke();
	}

	public void Resume(Guid id) {
		var t = Transfers.FirstOrDefault(x => x.id == id);
		if (t == null) return;
		// Only the flag is cleared; the state stays waiting until a receiver connects and asks to
		// start again.
		t.paused = null;
		OnChange?.Invoke();
	}

	public void Remove(Guid id) {
		var t = Transfers.FirstOrDefault(x => x.id == id);
		// A cancelled transfer was already unpublished by Cancel, so it only has its cloud copy
		// forgotten and is removed.
		if (t != null && t.state is not (OutState.done or OutState.cancelled)) Cancel(id);
		// A delivered one's link stops working too, as its pane promises.
		else if (t is { state: OutState.done }) App?.Unpublish(t);
		if (t != null) App?.ForgetCloudCopy(t);
		Transfers.RemoveAll(x => x.id == id);
		OnChange?.Invoke();
	}

	/// <summary>
	/// Both callbacks are posted to the main thread, so all of this class's state is changed there
	/// only.
	/// </summary>
	void Handlers(PeerLink link) => link.SetHandlers(
		m => MainThread.Post(() => Handle(m, link)),
		_ => MainThread.Post(() => Closed(link)));

	public void Adopt(PeerLink link) {
		// A connection from a public address shows the mapped port is reachable from outside.
		if (link.RemoteHost is { } h && !NetworkInfo.IsPrivate(h) && h != "127.0.0.1" && h != "::1" && !h.StartsWith("fe80"))
			App?.PortMapper.ConfirmedFromOutside();
		links.Add(link);
		Handlers(link);
	}

	void Handle(WireMessage m, PeerLink link) {
		if (m.Kind is not (WireKind.request or WireKind.progress or WireKind.ping))
			Log.Debug($"sender got {m.Kind}");
		var t = link.TransferID is { } tid ? Transfers.FirstOrDefault(x => x.id == tid) : null;
		// A link with no transfer ID, or an ID we don't hold, is dropped.
		if (t == null) { link.Cancel(); return; }
		if (t.state == OutState.cancelled) {
			link.Send(WireMessage.Make(WireKind.stopped, new StoppedHeader { bySender = true, name = t.fromName }));
			return;
		}
		// A paused transfer stops greeting: anyone who dials (now or after a relaunch) is turned away.
		if (t.paused == true && m.Kind is WireKind.hello or WireKind.start or WireKind.request) {
			link.Send(WireMessage.Make(WireKind.stopped, new StoppedHeader {
				bySender = true, name = t.fromName, paused = true }));
			return;
		}
		// key is null until hello or a bulk ping has attached this link to a session.
		owner.TryGetValue(link, out var key);
		var s = key != null && Sessions.TryGetValue(key, out var ss) ? ss : null;
		switch (m.Kind) {
		case WireKind.hello:
			if (m.Decode<HelloHeader>() is not { } hello) return;
			var skey = Time.Upper(t.id) + "/" + Time.Upper(hello.receiverID);
			if (!Sessions.TryGetValue(skey, out s)) {
				s = new Session { TransferID = t.id, ReceiverID = hello.receiverID };
				// Noted only when the session is new, not on each reconnect.
				ContactBook.Note(hello.email, hello.name);
			}
			s.ReceiverName = hello.name; s.ReceiverEmail = hello.email; s.LostAt = null;
			if (!s.Links.Contains(link)) s.Links.Add(link);
			Sessions[skey] = s; owner[link] = skey;
			link.Send(WireMessage.Make(WireKind.manifest, new ManifestHeader {
				transferID = t.id, fromName = t.fromName, company = t.company, fromEmail = t.fromEmail,
				project = t.project, details = t.details, files = t.files, created = t.created,
				logo = Branding.OwnData }));
			// A receiver that reconnects after asking to start is queued again and told its
			// position.
			if (s.WantsStart) UpdateQueue();
			break;
		// Extra bulk links name their receiver, because they never send hello.
		case WireKind.ping when m.Decode<PingHeader>() is { bulk: true, receiverID: { } rid }:
			var pkey = Time.Upper(t.id) + "/" + Time.Upper(rid);
			if (!Sessions.TryGetValue(pkey, out var ps)) break;
			if (!ps.Links.Contains(link)) ps.Links.Add(link);
			ps.LostAt = null; owner[link] = pkey;
			break;
		case WireKind.start:
			if (s == null) break;
			t.notice = null;
			// AskedAt is only set on the first start, so a repeated start keeps its place in the
			// queue.
			if (!s.WantsStart) s.AskedAt = DateTime.UtcNow;
			s.WantsStart = true;
			UpdateQueue();
			break;
		case WireKind.request:
			if (m.Decode<RequestHeader>() is not { } r) break;
			if (s == null) { link.Cancel(); break; }
			// The queue may promote this session if the active one no longer wants to start;
			// requests from any other session are ignored.
			if (key != ActiveKey) UpdateQueue();
			if (key != ActiveKey) break;
			Serve(r, t, link);
			break;
		case WireKind.progress:
			if (s == null || m.Decode<ProgressHeader>() is not { } p) break;
			s.Progress = p; s.Meter.Add(p.receivedBytes);
			// The readout is refreshed at most every 5 seconds, and only for the active session.
			if (key == ActiveKey && (DateTime.UtcNow - readoutAt).TotalSeconds >= 5 && s.Meter.Rate is { } rate) {
				Readout = new Readout(rate, p.totalBytes - p.receivedBytes);
				readoutAt = DateTime.UtcNow;
			}
			t.sentBytes = p.receivedBytes;
			// Set here, because UpdateQueue marks the first queued transfer as sending before any
			// data flows.
			if (t.state != OutState.done) t.state = OutState.sending;
			t.receiverName = s.ReceiverName;
			break;
		case WireKind.done:
			// Only this receiver's data, request and done travel on `link`; another
			// receiver's link can't reach past this point.
			if (s == null) break;
			t.state = OutState.done;
			t.sentBytes = t.TotalBytes;
			t.completed = DateTime.UtcNow; t.receiverName = s.ReceiverName;
			reader.Close(t.paths);
			Finish(key);
			App?.Notify("Delivered: " + t.project, $"{s.ReceiverName} has all {t.files.Count} file{(t.files.Count == 1 ? "" : "s")}.");
			OnChange?.Invoke();
			break;
		case WireKind.stopped:
			if (s == null) break;
			var byPause = m.Decode<StoppedHeader>()?.paused == true;
			// A transfer that is already done keeps its state; only the session is dropped.
			if (t.state != OutState.done) { t.state = OutState.waiting; t.notice = (byPause ? "Paused by " : "Deleted by ") + s.ReceiverName + "."; }
			Finish(key);
			App?.Notify((byPause ? "Paused: " : "Deleted: ") + t.project, (byPause ? "Paused by " : "Deleted by ") + s.ReceiverName + ".");
			OnChange?.Invoke();
			break;
		case WireKind.dialBack when m.Decode<DialBackHeader>() is { } callback && s != null
				&& link.Crypto is { } crypto && callback.hosts is { Count: > 0 }:
			// The receiver couldn't reach us, so we open the connections to it instead,
			// by a message both sides decrypt.
			var callTo = link.RemoteHost is { } raw && callback.hosts.Contains(raw)
				? raw : callback.hosts.First();   // the address this link came from, if offered
			// At most 64 extra links, whatever count the receiver asks for. Each one opens with a
			// bulk ping so the receiver attaches it to this session.
			for (var i = 0; i < Math.Min(callback.count, 64); i++) {
				var extra = new PeerLink(callTo, callback.port, crypto);
				extra.Send(WireMessage.Make(WireKind.ping, new PingHeader { bulk = true, receiverID = s.ReceiverID }));
				owner[extra] = key;
				links.Add(extra);
				s.Links.Add(extra);
				Handlers(extra);
				extra.Start();
			}
			break;
		}
	}

	void Serve(RequestHeader r, OutgoingTransfer t, PeerLink link) {
		// Requests with a file index out of range, or a piece size of zero or below or over 16
		// MiB, are ignored.
		if (r.file < 0 || r.file >= t.files.Count || r.pieceSize <= 0 || r.pieceSize > 16777216) return;
		var path = t.paths[r.file];
		var size = t.files[r.file].size;
		var indices = r.indices.ToList();
		// Reads run off the main thread. The first failed read sends one error and stops the
		// batch.
		Task.Run(() => {
			foreach (var i in indices) {
				// Multiplied as long: piece 3000 at 1 MiB is 3,145,728,000, past the int range.
				var off = i * (long)r.pieceSize;
				if (off >= size || i < 0) continue;
				// Example: a 2.5 MB file with 1 MB pieces gives piece 2 an offset of 2 MB and a
				// length of 0.5 MB; a negative index or an offset past the end is skipped.
				var len = (int)Math.Min(r.pieceSize, size - off);
				var data = reader.Read(path, off, len);
				if (data == null) { link.Send(WireMessage.Make(WireKind.error, new ErrorHeader {
					message = "Couldn’t read " + Path.GetFileName(path) + " on the sender’s computer." })); return; }
				link.Send(WireMessage.Make(WireKind.piece, new PieceHeader {
					file = r.file, index = i }, data));
			}
		});
	}

	void Finish(string key) {   // the connection closes shortly; pieces already on it still arrive
		// A copy of the link list is cancelled after 2 seconds, after the session is already gone.
		if (Sessions.TryGetValue(key, out var s)) { var ls = s.Links.ToList(); MainThread.After(2, () => ls.ForEach(l => l.Cancel())); }
		Sessions.Remove(key);
		if (ActiveKey == key) ClearActive();
		UpdateQueue();
	}

	// No session is being served any more, so its speed readout goes too.
	void ClearActive() { ActiveKey = null; Readout = null; readoutAt = DateTime.MinValue; }

	void Closed(PeerLink link) {
		links.Remove(link);
		// Links never attached to a session, or whose session is already gone, need no more.
		if (!owner.Remove(link, out var key) || !Sessions.TryGetValue(key, out var s)) return;
		s.Links.Remove(link);
		// The session is kept for now so the receiver can reconnect; Tick expires it later.
		if (s.Links.Count == 0) s.LostAt = DateTime.UtcNow;
	}

	void UpdateQueue() {
		// The active session keeps its slot while it still wants to start; otherwise the head of
		// the queue takes over.
		if (ActiveKey == null || !Sessions.TryGetValue(ActiveKey, out var a) || !a.WantsStart)
			ActiveKey = Queue.FirstOrDefault()?.Key;
		var q = Queue;
		var first = q.FirstOrDefault();
		var current = first != null ? Transfers.FirstOrDefault(t => t.id == first.TransferID)?.project : null;
		for (var i = 0; i < q.Count; i++) {
			var s = q[i];
			// Each receiver is told its position; those behind the head are also told which
			// project goes first.
			s.Links.FirstOrDefault()?.Send(WireMessage.Make(WireKind.queued, new QueuedHeader {
				position = i, current = i == 0 ? null : current }));
			var t = Transfers.FirstOrDefault(x => x.id == s.TransferID);
			// The head's transfer is marked sending and the rest queued; done transfers are left
			// as they are.
			if (t != null && t.state != OutState.done) t.state = i == 0 ? OutState.sending : OutState.queued;
		}
	}

	public List<Session> Waiting => Queue.Skip(1).ToList();

	List<Session> Queue {
		get {
			var order = Transfers.ToDictionary(t => t.id, t => t.created);
			// Sessions whose transfer is unknown sort to the end, by DateTime.MaxValue.
			var q = Sessions.Values.Where(s => s.WantsStart)
				.OrderBy(s => order.TryGetValue(s.TransferID, out var d) ? d : DateTime.MaxValue)
				.ThenBy(s => s.AskedAt).ToList();
			var a = q.FindIndex(s => s.Key == ActiveKey);
			// The active session moves to the front even if an earlier-created transfer has queued
			// since, so serving it isn't interrupted.
			if (a > 0) { var s = q[a]; q.RemoveAt(a); q.Insert(0, s); }
			return q;
		}
	}

	void Tick() {
		foreach (var s in Sessions.Values)
			foreach (var l in s.Links) {
				// A link silent for more than 25 seconds is cancelled, and Closed then handles its
				// session.
				if ((DateTime.UtcNow - l.LastReceived).TotalSeconds > 25) l.Cancel();
				else l.Send(WireMessage.Make(WireKind.ping, new PingHeader()));
			}
		var changed = false;
		foreach (var (key, s) in Sessions.ToList())
			if (s.Links.Count == 0 && s.LostAt is { } lost && (DateTime.UtcNow - lost).TotalSeconds > 60) {
				Sessions.Remove(key);
				if (ActiveKey == key) ClearActive();
				var t = Transfers.FirstOrDefault(x => x.id == s.TransferID);
				if (t != null && t.state != OutState.done) t.state = OutState.waiting;
				changed = true;
			}
		if (changed) { UpdateQueue(); OnChange?.Invoke(); }
	}

	// ── the callback line, so a link answers the instant someone uses it rather than
	// when they next open the app
	public void ListenForCallbacks() {
		// An earlier stream and poll are stopped first, so calling this again doesn't leave two
		// running.
		callbackStream?.Cancel();
		callbackPoll?.Dispose();
		if (App == null || !App.Account.IsVerified) return;
		var app = App;
		// With a test directory, sweeping the box is all there is.
		if (Callbacks.TestDir != null) { callbackPoll = MainThread.Every(1, CheckCallbacks); return; }
		// Listen to our own box; what comes down is still checked against what we hold.
		callbackStream = Cloud.Listen(() => app.Account.Uid.Length > 0 ? "callbacks/" + app.Account.Uid : null,
			app.Account.TryToken, CheckCallbacks);
		// Runs alongside the stream; each trigger does the full sweep in CheckCallbacks.
		callbackPoll = MainThread.Every(120, CheckCallbacks);   // and sweeping anyway, in case a stream lapses
	}

	void CheckCallbacks() {
		if (App is not { Account.IsVerified: true } app) return;
		// IDs of everything that may take a callback: non-cancelled transfers, link boxes and
		// shares we host. Take gets only requests for these IDs.
		var live = Transfers.Where(t => t.state != OutState.cancelled).Select(t => t.id).ToHashSet();
		foreach (var b in app.Links.Boxes) live.Add(b.id);
		foreach (var s in app.Syncer.Shares.Where(s => s.role == SyncRole.host)) live.Add(s.id);
		var uid = app.Account.Uid;
		MainThread.Run(async () => {
			var token = await app.Account.TryToken();
			if (token == null) return;
			foreach (var r in await Callbacks.Take(uid, token, live.Contains)) {
				// The first host entry is compared against each marker in turn; ordinary requests
				// fall through to the link, share or transfer dial-back.
				if (r.hosts.FirstOrDefault() == Callbacks.DoneMarker) app.CloudDelivered(r);
				else if (r.hosts.FirstOrDefault() == HostedMarker.Slots) app.Links.SlotRequest(r);
				else if (r.hosts.FirstOrDefault() == HostedMarker.Hosted) app.Links.HostedArrived(r);
				else if (r.hosts.FirstOrDefault() == HostedMarker.SlotsFor) app.GotSlots(r);
				// A link's own callbacks belong to its listener, not to a transfer.
				else if (Guid.TryParse(r.share, out var lid) && app.Links.Keys.Lookup(lid) != null) app.Links.DialBack(r);
				else if (Guid.TryParse(r.share, out var sid) && app.Syncer.Keys.Lookup(sid) != null) app.Syncer.DialBack(r);
				else DialBack(r);
			}
		});
	}

	void DialBack(CallbackRequest r) {
		if (!Guid.TryParse(r.share, out var id) || Keys.Lookup(id) is not { } crypto) return;
		// Repeated requests for the same transfer within 5 seconds are ignored.
		if (callbackAsked.TryGetValue(id, out var at) && (DateTime.UtcNow - at).TotalSeconds < 5) return;
		callbackAsked[id] = DateTime.UtcNow;
		MainThread.Run(async () => {
			// Loopback is dropped. Private addresses get 2.0 as their third value and the others
			// 6.0.
			var hosts = r.hosts.Where(h => h != "127.0.0.1")
				.Select(h => (h, (int)r.port, NetworkInfo.IsPrivate(h) ? 2.0 : 6.0)).ToList();
			var made = await Dialer.Race(hosts, crypto,
				WireMessage.Make(WireKind.ping, new PingHeader { bulk = false }), waitForReply: true);
			// The first link that replies is adopted like an incoming connection, and its hello
			// then sets up the session.
			if (made is { } found) Adopt(found.link);
		});
	}
}
