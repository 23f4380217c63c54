using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Fenroria;

/// <summary>
/// Everything the app shows and does, shared by every screen and the tray.
///
/// The window comes and goes (closing it hides Fenroria), but this lives for the whole session:
/// the listener keeps answering and writing files while no window is open.
///
/// State changes raise StateChanged so the window can redraw; nothing here knows about Avalonia.
/// </summary>
public sealed class AppModel {
    // MARK: - Shared services

    public readonly Account Account = new();
    public readonly PortMapper PortMapper = new();
    public readonly Sender Sender = new();
    public readonly Receiver Receiver = new();

    public readonly ReceivingLinks Links = new();
    public readonly Syncer Syncer = new();
    private readonly HashSet<PeerLink> unrouted = new();

    /// <summary>Ids of transfers and sync shares that have not moved since the last stall check, rebuilt by CheckStalls, so the UI can ask per row.</summary>
    public HashSet<Guid> Stalled = new();
    private readonly Dictionary<Guid, long> stallLast = new();

    public DropTarget DropTarget;

    /// <summary>Which screen shows, and its target (null for New Transfer). Every surface sets these through Select; the pane looks its target up by id, so a removed object is never shown.</summary>
    public PaneKind Pane;

    public Guid? PaneID;

    /// <summary>Null while the listener is running. Set when the port stays taken (another app, or
    /// another copy of Fenroria holds it), so the window can show it as an error banner.</summary>
    public string? ListenerProblem;

    /// <summary>Wired to the tray's notifications: title, body, and the folder to reveal when the
    /// notification is clicked (or null).</summary>
    public Action<string, string, string?>? NotifyHandler;

    /// <summary>Wired to the window's clipboard. Null is a no-op.</summary>
    public Action<string>? CopyHandler;

    // MARK: - State changes

    public event Action? StateChanged;

    private SocketListener? listener;
    private CancellationTokenSource? inboxStream;
    private IDisposable? inboxPoll;

    /// <summary>The ten-second timer that checks for stalls and wake-ups.</summary>
    private IDisposable? stallTimer;

    /// <summary>When the sync pause ends; null when not paused. Separate from pausing one share.</summary>
    public DateTime? SyncPausedUntil { get; private set; } = BackgroundPrefs.SyncPausedUntil;

    private bool checkingInbox;
    private IDisposable? acceptTimer;
    private IDisposable? cloudWait;
    private IDisposable? ownerWait;
    private DateTime lastBackgroundCheck = DateTime.UtcNow;

    /// <summary>Whether Windows has been asked to stay awake because something is moving. Main thread only.</summary>
    private bool keptAwake;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    // MARK: - Cloud

    public readonly CloudAccounts Clouds = new();
    private readonly Dictionary<Guid, CancellationTokenSource> cloudUploads = new();
    public readonly Dictionary<Guid, DateTime> CloudFailedAt = new();
    public readonly Dictionary<Guid, double> CloudSpeed = new();
    public const int CloudPiece = 4 * 1024 * 1024;
    public const int CloudParallel = 4;
    private readonly Dictionary<Guid, (long bytes, DateTime at)> cloudSample = new();
    private IDisposable? cloudTimer;

    /// <summary>
    /// When each hosted upload last asked its host for slots.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> hostedAsked = new();

    private readonly Dictionary<Guid, HashSet<string>> hostedRequested = new();

    /// <summary>How many slots a hosted upload asks its host for at once, and the cap on pieces
    /// per part for a hosted upload to Dropbox.</summary>
    public const int HostedBatch = 16;

    // MARK: - Startup, end to end

    public AppModel() {
        SavedState s = SavedState.Load();
        // Set from the saved account now and again on sign-in.
        ContactBook.OwnEmail = Account.Email;
        Sender.Transfers = s.outgoing;
        Receiver.Transfers = s.incoming;
        Links.Boxes = s.boxes ?? new();
        Syncer.Shares = s.syncs ?? new();
        // Back-references are set before Start runs the engines.
        Links.App = this;
        Sender.App = this;
        Receiver.App = this;
        Syncer.App = this;
        // Only Sender's changes are saved here. Receiver's and Account's only redraw.
        Sender.OnChange = () => { Save(); Changed(); };
        Receiver.OnChange = Changed;
        Account.OnChange = Changed;
    }

    /// <summary>
    /// Start the listener, port mapping, the engines and the timers, and sign in when the account
    /// is already verified.
    /// </summary>
    public void Start() {
        StartListening();
        // Hooked before PortMapper.Start, so the first mapping result already republishes every
        // link.
        PortMapper.OnChange = () => { RepublishAll(); Changed(); };
        if (!Testing) PortMapper.Start(Prefs.Port);
        Sender.Start();
        Receiver.Start();
        Links.Start();
        Syncer.Start();

        // Hooked before IsVerified is checked, so a sign-in that finishes later still runs
        // SignedIn.
        Account.OnVerified = SignedIn;
        if (Account.IsVerified && !Testing) SignedIn();

        // CheckStalls compares with the previous tick, so a stall shows after ten to twenty
        // seconds without movement.
        stallTimer = MainThread.Every(10, () => { CheckStalls(); BackgroundCheck(); });
        StartBackgroundWatch();
        StartCloud();

        if (Testing) { DropTest(); SyncTest(); SendTest(); }
        // With a seeded test account, callbacks are listened for without waiting for sign-in.
        if (Testing && Account.TestUID != null) Sender.ListenForCallbacks();

        if (Environment.GetEnvironmentVariable("FENRORIA_SELFTEST") is string testDir) SelfTest(testDir);
    }

    public void Changed() => StateChanged?.Invoke();

    public void Select(PaneKind kind, Guid? id = null) {
        Pane = kind;
        PaneID = id;
        Changed();
    }

    public string DisplayName {
        get {
            if (Account.Name.Length > 0) return Account.Name;
            return Recents.List(Recents.Field.name).FirstOrDefault() ?? Environment.UserName;
        }
    }

    // MARK: - Saving

    public void Save() {
        new SavedState { outgoing = Sender.Transfers, incoming = Receiver.Transfers, boxes = Links.Boxes, syncs = Syncer.Shares }.Save();
        History.Update(Sender.Transfers, Receiver.Transfers);
    }

    private void SignedIn() {
        ContactBook.OwnEmail = Account.Email;
        Sender.ListenForCallbacks();
        ListenToInbox();
        RepublishAll();
        Changed();
    }

    // MARK: - Test hooks

    /// <summary>
    /// Test hook for receiving links: FENRORIA_DROP_OWNER makes a link and writes its code to the
    /// file named by FENRORIA_DROP_CODE (after signing in to the link's cloud when needed);
    /// FENRORIA_DROP_SEND sends a file or folder to the link read from a code file.
    /// </summary>
    private void DropTest() {
        if (Environment.GetEnvironmentVariable("FENRORIA_DROP_CODE") is not string codeFile) return;
        if (Environment.GetEnvironmentVariable("FENRORIA_DROP_OWNER") is { } owner) {
            // Reuses the first existing link, so a restarted test keeps the same code.
            var box = Links.Boxes.FirstOrDefault() ?? new ReceiveBox {
                id = Guid.NewGuid(),
                kind = BoxKind.project,
                name = "Drop Test",
                secret = ReceivingLinks.NewSecret(),
                linkID = global::Fenroria.Links.NewID(),
                primary = owner,
                secondary = Environment.GetEnvironmentVariable("FENRORIA_DROP_SECONDARY"),
                created = DateTime.UtcNow
            };
            if (Links.Boxes.Count == 0) { Links.Boxes.Add(box); Links.RefreshKeys(); }
            if (CloudProviders.FromCode(Environment.GetEnvironmentVariable("FENRORIA_BOX_CLOUD")) is { } boxCloud) box.cloud = boxCloud;
            Save();
            if (box.cloud is { } c && c != CloudProvider.test && !Clouds.Account(c).IsConnected) {
                var acct = Clouds.Account(c);
                acct.SignIn();
                IDisposable? wait = null;
                // Polls each second until the sign-in succeeds or reports an error.
                wait = MainThread.Every(1, () => {
                    var err = acct.LastError;
                    if (err != null) {
                        Log.Debug("live cloud: sign-in problem: " + err);
                        wait?.Dispose();
                        return;
                    }
                    if (!acct.IsConnected) return;
                    wait?.Dispose();
                    Log.Debug("live cloud: owner signed in as " + (acct.Email ?? "?"));
                    File.WriteAllText(codeFile, Links.Payload(box).Code);
                    Log.Debug("drop owner ready");
                });
                ownerWait = wait;
            } else {
                File.WriteAllText(codeFile, Links.Payload(box).Code);
                Log.Debug("drop owner ready");
            }
        }
        if (Environment.GetEnvironmentVariable("FENRORIA_DROP_SEND") is { } send && Sender.Transfers.Count == 0) {
            string code;
            // Without a readable code file the hook ends quietly.
            try { code = File.ReadAllText(Environment.GetEnvironmentVariable("FENRORIA_DROP_SEND_CODE") ?? codeFile); } catch { return; }
            var box = LinkPayload.FromCode(code);
            if (box == null) return;
            var t = Sender.Create("Drop Sender", "", null, "Dropped files", "", new List<string>(), Expand(new[] { send }));
            t.dropTo = box.Code;
            t.dropName = box.n;
            Save();
            if (Environment.GetEnvironmentVariable("FENRORIA_DROP_HOSTED") != null && CloudProviders.FromCode(box.r) is { } site) {
                t.cloud = new CloudCopy { provider = site, pieceSize = CloudPiece, then = "drop", hostedBy = box.n };
                Save();
                StartCloudUpload(t.id);
                Log.Debug("drop sender uploading to " + box.n + "'s " + CloudProviders.Title(site));
                return;
            }
            if (double.TryParse(Environment.GetEnvironmentVariable("FENRORIA_DROP_PAUSE"), NumberStyles.Float, CultureInfo.InvariantCulture, out var pause)) {
                Sender.Pause(t.id);
                MainThread.After(pause, () => { Log.Debug("sender resuming"); Sender.Resume(t.id); Links.Deliver(t.id); });
            }
            Links.Deliver(t.id);
            Log.Debug("drop sender delivering");
        }
    }

    // MARK: - Self-tests

    /// <summary>
    /// Test hooks: FENRORIA_SEND creates a transfer of a file or folder and writes its code to the
    /// file named by FENRORIA_SEND_CODE; FENRORIA_OPEN opens a code read from a file;
    /// FENRORIA_ACCEPT_INTO accepts incoming packages into a folder.
    /// </summary>
    private void SendTest() {
        if (Environment.GetEnvironmentVariable("FENRORIA_SEND") is { } send) {
            if (Environment.GetEnvironmentVariable("FENRORIA_SEND_CODE") is { } file) {
                var t = Sender.Create(Environment.GetEnvironmentVariable("FENRORIA_TEST_NAME") ?? "Test Sender",
                    "", null, "Send test", "", new List<string>(), Expand(new[] { send }));
                Save();
                if (CloudPrefs.TestDir != null) {
                    t.cloud = new CloudCopy { provider = CloudProvider.test, pieceSize = CloudPiece };
                    StartCloudUpload(t.id);
                    IDisposable? wait = null;
                    wait = MainThread.Every(0.5, () => {
                        // wait is nulled once disposed, so a tick already queued does not write
                        // the file again.
                        if (t.cloud?.Ready != true || wait == null) return;
                        wait.Dispose(); wait = null;
                        File.WriteAllText(file, Sender.Payload(t).Code);
                        Log.Debug("send test: cloud code written");
                    });
                    cloudWait = wait;
                } else {
                    File.WriteAllText(file, Sender.Payload(t).Code);
                    Log.Debug("send test: code written");
                }
            }
        }
        if (Environment.GetEnvironmentVariable("FENRORIA_OPEN") is { } openFile) {
            MainThread.Run(async () => {
                var err = await Receiver.Open(File.ReadAllText(openFile));
                Log.Debug("open: " + (err ?? "ok"));
            });
        }
        if (Environment.GetEnvironmentVariable("FENRORIA_ACCEPT_INTO") is { } into) {
            // Polls rather than scanning once, so packages that arrive later are accepted too.
            var reported = new HashSet<Guid>();
            acceptTimer = MainThread.Every(0.5, () => {
                foreach (var t in Receiver.Transfers.ToList()) {
                    if (t.state == InState.needsAccept && !t.accepted) {
                        // A comma-separated list of file numbers to leave out; anything that is
                        // not a non-negative integer is ignored.
                        var skip = (Environment.GetEnvironmentVariable("FENRORIA_ACCEPT_SKIP") ?? "").Split(',')
                            .Select(x => int.TryParse(x, out var n) ? n : -1).Where(n => n >= 0).ToHashSet();
                        Receiver.Accept(t.id, into, skip);
                    }
                    if (t.state == InState.done && reported.Add(t.id))
                        Log.Debug("RECEIVED done: " + (t.folder ?? "?"));
                }
            });
        }
    }

    /// <summary>
    /// Test hooks for sync: FENRORIA_SYNC_HOST shares a folder and writes its code to the file
    /// named by FENRORIA_SYNC_CODE; FENRORIA_SYNC_GUEST opens a code from a file and accepts the
    /// share into FENRORIA_SYNC_OUT.
    /// </summary>
    private void SyncTest() {
        if (Environment.GetEnvironmentVariable("FENRORIA_SYNC_HOST") is { } hostPath) {
            if (Environment.GetEnvironmentVariable("FENRORIA_SYNC_CODE") is { } ownerCode) {
                var s = Syncer.Shares.FirstOrDefault(x => x.role == SyncRole.host)
                        ?? Syncer.Create(hostPath, Environment.GetEnvironmentVariable("FENRORIA_SYNC_RW") == "1",
                            "Test Host", "", new());
                Save();
                File.WriteAllText(ownerCode, Syncer.Payload(s).Code);
                Log.Debug("sync host ready");
            }
        }
        // The guest links by the host's code, then accepts once the host has answered.
        if (Environment.GetEnvironmentVariable("FENRORIA_SYNC_GUEST") is { } guestCode && Environment.GetEnvironmentVariable("FENRORIA_SYNC_OUT") is { } outDir)
            MainThread.Run(async () => {
                if (Syncer.Shares.Count == 0 && LinkPayload.FromCode(File.ReadAllText(guestCode)) is { } link)
                    Syncer.Open(link, null);
                // 300 tries 300 ms apart, about 90 seconds.
                for (var i = 0; i < 300; i++) {
                    await Task.Delay(300);
                    if (Syncer.Shares.FirstOrDefault() is { accepted: false } g && g.peerName != null) {
                        Syncer.Accept(g.id, outDir);
                        Log.Debug("sync guest accepted");
                        break;
                    }
                }
            });
    }

    /// <summary>A loopback round trip of the given folder from Sender to Receiver on this computer, reporting the time taken on the console and exiting.</summary>
    private void SelfTest(string dir) {
        var outDir = Environment.GetEnvironmentVariable("FENRORIA_SELFTEST_OUT") ?? Path.GetTempPath();
        MainThread.Run(async () => {
            var files = Expand(new[] { dir });
            var t = Sender.Create("Self Test", "QuaveZo", null, "Self test", "Loopback", new List<string>(), files);
            var began = DateTime.UtcNow;
            Console.WriteLine($"SELFTEST sending {files.Count} files, {t.TotalBytes} bytes");
            await Receiver.Open(Sender.Payload(t).Code);
            // 600 checks 200 ms apart, about two minutes, before it reports a timeout.
            for (var i = 0; i < 600; i++) {
                await Task.Delay(200);
                var incoming = Receiver.Transfers.FirstOrDefault(x => x.id == t.id);
                if (incoming != null) {
                    if (incoming.state == InState.needsAccept && !incoming.accepted)
                        Receiver.Accept(t.id, outDir);
                    if (incoming.state == InState.done) {
                        // Three more seconds give the sender's side time to finish before its
                        // state is printed.
                        await Task.Delay(3000);
                        var seconds = (DateTime.UtcNow - began).TotalSeconds;
                        var outgoing = Sender.Transfers.FirstOrDefault(x => x.id == t.id);
                        Console.WriteLine($"SELFTEST done in {seconds:F1} s, {Format.Rate(t.TotalBytes / seconds)}; folder: {incoming.folder ?? "?"}; sender state: {outgoing?.state.ToString() ?? "?"}");
                        // Exit code 0 for a finished round trip, 1 for a timeout.
                        Environment.Exit(0);
                    }
                }
            }
            var stuck = Receiver.Transfers.FirstOrDefault(x => x.id == t.id);
            Console.WriteLine($"SELFTEST timed out: state {stuck?.state.ToString() ?? "none"}, {stuck?.receivedBytes ?? 0} of {t.TotalBytes}; note: {stuck?.note ?? ""}");
            Environment.Exit(1);
        });
    }

    /// <summary>
    /// Every file under the given paths, each with the relative path the receiver needs to
    /// recreate structure: a picked folder contributes its name as the first path component.
    /// Each folder's files are natural-sorted; hidden items and reparse points are skipped.
    /// </summary>
    public static List<PickedFile> Expand(IEnumerable<string> paths) {
        List<PickedFile> output = new();
        foreach (var raw in paths) {
            // Trimming the trailing separator makes GetDirectoryName give the parent. A picked
            // folder /a/Photos then yields paths like "Photos/x.jpg".
            var path = Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar);
            // A picked file goes by its name alone. A path that is neither a file nor a folder is
            // skipped.
            if (File.Exists(path)) {
                output.Add(new PickedFile(path, Path.GetFileName(path), new FileInfo(path).Length));
                continue;
            }
            if (!Directory.Exists(path)) continue;
            var parent = Path.GetDirectoryName(path) ?? path;
            List<PickedFile> batch = new();
            Walk(new DirectoryInfo(path), parent, batch);
            // Sorted within each picked folder; the picked items keep the order they came in.
            batch.Sort((a, b) => NaturalCompare(a.RelativePath, b.RelativePath));
            output.AddRange(batch);
        }
        return output;
    }

    /// <summary>A dot-prefixed item, or a hidden or system item on Windows.</summary>
    private static bool Hidden(FileSystemInfo f) =>
        f.Name.StartsWith('.') || (OperatingSystem.IsWindows() && (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0);

    private static void Walk(DirectoryInfo dir, string baseDir, List<PickedFile> into) {
        List<FileSystemInfo> items;
        // An unreadable folder adds nothing instead of failing the whole pick.
        try { items = dir.EnumerateFileSystemInfos().ToList(); } catch { return; }
        foreach (var item in items) {
            if (Hidden(item)) continue;
            if (item is DirectoryInfo d) {
                // Reparse points such as links and junctions are not followed, so a link back up
                // the tree can't loop.
                if ((d.Attributes & FileAttributes.ReparsePoint) == 0) Walk(d, baseDir, into);
            } else if (item is FileInfo f) {
                // Forward slashes on every system, so the relative path reads the same on both
                // ends.
                var rel = Path.GetRelativePath(baseDir, f.FullName).Replace('\\', '/');
                into.Add(new PickedFile(f.FullName, rel, f.Length));
            }
        }
    }

    /// <summary>Finder's localizedStandardCompare, approximately: case-insensitive, digit runs compared as numbers, so "10.pdf" sorts after "9.pdf".</summary>
    public static int NaturalCompare(string a, string b) {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length) {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j])) {
                var startA = i; var startB = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // Leading zeros are dropped and a longer run is a larger number, so runs of any
                // length compare without parsing. "007" against "10" compares "7" with "10" and
                // sorts first. "01" and "1" tie and the comparison goes on.
                var da = a[startA..i].TrimStart('0');
                var db = b[startB..j].TrimStart('0');
                if (da.Length != db.Length) return da.Length.CompareTo(db.Length);
                var c = string.CompareOrdinal(da, db);
                if (c != 0) return c;
            } else {
                // Other characters compare one at a time in the current culture, ignoring case.
                var c = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
                i++; j++;
            }
        }
        // Once one string is used up, the one with less left sorts first, so "a" comes before
        // "ab".
        return (a.Length - i).CompareTo(b.Length - j);
    }

    // MARK: - Listening

    /// <summary>
    /// Listen for inbound links and codes. Each connection is handed to whatever owns the
    /// TransferID in its header; one that names nothing known is dropped, and one that never
    /// gets routed is dropped after 30 seconds.
    ///
    /// If the port is taken the listener retries a few times, so losing a race at startup does
    /// not leave this instance unable to accept links, and says so when it gives up.
    /// </summary>
    public void StartListening(int attempt = 0) {
        // The old listener is cancelled first, so the port is free for the new one.
        listener?.Cancel();
        listener = null;
        // Each link uses this to find its keys. It consults the same owners Route does below, plus
        // the callback registry.
        Func<Guid, WireCrypto?> lookup = id =>
            Sender.Keys.Lookup(id) ?? Syncer.Keys.Lookup(id) ?? Links.Keys.Lookup(id)
            ?? Links.DeliveryKeys.Lookup(id) ?? CallbackRegistry.Shared.CryptoFor(id);
        listener = SocketListener.Start(Prefs.Port, (sock, remote) => {
            var link = new PeerLink(sock, remote);
            link.KeyLookup = lookup;
            // Routed on the main thread as soon as the header has been read.
            link.OnEarly = () => {
                // Cleared so a header leads to routing only once.
                link.OnEarly = null;
                MainThread.Post(() => Route(link));
            };
            // Held until routed.
            MainThread.Post(() => Hold(link));
            link.Start();
        });
        if (listener == null) {
            // Five more tries 0.6 seconds apart, about three seconds in all, before giving up.
            if (attempt < 5)
                MainThread.After(0.6, () => StartListening(attempt + 1));
            else
                ListenerProblem = $"Port {Prefs.Port} is in use by another app (or another copy of Fenroria). Choose a different port in Settings.";
        } else ListenerProblem = null;
        Changed();
    }

    /// <summary>
    /// Listen on a new port and map it on the router. Ignored when unchanged or below 1024.
    /// </summary>
    public void ChangePort(ushort port) {
        // Ports 1023 and below are privileged on Unix-like systems.
        if (port == Prefs.Port || port <= 1023) return;
        // Saved before StartListening, which reads Prefs.Port.
        Prefs.Port = port;
        StartListening();
        PortMapper.Start(port);
    }

    /// <summary>
    /// True when FENRORIA_HOME is set: a test run, which skips port mapping and runs the test hooks.
    /// </summary>
    public static readonly bool Testing = Environment.GetEnvironmentVariable("FENRORIA_HOME") != null;

    /// <summary>
    /// Route removes a link from unrouted, so this Remove fails for routed links. Only links still
    /// waiting after 30 seconds are cancelled.
    /// </summary>
    private void Hold(PeerLink link) {
        unrouted.Add(link);
        MainThread.After(30, () => {
            if (unrouted.Remove(link)) link.Cancel();
        });
    }

    private void Route(PeerLink link) {
        unrouted.Remove(link);
        Log.Debug("incoming link from " + (link.RemoteHost ?? "?") + " for " +
                    (link.TransferID is {} u ? Time.Upper(u) : "?"));
        if (link.TransferID is not { } id) {
            link.Cancel();
            return;
        }
        // The first owner that knows the id takes the link, in this order. A receive callback is
        // matched by the incoming transfer's id rather than a key table.
        if (Sender.Keys.Lookup(id) != null) { Sender.Adopt(link); return; }
        if (Syncer.Keys.Lookup(id) != null) { Syncer.Adopt(link); return; }
        if (Links.Keys.Lookup(id) != null) { Links.Adopt(link); return; }
        if (Links.DeliveryKeys.Lookup(id) != null) { Links.AdoptDelivery(link); return; }
        if (Receiver.Transfers.Any(t => t.id == id)) { Receiver.AdoptCallback(link); return; }
        link.Cancel();
    }

    // MARK: - The link's publicity
    //
    // Publishing returns a message for the user when it fails, or null.

    /// <summary>Publish the transfer's link so its code can be fetched by link ID.</summary>
    public async Task<string?> Publish(OutgoingTransfer t) {
        if (!Account.IsVerified) return "Sign in to make a link.";
        try {
            var token = await Account.ServiceToken();
            await global::Fenroria.Links.Publish(t.linkID, Sender.Payload(t), Account.Uid, token);
            return null;
        } catch (Exception e) { return e.Message; }
    }

    /// <summary>Remove the transfer's published link.</summary>
    public void Unpublish(OutgoingTransfer t) {
        if (!Account.IsVerified) return;
        MainThread.Run(async () => {
            if (await Account.TryToken() is { } token) await global::Fenroria.Links.Remove(t.linkID, token);
        });
    }

    /// <summary>Publish every live link again.</summary>
    private void RepublishAll() {
        if (!Account.IsVerified) return;
        // A cloud copy still uploading is not published yet; LinkOut publishes it once the upload
        // finishes.
        foreach (var t in Sender.Transfers.Where(t => t.state != OutState.cancelled && t.state != OutState.done
                                                      && (t.cloud == null || t.cloud.Ready || t.cloud.deleted == true)))
            MainThread.Run(async () => { await Publish(t); });
        foreach (var s in Syncer.Shares.Where(s => s.role == SyncRole.host && !s.paused))
            MainThread.Run(async () => { await Publish(s); });
        Links.RepublishAll();
    }

    /// <summary>Publish a sync share's link.</summary>
    public async Task<string?> Publish(SyncShare s) {
        if (!Account.IsVerified || s.linkID == null) return "Sign in to make a link.";
        try {
            var token = await Account.ServiceToken();
            await global::Fenroria.Links.Publish(s.linkID, Syncer.Payload(s), Account.Uid, token);
            return null;
        } catch (Exception e) { return e.Message; }
    }

    /// <summary>
    /// Tell a sync share's recipients through their inboxes: the same inbox entry a send gets,
    /// told apart by the details line.
    /// </summary>
    public async Task PostToInboxes(SyncShare s) {
        if (!Account.IsVerified || s.linkID == null || await Account.TryToken() is not { } token) return;
        var item = new InboxItem {
            link = s.linkID, from = s.hostName, company = s.company, project = s.name,
            details = $"Synced folder ({(s.readWrite ? "read & write" : "read only")})",
            created = Time.Now, email = Account.Email
        };
        foreach (var email in s.recipients.Where(e => !string.Equals(e, Account.Email, StringComparison.OrdinalIgnoreCase)))
            try { await Inbox.Post(item, email, token); } catch { }
    }

    /// <summary>
    /// Invitation text for emailing a sync share: the web link, the app link and the code.
    /// </summary>
    public string SyncBody(SyncShare s) {
        if (s.linkID == null) return "";
        var who = s.hostName + (string.IsNullOrEmpty(s.company) ? "" : " (" + s.company + ")");
        return $"{who} is sharing the folder “{s.name}” with you, kept in sync with Fenroria " +
               $"({(s.readWrite ? "read & write: changes on either side go to the other" : "read only: you get their changes")}).\n\n" +
               $"Link the folder: {(global::Fenroria.Links.WebURL(s.linkID))}\n\n" +
               $"Already have Fenroria? Click {(global::Fenroria.Links.AppURL(s.linkID))} or paste the code {(global::Fenroria.Links.Pretty(s.linkID))} into Fenroria ▸ Receive.";
    }

    /// <summary>Open a pasted link or code (a preview, nothing downloaded), then persist what arrived.</summary>
    public async Task<string?> Open(string text) {
        var error = await Receiver.Open(text);
        Save();
        Changed();
        return error;
    }

    // MARK: - The Inbox

    /// <summary>
    /// Listen for inbox entries addressed to the signed-in email, and poll every five minutes
    /// as well.
    /// </summary>
    private void ListenToInbox() {
        inboxStream?.Cancel();
        inboxPoll?.Dispose();
        inboxStream = Cloud.Listen(
            () => Account.IsVerified && Account.Email.Length > 0 ? Inbox.Root + "/" + Inbox.Key(Account.Email) : null,
            Account.TryToken,
            CheckInbox
        );
        inboxPoll = MainThread.Every(300, CheckInbox);
        CheckInbox();
    }

    /// <summary>
    /// Fetch pending inbox entries and open each new one as a preview, announcing packages that
    /// were not known yet. An entry is marked seen once opened or refused for good.
    /// </summary>
    private void CheckInbox() {
        // checkingInbox keeps the stream, the five-minute poll and direct calls from running two
        // checks at once. finally clears it on every path.
        if (!Account.IsVerified || checkingInbox) return;
        checkingInbox = true;
        // Captured before the awaits, so the check stays with the account it started for.
        var email = Account.Email;
        MainThread.Run(async () => {
            try {
                if (await Account.TryToken() is not { } token) return;
                if (await Inbox.Pending(email, token) is not { } pending) return;
                // Seen is written back only after a full pass. A missing token or failed fetch
                // returns without touching it.
                var seen = Inbox.Seen;
                foreach (var (id, item) in pending) {
                    if (seen.Contains(id)) continue;
                    // Our own packages come back to us too; they are only marked seen.
                    if (Sender.Transfers.Any(t => t.linkID == item.link)) { seen.Add(id); continue; }
                    // Taken before Open adds the package, so only a package not known before is
                    // announced.
                    var known = Receiver.Transfers.Any(t => t.linkID == item.link);
                    var err = await Receiver.Open(item.link, item);
                    // A failure that mentions being online is retried on the next check; anything else is final.
                    if (err == null || !err.Contains("online")) { seen.Add(id); ContactBook.Note(item.email, item.from, item.company, false, true); }
                    if (err == null && !known) {
                        var detail = new List<string> { item.project };
                        if (item.files > 0) detail.Add($"{item.files} file{(item.files == 1 ? "" : "s")}");
                        if (item.bytes > 0) detail.Add(Format.Bytes(item.bytes));
                        if (item.via != null) detail.Add($"passed on by {item.via}");
                        Notify($"{item.from} is sending you a package", string.Join(" · ", detail));
                    }
                }
                Inbox.Seen = seen;
                Save();
            } finally { checkingInbox = false; }
        });
    }

    /// <summary>
    /// Post to every recipient other than the sender; returns the recipients that could not be
    /// reached, so the caller can say so.
    /// </summary>
    public async Task<List<string>> PostToInboxes(OutgoingTransfer t) {
        var failed = new List<string>();
        // Without sign-in or a token nothing is posted and the empty list comes back, so the
        // caller reports no failures.
        if (!Account.IsVerified || await Account.TryToken() is not { } token) return failed;
        var item = new InboxItem {
            link = t.linkID,
            from = t.fromName,
            company = t.company.Length > 0 ? t.company : null,
            project = t.project,
            details = t.details.Length > 0 ? t.details : null,
            bytes = t.TotalBytes,
            files = t.files.Count,
            created = Time.Now,
            email = Account.Email
        };
        foreach (var email in t.recipients.Where(e => !string.Equals(e, Account.Email, StringComparison.OrdinalIgnoreCase)))
            try { await Inbox.Post(item, email, token); }
            catch { failed.Add(email); }
        return failed;
    }

    /// <summary>Push an outgoing package to more people.</summary>
    public async Task<string?> Push(Guid id, List<string> emails) {
        var t = Sender.Transfers.FirstOrDefault(x => x.id == id);
        if (t == null) return "That package is gone.";
        // Only addresses not yet listed, ignoring case, are added, but every given address is
        // posted to.
        foreach (var e in emails.Where(e => !t.recipients.Any(r => string.Equals(r, e, StringComparison.OrdinalIgnoreCase))))
            t.recipients.Add(e);
        Save();
        Changed();
        return await PostItem(new InboxItem {
            link = t.linkID, from = t.fromName, company = t.company.Length > 0 ? t.company : null,
            project = t.project, details = t.details.Length > 0 ? t.details : null,
            bytes = t.TotalBytes, files = t.files.Count, created = Time.Now, email = Account.Email
        }, emails);
    }

    /// <summary>
    /// Pass on someone else's package: the entry keeps the sender's name and email and says who
    /// passed it on. A package that arrived as a long code has no link to pass on.
    /// </summary>
    public async Task<string?> PushIncoming(Guid id, List<string> emails) {
        var t = Receiver.Transfers.FirstOrDefault(x => x.id == id);
        if (t?.linkID == null) return "This package came as a long code, so it can’t be pushed. Use Email instead.";
        return await PostItem(new InboxItem {
            link = t.linkID, from = t.fromName, company = t.company, project = t.project,
            details = t.details, bytes = t.totalBytes, files = t.fileCount,
            created = Time.Now, email = t.fromEmail, via = DisplayName
        }, emails);
    }

    private async Task<string?> PostItem(InboxItem item, List<string> emails) {
        if (!Account.IsVerified) return "Sign in (Settings ▸ Account) to push packages.";
        if (await Account.TryToken() is not { } token)
            return "Couldn’t reach Fenroria’s server. Is this computer online?";
        var failed = new List<string>();
        // The signed-in email is skipped; each address reached is noted in the contact book.
        foreach (var email in emails.Where(e => !string.Equals(e, Account.Email, StringComparison.OrdinalIgnoreCase)))
            try {
                await Inbox.Post(item, email, token);
                ContactBook.Note(email, null, null, true, false);
            }
            catch { failed.Add(email); }
        return failed.Count == 0 ? null
            : "Couldn’t push to " + string.Join(", ", failed) + ". Check this computer is online and try again.";
    }

    // MARK: - Email

    /// <summary>
    /// The invitation email's text: who is sending, the project and details, the file list
    /// (the first 15), the web link, and the app link and code.
    /// </summary>
    public string EmailBody(OutgoingTransfer t) {
        string who = t.fromName;
        if (t.company.Length > 0) who += " (" + t.company + ")";
        var lines = new List<string> { $"From:     {who}", $"Project:  {t.project}" };
        if (t.details.Length > 0) { lines.Add(""); lines.Add(t.details.Replace("\r\n", "\n")); }
        lines.Add("");
        lines.Add($"{t.files.Count} file{(t.files.Count == 1 ? "" : "s")}, {Format.Bytes(t.TotalBytes)}:");
        // Lists at most 15 files. With 20 files there are 15 lines and then "…and 5 more".
        foreach (var file in t.files.Take(15)) lines.Add($"  {file.path}  ({Format.Bytes(file.size)})");
        if (t.files.Count > 15) lines.Add($"  …and {t.files.Count - 15} more");
        lines.Add("");
        lines.Add("Get the files: " + global::Fenroria.Links.WebURL(t.linkID));
        lines.Add("");
        lines.Add($"Already have Fenroria? Click {(global::Fenroria.Links.AppURL(t.linkID))} or paste the code {(global::Fenroria.Links.Pretty(t.linkID))} into Fenroria ▸ Receive.");
        // Uses the first non-empty word of the name; a blank name gives "the sender".
        var firstName = t.fromName.Split(' ').FirstOrDefault(x => x.Length > 0) ?? "the sender";
        lines.Add($"Files come straight from {firstName}’s computer, encrypted, as fast as both connections allow.");
        return string.Join("\n", lines);
    }

    /// <summary>Subject line: who is sending, and what.</summary>
    public string EmailSubject(OutgoingTransfer t) => t.fromName + " sent you " + t.project;

    /// <summary>
    /// Open a new email in the default mail app with recipients, subject and body filled in.
    /// The body's line breaks go as CRLF.
    /// </summary>
    public static void Compose(IEnumerable<string> to, string subject, string body) {
        var sb = new StringBuilder("mailto:");
        // Each address is escaped on its own and joined with plain commas.
        sb.Append(string.Join(",", to.Select(Uri.EscapeDataString)));
        sb.Append("?subject=").Append(Uri.EscapeDataString(subject));
        // Mail apps expect CRLF in a mailto body; EscapeDataString turns it into %0D%0A.
        sb.Append("&body=").Append(Uri.EscapeDataString(body.Replace("\n", "\r\n")));
        OpenURL(sb.ToString());
    }

    /// <summary>Prepare a new message to these recipients, subject and body filled in.</summary>
    public void ComposeEmail(OutgoingTransfer t) =>
        Compose(t.recipients, EmailSubject(t), EmailBody(t));

    /// <summary>Copy the web link.</summary>
    public void CopyLink(OutgoingTransfer t) => CopyHandler?.Invoke(global::Fenroria.Links.WebURL(t.linkID));

    /// <summary>Copy the email as a whole.</summary>
    public void CopyMessage(OutgoingTransfer t) => CopyHandler?.Invoke(EmailBody(t));

    /// <summary>
    /// Text for passing a received package on: the web link and code when it came by link,
    /// otherwise its long code.
    /// </summary>
    public string ForwardBody(IncomingTransfer t) {
        string from = t.fromName;
        if (!string.IsNullOrEmpty(t.company)) from += " (" + t.company + ")";
        List<string> lines = new() {
            $"Passing this on: “{t.project}” from {from}, {t.fileCount} file{(t.fileCount == 1 ? "" : "s")}{(t.totalBytes > 0 ? ", " + Format.Bytes(t.totalBytes) : "")}."
        };
        if (t.linkID != null)
            lines.AddRange(new[] {
                "",
                "Get the files: " + global::Fenroria.Links.WebURL(t.linkID),
                "",
                $"Already have Fenroria? Click {(global::Fenroria.Links.AppURL(t.linkID))} or paste the code {(global::Fenroria.Links.Pretty(t.linkID))} into Fenroria ▸ Receive."
            });
        else lines.AddRange(new[] { "", "Paste this code into Fenroria ▸ Receive:", t.code });
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Open an email asking someone to send files with Fenroria.
    /// </summary>
    public void RequestFiles(string email) {
        // The site root, made from the download base by dropping "/get/".
        var share = global::Fenroria.Links.WebBase.Replace("/get/", "/");
        Compose(
            email.Length == 0 ? [] : [email],
            "Please send me the files with Fenroria",
            $"Hi,\n\nCould you send me the files with Fenroria? It sends straight from your computer to mine, encrypted, with no size limit up to 1 TB.\n\n" +
            $"Get Fenroria: {share}\nThen click New Transfer and send to {(Account.Email.Length == 0 ? "me" : Account.Email)}.\n\nThanks,\n{DisplayName}"
        );
    }

    /// <summary>
    /// Write the help PDF from the embedded resource into the app's data folder and open it; the
    /// web copy is the fallback.
    /// </summary>
    public static void OpenHelp() {
        try {
            // Written fresh on every open, replacing the last copy. A missing resource throws,
            // which sends the user to the web copy.
            var path = Path.Combine(Paths.Data, "Fenroria Help.pdf");
            using (var stream = typeof(AppModel).Assembly.GetManifestResourceStream("FenroriaHelp.pdf")
                                ?? throw new FileNotFoundException())
            using (var output = File.Create(path))
                stream.CopyTo(output);
            OpenURL(path);
        } catch {
            OpenURL("https://help.example/Fenroria-Help.pdf");
        }
    }

    /// <summary>
    /// Open a URL or file with whatever the system has for it.
    /// </summary>
    public static void OpenURL(string url) {
        try {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", [url]);
            else
                Process.Start("xdg-open", [url]);
        } catch (Exception e) { Log.Debug("open failed: " + e.Message); }
    }

    /// <summary>Show a folder, or a file selected in its folder, in Explorer or Finder.</summary>
    public static void Reveal(string path) {
        try {
            if (OperatingSystem.IsWindows())
                Process.Start("explorer.exe", Directory.Exists(path) ? "\"" + path + "\"" : "/select,\"" + path + "\"");
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", ["-R", path]);
        } catch { }
    }

    /// <summary>
    /// Mark what has stopped moving: a send, receive or sync turn whose byte count has not changed since the last check is stalled until it moves again.
    /// </summary>
    private void CheckStalls() {
        var probes = new Dictionary<Guid, long>();
        var sending = Sender.ActiveTransfer;
        if (sending is { state: OutState.sending }) probes[sending.id] = sending.sentBytes;
        foreach (var r in Receiver.Transfers.Where(r => r.state == InState.receiving))
            probes[r.id] = r.receivedBytes;
        foreach (var s in Syncer.Shares) {
            // A sync turn's own byte count stands in for a transfer's.
            var st = Syncer.StatusFor(s.id);
            if (st.Busy && st.Connected) probes[s.id] = st.BatchDone;
        }
        // An id counts as stalled only when it was probed last tick too and its count has not
        // changed. Anything just started is never stalled on its first tick.
        var stalled = probes.Where(kv => stallLast.TryGetValue(kv.Key, out var last) && last == kv.Value)
                           .Select(kv => kv.Key).ToHashSet();
        // Rebuilt from this tick's probes alone, so finished or removed work drops out.
        stallLast.Clear();
        foreach (var (k, v) in probes) stallLast[k] = v;
        // Replaced and announced only when the set differs, so an unchanged tick causes no redraw.
        if (!stalled.SetEquals(Stalled)) { Stalled = stalled; Changed(); }
    }

    // MARK: - What is moving

    /// <summary>How far the cloud upload is, or null when none is running.</summary>
    public double? CloudUploadFraction(OutgoingTransfer t) {
        // Null unless an upload is unfinished, with no problem, not held or deleted, and the
        // transfer not cancelled. Capped at 1, and a package of 0 bytes reads as 0.
        if (t.cloud is not { Ready: false, deleted: not true, problem: null, held: not true }
            || t.state == OutState.cancelled) return null;
        return t.TotalBytes > 0 ? Math.Min(1, (double)t.cloud.uploadedBytes / t.TotalBytes) : 0;
    }

    /// <summary>What is moving now: cloud uploads, the active send, and incoming transfers in line
    /// or receiving. A new list every call.</summary>
    public List<Activity> Activities {
        // Order matters: TrayTitle takes the first entry, so a cloud upload leads over the active
        // send and the receives.
        get {
            var result = new List<Activity>();
            foreach (var t in Sender.Transfers)
                if (CloudUploadFraction(t) is { } f && t.cloud is { } c)
                    result.Add(new Activity(t.id, false, true, t.project + " → " + c.Place, f,
                        CloudSpeed.TryGetValue(t.id, out var sp) ? sp : null,
                        t.TotalBytes - c.uploadedBytes, null));
            if (Sender.ActiveTransfer is { } send) {
                if (Sender.Active is { } session) {
                    var next = Sender.Waiting.FirstOrDefault();
                    string? nextTitle = null;
                    if (next != null) {
                        var ot = Sender.Transfers.FirstOrDefault(x => x.id == next.TransferID);
                        nextTitle = ot != null ? ot.project + " → " + next.ReceiverName : null;
                    }
                    result.Add(new Activity(send.id, Stalled.Contains(send.id), true,
                        send.project + " → " + session.ReceiverName, Sender.ActiveFraction ?? 0,
                        Sender.Readout?.Rate, Sender.Readout?.Remaining ?? (send.TotalBytes - send.sentBytes),
                        nextTitle));
                }
            }
            foreach (var r in Receiver.Transfers.Where(r => r.state is InState.queued or InState.receiving
                     || (r.accepted && r.state == InState.waitingForSender))) {
                // Position 1 is next; position 3 reads "2 ahead in line".
                string? next = r.state == InState.waitingForSender ? "Waiting for Sender Availability"
                    : r.state == InState.queued ? (r.queuePosition is int p ? p == 1 ? "You’re next in line" : $"{p - 1} ahead in line" : "Starting…")
                    : null;
                Receiver.Readouts.TryGetValue(r.id, out var ro);
                result.Add(new Activity(r.id, Stalled.Contains(r.id), false,
                    r.project + " ← " + r.fromName, r.Fraction,
                    ro?.Rate, ro?.Remaining ?? (r.WantedBytes - r.receivedBytes), next));
            }
            return result;
        }
    }

    public int WaitingCount =>
        Receiver.Transfers.Count(t => !t.accepted && t.state is InState.connecting or InState.needsAccept
                                                             or InState.waitingForSender or InState.queued)
        + Syncer.Shares.Count(s => s.role == SyncRole.guest && !s.accepted && !s.paused);

    /// <summary>
    /// The window's progress bars: every outgoing transfer not done or cancelled, every incoming one not finished, and sync shares that are paused or busy.
    /// </summary>
    public List<BarItem> BarItems {
        get {
            var items = new List<BarItem>();
            foreach (var t in Sender.Transfers.Where(t => t.state != OutState.done && t.state != OutState.cancelled)) {
                // A transfer still uploading to the cloud shows only its upload bar, which can't
                // be paused.
                if (CloudUploadFraction(t) is { } f && t.cloud is { } c) {
                    items.Add(new BarItem(t.id, BarKind.Outgoing, t.project + " → " + c.Place,
                        Fraction: f, Total: t.TotalBytes, Moving: true, Paused: false, Stalled: false,
                        Rate: CloudSpeed.TryGetValue(t.id, out var sp) ? sp : null,
                        Remaining: t.TotalBytes - c.uploadedBytes, Status: "Uploading to " + c.Place, CanPause: false, Cloud: true));
                    continue;
                }
                var sending = Sender.Active?.TransferID == t.id && t.state == OutState.sending;
                var paused = t.paused == true;
                items.Add(new BarItem(t.id, BarKind.Outgoing, t.project + " → " + (t.receiverName ?? t.dropName ?? t.recipients.FirstOrDefault() ?? "link"),
                    Fraction: sending ? Sender.ActiveFraction ?? t.Fraction : t.Fraction,
                    Total: t.TotalBytes,
                    Moving: sending, Paused: paused, Stalled: sending && Stalled.Contains(t.id),
                    Rate: sending ? Sender.Readout?.Rate : null,
                    Remaining: sending ? Sender.Readout?.Remaining ?? (t.TotalBytes - t.sentBytes) : t.TotalBytes - t.sentBytes,
                    Status: paused ? "Paused" : (t.notice ?? OutgoingStatus(t)), CanPause: true));
            }
            foreach (var r in Receiver.Transfers.Where(r => r.state is not (InState.done or InState.stopped or InState.failed))) {
                // Speed only while bytes are moving.
                var moving = r.state == InState.receiving;
                var resting = r.state == InState.paused || (r.warn == true && r.state == InState.waitingForSender);
                Receiver.Readouts.TryGetValue(r.id, out var ro);
                items.Add(new BarItem(r.id, BarKind.Incoming, r.project + " ← " + r.fromName,
                    Fraction: r.Fraction, Total: r.WantedBytes,
                    Moving: moving, Paused: resting,
                    Stalled: moving && Stalled.Contains(r.id),
                    Rate: moving ? ro?.Rate : null,
                    Remaining: ro?.Remaining ?? (r.WantedBytes - r.receivedBytes),
                    Status: r.warn == true ? r.note ?? "Paused" : IncomingStatus(r),
                    CanPause: r.state != InState.needsAccept));
            }
            foreach (var s in Syncer.Shares) {
                var session = Syncer.StatusFor(s.id);
                if (!s.paused && !session.Busy) continue;
                // Same bar shape as any transfer, total = what is actually moving this time.
                items.Add(new BarItem(s.id, BarKind.Sync, "⇄ " + s.name,
                    Fraction: session.Fraction ?? 0, Total: session.BatchBytes, Moving: session.Busy,
                    Paused: s.paused, Stalled: Stalled.Contains(s.id), Rate: session.Readout?.Rate,
                    Remaining: session.Readout?.Remaining ?? (session.BatchBytes - session.BatchDone),
                    Status: s.paused ? "Paused" : session.Text, CanPause: true, Cloud: false));
            }
            return items;
        }
    }

    /// <summary>The status line for an outgoing transfer.</summary>
    public string OutgoingStatus(OutgoingTransfer t) {
        if (t.cloud is { Ready: false, deleted: not true } c && t.state != OutState.cancelled)
            return c.problem == null
                ? "Uploading to " + c.Place + ", " + Format.Percent(t.TotalBytes > 0 ? (double)c.uploadedBytes / t.TotalBytes : 0)
                : "Upload stopped";
        if (t.paused == true) return "Paused";
        return t.state switch {
            OutState.waiting => t.dropTo != null && t.dropDelivered != true ? $"Delivering to {t.dropName ?? "their"} link…"
                     : t.sentBytes > 0 ? "Waiting for " + (t.receiverName ?? "the receiver") + " to come back"
                                       : "Waiting for the receiver to open the link",
            OutState.queued => "In line",
            OutState.sending => "Sending to " + (t.receiverName ?? "receiver"),
            OutState.done => t.receiverName != null ? "Delivered to " + t.receiverName : "Delivered",
            _ => "Cancelled",
        };
    }

    /// <summary>The status line for an incoming transfer.</summary>
    public static string IncomingStatus(IncomingTransfer t) => t.state switch {
        InState.connecting when t.Payload?.o is { } cloud && t.cloudFailed != true && !cloud.Expired
            => "Opening it on " + (cloud.Provider is { } prov ? CloudProviders.Title(prov) : "the cloud") + "…",
        InState.connecting => "Connecting…",
        InState.needsAccept => "Waiting for you to accept",
        InState.waitingForSender => "Waiting for Sender Availability",
        InState.queued => t.queuePosition is int p ? p == 1 ? "You’re next in line" : $"{p - 1} ahead in line" : "Starting…",
        InState.receiving => CloudProviders.FromCode(t.viaCloud) is { } via
            ? $"Receiving from {t.fromName}’s {CloudProviders.Title(via)} (their computer can be off)"
            : "Receiving",
        InState.done => "Received",
        InState.stopped => "Stopped",
        InState.failed => "Failed",
        InState.paused => "Paused",
        _ => "",
    };

    // MARK: - Controlling the progress bars

    /// <summary>The work a progress bar belongs to.</summary>
    public enum BarKind { Outgoing, Incoming, Sync }

    /// <summary>Pause what a progress bar stands for.</summary>
    public void Pause(BarItem item) {
        if (item.Kind == BarKind.Sync) Syncer.Pause(item.Id, true);
        else if (item.Kind == BarKind.Outgoing) Sender.Pause(item.Id);
        else Receiver.Pause(item.Id);
        Save();
        Changed();
    }

    public void Resume(BarItem item) {
        if (item.Kind == BarKind.Sync) Syncer.Resume(item.Id);
        else if (item.Kind == BarKind.Outgoing) { Sender.Resume(item.Id); Links.Deliver(item.Id); }
        else Receiver.Resume(item.Id);
        Save();
        Changed();
    }

    /// <summary>Remove what a progress bar stands for, leaving its pane if that is showing.</summary>
    public void Trash(BarItem item) {
        if (item.Kind == BarKind.Sync) {
            if (PaneID == item.Id) { Pane = PaneKind.NewTransfer; PaneID = null; }
            Syncer.Remove(item.Id);
        } else if (item.Kind == BarKind.Outgoing) DeleteOutgoing(item.Id);
        else DeleteIncoming(item.Id);
    }

    public void DeleteOutgoing(Guid id) {
        // The pane is left first, so it never looks up a removed transfer.
        if (PaneID == id) { Pane = PaneKind.NewTransfer; PaneID = null; }
        Sender.Remove(id);
        Save();
        Changed();
    }

    public void DeleteIncoming(Guid id) {
        if (PaneID == id) { Pane = PaneKind.NewTransfer; PaneID = null; }
        Receiver.Delete(id);
        Save();
        Changed();
    }

    // MARK: - The tray

    /// <summary>Whether anything is moving (see Activities).</summary>
    public bool IsBusy {
        get {
            return Activities.Count > 0;
        }
    }

    /// <summary>The tray's title: direction and percent of the first activity, with a stall mark and a count of what else is going or waiting.</summary>
    public string TrayTitle {
        get {
            var items = Activities;
            if (items.Count == 0) return "Fenroria";
            var first = items[0];
            var text = (items.Any(a => a.Stalled) ? "⚠ " : "")
                      + (first.Upload ? "↑ " : "↓ ") + Format.Percent(first.Fraction);
            var next = Sender.Waiting.Count;
            if (next > 0) text += $" · {next} next";
            else if (items.Count > 1) text += $" · +{items.Count - 1}";
            return text;
        }
    }

    // MARK: - Minimal notification plumbing

    /// <summary>
    /// Show a desktop notification through NotifyHandler; reveal is the folder to open when it is clicked.
    /// </summary>
    public void Notify(string title, string body, string? reveal = null) {
        Log.Debug("notify: " + title + " — " + body);
        NotifyHandler?.Invoke(title, body, reveal);
    }

    // MARK: - Background life

    private static string? Meta(string key) =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;

    /// <summary>The expiry date stamped into the build's metadata (DLExpires), read as UTC; null
    /// when the build has none.</summary>
    public static DateTime? Expires {
        get {
            var text = Meta("DLExpires");
            // AssumeUniversal with AdjustToUniversal reads a stamp without a zone as UTC and
            // returns a UTC time, for comparing with UtcNow. Unparsable text counts as no stamp.
            if (text == null || !System.DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expires))
                return null;
            return expires;
        }
    }

    /// <summary>The build number stamped into the build's metadata (DLBuild), or "0".</summary>
    public static string Build => Meta("DLBuild") ?? "0";

    /// <summary>
    /// A build without a stamp never expires.
    /// </summary>
    public static bool IsExpired => Expires is { } date && System.DateTime.UtcNow > date;

    /// <summary>A one-line summary of what Fenroria is listening for.</summary>
    public string ListeningSummary {
        get {
            if (!Account.IsVerified) return "Receiving links and codes";
            if (SyncPausedUntil is { } until && until > DateTime.UtcNow) {
                var local = until.ToLocalTime();
                return "Sync paused until " + (local.Date == DateTime.Today ? local.ToString("h:mm tt") : local.ToString("ddd h:mm tt"));
            }
            var parts = new List<string> { "Listening" };
            var syncs = Syncer.Shares.Count(s => s.accepted && !s.paused);
            if (syncs > 0) parts.Add($"{syncs} sync folder{(syncs == 1 ? "" : "s")}");
            if (Links.Boxes.Count > 0) parts.Add($"{Links.Boxes.Count} receiving link{(Links.Boxes.Count == 1 ? "" : "s")}");
            var waiting = Receiver.Transfers.Count(t => t.state == InState.waitingForSender);
            if (waiting > 0) parts.Add($"{waiting} waiting for the sender");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Pause every running sync share until a time, or (null) resume the ones this pause held; a share paused on its own stays paused. The deadline and the held shares are saved, so the pause outlives a restart.</summary>
    public void PauseSync(DateTime? until) {
        if (until != null) {
            // Merged with the shares an earlier pause held, so pausing again before it ends still
            // resumes them all. Only running shares are added, so a share paused on its own stays
            // out.
            var ids = BackgroundPrefs.SyncPausedIDs.ToHashSet();
            foreach (var s in Syncer.Shares.Where(s => !s.paused).ToList()) {
                Syncer.Pause(s.id, true);
                ids.Add(s.id.ToString());
            }
            BackgroundPrefs.SyncPausedIDs = ids.ToList();
            SyncPausedUntil = until;
            BackgroundPrefs.SyncPausedUntil = until;
        } else {
            // Only the shares this pause held.
            foreach (var idText in BackgroundPrefs.SyncPausedIDs)
                if (Guid.TryParse(idText, out var id) && Syncer.Shares.Any(s => s.id == id && s.paused))
                    Syncer.Resume(id);
            BackgroundPrefs.SyncPausedIDs = new();
            SyncPausedUntil = null;
            BackgroundPrefs.SyncPausedUntil = null;
        }
        Changed();
    }

    /// <summary>
    /// After a network change, retry waiting work once the new addresses have had a few seconds
    /// to come up. The NetworkAddressChanged handler fires on its own thread, so it posts to the
    /// main thread.
    /// </summary>
    private void StartBackgroundWatch() {
        NetworkChange.NetworkAddressChanged += (_, _) => MainThread.Post(() => {
            Log.Debug("background: network changed");
            MainThread.After(3, RetryNow);
        });
    }

    /// <summary>Retry waiting receives and sync shares now.</summary>
    private void RetryNow() {
        Receiver.RetryWaitingNow();
        Syncer.RetryWaitingNow();
    }

    private void BackgroundCheck() {
        var now = DateTime.UtcNow;
        // The timer runs every ten seconds. A gap of over 40 seconds means it did not run, as
        // during sleep, so waiting work is retried five seconds later.
        if ((now - lastBackgroundCheck).TotalSeconds > 40) {
            Log.Debug("background: woke up");
            MainThread.After(5, RetryNow);
        }
        lastBackgroundCheck = now;
        // Keep the computer awake while a send, a receive or a sync is moving.
        var busy = Sender.Active != null
                   || Receiver.Transfers.Any(t => t.state == InState.receiving)
                   || Syncer.IsBusy;
        // Only a change is sent. 0x80000001 is ES_CONTINUOUS with ES_SYSTEM_REQUIRED, which holds
        // off sleep until ES_CONTINUOUS alone clears it. The setting belongs to the calling
        // thread, and keptAwake is kept on the main thread only.
        if (busy != keptAwake && OperatingSystem.IsWindows()) {
            keptAwake = busy;
            SetThreadExecutionState(busy ? 0x80000001u : 0x80000000u);
        }
    }

    private void BackgroundTick() {
        // Run from CloudTick, so a due sync pause can end up to a minute late.
        if (SyncPausedUntil is { } until && until <= DateTime.UtcNow) {
            PauseSync(null);
        }
    }

    // MARK: - Your cloud: LAN is the fast path, not the only one

    /// <summary>
    /// Save and republish when a cloud account changes, let downloads use this computer's own
    /// cloud tokens, and run the cloud tick every minute.
    /// </summary>
    private void StartCloud() {
        Clouds.Google.OnChange = () => { Save(); Changed(); Links.RepublishAll(); };
        Clouds.Dropbox.OnChange = () => { Save(); Changed(); Links.RepublishAll(); };
        CloudDownload.OwnToken = p => MainThread.Call(() => Clouds.Account(p).Token());
        cloudTimer = MainThread.Every(60, CloudTick);
        CloudTick();
    }

    public bool IsUploading(Guid id) => cloudUploads.ContainsKey(id);

    /// <summary>
    /// Start uploading a transfer's cloud copy, unless one is already running or the copy is
    /// done, deleted or cancelled. The cloud tick retries failed uploads.
    /// </summary>
    public void StartCloudUpload(Guid id) {
        // At most one upload per transfer. The entry is that run's cancel handle.
        if (cloudUploads.ContainsKey(id)) return;
        var t = Sender.Transfers.FirstOrDefault(x => x.id == id);
        if (t is not { cloud: { Ready: false, deleted: not true } c } || t.state == OutState.cancelled) return;
        // Hosted uploads write into slots the host hands out, so this computer's own account need
        // not be connected for them.
        if (!Clouds.Account(c.provider).IsConnected && c.hostedBy == null) {
            c.problem = CloudProviders.Title(c.provider) + " isn’t connected. Connect it in Settings ▸ Cloud, then Try Again.";
            Changed();
            return;
        }
        var cts = new CancellationTokenSource();
        cloudUploads[id] = cts;
        MainThread.Run(async () => {
            try { await RunCloudUpload(id, cts.Token); }
            finally {
                // Removed only if the entry still belongs to this run. DeleteCloudCopy or
                // ForgetCloudCopy may already have taken it out, and a new run may own the id by
                // now.
                if (cloudUploads.TryGetValue(id, out var running) && running == cts) cloudUploads.Remove(id);
                Changed();
            }
        });
    }

    private async Task RunCloudUpload(Guid id, CancellationToken cancel) {
        var t = Sender.Transfers.FirstOrDefault(x => x.id == id);
        // A transfer without keys or a cloud copy has nothing to upload.
        if (t is not { Crypto: { } crypto, cloud: { } c }) return;
        var provider = c.provider;
        var acct = Clouds.Account(provider);
        var hosted = c.hostedBy != null;
        // Each run starts clean: an earlier problem and hold are cleared, and the speed starts
        // over.
        c.problem = null;
        c.held = null;
        CloudSpeed.Remove(id);
        cloudSample.Remove(id);
        Changed();
        try {
            // Room in the cloud, before any byte is read: a full drive would otherwise refuse
            // partway. The margin covers the manifest; unknown space is not refused.
            if (!hosted && c.folder == null) {
                var free = await CloudUpload.FreeSpace(provider, await acct.Token());
                if (free != null) {
                    var needed = CloudSeal.SealedSize(t.TotalBytes, CloudPiece) + 1 * 1024 * 1024;
                    if (free.Value < needed)
                        throw new CloudException($"there isn’t room: it needs {Format.Bytes(needed)}, and {Format.Bytes(free.Value)} is free. " +
                                                 $"Make room on {CloudProviders.Title(provider)}, or send it Peer to Peer", false, true);
                }
            }
            if (!hosted && c.folder == null) {
                var name = $"{t.project} - {t.fromName} - " + t.created.ToLocalTime().ToString("yyyy-MM-dd HH.mm");
                c.folder = await CloudUpload.MakeFolder(provider, name, t.id, await acct.Token());
                // Saved at once, so a later run finds c.folder and reuses this folder instead of
                // making another.
                Save();
            }
            // Hosted uploads use the host provider's pieces per part.
            var parts = hosted ? HostedPartPieces(provider) : CloudUpload.PartPieces;
            var partBytes = (long)CloudPiece * parts;
            // Ceiling division into parts of partBytes. With 16 pieces per part a part is 64 MiB,
            // so a 100 MiB file makes 2 parts and an empty file makes none.
            int Pieces(long size) => size != 0 ? (int)((size + partBytes - 1) / partBytes) : 0;
            // One entry per part per file: an empty string means the part is not up yet, and a
            // name means it is. refs is built in t.files order and then indexed by f.index, so
            // each file's index must equal its position in t.files.
            List<List<string>> refs = t.files.Select(f => Enumerable.Repeat("", Pieces(f.size)).ToList()).ToList();
            // A saved part list is reused only when its shape still matches the files.
            if (c.parts is { } existing && existing.Select(p => p.Count).SequenceEqual(refs.Select(p => p.Count)))
                refs = existing.Select(p => p.ToList()).ToList();
            var jobs = new Queue<(int, int, long)>(); // file, part within file, plaintext length
            long done = 0;
            foreach (var f in t.files)
                for (var k = 0; k < Pieces(f.size); k++) {
                    // The last part of a file carries the remainder. For the 100 MiB file above,
                    // part 1 carries 36 MiB.
                    var n = Math.Min(partBytes, f.size - k * partBytes);
                    if (refs[f.index][k].Length == 0) jobs.Enqueue((f.index, k, n));
                    else done += n; // already up from an earlier run
                }
            c.parts = refs.Select(r => r.ToList()).ToList(); // saved, so a later run resumes it
            c.uploadedBytes = done;
            var going = new Dictionary<(int, int), long>();
            var lastSaved = DateTime.UtcNow;
            var lastShown = DateTime.MinValue;
            var folder = c.folder ?? ""; // hosted parts live at the host's site; unused there
            // Every part still to go plus the manifest, in order: what a hosted upload asks slots for.
            var wanted = jobs.Select(j => $"{j.Item1:00000}-{j.Item2:0000}.dlc")
                             .Append("manifest.dlc").ToList();
            // Up to four parts in the air at once; a failure stops the rest before it is rethrown.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            var running = new List<Task<((int, int, long) job, string name)>>();
            // Starts the next queued part, if any. t.paths and t.files must line up by index,
            // since the part's path and size are read from both.
            void Fill() {
                if (jobs.Count == 0) return;
                var j = jobs.Dequeue();
                var name = $"{j.Item1:00000}-{j.Item2:0000}.dlc";
                var path = t.paths[j.Item1];
                var fsize = t.files[j.Item1].size;
                running.Add(Task.Run(async () => {
                    // A hosted part gets its slot from the host first; its slot is forgotten once written.
                    (string slot, string? loc)? hostedSlot = null;
                    // HostedSlot reads and changes the transfer and the request maps, so it runs
                    // through MainThread.Call rather than on this pool thread.
                    if (hosted) hostedSlot = await MainThread.Call(() => HostedSlot(id, name, wanted, stop.Token));
                    try {
                        return (j, await CloudUpload.UploadPart(provider, path, fsize, j.Item1, j.Item2 * parts, parts, name, folder, crypto.Key, CloudPiece,
                            acct.Token,
                            n => MainThread.Post(() => {
                                going[(j.Item1, j.Item2)] = n;
                                // done counts finished parts and going counts the bytes of parts
                                // in flight. The Max keeps the shown figure from dropping back
                                // while a part moves from going into done.
                                c.uploadedBytes = Math.Max(c.uploadedBytes, done + going.Values.Sum());
                                NoteCloudSpeed(id, c.uploadedBytes);
                                // Redraws at most twice a second, however often parts report.
                                if ((DateTime.UtcNow - lastShown).TotalSeconds > 0.5) { lastShown = DateTime.UtcNow; Changed(); }
                            }),
                            stop.Token,
                            hostedSlot?.slot, hostedSlot?.loc));
                    } finally { if (hosted) MainThread.Post(() => { c.slots?.Remove(name); }); }
                }, stop.Token));
            }
            try {
                for (var i = 0; i < 4; i++) Fill();
                while (running.Count > 0) {
                    var finished = await Task.WhenAny(running);
                    running.Remove(finished);
                    var (j, name) = await finished; // its failure, if any, is the first one
                    // A part is recorded only after it succeeds. A failed part stays empty, so the
                    // next run uploads it again.
                    refs[j.Item1][j.Item2] = name;
                    going.Remove((j.Item1, j.Item2));
                    done += j.Item3;
                    c.parts = refs.Select(r => r.ToList()).ToList();
                    // c.parts changes with every part but goes to disk at most every five seconds.
                    // A crash loses at most those parts, which are uploaded again.
                    if ((DateTime.UtcNow - lastSaved).TotalSeconds > 5) { Save(); lastSaved = DateTime.UtcNow; }
                    // One in, one out: each finished part starts the next queued one until the
                    // queue runs dry.
                    Fill();
                }
            } catch { stop.Cancel(); try { await Task.WhenAll(running); } catch { } throw; }
            // A cancellation that arrived as the last part finished stops the run here, before any
            // manifest goes up.
            cancel.ThrowIfCancellationRequested();
            var header = new ManifestHeader {
                transferID = t.id, fromName = t.fromName, company = t.company, fromEmail = t.fromEmail,
                project = t.project, details = t.details, files = t.files, created = t.created,
                logo = Branding.OwnData
            };
            // The manifest goes up last, with the pieces per part, so the receiver reads the parts as they were written.
            var sealedBox = CloudSeal.Seal(Json.Encode(new CloudManifest {
                header = header, files = new(), parts = refs, y = parts
            }), crypto.Key, CloudSeal.ManifestAad);
            if (hosted) {
                var once = false;
                // The manifest asks for its own slot alone, after every part is up.
                var (slot, loc) = await HostedSlot(id, "manifest.dlc", ["manifest.dlc"], cancel);
                c.slots?.Remove("manifest.dlc");
                // UploadToSlot pulls the body through this delegate. It gets the sealed manifest
                // on the first call, then an empty array to mark the end.
                c.manifest = await CloudUpload.UploadToSlot(provider, slot, loc, sealedBox.Length,
                    () => { if (once) return []; once = true; return sealedBox; }, () => { }, cancel);
            }
            else c.manifest = await CloudUpload.UploadSmall(provider, sealedBox, "manifest.dlc", c.folder, await acct.Token());
            c.uploadedAt = DateTime.UtcNow;
            c.uploadedBytes = t.TotalBytes;
            c.problem = null;
            Save();
            Log.Debug("cloud upload done: " + t.project);
            await CloudUploaded(id);
        } catch (OperationCanceledException) { }
        catch (Exception e) {
            CloudFailedAt[id] = DateTime.UtcNow;
            // A full drive holds the upload. CloudTick skips held copies, so it stays stopped
            // until the user acts. Other failures are stamped in CloudFailedAt and retried by
            // CloudTick after 180 seconds.
            if (e is CloudException { Full: true })
                { c.held = true; c.problem = $"Upload to {c.Place} stopped: {e.Message}."; }
            else c.problem = $"Upload to {c.Place} stopped: {e.Message}. Fenroria tries again in a few minutes.";
            Save();
            Log.Debug("cloud upload failed: " + e.Message);
        }
        finally { CloudSpeed.Remove(id); cloudSample.Remove(id); }
    }

    /// <summary>
    /// Smoothed upload speed. The first call only records a sample. Later samples at least two
    /// seconds apart blend 60% old with 40% new, so an old 10 MB/s and a new 5 MB/s give 8 MB/s. A
    /// byte count that went down counts as 0.
    /// </summary>
    private void NoteCloudSpeed(Guid id, long bytes) {
        var now = DateTime.UtcNow;
        if (!cloudSample.TryGetValue(id, out var previous)) { cloudSample[id] = (bytes, now); return; }
        var elapsed = (now - previous.at).TotalSeconds;
        // Shorter gaps are skipped rather than added up, so each rate covers at least two seconds.
        if (elapsed < 2) return;
        var rate = Math.Max(0, bytes - previous.bytes) / elapsed;
        CloudSpeed[id] = CloudSpeed.TryGetValue(id, out var old) ? old * 0.6 + rate * 0.4 : rate;
        cloudSample[id] = (bytes, now);
    }

    /// <summary>
    /// Give up on an unfinished cloud copy and send peer to peer instead, doing now what was
    /// asked for after the upload.
    /// </summary>
    public void SendPeerToPeerInstead(Guid id) {
        var t = Sender.Transfers.FirstOrDefault(x => x.id == id);
        if (t is not { cloud: { Ready: false } c }) return;
        // Read first: ForgetCloudCopy and the reset below drop the cloud copy, and then goes with
        // it.
        var then = c.then;
        ForgetCloudCopy(t);
        t.cloud = null;
        CloudFailedAt.Remove(id);
        CloudSpeed.Remove(id);
        Save();
        Changed();
        Log.Debug("cloud upload dropped: peer to peer instead");
        // A null provider means no upload notification, since nothing went to the cloud.
        MainThread.Run(() => LinkOut(id, then, null));
    }

    /// <summary>
    /// The upload is done: a hosted package tells its host; any other is published and what was
    /// asked for after the upload happens, once.
    /// </summary>
    private async Task CloudUploaded(Guid id) {
        var t = Sender.Transfers.FirstOrDefault(x => x.id == id);
        if (t is not { cloud: { } c } || t.state == OutState.cancelled) return;
        // A hosted package skips LinkOut: its host takes the package from there.
        if (c.hostedBy != null) { await Publish(t); await HostedFinished(id); return; }
        var then = c.then;
        c.then = null; // act once, however many times the upload is asked after
        await LinkOut(id, then, c.provider);
    }

    /// <summary>Publish the link, deliver or post it, then do what was asked (copy, email, message).
    /// <paramref name="cloud"/> is null when there is no cloud copy; then no notification is shown.</summary>
    private async Task LinkOut(Guid id, string? then, CloudProvider? cloud) {
        var t = Sender.Transfers.FirstOrDefault(x => x.id == id);
        if (t == null || t.state == OutState.cancelled) return;
        var error = await Publish(t);
        // A link that can't be published is neither delivered nor posted. The problem shows only
        // when there is a cloud copy to hang it on.
        if (error != null) {
            if (t.cloud is { } c) { c.problem = "Uploaded, but couldn’t make the link: " + error; Changed(); }
            return;
        }
        if (t.dropTo != null) Links.Deliver(id);
        else if (t.recipients.Count > 0) await PostToInboxes(t);
        if (cloud is not { } provider) {
            switch (then) {
                case "copy": CopyLink(t); break;
                case "email": ComposeEmail(t); break;
                case "message": CopyMessage(t); break;
            }
            // When push was asked for but there is nobody to push to, the package's pane opens
            // instead.
            if (then == "push" && t.recipients.Count == 0) Select(PaneKind.Outgoing, id);
            Save();
            Changed();
            return;
        }
        var place = CloudProviders.Title(provider);
        switch (then) {
            case "copy":
                CopyLink(t);
                Notify($"Uploaded: {t.project}", $"It’s on {place}. The link is copied: paste it to whoever gets it.");
                break;
            case "email": ComposeEmail(t); break;
            case "message":
                CopyMessage(t);
                Notify($"Uploaded: {t.project}", $"It’s on {place}. The message is copied: paste it to whoever gets it.");
                break;
            default: Notify($"Uploaded: {t.project}", $"It’s on {place}, ready to download."); break;
        }
        if (then == "push" && t.recipients.Count == 0) Select(PaneKind.Outgoing, id);
        Save();
        Changed();
    }

    /// <summary>
    /// Remove the cloud copy, by request or because its days ran out; on expiry an unfinished
    /// transfer is published again so receivers get it from this computer.
    /// </summary>
    public void DeleteCloudCopy(Guid id, bool expired) {
        // Stops a running upload first, so no part lands in a folder that is being deleted.
        if (cloudUploads.Remove(id, out var cts)) cts.Cancel();
        var t = Sender.Transfers.FirstOrDefault(x => x.id == id);
        if (t is not { cloud: { deleted: not true } c }) return;
        // Without a folder nothing ever reached the cloud, so marking it deleted is enough.
        if (c.folder == null) { c.deleted = true; Changed(); return; } // never made: nothing was ever up
        var acct = Clouds.Account(c.provider);
        MainThread.Run(async () => {
            try {
                await CloudUpload.DeleteFolder(c.provider, c.folder, await acct.Token());
                // Marked deleted only once the provider has confirmed it.
                c.deleted = true;
                c.problem = null;
                Log.Debug("cloud copy deleted (" + (expired ? "expired" : "asked") + "): " + t.project);
                if (expired) {
                    Notify($"Removed from {CloudProviders.Title(c.provider)}: {t.project}",
                        $"Its {CloudPrefs.KeepDays} days were up. Anyone who still needs it gets it from this computer instead.");
                    if (t.state != OutState.cancelled && t.state != OutState.done) await Publish(t);
                }
                Save();
            } catch (Exception e) {
                // deleted stays unset on failure, so an expired copy is tried again on the next
                // CloudTick.
                c.problem = $"Couldn’t delete it from {CloudProviders.Title(c.provider)} yet: {e.Message}. Fenroria tries again later.";
            }
            Changed();
        });
    }

    /// <summary>
    /// A transfer is going away: its cloud copy goes too. The deletion is saved and retried by
    /// the cloud tick until it succeeds, so it survives a quit.
    /// </summary>
    public void ForgetCloudCopy(OutgoingTransfer t) {
        if (cloudUploads.Remove(t.id, out var cts)) cts.Cancel();
        // A copy with no folder made nothing in the cloud, and a deleted one needs nothing more.
        if (t.cloud is not { deleted: not true, folder: { } folder } c) return;
        var pending = PendingDeletes();
        // Kept in Prefs as "providerCode|folder", so the deletion is remembered after the transfer
        // itself is gone and across a quit.
        pending.Add(CloudProviders.Code(c.provider) + "|" + folder);
        Prefs.Set("cloudPendingDeletes", JsonSerializer.Serialize(pending));
        MainThread.Run(DeletePending);
    }

    private static List<string> PendingDeletes() {
        try { return JsonSerializer.Deserialize<List<string>>(Prefs.Get("cloudPendingDeletes") ?? "[]") ?? new(); }
        catch { return new(); }
    }

    private async Task DeletePending() {
        var pending = PendingDeletes();
        if (pending.Count == 0) return;
        var left = new List<string>();
        foreach (var p in pending) {
            // Split at the first bar only, so a folder id that holds '|' stays whole.
            var parts = p.Split('|', 2);
            // A malformed entry or an unknown provider code is dropped for good, not kept in left.
            if (parts.Length != 2 || CloudProviders.FromCode(parts[0]) is not { } provider) continue;
            var acct = Clouds.Account(provider);
            try {
                // Entries for a disconnected account wait for a later run.
                if (!acct.IsConnected) { left.Add(p); continue; }
                await CloudUpload.DeleteFolder(provider, parts[1], await acct.Token());
                Log.Debug("cloud copy deleted: " + parts[1]);
            } catch { left.Add(p); }
        }
        // Read again after the awaits. Entries added meanwhile, by ForgetCloudCopy, are kept
        // alongside the ones that failed instead of being overwritten.
        var now = PendingDeletes();
        Prefs.Set("cloudPendingDeletes", JsonSerializer.Serialize(left.Concat(now.Where(x => !pending.Contains(x))).ToList()));
    }

    /// <summary>
    /// Every minute: end a sync pause that is due, expire cloud copies past their days, retry
    /// failed uploads and unsent hosted announcements, expire hosted packages parked here, and
    /// retry pending deletions.
    /// </summary>
    private void CloudTick() {
        BackgroundTick();
        var days = CloudPrefs.KeepDays;
        foreach (var t in Sender.Transfers.ToList()) {
            if (t.cloud is not { } c || c.deleted == true) continue;
            if (c.hostedBy != null) {
                // A finished hosted upload whose host was not told yet tells it again; an
                // unfinished one is retried.
                var due = (DateTime.UtcNow - CloudFailedAt.GetValueOrDefault(t.id, DateTime.MinValue)).TotalSeconds > 180;
                // Ready but not dropDelivered means the parts and manifest are up but the host has
                // not been told.
                if (c.Ready && t.dropDelivered != true && t.state != OutState.cancelled && due) {
                    // Stamped before the call, so ticks in the next 180 seconds don't announce
                    // again while this one runs.
                    CloudFailedAt[t.id] = DateTime.UtcNow;
                    var tid = t.id;
                    MainThread.Run(() => HostedFinished(tid));
                }
                else if (!c.Ready && c.held != true && t.state != OutState.cancelled && !cloudUploads.ContainsKey(t.id) && due)
                    StartCloudUpload(t.id);
                continue;
            }
            // Only ready copies expire; an unfinished one is retried below instead.
            if (c.Ready && c.Expires(days) is { } due2 && due2 < DateTime.UtcNow) { DeleteCloudCopy(t.id, true); continue; }
            if (!c.Ready && c.held != true && t.state != OutState.cancelled && !cloudUploads.ContainsKey(t.id)
                && (DateTime.UtcNow - CloudFailedAt.GetValueOrDefault(t.id, DateTime.MinValue)).TotalSeconds > 180)
                StartCloudUpload(t.id);
        }
        Links.ExpireHosted();
        MainThread.Run(DeletePending);
    }

    /// <summary>
    /// Publish again every transfer whose cloud copy is up.
    /// </summary>
    public void RepublishCloud() {
        if (!Account.IsVerified) return;
        foreach (var t in Sender.Transfers.Where(t => t.cloud?.Ready == true && t.state != OutState.cancelled))
            MainThread.Run(async () => { await Publish(t); });
    }

    /// <summary>
    /// A receiver reported downloading the whole package from the cloud copy: record it and mark
    /// the transfer delivered.
    /// </summary>
    public void CloudDelivered(CallbackRequest r) {
        if (!Guid.TryParse(r.share, out var id)) return;
        if (Sender.Transfers.FirstOrDefault(x => x.id == id) is not { } t) return;
        // hosts[1] carries the receiver's name; without it "The receiver" is used.
        var by = r.hosts.Count > 1 ? r.hosts[1] : "The receiver";
        // Every download goes into History, even after the first has marked the transfer done.
        // Only the first notifies.
        History.NoteDownload(id, by, DateTime.UtcNow);
        if (t.state == OutState.done) return;
        t.state = OutState.done;
        t.sentBytes = t.TotalBytes;
        t.completed = DateTime.UtcNow;
        t.receiverName = by;
        Log.Debug("cloud delivered to " + by);
        Notify($"Delivered: {t.project}", $"{by} downloaded all {t.files.Count} file{(t.files.Count == 1 ? "" : "s")} from {(t.cloud is { } cloud ? CloudProviders.Title(cloud.provider) : "the cloud")}.");
        Save();
        Changed();
    }

    /// <summary>The receiving link a transfer is dropped into, read from its saved code; null when it has none.</summary>
    public static LinkPayload? HostedBox(OutgoingTransfer t) =>
        t.dropTo is { } drop ? LinkPayload.FromCode(drop) : null;

    /// <summary>
    /// Pieces per part for a hosted upload: capped at HostedBatch on Dropbox, the usual count elsewhere.
    /// </summary>
    public static int HostedPartPieces(CloudProvider p) => p == CloudProvider.dropbox ? Math.Min(CloudUpload.PartPieces, HostedBatch) : CloudUpload.PartPieces;

    /// <summary>
    /// The upload slot for one hosted part. Asks the host for a batch of slots (this one and the
    /// next parts without one) when this name was not asked for or the last ask is over a minute
    /// old, then waits until the slot arrives, the transfer goes away or the host refuses.
    /// </summary>
    private async Task<(string slot, string? loc)> HostedSlot(Guid id, string name, List<string> wanted, CancellationToken cancel) {
        // Polls once a second. It ends by returning the slot, or by OperationCanceledException
        // when the token fires, the transfer is cancelled or its copy deleted. When the host has
        // refused, it ends with a CloudException built like the no-room error.
        var attempts = 0;
        while (true) {
            cancel.ThrowIfCancellationRequested();
            var t = Sender.Transfers.FirstOrDefault(x => x.id == id);
            if (t is not { cloud: { deleted: not true } c } || t.state == OutState.cancelled) throw new OperationCanceledException();
            if (c.held == true) throw new CloudException(c.problem ?? "They can’t take it", false, true);
            if (c.slots?.TryGetValue(name, out var slot) == true)
                return (slot, c.slotLocs?.GetValueOrDefault(name));
            var requested = hostedRequested.GetValueOrDefault(id) ?? new HashSet<string>();
            // A missing ask time reads as stale, so the first call always asks.
            var stale = (DateTime.UtcNow - hostedAsked.GetValueOrDefault(id, DateTime.MinValue)).TotalSeconds > 60;
            // Asks again when this name was never asked for. Once the last ask is over a minute
            // old, every name without a slot is asked again, so a lost answer does not stall the
            // upload.
            if (stale || !requested.Contains(name)) {
                // This part first, then the parts after it that have no slot yet.
                var ask = c.slots ?? new();
                List<string> batch = [name];
                var at = wanted.IndexOf(name);
                // With wanted [a, b, c, manifest.dlc] and name b, the batch is b, then c and
                // manifest.dlc unless they already have a slot or were already asked. An ask holds
                // at most HostedBatch (16) names.
                if (at >= 0) foreach (var n in wanted.Skip(at + 1)) {
                    if (batch.Count >= HostedBatch) break;
                    if (!ask.ContainsKey(n) && (stale || !requested.Contains(n)))
                        batch.Add(n);
                }
                RequestSlots(t, batch);
            }
            // After about 20 polls without a slot the bar says why. GotSlots or HostedFinished
            // clears the notice.
            if (++attempts == 20) { t.notice = $"Waiting for {c.hostedBy ?? "their"}’s computer to open the upload. Their Fenroria has to be running."; Changed(); }
            await Task.Delay(1000, cancel);
        }
    }

    /// <summary>
    /// Sends the host a sealed slot request through the callback service. Nothing is sent when the
    /// saved box code lacks an owner or a key. The ask time and names are recorded before posting,
    /// so polls in the next minute don't repeat them.
    /// </summary>
    private void RequestSlots(OutgoingTransfer t, List<string> names) {
        if (HostedBox(t) is not { u: { } owner, Crypto: { } crypto } box) return;
        hostedAsked[t.id] = DateTime.UtcNow;
        if (!hostedRequested.TryGetValue(t.id, out var requested)) hostedRequested[t.id] = requested = new();
        requested.UnionWith(names);
        var request = new HostedRequest {
            t = t.id, u = Account.Uid, n = t.fromName, j = t.project,
            b = t.TotalBytes, f = t.files.Count, names = names
        };
        var cb = new CallbackRequest {
            share = Time.Upper(box.t), hosts = [HostedMarker.Slots, HostedSeal.Seal(request, crypto.Key)],
            port = 0, at = Time.Now
        };
        Log.Debug($"hosted: asking {box.n} for {names.Count} upload{(names.Count == 1 ? "" : "s")}");
        MainThread.Run(async () => {
            if (await Account.TryToken() is { } token) await Callbacks.Post(cb, owner, token);
        });
    }

    /// <summary>The host answered a slot request ("@slots" first, the sealed reply second): keep the slots, or hold the upload when refused.</summary>
    public void GotSlots(CallbackRequest r) {
        if (r.hosts.Count < 2 || !Guid.TryParse(r.share, out var id)) return;
        if (Sender.Transfers.FirstOrDefault(x => x.id == id) is not { cloud: { } c } t) return;
        if (HostedBox(t) is not { Crypto: { } crypto } box) return;
        // A reply that does not open with the link's key is ignored.
        if (HostedSeal.Open<HostedReply>(r.hosts[1], crypto.Key) is not { } reply) return;
        // Answered names are no longer outstanding, and a refusal forgets them all.
        if (hostedRequested.TryGetValue(id, out var requested)) requested.ExceptWith(reply.slots.Keys);
        if (!reply.ok) hostedRequested.Remove(id);
        // With nothing outstanding the ask time goes too, so the next HostedSlot asks at once.
        if (!hostedRequested.TryGetValue(id, out var remainder) || remainder.Count == 0) hostedAsked.Remove(id);
        // Any answer ends the "waiting for their computer" notice.
        t.notice = null;
        if (!reply.ok) {
            c.held = true;
            c.problem = reply.message ?? $"{box.n}’s Fenroria can’t take it in their cloud.";
            Log.Debug("hosted: refused: " + reply.message);
        } else {
            // Merged, so slots from earlier answers are kept.
            var slots = c.slots ?? (c.slots = new());
            foreach (var (n, s) in reply.slots) slots[n] = s;
            if (reply.locs != null) {
                var locs = c.slotLocs ?? (c.slotLocs = new());
                foreach (var (n, at) in reply.locs) locs[n] = at;
            }
            if (reply.days is { } days) c.hostDays = days;
            Log.Debug($"hosted: got {reply.slots.Count} upload address{(reply.slots.Count == 1 ? "" : "es")}");
        }
        Save();
        Changed();
    }

    /// <summary>The manifest is up: tell the host, which then takes the package from its cloud.</summary>
    private async Task HostedFinished(Guid id) {
        var t = Sender.Transfers.FirstOrDefault(x => x.id == id);
        if (t is not { cloud: { } c } || HostedBox(t) is not { u: { } owner, Crypto: { } crypto } box) return;
        var done = HostedSeal.Seal(new HostedDone { code = Sender.Payload(t).Code, linkID = t.linkID }, crypto.Key);
        var cb = new CallbackRequest { share = Time.Upper(box.t), hosts = [HostedMarker.Hosted, done], port = 0, at = Time.Now };
        // On failure the CloudFailedAt stamp lets CloudTick tell the host again after 180 seconds.
        if (await Account.TryToken() is not { } token || !await Callbacks.Post(cb, owner, token)) {
            c.problem = $"Uploaded, but couldn’t tell {box.n}’s Fenroria yet. Trying again in a few minutes.";
            CloudFailedAt[id] = DateTime.UtcNow;
            Changed();
            return;
        }
        // dropDelivered stops CloudTick's retries. The slots are no longer needed once the
        // manifest is up.
        t.dropDelivered = true;
        t.notice = null;
        c.slots = null;
        c.problem = null;
        Save();
        Changed();
        Log.Debug("hosted: told " + box.n + " it's up");
        Notify($"Uploaded: {t.project}", $"It’s on {box.n}’s {CloudProviders.Title(c.provider)}. Their Fenroria downloads it from there.");
    }

    /// <summary>One progress bar: what it stands for, how far along it is, and what it says.</summary>
    public sealed record BarItem(Guid Id, BarKind Kind, string Title, double Fraction, long Total,
        bool Moving, bool Paused, bool Stalled, double? Rate, long Remaining, string Status, bool CanPause, bool Cloud = false);

    /// <summary>One moving thing: title, progress, speed and what is next in line.</summary>
    public sealed record Activity(Guid Id, bool Stalled, bool Upload, string Title, double Fraction,
        double? Rate, long Remaining, string? Next);

    /// <summary>
    /// Which screen is showing; the pane looks its target up by id (PaneID).
    /// </summary>
    public enum PaneKind { NewTransfer, Incoming, Outgoing, Sync }
}
