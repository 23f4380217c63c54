/*
 * Checks cloud transfers end to end by starting separate copies of the program through Run.Copy,
 * each configured only by environment variables. Side builds the common set: a folder that acts as
 * the cloud, a callback folder, a home folder, a port and a test user ID. Tests pass the same
 * cloud and callback folders to both ends, wait for output lines or files, and compare the
 * received tree with the sample. Every test uses its own ports, so tests that overlap don't meet
 * on one. The last two tests call the upload, download and reply-sorting code directly, without
 * starting any copy.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Fenroria.Tests;

public class CloudTests
{
    /// <summary>Two copies that share a test cloud and a callback folder, each with its own data folder, port and test account.</summary>
    static (string key, string value)[] Side(string cloud, string callbacks, string home, string port, string uid, params (string, string)[] more) =>
        new[] { ("FENRORIA_CLOUD_TEST_DIR", cloud), ("FENRORIA_CALLBACK_DIR", callbacks), ("FENRORIA_HOME", home),
                ("FENRORIA_PORT", port), ("FENRORIA_TEST_UID", uid) }.Concat(more).ToArray();

    /// <summary>Uploads a package into the test cloud and stops; returns the code file.</summary>
    static string Upload(string src, string cloud, string cb, string home, string port)
    {
        // The code file lives in a fresh folder; the sender writes it once the package is up, and
        // callers poll for it.
        var code = Path.Combine(Run.Folder(), "code.txt");
        // Every upload made through this helper sets FENRORIA_CLOUD_PART_PIECES to 1.
        using var sender = new Run.Copy(Side(cloud, cb, home, port, "alice",
            ("FENRORIA_SEND", src), ("FENRORIA_SEND_CODE", code), ("FENRORIA_CLOUD_PART_PIECES", "1")));
        // On failure, the sender's output becomes the assert message.
        Assert.True(Run.Until(() => File.Exists(code)), sender.Output);
        // The using block stops the sender as this returns, so anything downloaded afterwards
        // comes only from the cloud.
        return code;
    }

    [Fact]
    public void SendByCloudIsDownloadedWhileTheSenderIsOffAndShowsDelivered()
    {
        // 9_000_000 bytes makes this sample much larger than the default one the other tests use.
        var (src, cloud, cb, home) = (Run.Sample(9_000_000), Run.Folder(), Run.Folder(), Run.Folder());
        var code = Upload(src, cloud, cb, home, "8601");
        var into = Run.Folder();
        // The receiver gets a fresh home, port 8602 and user "bob"; only the cloud and callback
        // folders are shared with the sender.
        using (var receiver = new Run.Copy(Side(cloud, cb, Run.Folder(), "8602", "bob", ("FENRORIA_OPEN", code), ("FENRORIA_ACCEPT_INTO", into))))
            Assert.True(receiver.WaitFor("RECEIVED done"), receiver.Output);
        var got = Directory.GetDirectories(into).Single();
        // Transfer Info.txt is left out of the received tree only; every other file must match the
        // source by relative path.
        Assert.Equal(Run.Tree(Path.GetDirectoryName(src)!), Run.Tree(got).Where(f => f.Key != "Transfer Info.txt").ToDictionary());
        // The sender restarts with its old home and port and no send variables, and must still
        // report the delivery.
        using var again = new Run.Copy(Side(cloud, cb, home, "8601", "alice"));
        Assert.True(again.WaitFor("Delivered: Send test"), again.Output);
    }

    /// <summary>A cloud copy that can't be used — its folder vanished, or its list of files is another package's — comes from the sender's computer instead.</summary>
    [Theory]
    [InlineData("vanished", "8611", "cloud copy failed")]
    [InlineData("foreign list", "8613", "doesn’t match this transfer")]
    public void AnUnusableCloudCopyComesPeerToPeer(string spoiled, string port, string said)
    {
        var (src, cloud, cb) = (Run.Sample(), Run.Folder(), Run.Folder());
        var code = Path.Combine(Run.Folder(), "code.txt");
        using var sender = new Run.Copy(Side(cloud, cb, Run.Folder(), port, "alice", ("FENRORIA_SEND", src), ("FENRORIA_SEND_CODE", code)));
        Assert.True(Run.Until(() => File.Exists(code)), sender.Output);
        // Deleting every folder in the cloud removes the uploaded package while the code still
        // points at it.
        if (spoiled == "vanished") foreach (var d in Directory.GetDirectories(cloud)) Directory.Delete(d, true);
        else
        {
            // The key comes from the code, so the rewritten manifest below is sealed exactly as
            // the sender sealed it.
            var key = LinkPayload.FromCode(File.ReadAllText(code))!.Crypto!.Key;
            var file = Directory.GetFiles(cloud, "manifest.dlc", SearchOption.AllDirectories).Single();
            var list = Json.Decode<CloudManifest>(CloudSeal.Open(File.ReadAllBytes(file), key, CloudSeal.ManifestAad)!)!;
            // Only the transfer ID changes; the manifest still opens with the key, so the ID
            // mismatch alone must be what the receiver rejects.
            list.header.transferID = Guid.NewGuid();
            File.WriteAllBytes(file, CloudSeal.Seal(Json.Encode(list), key, CloudSeal.ManifestAad));
        }
        var into = Run.Folder();
        // The receiver's port is the sender's plus one: 8612 or 8614.
        using var receiver = new Run.Copy(Side(cloud, cb, Run.Folder(), (int.Parse(port) + 1).ToString(), "bob", ("FENRORIA_OPEN", code), ("FENRORIA_ACCEPT_INTO", into)));
        Assert.True(receiver.WaitFor("RECEIVED done"), receiver.Output);
        // The message names why the cloud copy was passed over; the tree check after it shows the
        // files still arrived from the sender.
        Assert.Contains(said, receiver.Output);
        Assert.Equal(Run.Tree(Path.GetDirectoryName(src)!), Run.Tree(Directory.GetDirectories(into).Single()).Where(f => f.Key != "Transfer Info.txt").ToDictionary());
    }

    [Fact]
    public void ACopyPastItsKeepDaysIsDeleted()
    {
        var (cloud, cb, home) = (Run.Folder(), Run.Folder(), Run.Folder());
        // A 1000-byte package is enough; only the cloud folder it leaves behind matters.
        Upload(Run.Sample(1000), cloud, cb, home, "8621");
        Assert.Single(Directory.GetDirectories(cloud));
        var saved = Path.Combine(home, "transfers.json");
        var state = JsonNode.Parse(File.ReadAllText(saved))!;
        // uploadedAt for the first outgoing transfer is moved thirty days back in the saved state,
        // while the sender is stopped.
        state["outgoing"]![0]!["cloud"]!["uploadedAt"] = Time.Seconds(DateTime.UtcNow.AddDays(-30));
        File.WriteAllText(saved, state.ToJsonString());
        // Restarting with the same home loads the edited state; the test passes once the cloud
        // holds no folders.
        using var again = new Run.Copy(Side(cloud, cb, home, "8621", "alice"));
        Assert.True(Run.Until(() => Directory.GetDirectories(cloud).Length == 0), again.Output);
    }

    [Fact]
    public void AHostedDropGoesUpIntoTheOwnersCloudAndLandsInTheBoxFolder()
    {
        // Owner and sender share one cloud folder, and the dropped files must end up in box.
        var (src, cloud, cb, box) = (Run.Sample(), Run.Folder(), Run.Folder(), Run.Folder());
        var code = Path.Combine(Run.Folder(), "box.txt");
        using var owner = new Run.Copy(Side(cloud, cb, Run.Folder(), "8631", "owner",
            ("FENRORIA_DROP_OWNER", box), ("FENRORIA_DROP_CODE", code), ("FENRORIA_BOX_CLOUD", "t")));
        Assert.True(Run.Until(() => File.Exists(code)), owner.Output);
        using var sender = new Run.Copy(Side(cloud, cb, Run.Folder(), "8632", "sender",
            ("FENRORIA_DROP_SEND", src), ("FENRORIA_DROP_CODE", code), ("FENRORIA_DROP_HOSTED", "1")));
        // Both outputs are joined so a failure shows each side.
        Assert.True(sender.WaitFor("Delivered: Dropped files"), sender.Output + owner.Output);
        // This owner line shows the files were fetched from the upload rather than sent peer to
        // peer.
        Assert.Contains("upload is up; taking it", owner.Output);
        Assert.Equal(Run.Tree(Path.GetDirectoryName(src)!), Run.Tree(Directory.GetDirectories(box).Single()).Where(f => f.Key != "Transfer Info.txt").ToDictionary());
    }

    /// <summary>When the owner's cloud can't make the sender's folder, the sender is refused and told why, not left waiting.</summary>
    [Fact]
    public void AHostedDropTheOwnersCloudCantTakeIsRefused()
    {
        var (cloud, cb, code) = (Path.Combine(Run.Folder(), "cloud"), Run.Folder(), Path.Combine(Run.Folder(), "box.txt"));
        // A file at the cloud path means no folder can be made there.
        File.WriteAllText(cloud, "a file where the owner's cloud folder should be");
        using var owner = new Run.Copy(Side(cloud, cb, Run.Folder(), "8633", "owner",
            ("FENRORIA_DROP_OWNER", Run.Folder()), ("FENRORIA_DROP_CODE", code), ("FENRORIA_BOX_CLOUD", "t")));
        Assert.True(Run.Until(() => File.Exists(code)), owner.Output);
        // The sender gets a working cloud folder of its own; only the owner's cloud is broken.
        using var sender = new Run.Copy(Side(Run.Folder(), cb, Run.Folder(), "8634", "sender",
            ("FENRORIA_DROP_SEND", Run.Sample(1000)), ("FENRORIA_DROP_CODE", code), ("FENRORIA_DROP_HOSTED", "1")));
        Assert.True(sender.WaitFor("hosted: refused: "), sender.Output + owner.Output);
    }

    /// <summary>A part holds its pieces sealed end to end; the receiver finds piece k at (k % per) · (size + 28), and a file's last part holds fewer.</summary>
    [Fact]
    public async Task PartsLayPiecesEndToEndAndEachOpensAtItsPlace()
    {
        // 4500 bytes in 1000-byte pieces gives five pieces; pieces 0–3 are full and piece 4 holds
        // 500 bytes. With two per part, parts 0 and 1 hold two pieces each and part 2 holds piece
        // 4 alone.
        const int size = 1000, per = 2;
        var plain = System.Security.Cryptography.RandomNumberGenerator.GetBytes(4500);
        var file = Path.Combine(Run.Folder(), "f.bin");
        File.WriteAllBytes(file, plain);
        var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var folder = Run.Folder();
        long reported = 0;
        var parts = new List<string>();
        // Part p starts at piece p × per: 0, 2 and 4. The 7 is the same value later passed to
        // CloudSeal.Aad.
        for (var part = 0; part < 3; part++)
            parts.Add(await CloudUpload.UploadPart(CloudProvider.test, file, plain.Length, 7, part * per, per, $"p{part}.dlc", folder, key, size,
                () => Task.FromResult("test"), n => reported = n, default));
        // The last report, from part 2, is 500: the plain bytes of piece 4.
        Assert.Equal(500, reported);
        Assert.Equal(CloudSeal.SealedSize(500, size), new FileInfo(parts[2]).Length);
        for (var k = 0; k < 5; k++)
        {
            var (_, want) = CloudSeal.Range(k, plain.Length, size);
            // Example: k = 3 is in part 1 at offset 1 × (1000 + Overhead); want comes from Range,
            // so piece 4 asks for its shorter sealed length.
            var box = await CloudDownload.Fetch(CloudProvider.test, parts[k / per], (k % per) * (size + CloudSeal.Overhead), want, false);
            Assert.Equal(plain.AsSpan(k * size, Math.Min(size, plain.Length - k * size)).ToArray(), CloudSeal.Open(box, key, CloudSeal.Aad(7, k)));
            // A piece opened under the next index fails, so a piece can't pass for another.
            Assert.Null(CloudSeal.Open(box, key, CloudSeal.Aad(7, k + 1)));
        }
        // A missing file gives a CloudException with Gone set, not some other error.
        var gone = await Assert.ThrowsAsync<CloudException>(() => CloudDownload.Fetch(CloudProvider.test, Path.Combine(folder, "none"), 0, 10, false));
        Assert.True(gone.Gone);
    }

    [Fact]
    public void RepliesAreSortedIntoFullGoneAndOther()
    {
        byte[] B(string s) => System.Text.Encoding.UTF8.GetBytes(s);
        // Full comes from the status alone (507) or from a reason in the body:
        // storageQuotaExceeded on 403, insufficient_space on 409.
        Assert.True(CloudHTTP.Failure(403, B("{\"error\":{\"errors\":[{\"reason\":\"storageQuotaExceeded\"}]}}")).Full);
        Assert.True(CloudHTTP.Failure(409, B("{\"error_summary\":\"path/insufficient_space/.\"}")).Full);
        Assert.True(CloudHTTP.Failure(507, B("")).Full);
        Assert.True(CloudHTTP.Failure(404, B("")).Gone);
        Assert.True(CloudHTTP.Failure(410, B("")).Gone);
        // Gone comes from 404, 410, or a 409 whose error summary says not_found.
        Assert.True(CloudHTTP.Failure(409, B("{\"error_summary\":\"path/not_found/\"}")).Gone);
        // A 409 with any other summary, such as conflict, is neither.
        var other = CloudHTTP.Failure(409, B("{\"error_summary\":\"path/conflict/\"}"));
        Assert.False(other.Gone || other.Full);
        // A shared link moves to the dl.dropboxusercontent.com host and loses dl=0 but keeps
        // rlkey; the local path below comes back unchanged.
        Assert.Equal("https://dl.dropboxusercontent.com/scl/fi/abc/f.dlc?rlkey=k1", CloudDownload.DropboxDirect("https://www.dropbox.com/scl/fi/abc/f.dlc?rlkey=k1&dl=0"));
        Assert.Equal("C:\\x", CloudDownload.DropboxDirect("C:\\x"));
    }
}
