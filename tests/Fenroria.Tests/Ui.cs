using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fenroria.UI;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Fenroria.Tests.Ui))]

namespace Fenroria.Tests;

/// <summary>The program's own App under Avalonia's headless platform, and the window and model joined as App joins them.</summary>
public static class Ui
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>Every notification the window was handed.</summary>
    public static readonly List<string> Notes = new();

    /// <summary>The model and main window, made once for the run, signed in through the stand-in.</summary>
    public static MainWindow Window()
    {
        MainThread.Use(a => Dispatcher.UIThread.Post(a));
        if (App.Window is { } w) return w;
        _ = StandIn.Server;
        App.Model = new AppModel();
        App.Model.NotifyHandler = (title, body, reveal) => { Notes.Add(title + " — " + body); App.Window?.Notify(title, body, reveal); };
        App.Model.Start();
        App.Window = new MainWindow(App.Model);
        App.Window.Show();
        return App.Window;
    }

    public static async Task<bool> Until(Func<bool> done, double seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            if (done()) return true;
            await Task.Delay(50);
        }
        return done();
    }

    public static IEnumerable<T> All<T>(Visual root) => root.GetVisualDescendants().OfType<T>();

    public static string Words(Control c) => c is TextBlock t ? t.Text ?? "" :
        c is ContentControl { Content: string s } ? s : string.Join(" ", All<TextBlock>(c).Select(t => t.Text));

    public static Button ButtonSaying(Visual root, string text) => All<Button>(root).First(b => Words(b).Contains(text));

    public static Button ButtonWithTip(Visual root, string tip) => All<Button>(root).First(b => ToolTip.GetTip(b) as string == tip);

    /// <summary>A text box by the hint it shows while empty.</summary>
    public static TextBox Box(Visual root, string hint) => All<TextBox>(root).First(t => t.Watermark as string == hint);

    /// <summary>Signs the window's model in with a fresh account on the stand-in.</summary>
    public static async Task SignIn(string name)
    {
        var (_, email, _) = StandIn.Account(name.Split(' ')[0].ToLowerInvariant() + Guid.NewGuid().ToString("N")[..6] + "@example.com");
        await App.Model.Account.SignIn(email, "secret1", name);
        Assert.True(App.Model.Account.IsVerified, App.Model.Account.Error);
    }

    /// <summary>Fills New Transfer, drops the files and sends it the given way; returns the transfer it made.</summary>
    public static async Task<OutgoingTransfer> NewTransfer(string project, string way, string method, params string[] paths)
    {
        var main = App.Window!;
        App.Model.Select(AppModel.PaneKind.NewTransfer);
        Assert.True(await Until(() => All<NewTransferPane>(main).Any() && All<Button>(main).Any(b => Words(b).Contains(method))));
        Click(ButtonSaying(main, method));
        Box(main, "Your full name").Text = App.Model.Account.Name;
        Box(main, NewTransferPane.DefaultProject).Text = project;
        Drop(main, paths);
        Click(ButtonSaying(main, way));
        OutgoingTransfer? t = null;
        Assert.True(await Until(() => (t = App.Model.Sender.Transfers.FirstOrDefault(x => x.project == project)) != null && App.Model.PaneID == t.id));
        return t!;
    }

    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Files dropped on the New Transfer drop zone, as from a file manager.</summary>
    public static void Drop(Visual root, params string[] paths)
    {
        var zone = All<Border>(root).First(DragDrop.GetAllowDrop);
        var data = new DataObject();
        data.Set(DataFormats.Files, paths.Select(p => DroppedFile(p)).ToList());
#pragma warning disable CS0618
        zone.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, zone, new Point(5, 5), KeyModifiers.None));
#pragma warning restore CS0618
    }

    /// <summary>A local file as the platform hands it to a drop (its own file class is internal).</summary>
    static IStorageItem DroppedFile(string path) =>
        (IStorageItem)Activator.CreateInstance(typeof(IStorageFile).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!,
            new FileInfo(path))!;
}
