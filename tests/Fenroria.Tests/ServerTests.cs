using System.Text.Json.Nodes;
using Xunit;

namespace Fenroria.Tests;

/// <summary>Copies of the program that reach each other and the clouds through the stand-in.</summary>
public class ServerTests
{
    /// <summary>A stand-in of these tests' own, so that what other tests put in its clouds doesn't mix with theirs.</summary>
    static readonly Lazy<Stubs.Server> clouds = new(() => new Stubs.Server(8710, Run.Folder()));

    static (string, string)[] Copy(string home, string port, string uid, params (string, string)[] more) =>
        new[] { ("FENRORIA_HOME", home), ("FENRORIA_PORT", port), ("FENRORIA_TEST_UID", uid) }.Concat(more).ToArray();

    static Dictionary<string, byte[]> Received(string folder) =>
        Run.Tree(Directory.GetDirectories(folder).Single()).Where(f => f.Key != "Transfer Info.txt").ToDictionary();

    /// <summary>The link is published to the database, opened by its short code, and "delivered" comes back as a callback.</summary>
    [Fact]
    public void APublishedCloudCopyIsOpenedByItsShortCodeAndDeliveredComesBackThroughTheDatabase()
    {
        var (src, cloud, home) = (Run.Sample(), Run.Folder(), StandIn.Home());
        var code = Path.Combine(Run.Folder(), "code.txt");
        using (var sender = new Run.Copy(Copy(home, "8641", "alice", ("FENRORIA_SEND", src), ("FENRORIA_SEND_CODE", code), ("FENRORIA_CLOUD_TEST_DIR", cloud))))
            Assert.True(Run.Until(() => File.Exists(code) && Published(home) != null), sender.Output);
        var shortCode = Path.Combine(Run.Folder(), "short.txt");
        File.WriteAllText(shortCode, Links.Pretty(Published(home)!));
        var into = Run.Folder();
        using (var receiver = new Run.Copy(Copy(StandIn.Home(), "8642", "bob", ("FENRORIA_OPEN", shortCode), ("FENRORIA_ACCEPT_INTO", into), ("FENRORIA_CLOUD_TEST_DIR", cloud))))
            Assert.True(receiver.WaitFor("RECEIVED done"), receiver.Output);
        Assert.Equal(Run.Tree(Path.GetDirectoryName(src)!), Received(into));
        using var again = new Run.Copy(Copy(home, "8641", "alice", ("FENRORIA_CLOUD_TEST_DIR", cloud)));
        Assert.True(again.WaitFor("Delivered: Send test"), again.Output);
    }

    /// <summary>The link ID once the database holds it.</summary>
    static string? Published(string home)
    {
        try
        {
            var id = JsonNode.Parse(File.ReadAllText(Path.Combine(home, "transfers.json")))?["outgoing"]?[0]?["linkID"]?.GetValue<string>();
            return id != null && StandIn.Http.GetStringAsync($"{StandIn.Server.Base}/db/links/{id}.json").Result != "null" ? id : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A receiving link whose owner connected Dropbox, then Google Drive, in the browser: the sender's files go up into the
    /// owner's account through slots asked for and handed out as database callbacks, land in the link's folder, and are
    /// deleted from the account once their keep time is over.
    /// </summary>
    [Theory]
    [InlineData("d", "dropbox", 8651)]
    [InlineData("g", "google", 8661)]
    public void AHostedDropGoesIntoTheOwnersConnectedCloud(string provider, string folder, int port)
    {
        var (src, box, ownerHome) = (Run.Sample(), Run.Folder(), StandIn.Home(at: clouds.Value));
        var code = Path.Combine(Run.Folder(), "box.txt");
        var owner = Copy(ownerHome, port.ToString(), "owner" + provider, ("FENRORIA_DROP_OWNER", box), ("FENRORIA_DROP_CODE", code),
            ("FENRORIA_BOX_CLOUD", provider), ("FENRORIA_HOSTED_KEEP_SECONDS", "1"), ("PATH", StandIn.Browser()));
        using (var first = new Run.Copy(owner))
        {
            Assert.True(first.WaitFor("drop owner ready"), first.Output);
            Assert.Contains("owner signed in as " + clouds.Value.CloudUser, first.Output);
            using var sender = new Run.Copy(Copy(StandIn.Home(at: clouds.Value), (port + 1).ToString(), "sender" + provider,
                ("FENRORIA_DROP_SEND", src), ("FENRORIA_DROP_CODE", code), ("FENRORIA_DROP_HOSTED", "1")));
            Assert.True(sender.WaitFor("Delivered: Dropped files", 90), sender.Output + first.Output);
        }
        Assert.Equal(Run.Tree(Path.GetDirectoryName(src)!), Received(box));
        var stored = Path.Combine(clouds.Value.Data, folder);
        Assert.Contains(Directory.GetFiles(stored, "*", SearchOption.AllDirectories), f => new FileInfo(f).Length > 3_000_000);
        // Started again past the keep time, the owner deletes the upload from its account.
        Thread.Sleep(1500);
        using var again = new Run.Copy(owner);
        Assert.True(Run.Until(() => !Directory.GetFiles(stored, "*", SearchOption.AllDirectories).Any(f => new FileInfo(f).Length > 3_000_000)),
            again.Output + string.Join("\n", Directory.GetFiles(stored, "*", SearchOption.AllDirectories).Select(f => f + " " + new FileInfo(f).Length)));
    }
}
