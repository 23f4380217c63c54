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
