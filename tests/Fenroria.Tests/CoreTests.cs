/*
 * Covers the core paths in two ways: whole runs of the program started through Run.Copy, and
 * direct calls into its classes. The runs cover its loopback self test, a synced folder that keeps
 * following changes, and files dropped on a receiving link. The direct calls cover PeerLink
 * closing, how codes are found in pasted text, link payloads, sealed wire frames and how saved
 * states are written as JSON. Each run gets its own home folder and port, and received trees are
 * compared with the sample while Transfer Info.txt is left out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Xunit;

namespace Fenroria.Tests;

public class CoreTests
{
    /// <summary>The program's own loopback round trip: it sends a folder to itself over the network and exits 0.</summary>
    [Fact]
    public void SelfTestSendsAFolderToItself()
    {
        var src = Run.Sample();
        var into = Run.Folder();
        // The self-test variables make one copy both send and receive; only its exit code and
        // output are checked.
        using var copy = new Run.Copy(("FENRORIA_HOME", Run.Folder()), ("FENRORIA_PORT", "8591"),
            ("FENRORIA_SELFTEST", src), ("FENRORIA_SELFTEST_OUT", into));
        // Exit code 0 is the pass signal here, before the output lines are checked.
        Assert.Equal(0, copy.WaitExit());
        Assert.Contains("SELFTEST done", copy.Output);
        Assert.Contains("sender state: done", copy.Output);
        var got = Directory.GetDirectories(into).Single();
        Assert.Equal(Run.Tree(Path.GetDirectoryName(src)!), Run.Tree(got).Where(f => f.Key != "Transfer Info.txt").ToDictionary());
    }

    /// <summary>A shared folder reaches the guest that opens its code, and a file added later follows it.</summary>
    [Fact]
    public void AFolderSyncsToAGuestAndKeepsSyncing()
    {
        // The share is the sample's parent folder, so files added to it below belong to the synced
        // tree.
        var (share, into, code) = (Path.GetDirectoryName(Run.Sample())!, Run.Folder(), Path.Combine(Run.Folder(), "sync.txt"));
        using var host = new Run.Copy(("FENRORIA_HOME", Run.Folder()), ("FENRORIA_PORT", "8592"),
            ("FENRORIA_SYNC_HOST", share), ("FENRORIA_SYNC_CODE", code));
        Assert.True(host.WaitFor("sync host ready"), host.Output);
        using var guest = new Run.Copy(("FENRORIA_HOME", Run.Folder()), ("FENRORIA_PORT", "8593"),
            ("FENRORIA_SYNC_GUEST", code), ("FENRORIA_SYNC_OUT", into));
        // Run.Until retries this until the guest's folder mirrors the share or the wait ends.
        bool Same() => Run.Mirrors(share, into);
        Assert.True(Run.Until(Same), guest.Output);
        // A file written after the first match must also reach the guest.
        File.WriteAllText(Path.Combine(share, "later.txt"), "added later");
        Assert.True(Run.Until(Same), guest.Output);
        // The shared folder can't be read for a while, as on a drive that was unplugged: no empty list goes out
        // as its state, which would bin every file on the other side.
        Directory.Move(share, share + "-away");
        // This passes only if the host does not print that line before the wait ends.
        Assert.False(host.WaitFor("sync list sent 0 files", 10), host.Output);
        // Once the folder is back, the guest must still mirror it, so a trip away from the disk
        // loses nothing.
        Directory.Move(share + "-away", share);
        Assert.True(Run.Until(Same), guest.Output);
    }

    /// <summary>Files sent to a receiving link land in the link's folder, straight from the sender; the sender's contacts file, unreadable now, is not written over.</summary>
    [Fact]
    public void FilesDroppedOnAReceivingLinkLandInItsFolder()
    {
        var (src, box, code, home) = (Run.Sample(), Run.Folder(), Path.Combine(Run.Folder(), "box.txt"), Run.Folder());
        var contacts = Path.Combine(home, "contacts.json");
        // The JSON is cut off partway, so it can't be parsed.
        File.WriteAllText(contacts, "[{\"email\":\"kept@example.com\",");
        using var owner = new Run.Copy(("FENRORIA_HOME", Run.Folder()), ("FENRORIA_PORT", "8594"), ("FENRORIA_TEST_UID", "owner"),
            ("FENRORIA_DROP_OWNER", box), ("FENRORIA_DROP_CODE", code));
        Assert.True(owner.WaitFor("drop owner ready"), owner.Output);
        using var sender = new Run.Copy(("FENRORIA_HOME", home), ("FENRORIA_PORT", "8595"), ("FENRORIA_TEST_UID", "sender"),
            ("FENRORIA_DROP_SEND", src), ("FENRORIA_DROP_CODE", code));
        Assert.True(sender.WaitFor("Delivered: Dropped files"), sender.Output + owner.Output);
        Assert.Equal(Run.Tree(Path.GetDirectoryName(src)!), Run.Tree(Directory.GetDirectories(box).Single()).Where(f => f.Key != "Transfer Info.txt").ToDictionary());
        // The contacts file must be byte for byte as written, even after a delivery.
        Assert.Equal("[{\"email\":\"kept@example.com\",", File.ReadAllText(contacts));
    }

    /// <summary>A link cancelled while its first frames are handed to the app tells the app once that it closed.</summary>
    [Fact]
    public async Task ALinkCancelledWhileItsWaitingFramesAreHandedOnClosesOnce()
    {
        var crypto = WireCrypto.FromSecret(Guid.NewGuid(), WireCrypto.NewSecret())!;
        var accepted = new TaskCompletionSource<PeerLink>();
        var listener = SocketListener.Start(8596, (s, from) =>
        {
            // Every frame on the accepted link opens with the dialer's keys, whatever its transfer
            // ID.
            var l = new PeerLink(s, from) { KeyLookup = _ => crypto };
            l.Start();
            accepted.TrySetResult(l);
        })!;
        var dialer = new PeerLink("127.0.0.1", 8596, crypto);
        dialer.Start();
        dialer.Send(WireMessage.Make(WireKind.ping, new PingHeader()));
        var link = await accepted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The ping reaches the link before any handlers are set, so it waits to be handed on.
        Assert.True(Run.Until(() => link.GotMessage, 10));
        var closes = 0;
        // The message handler cancels the link and sleeps while the waiting frames are still being
        // handed on, so cancel and the hand-off overlap; the close handler counts calls.
        link.SetHandlers(_ => { link.Cancel(); Thread.Sleep(500); }, _ => Interlocked.Increment(ref closes));
        await Task.Delay(1000);
        // After a second exactly one close is counted, not one from the cancel and another from
        // the hand-off.
        Assert.Equal(1, closes);
        listener.Cancel();
        dialer.Cancel();
    }

    [Fact]
    public void CodesAreFoundInWhatPeoplePaste()
    {
        var id = Links.NewID();
        var pretty = Links.Pretty(id);
        // Three groups of four, taken from 2–9 and capital letters.
        Assert.Matches("^[2-9A-Z]{4}-[2-9A-Z]{4}-[2-9A-Z]{4}$", pretty);
        // Lower case, a web link with extra query text, and a code inside a sentence all give back
        // the same ID.
        Assert.Equal(id, Links.IdIn(pretty.ToLowerInvariant()));
        Assert.Equal(id, Links.IdIn(Links.WebURL(id) + "?utm=x"));
        Assert.Equal(id, Links.IdIn("Here is the code: " + pretty + ". Thanks"));
        // 0, 1, I, L and O are never in a code.
        Assert.Null(Links.IdIn("ABCD-EFGH-IJKL"));
        // Two groups are not enough for a code.
        Assert.Null(Links.IdIn("ABCD-EFGH"));
    }

    [Fact]
    public void ALinkCodeCarriesItsPayloadAndRefusesDamage()
    {
        var p = new LinkPayload { t = Guid.NewGuid(), p = 8460, s = WireCrypto.NewSecret(), n = "Ann", j = "Photos", h = ["10.0.0.5"] };
        var back = LinkPayload.FromCode(p.Code);
        Assert.NotNull(back);
        Assert.True(back!.SameAs(p));
        Assert.Equal(p.Crypto!.Key, back.Crypto!.Key);
        // Swapping the first four characters for "dl2:" makes the code unreadable, as does cutting
        // it to 20 characters below.
        Assert.Null(LinkPayload.FromCode("dl2:" + p.Code[4..]));
        Assert.Null(LinkPayload.FromCode(p.Code[..20]));
    }

    [Fact]
    public void WireFramesOpenOnlyWithTheirKeyAndAKnownKind()
    {
        var a = WireCrypto.FromSecret(Guid.NewGuid(), WireCrypto.NewSecret())!;
        // The kind, a JSON header and a three-byte payload are sealed together.
        var sealedFrame = a.Seal(WireMessage.Make(WireKind.start, new ErrorHeader { message = "x" }, new byte[] { 1, 2, 3 }));
        // The first four bytes of the sealed frame are skipped before opening.
        var opened = a.Open(sealedFrame.AsSpan(4));
        Assert.Equal(WireKind.start, opened!.Kind);
        Assert.Equal("x", opened.Decode<ErrorHeader>()!.message);
        Assert.Equal(new byte[] { 1, 2, 3 }, opened.Payload.ToArray());

        var other = WireCrypto.FromSecret(a.TransferID, WireCrypto.NewSecret())!;
        // Same transfer ID but another secret: the frame stays shut.
        Assert.Null(other.Open(sealedFrame.AsSpan(4)));
        sealedFrame[^1] ^= 1;
        // Flipping one bit of the last byte also makes Open return null.
        Assert.Null(a.Open(sealedFrame.AsSpan(4)));
        // A kind past dropHello is refused, so it can never be sent.
        Assert.Null(WireMessage.Parse([21, 0, 0, 0, 0]));
        // A hello kind followed by the bytes 0, 0, 0, 9 and nothing more is refused too.
        Assert.Null(WireMessage.Parse([(byte)WireKind.hello, 0, 0, 0, 9]));
    }

    [Fact]
    public void SavedStatesAreStoredByTheirNames()
    {
        // The string-enum converter is added to a copy of Json.Wire, so states are written by name
        // rather than by number.
        var o = new JsonSerializerOptions(Json.Wire) { Converters = { new JsonStringEnumConverter() } };
        var t = new IncomingTransfer { id = Guid.NewGuid(), state = InState.waitingForSender, accepted = true };
        var text = JsonSerializer.Serialize(t, o);
        Assert.Contains("\"waitingForSender\"", text);
        var back = JsonSerializer.Deserialize<IncomingTransfer>(text, o)!;
        // waitingForSender with accepted set counts as active; needsAccept does not.
        Assert.True(back.IsActive);
        back.state = InState.needsAccept;
        Assert.False(back.IsActive);
        // A permanent box takes its title from its kind; the name set here is not used.
        Assert.Equal("Permanent Receiving Link", new ReceiveBox { kind = BoxKind.permanent, name = "ignored" }.Title);
    }
}
