using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Headless.XUnit;
using Fenroria.UI;
using Xunit;
using static Fenroria.Tests.Ui;

namespace Fenroria.Tests;

[Collection("InProcess")]
public class UiTests
{
    [AvaloniaFact]
    public async Task TheWindowShowsNewTransferAndClosingHidesItUnlessItReallyQuits()
    {
        // After the first call, Window returns the same window, so an earlier test may have left
        // another pane showing; the test waits for New Transfer rather than assuming it.
        var main = Window();
        Assert.True(await Until(() => All<NewTransferPane>(main).Any()));
        Assert.Contains(All<TextBlock>(main), t => t.Text == "New Transfer");

        // A second window on the same model, so closing it leaves the shared window alone.
        var w = new MainWindow(App.Model);
        var closed = false;
        w.Closed += (_, _) => closed = true;
        w.Show();
        // Without ReallyQuit, Close only hides the window: it stops being visible and Closed never
        // fires.
        w.Close();
        Assert.False(w.IsVisible);
        Assert.False(closed);
        w.ShowAndActivate();
        Assert.True(w.IsVisible);
        // With ReallyQuit set, the close goes through and Closed is raised.
        w.ReallyQuit = true;
        w.Close();
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task APausedBarResumesAndARemovedTransferFallsBackToNewTransfer()
    {
        var main = Window();
        var model = App.Model;
        // A 1000-byte sample keeps the transfer small; Select then puts its Outgoing pane in the
        // window.
        var t = model.Sender.Create("Ann", "", null, "Bars", "", [], AppModel.Expand([Run.Sample(1000)]));
        model.Select(AppModel.PaneKind.Outgoing, t.id);
        // The bar's buttons have no text, so they are found by tooltip once the pane has rendered.
        Assert.True(await Until(() => All<OutgoingPane>(main).Any() && All<Button>(main).Any(b => ToolTip.GetTip(b) as string == "Pause")));
        Click(ButtonWithTip(main, "Pause"));
        // paused is nullable, so the checks are "== true" and "!= true", the latter also passing
        // on null.
        Assert.True(await Until(() => t.paused == true && All<Button>(main).Any(b => ToolTip.GetTip(b) as string == "Resume")));
        Click(ButtonWithTip(main, "Resume"));
        Assert.True(await Until(() => t.paused != true));
        // Removing the transfer on show must drop it from the list and send the window back to New
        // Transfer.
        Click(ButtonWithTip(main, "Remove"));
        Assert.True(await Until(() => All<NewTransferPane>(main).Any()));
        Assert.DoesNotContain(model.Sender.Transfers, x => x.id == t.id);
        Assert.Equal(AppModel.PaneKind.NewTransfer, model.Pane);
    }

    [AvaloniaFact]
    public async Task TheSelectedPaneFollowsSelectAndAVanishedTargetFallsBack()
    {
        var main = Window();
        var model = App.Model;
        // Inserted straight into the receiver's list, with no link or network behind it.
        var t = new IncomingTransfer { id = Guid.NewGuid(), state = InState.needsAccept, project = "Incoming one", fromName = "Bo" };
        model.Receiver.Transfers.Insert(0, t);
        model.Select(AppModel.PaneKind.Incoming, t.id);
        // The "← " heading with the project name shows the Incoming pane is showing this transfer.
        Assert.True(await Until(() => All<IncomingPane>(main).Any() && All<TextBlock>(main).Any(x => x.Text == "← Incoming one")));
        model.Receiver.Transfers.Remove(t);
        // After the removal, Changed() has the model look at its selection again; the selected
        // transfer is gone, so PaneID must become null.
        model.Changed();
        Assert.True(await Until(() => All<NewTransferPane>(main).Any()));
        Assert.Null(model.PaneID);
    }

    [AvaloniaFact]
    public async Task ReopeningAReceivingLinkWhoseCloudChangedShowsTheUploadChoiceOnlyForACloud()
    {
        var main = Window();
        var model = App.Model;
        // The choice is a checkbox named after the link's owner, here the "Cy" from the payload.
        bool Choice() => All<CheckBox>(main).Any(c => (c.Content as string)?.StartsWith("Upload to Cy") == true);
        var t = Guid.NewGuid();
        // Open returns null, asserted as no error; r = "g" gives the link a cloud, so the upload
        // choice appears.
        Assert.Null(model.Links.Open(new LinkPayload { t = t, n = "Cy", r = "g" }, "link1"));
        Assert.True(await Until(() => All<NewTransferPane>(main).Any() && Choice()));
        // The same t and "link1" reopen the same link, now without r, and the choice must
        // disappear.
        Assert.Null(model.Links.Open(new LinkPayload { t = t, n = "Cy" }, "link1"));
        Assert.True(await Until(() => !Choice()));
        // Clears the drop target so later tests on the shared model don't start inside this link.
        model.DropTarget = null;
        model.Changed();
    }

    [AvaloniaFact]
    public async Task AReceivingLinkThatCantBePublishedIsKeptAndSaysWhy()
    {
        var main = Window();
        await SignIn("Ann Lee");
        // The dialog is owned by the main window and is found among OwnedWindows by its title.
        Dialogs.ReceivingLinks(main, App.Model, null);
        Window? links = null;
        Assert.True(await Until(() => (links = main.OwnedWindows.FirstOrDefault(w => w.Title == "Receiving Links")) != null));
        // Words on a Border joins every TextBlock under it, so enclosing Borders match too; Last
        // takes the final match in descendant order.
        var row = All<Border>(links!).Last(b => Words(b).Contains("+ New Project Link"));
        // The row is a Border, not a button, so a left mouse-down is sent to the headless window
        // at (5, 5) inside the row, translated into window coordinates.
        Avalonia.Headless.HeadlessWindowExtensions.MouseDown(links!, Avalonia.VisualExtensions.TranslatePoint(row, new(5, 5), links!)!.Value, Avalonia.Input.MouseButton.Left);
        Assert.True(await Until(() => All<TextBox>(links!).Any(t => t.Watermark as string == "Project name")));
        Box(links!, "Project name").Text = "Unpublished";
        // A read-only box ending with the project name shows the link's address was derived from
        // the name.
        Assert.True(await Until(() => All<TextBox>(links!).Any(t => t.Text?.EndsWith("Unpublished") == true && t.IsReadOnly)));
        var database = Prefs.Get("databaseURL");
        // Pointing the database at another address makes publishing fail; finally restores it,
        // since Prefs is shared with every later test.
        Prefs.Set("databaseURL", "http://127.0.0.1:9/db");
        try
        {
            Click(ButtonSaying(links!, "Make the Link"));
            Window? said = null;
            Assert.True(await Until(() => (said = links!.OwnedWindows.FirstOrDefault(w => w.Title == "Couldn’t publish the link")) != null));
            said!.Close();
        }
        finally { Prefs.Set("databaseURL", database); }
        // Although publishing failed, the project is still kept among Links.Projects.
        Assert.Contains(App.Model.Links.Projects, b => b.name == "Unpublished");
        links!.Close();
    }
}

/// <summary>Whole jobs through the window, with other copies of the program and the stand-in.</summary>
[Collection("InProcess")]
public class UiJobTests
{
    /// <summary>
    /// The receiver writes into one subfolder of the target; its "Transfer Info.txt" is left out so
    /// the rest compares byte for byte with the source tree.
    /// </summary>
    static Dictionary<string, byte[]> Received(string folder) =>
        Run.Tree(Directory.GetDirectories(folder).Single()).Where(f => f.Key != "Transfer Info.txt").ToDictionary();

    [AvaloniaFact]
    public async Task ANewTransferIsReceivedByCodeInAnotherCopyAndThenRemoved()
    {
        var main = Window();
        await SignIn("Ann Lee");
        var src = Run.Sample();
        // NewTransfer chooses Peer to Peer, then Copy Link, and returns once the new transfer's
        // pane is selected.
        var t = await NewTransfer("Photos", "Copy Link", "Peer to Peer", src);
        var pretty = Links.Pretty(t.linkID);
        Assert.True(await Until(() => All<OutgoingPane>(main).Any() && All<SelectableTextBlock>(main).Any(x => x.Text == pretty)));

        var code = Path.Combine(Run.Folder(), "code.txt");
        // The code file wraps the web URL in other words, so the receiving copy must find the link
        // inside free text.
        File.WriteAllText(code, "Here it is: " + Links.WebURL(t.linkID));
        var into = Run.Folder();
        using var receiver = new Run.Copy(("FENRORIA_HOME", StandIn.Home()), ("FENRORIA_PORT", "8681"),
            ("FENRORIA_OPEN", code), ("FENRORIA_ACCEPT_INTO", into), ("FENRORIA_ACCEPT_SKIP", "0"));
        Assert.True(await Until(() => receiver.Output.Contains("RECEIVED done"), 90), receiver.Output);
        // Here only pkg/sub/big.bin is expected, not a.txt; backslashes become '/' so the key
        // matches on either path style.
        Assert.Equal(["pkg/sub/big.bin"], Received(into).Keys.Select(k => k.Replace('\\', '/')));
        // Delivery comes back to this copy as a notification, which Ui.Notes records.
        Assert.True(await Until(() => t.state == OutState.done && Notes.Any(n => n.StartsWith("Delivered: Photos"))));
        Assert.Contains(All<TextBlock>(main), x => x.Text?.StartsWith("Delivered") == true);

        Click(ButtonWithTip(main, "Remove from Fenroria (the link stops working)"));
        Assert.True(await Until(() => All<NewTransferPane>(main).Any()), "pane");
        // Lookup runs through Task.Run and is waited with Result; once removed, the link must read
        // as Expired, and the message reports the lookup result and the raw database record.
        Assert.True(await Until(() => Task.Run(() => Links.Lookup(t.linkID)).Result.Item1 == Links.LookupResult.Expired, 10),
            Task.Run(() => Links.Lookup(t.linkID)).Result.Item1 + " " + StandIn.Http.GetStringAsync($"{StandIn.Server.Base}/db/links/{t.linkID}.json").Result);
    }

    [AvaloniaFact]
    public async Task APackagePushedToAnAddressPopsUpInThatAccountsCopy()
    {
        Window();
        await SignIn("Ann Lee");
        var bob = StandIn.Account("bob" + Guid.NewGuid().ToString("N")[..6] + "@example.com");
        // A person's copy: no test hooks, its data under its own home folder.
        var home = Run.Folder();
        var data = Path.Combine(home, "Library", "Application Support", "Fenroria-PC");
        Directory.CreateDirectory(data);
        // A person's copy has no FENRORIA_HOME (the null value removes it), so prefs and key from
        // a signed-in Bob home are copied into the data folder under the HOME it is given.
        foreach (var f in Directory.GetFiles(StandIn.Home(bob, "Bob"))) File.Copy(f, Path.Combine(data, Path.GetFileName(f)));
        using var receiver = new Run.Copy(("HOME", home), ("FENRORIA_HOME", null), ("FENRORIA_PORT", "8682"));
        var model = App.Model;
        var t = model.Sender.Create("Ann Lee", "", model.Account.Email, "Pushed", "", [], AppModel.Expand([Run.Sample(1000)]));
        // Publish and Push return null on success; pushing to Bob's address must make his copy
        // announce the package.
        Assert.Null(await model.Publish(t));
        Assert.Null(await model.Push(t.id, [bob.email]));
        Assert.True(await Until(() => receiver.Output.Contains("Ann Lee is sending you a package"), 60), receiver.Output);
    }

    [AvaloniaFact]
    public async Task ASyncedFolderCarriesOnWhenEitherSidePausesAndResumes()
    {
        Window();
        var syncer = App.Model.Syncer;
        // This copy pauses (as the guest, in the middle of a file) and resumes: what was coming in arrives with
        // nothing changed on the host, and the next change reaches the guest; then it removes the folder, and the
        // other copy is told once.
        async Task PauseResumeAndRemove(Guid id, Run.Copy other, string share, string into)
        {
            bool Same() => Run.Mirrors(share, into);
            // Counts each "notify: Folder sync …" line in the other copy's output: n occurrences
            // split the text into n + 1 parts.
            int Told(string what) => other.Output.Split("notify: Folder sync " + what).Length - 1;
            Assert.True(await Until(Same), other.Output);
            // Only as guest does this copy get a large file written into the share so the pause
            // lands mid-file; the .dlpart file shows the download has begun, and Same covers a
            // transfer that already finished.
            if (syncer.Shares.Single(x => x.id == id).role == SyncRole.guest) // the guest stops in the middle of a file
            {
                // 64 << 20 is 67,108,864 bytes, large enough that copying it takes a while.
                File.WriteAllBytes(Path.Combine(share, "large.bin"), System.Security.Cryptography.RandomNumberGenerator.GetBytes(64 << 20));
                var part = Path.Combine(into, Path.GetFileName(share), "large.bin.dlpart");
                Assert.True(await Until(() => File.Exists(part) || Same()), other.Output);
            }
            syncer.Pause(id, true);
            Assert.True(await Until(() => Told("paused") > 0, 5), other.Output);
            // A condition that never holds just lets two seconds pass while dispatcher jobs keep
            // running.
            await Until(() => false, 2); // the paused links close a second later
            syncer.Resume(id);
            Assert.True(await Until(Same), other.Output); // the file that was coming in arrives with nothing changed on the host
            File.WriteAllText(Path.Combine(share, "later.txt"), "after the pause");
            Assert.True(await Until(Same), other.Output);
            syncer.Remove(id);
            Assert.True(await Until(() => Told("stopped") > 0), other.Output);
            // Waits up to three more seconds for a second "stopped"; the next line asserts that
            // pause and removal were each told exactly once.
            await Until(() => Told("stopped") > 1, 3);
            Assert.True(Told("paused") == 1 && Told("stopped") == 1, other.Output);
        }

        var (share, code) = (Path.GetDirectoryName(Run.Sample(1000))!, Path.Combine(Run.Folder(), "sync.txt"));
        // First round: this copy hosts the share, and the guest copy reads its payload code and
        // mirrors into its own folder.
        var hosted = syncer.Create(share, false, "Ann", "", []);
        File.WriteAllText(code, syncer.Payload(hosted).Code);
        var into = Run.Folder();
        using (var guest = new Run.Copy(("FENRORIA_HOME", Run.Folder()), ("FENRORIA_PORT", "8694"), ("FENRORIA_SYNC_GUEST", code), ("FENRORIA_SYNC_OUT", into)))
            await PauseResumeAndRemove(hosted.id, guest, share, into);

        (share, code, into) = (Path.GetDirectoryName(Run.Sample(1000))!, Path.Combine(Run.Folder(), "sync.txt"), Run.Folder());
        // Second round swaps roles: the other copy hosts and writes the code, and this copy joins
        // as guest.
        using var host = new Run.Copy(("FENRORIA_HOME", Run.Folder()), ("FENRORIA_PORT", "8695"), ("FENRORIA_SYNC_HOST", share), ("FENRORIA_SYNC_CODE", code));
        Assert.True(await Until(() => host.Output.Contains("sync host ready")), host.Output);
        var link = LinkPayload.FromCode(File.ReadAllText(code));
        Assert.Null(syncer.Open(link, null));
        // A peer name appears once the host has answered; only then is the share accepted into the
        // folder.
        Assert.True(await Until(() => syncer.Shares.Single(x => x.id == link.t).peerName != null), host.Output);
        syncer.Accept(link.t, into);
        await PauseResumeAndRemove(link.t, host, share, into);
    }

    /// <summary>Opens a copy that downloads the code into a folder, and waits for it.</summary>
    static string lastReceiver = "";

    /// <summary>
    /// Waits for "RECEIVED done: " plus the exact folder, so a line about another folder doesn't
    /// count, and keeps the output in lastReceiver for later failure messages; the copy is killed
    /// when the using ends.
    /// </summary>
    static async Task<string> Receive(string pretty, string port, string home)
    {
        var code = Path.Combine(Run.Folder(), "code.txt");
        File.WriteAllText(code, pretty);
        var into = Run.Folder();
        using var receiver = new Run.Copy(("FENRORIA_HOME", home), ("FENRORIA_PORT", port), ("FENRORIA_OPEN", code), ("FENRORIA_ACCEPT_INTO", into));
        Assert.True(await Until(() => receiver.Output.Contains("RECEIVED done: " + into), 90), receiver.Output);
        lastReceiver = receiver.Output;
        return into;
    }

    [AvaloniaFact]
    public async Task CloudsConnectInSettingsAndCarryPackagesOrSayTheyDontFit()
    {
        var main = Window();
        await SignIn("Ann Lee");
        var model = App.Model;
        // PATH is changed for this test process itself, so the consent pages the settings open go
        // to the curl-based xdg-open.
        Environment.SetEnvironmentVariable("PATH", StandIn.Browser());
        Dialogs.Settings(main, model);
        Window? settings = null;
        Assert.True(await Until(() => (settings = main.OwnedWindows.FirstOrDefault(w => w.Title == "Settings")) != null));
        // ButtonSaying takes the first "Connect…", which the test expects to be Google Drive; once
        // that shows Disconnect, the next first match is Dropbox.
        Click(ButtonSaying(settings!, "Connect…"));
        Assert.True(await Until(() => model.Clouds.Google.IsConnected && All<TextBlock>(settings!).Any(t => t.Text == StandIn.Server.CloudUser)));
        Click(ButtonSaying(settings!, "Connect…"));
        Assert.True(await Until(() => model.Clouds.Dropbox.IsConnected && All<Button>(settings!).Count(b => Words(b) == "Disconnect") == 2));
        // The last Disconnect is taken as Dropbox's; disconnecting and reconnecting it must toggle
        // IsConnected.
        Click(All<Button>(settings!).Last(b => Words(b) == "Disconnect"));
        Assert.True(await Until(() => !model.Clouds.Dropbox.IsConnected));
        Click(ButtonSaying(settings!, "Connect…"));
        Assert.True(await Until(() => model.Clouds.Dropbox.IsConnected));
        settings!.Close();

        // Each cloud carries a package to a copy that downloads it from there.
        var receiverHome = StandIn.Home(StandIn.Account("bob" + Guid.NewGuid().ToString("N")[..6] + "@example.com"), "Bob");
        // Each receiver copy needs a port of its own.
        foreach (var (method, port) in new[] { ("Google Drive", "8691"), ("Dropbox", "8692") })
        {
            var src = Run.Sample();
            var t = await NewTransfer("Via " + method, "Copy Link", method, src);
            // Waits until the upload is ready, the link is published and its database record
            // carries an o value.
            Assert.True(await Until(() => t.cloud?.Ready == true && t.linkID != null
                && Task.Run(() => Links.Lookup(t.linkID)).Result.Item2?.o != null), t.cloud?.problem);
            var into = await Receive(Links.Pretty(t.linkID), port, receiverHome);
            Assert.Equal(Run.Tree(Path.GetDirectoryName(src)!), Received(into));
            Assert.True(await Until(() => Notes.Any(n => n.StartsWith("Delivered: Via " + method) && n.EndsWith("from " + method + "."))), lastReceiver);
        }

        // A package larger than the free space stops, and goes peer to peer instead.
        var quota = StandIn.Server.Quota;
        StandIn.Server.Quota = 1000;
        try
        {
            var src = Run.Sample();
            var big = await NewTransfer("Too big", "Copy Link", "Google Drive", src);
            Assert.True(await Until(() => big.cloud?.problem?.Contains("isn’t room") == true && All<TextBlock>(main).Any(x => x.Text?.Contains("isn’t room") == true)));
            Click(ButtonSaying(main, "Send Peer to Peer Instead"));
            // Falling back clears the transfer's cloud and the link must still be found, now peer
            // to peer.
            Assert.True(await Until(() => big.cloud == null && Task.Run(() => Links.Lookup(big.linkID)).Result.Item1 == Links.LookupResult.Found));
            Assert.Equal(Run.Tree(Path.GetDirectoryName(src)!), Received(await Receive(Links.Pretty(big.linkID), "8693", StandIn.Home())));
        }
        finally { StandIn.Server.Quota = quota; }
    }

    [AvaloniaFact]
    public async Task CheckForUpdatesSaysUpToDateOrOffersTheNewerBuild()
    {
        var main = Window();
        _ = StandIn.Server;
        // Writes version-windows.json with the given build into the update site, runs a check, and
        // returns the window that answers after closing it.
        async Task<Window> Answer(string build, string title)
        {
            File.WriteAllText(Path.Combine(StandIn.Site, "version-windows.json"), "{\"build\":\"" + build + "\"}");
            Updater.Check(false);
            Window? w = null;
            Assert.True(await Until(() => (w = main.OwnedWindows.FirstOrDefault(x => x.Title == title)) != null));
            w!.Close();
            return w;
        }
        // The running build must read as up to date, and 9999.1 as a newer one on offer.
        await Answer(AppModel.Build, "Fenroria is up to date");
        var offer = await Answer("9999.1", "Update");
        Assert.Contains(All<TextBlock>(offer), t => t.Text?.StartsWith("Version 9999.1") == true);
    }

    [AvaloniaFact]
    public async Task TheWindowsMenuOpensEachDialogAndHistoryShowsAPackageInTheWindow()
    {
        var main = Window();
        var menu = All<MenuItem>(main).First(m => m.Header as string == "_Fenroria").Items.Cast<MenuItem>().ToList();
        // This local Run hides the Run class, which is why the sample below is named in full.
        void Run(string item) => menu.First(m => m.Header as string == item).Command!.Execute(null);
        foreach (var (item, title) in new[] { ("Receive…", "Receive"), ("Sync Folder…", "Sync Folder"), ("Receiving Links…", "Receiving Links"), ("Account…", "Account") })
        {
            Run(item);
            Window? w = null;
            Assert.True(await Until(() => (w = main.OwnedWindows.FirstOrDefault(x => x.Title == title)) != null), item);
            w!.Close();
        }
        var t = App.Model.Sender.Create("Ann", "", null, "In history", "", [], AppModel.Expand([Fenroria.Tests.Run.Sample(1000)]));
        // History is fed the current lists before opening, so the new transfer is among its rows.
        History.Update(App.Model.Sender.Transfers, App.Model.Receiver.Transfers);
        Run("Package History…");
        // The history window is read by reflection from HistoryWindow's private static field
        // "open".
        var history = (Window)typeof(HistoryWindow).GetField("open", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        Assert.True(await Until(() => All<TextBlock>(history).Any(x => x.Text == "In history")));
        var row = All<TextBlock>(history).First(x => x.Text == "In history").FindAncestorOfType<Border>()!;
        // A double tap on the row's Border must select the transfer and show its Outgoing pane in
        // the main window.
        row.RaiseEvent(new Avalonia.Input.TappedEventArgs(Avalonia.Input.Gestures.DoubleTappedEvent, null!));
        Assert.True(await Until(() => App.Model.PaneID == t.id && All<OutgoingPane>(main).Any()));
        history.Close();
    }
}
