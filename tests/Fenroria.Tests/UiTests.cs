using Avalonia.Controls;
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
        var main = Window();
        Assert.True(await Until(() => All<NewTransferPane>(main).Any()));
        Assert.Contains(All<TextBlock>(main), t => t.Text == "New Transfer");

        var w = new MainWindow(App.Model);
        var closed = false;
        w.Closed += (_, _) => closed = true;
        w.Show();
        w.Close();
        Assert.False(w.IsVisible);
        Assert.False(closed);
        w.ShowAndActivate();
        Assert.True(w.IsVisible);
        w.ReallyQuit = true;
        w.Close();
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task APausedBarResumesAndARemovedTransferFallsBackToNewTransfer()
    {
        var main = Window();
        var model = App.Model;
        var t = model.Sender.Create("Ann", "", null, "Bars", "", [], AppModel.Expand([Run.Sample(1000)]));
        model.Select(AppModel.PaneKind.Outgoing, t.id);
        Assert.True(await Until(() => All<OutgoingPane>(main).Any() && All<Button>(main).Any(b => ToolTip.GetTip(b) as string == "Pause")));
        Click(ButtonWithTip(main, "Pause"));
        Assert.True(await Until(() => t.paused == true && All<Button>(main).Any(b => ToolTip.GetTip(b) as string == "Resume")));
        Click(ButtonWithTip(main, "Resume"));
        Assert.True(await Until(() => t.paused != true));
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
        var t = new IncomingTransfer { id = Guid.NewGuid(), state = InState.needsAccept, project = "Incoming one", fromName = "Bo" };
        model.Receiver.Transfers.Insert(0, t);
        model.Select(AppModel.PaneKind.Incoming, t.id);
        Assert.True(await Until(() => All<IncomingPane>(main).Any() && All<TextBlock>(main).Any(x => x.Text == "← Incoming one")));
        model.Receiver.Transfers.Remove(t);
        model.Changed();
        Assert.True(await Until(() => All<NewTransferPane>(main).Any()));
        Assert.Null(model.PaneID);
    }
}

/// <summary>Whole jobs through the window, with other copies of the program and the stand-in.</summary>
[Collection("InProcess")]
public class UiJobTests
{
    static Dictionary<string, byte[]> Received(string folder) =>
        Run.Tree(Directory.GetDirectories(folder).Single()).Where(f => f.Key != "Transfer Info.txt").ToDictionary();

    [AvaloniaFact]
    public async Task ANewTransferIsReceivedByCodeInAnotherCopyAndThenRemoved()
    {
        var main = Window();
        await SignIn("Ann Lee");
        var src = Run.Sample();
        var t = await NewTransfer("Photos", "Copy Link", src);
        var pretty = Links.Pretty(t.linkID);
        Assert.True(await Until(() => All<OutgoingPane>(main).Any() && All<SelectableTextBlock>(main).Any(x => x.Text == pretty)));

        var code = Path.Combine(Run.Folder(), "code.txt");
        File.WriteAllText(code, pretty);
        var into = Run.Folder();
        using var receiver = new Run.Copy(("FENRORIA_HOME", StandIn.Home()), ("FENRORIA_PORT", "8681"),
            ("FENRORIA_OPEN", code), ("FENRORIA_ACCEPT_INTO", into), ("FENRORIA_ACCEPT_SKIP", "0"));
        Assert.True(await Until(() => receiver.Output.Contains("RECEIVED done"), 90), receiver.Output);
        Assert.Equal(["pkg/sub/big.bin"], Received(into).Keys.Select(k => k.Replace('\\', '/')));
        Assert.True(await Until(() => t.state == OutState.done && Notes.Any(n => n.StartsWith("Delivered: Photos"))));
        Assert.Contains(All<TextBlock>(main), x => x.Text?.StartsWith("Delivered") == true);

        Click(ButtonWithTip(main, "Remove from Fenroria (the link stops working)"));
        Assert.True(await Until(() => All<NewTransferPane>(main).Any()), "pane");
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
        foreach (var f in Directory.GetFiles(StandIn.Home(bob, "Bob"))) File.Copy(f, Path.Combine(data, Path.GetFileName(f)));
        using var receiver = new Run.Copy(("HOME", home), ("FENRORIA_HOME", null), ("FENRORIA_PORT", "8682"));
        var model = App.Model;
        var t = model.Sender.Create("Ann Lee", "", model.Account.Email, "Pushed", "", [], AppModel.Expand([Run.Sample(1000)]));
        Assert.Null(await model.Publish(t));
        Assert.Null(await model.Push(t.id, [bob.email]));
        Assert.True(await Until(() => receiver.Output.Contains("Ann Lee is sending you a package"), 60), receiver.Output);
    }
}
