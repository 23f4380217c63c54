/*
 * Builds Fenroria's main window and keeps it in step with AppModel. A Refresh pass runs on every
 * StateChanged and once a second while the window is visible. Each pass picks the pane for the
 * model's selection and updates the listener banner. It also rebuilds the side list and the
 * progress bars, but only when a text signature of their content changes. Bar controls are kept by
 * item id so that fractions, colours and readouts can change on every pass without a rebuild, and
 * a normal close hides the window instead of ending the app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Fenroria.UI;

/// <summary>
/// The main window: a side list of New Transfer, the transfers and the sync folders; the pane the
/// model has selected; the progress bars; and the listener's problem as a banner. Closing it hides
/// Fenroria to the tray, unless ReallyQuit is set or the app is shutting down.
/// </summary>
public sealed class MainWindow : Window
{
    readonly AppModel model;
    readonly NewTransferPane newTransfer;
    /// <summary>
    /// The last Incoming, Outgoing or Sync pane built, and the kind and id it was built for.
    /// CurrentPane reuses it while the selection matches, and Refresh clears it whenever New
    /// Transfer is shown.
    /// </summary>
    Pane? shown;
    (AppModel.PaneKind kind, Guid? id) shownFor = (AppModel.PaneKind.NewTransfer, null);
    readonly ContentControl host = new();
    readonly StackPanel side = new() { Spacing = 2, Margin = new Thickness(8) };
    readonly StackPanel bars = new() { Spacing = 8, Margin = new Thickness(16, 8, 16, 12) };
    readonly ContentControl banner = new();
    /// <summary>
    /// Signatures of what the side list, the bars and the banner last showed; a refresh rebuilds a
    /// part only when its new signature differs.
    /// </summary>
    string sideSig = "", barSig = "", bannerSig = "";
    /// <summary>
    /// Controls of each bar by item id, filled when the bars are rebuilt and written on every
    /// refresh for the values that change without a rebuild.
    /// </summary>
    readonly Dictionary<Guid, (ProgressBar bar, TextBlock status, TextBlock numbers)> barParts = new();

    /// <summary>Set when the window is closing for good, not hiding to the tray.</summary>
    public bool ReallyQuit { get; set; }

    public MainWindow(AppModel model)
    {
        this.model = model;
        Title = "Fenroria";
        Width = 1100; Height = 720; MinWidth = 760; MinHeight = 520;
        Icon = new WindowIcon(Kit.AppIcon());
        Background = Kit.WindowBack;
        newTransfer = new NewTransferPane(model, this);

        // Each command becomes a menu item. A command with a key also gets a window key binding
        // that shares the same Relay, so the shortcut and the menu run one action.
        var commands = new (string title, KeyGesture? key, Action run)[]
        {
            ("New Transfer", new KeyGesture(Key.N, KeyModifiers.Control), () => model.Select(AppModel.PaneKind.NewTransfer)),
            ("Receive…", new KeyGesture(Key.O, KeyModifiers.Control), ShowReceive),
            ("Sync Folder…", null, () => SyncDialogs.Create(this, model)),
            ("Receiving Links…", null, () => Dialogs.ReceivingLinks(this, model, null)),
            ("Package History…", new KeyGesture(Key.H, KeyModifiers.Control), () => HistoryWindow.Show(model)),
            ("Account…", null, () => Dialogs.Account(this, model)),
            ("Settings…", new KeyGesture(Key.OemComma, KeyModifiers.Control), () => Dialogs.Settings(this, model)),
            ("Fenroria Help", new KeyGesture(Key.F1), AppModel.OpenHelp),
            ("Quit Fenroria", new KeyGesture(Key.Q, KeyModifiers.Control), () => App.Quit()),
        };
        var menu = new MenuItem { Header = "_Fenroria" };
        foreach (var (title, key, run) in commands)
        {
            var command = new Relay(run);
            menu.Items.Add(new MenuItem { Header = title, Command = command, InputGesture = key });
            if (key != null) KeyBindings.Add(new KeyBinding { Gesture = key, Command = command });
        }

        var sideScroll = new ScrollViewer { Content = side };
        var sideBorder = new Border { Child = sideScroll, Background = Kit.Panel, Width = 250 };
        var right = new DockPanel();
        DockPanel.SetDock(banner, Dock.Top);
        right.Children.Add(banner);
        var barsBorder = new Border { Child = bars, BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 1, 0, 0) };
        DockPanel.SetDock(barsBorder, Dock.Bottom);
        right.Children.Add(barsBorder);
        // Added last, the scrolling pane host fills what the banner and the bars leave, as the
        // right column does in the body below.
        right.Children.Add(new ScrollViewer { Content = host, Padding = new Thickness(20, 16) });
        var body = new DockPanel();
        var top = new Menu { Items = { menu } };
        DockPanel.SetDock(top, Dock.Top);
        body.Children.Add(top);
        DockPanel.SetDock(sideBorder, Dock.Left);
        body.Children.Add(sideBorder);
        body.Children.Add(right);
        Content = body;

        // Any other close, such as the title-bar button, is cancelled and the window is hidden, so
        // the app keeps running in the tray.
        Closing += (_, e) =>
        {
            // The tray's Quit shuts the app down without setting ReallyQuit.
            if (ReallyQuit || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown) return;
            e.Cancel = true;
            Hide();
        };
        // Post queues Refresh on the UI thread, so the handler works whichever thread raises
        // StateChanged.
        model.StateChanged += () => Dispatcher.UIThread.Post(Refresh);
        // Speeds and stalls change without StateChanged.
        DispatcherTimer.Run(() => { if (IsVisible) Refresh(); return true; }, TimeSpan.FromSeconds(1));
        // Fills the window once before any event or timer tick arrives.
        Refresh();
    }

    /// <summary>
    /// Brings the window up whether it is hidden, minimised or behind others; a notification click
    /// with no folder lands here.
    /// </summary>
    public void ShowAndActivate()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void ShowProblem(string problem) => Dialogs.Message(this, "Fenroria", problem);

    public void ShowReceive() => Dialogs.Receive(this, model);

    /// <summary>A notification card; a click reveals the folder when there is one, else shows the window.</summary>
    public void Notify(string title, string body, string? reveal) =>
        Toast.Show(title, body, () => { if (reveal != null) AppModel.Reveal(reveal); else ShowAndActivate(); });

    /// <summary>Whether a pane's target still exists.</summary>
    bool Exists(AppModel.PaneKind kind, Guid id) => kind switch
    {
        AppModel.PaneKind.Incoming => model.Receiver.Transfers.Any(t => t.id == id),
        AppModel.PaneKind.Outgoing => model.Sender.Transfers.Any(t => t.id == id),
        AppModel.PaneKind.Sync => model.Syncer.Shares.Any(s => s.id == id),
        _ => false,
    };

    /// <summary>The pane for the model's selection: New Transfer is kept for the window's life, another kept while its target stays selected.</summary>
    Pane CurrentPane()
    {
        // A null PaneID, or an id whose transfer or share is gone, lands here. Exists gives false
        // for NewTransfer, so the switch below only meets the three other kinds. The model's
        // selection is written only when it differs, so repeated refreshes on New Transfer leave
        // it alone.
        if (model.PaneID is not Guid id || !Exists(model.Pane, id))
        {
            // A removed target falls back to New Transfer.
            if (model.Pane != AppModel.PaneKind.NewTransfer || model.PaneID != null) { model.Pane = AppModel.PaneKind.NewTransfer; model.PaneID = null; }
            return newTransfer;
        }
        // The same kind and id as last time return the same pane object, so its controls and state
        // survive refreshes. A new selection builds a fresh pane and drops the old one.
        if (shown != null && shownFor == (model.Pane, id)) return shown;
        shownFor = (model.Pane, id);
        return shown = model.Pane switch
        {
            AppModel.PaneKind.Incoming => new IncomingPane(model, this, id),
            AppModel.PaneKind.Outgoing => new OutgoingPane(model, this, id),
            _ => new SyncPane(model, this, id),
        };
    }

    void Refresh()
    {
        var pane = CurrentPane();
        // Forgetting the cached pane means a return to a transfer builds a new pane. Example:
        // select transfer A, open New Transfer, then select A again, and A gets a fresh
        // IncomingPane.
        if (pane == newTransfer) shown = null;
        // Content is set only on change, so the same pane is not detached and reattached on each
        // refresh.
        if (host.Content != pane) host.Content = pane;
        pane.Refresh();
        RefreshSide();
        RefreshBars();
        var problem = model.ListenerProblem;
        // bannerSig holds the problem text, or empty when there is none, so an unchanged problem
        // keeps its existing banner.
        if (problem != bannerSig)
        {
            bannerSig = problem ?? "";
            banner.Content = problem == null ? null : new Border
            {
                Background = Kit.CardBack, Padding = new Thickness(16, 10),
                Child = Kit.Row(12, Kit.Warn(problem), Kit.Button("Settings…", () => Dialogs.Settings(this, model))),
            };
        }
    }

    void RefreshSide()
    {
        // Rows run New Transfer first, then incoming transfers in the receiver's order, then
        // outgoing ones newest first, then sync shares. Arrows mark each kind.
        var rows = new List<(string title, string sub, AppModel.PaneKind kind, Guid? id)>
            { ("New Transfer", "Send files or a folder", AppModel.PaneKind.NewTransfer, null) };
        rows.AddRange(model.Receiver.Transfers
            .Select(t => ("← " + t.project, t.fromName + " · " + AppModel.IncomingStatus(t), AppModel.PaneKind.Incoming, (Guid?)t.id)));
        rows.AddRange(model.Sender.Transfers.OrderByDescending(t => t.created)
            .Select(t => ("→ " + t.project, model.OutgoingStatus(t), AppModel.PaneKind.Outgoing, (Guid?)t.id)));
        rows.AddRange(model.Syncer.Shares.Select(s => ("⇄ " + s.name, model.Syncer.StatusFor(s.id).Text, AppModel.PaneKind.Sync, (Guid?)s.id)));
        var selected = (model.Pane, model.PaneID);
        // The selection is part of the signature, so changing the selection repaints the highlight
        // even when no row text changed.
        var sig = string.Join("\n", rows.Select(r => $"{r.title}|{r.sub}|{r.id}")) + selected;
        if (sig == sideSig) return;
        sideSig = sig;
        side.Children.Clear();
        foreach (var (title, sub, kind, id) in rows)
        {
            // Only the first row with an id gets an 8-pixel gap before it. With New Transfer added
            // the count is 1, so the first transfer adds the gap and then itself, and later rows
            // see a count above 1. With no transfers or shares, no gap is added.
            if (id != null && side.Children.Count == 1) side.Children.Add(new Border { Height = 8 });
            var text = Kit.Column(1, Kit.Text(title, 13, FontWeight.Medium));
            // An empty status leaves the row with its title line only.
            if (sub.Length > 0) text.Children.Add(Kit.Text(sub, 11.5, FontWeight.Normal, Kit.Secondary));
            var row = new Border
            {
                Child = text, Padding = new Thickness(10, 7), CornerRadius = new CornerRadius(7),
                Background = selected == (kind, id) ? Kit.SelectedRow : Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand),
            };
            row.PointerPressed += (_, _) => model.Select(kind, id);
            side.Children.Add(row);
        }
    }

    void RefreshBars()
    {
        var items = model.BarItems;
        // The signature leaves out fraction, status, rate and stall, so these update each second
        // through barParts without a rebuild. Any change of ids, titles or pause state rebuilds
        // every bar.
        var sig = string.Join("\n", items.Select(i => $"{i.Id}|{i.Title}|{i.Paused}|{i.CanPause}"));
        if (sig != barSig)
        {
            barSig = sig;
            bars.Children.Clear();
            barParts.Clear();
            foreach (var item in items)
            {
                var bar = Kit.Progress(item.Fraction);
                var status = Kit.Text("", 12, FontWeight.Normal, Kit.Secondary);
                var numbers = Kit.Text("", 12, FontWeight.Normal, Kit.Secondary);
                numbers.HorizontalAlignment = HorizontalAlignment.Right;
                var buttons = Kit.Row(2);
                // Items that cannot pause get only the Remove button; the others show Resume when
                // paused and Pause when running.
                if (item.CanPause)
                    buttons.Children.Add(item.Paused
                        ? Kit.IconButton("M8,5.14V19.14L19,12.14L8,5.14Z", "Resume", () => model.Resume(item))
                        : Kit.IconButton("M14,19H18V5H14M6,19H10V5H6V19Z", "Pause", () => model.Pause(item)));
                buttons.Children.Add(Kit.TrashButton("Remove", () => model.Trash(item)));
                var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
                var title = Kit.Text(item.Title, 13, FontWeight.Medium);
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                head.Children.Add(title);
                Grid.SetColumn(numbers, 1); head.Children.Add(numbers);
                Grid.SetColumn(buttons, 2); head.Children.Add(buttons);
                var block = Kit.Column(3, head, bar, status);
                // A transparent background makes the whole block respond to the pointer, not only
                // its text and bar.
                block.Background = Brushes.Transparent;
                block.Cursor = new Cursor(StandardCursorType.Hand);
                // Bar kinds map to pane kinds; any kind other than Outgoing or Incoming opens a
                // sync pane.
                var kind = item.Kind switch
                {
                    AppModel.BarKind.Outgoing => AppModel.PaneKind.Outgoing,
                    AppModel.BarKind.Incoming => AppModel.PaneKind.Incoming,
                    _ => AppModel.PaneKind.Sync,
                };
                // Presses from a Button are skipped, so Pause, Resume and Remove do not also
                // change the selection.
                block.PointerPressed += (_, e) => { if (e.Source is not Button) model.Select(kind, item.Id); };
                barParts[item.Id] = (bar, status, numbers);
                bars.Children.Add(block);
            }
        }
        foreach (var item in items)
        {
            if (!barParts.TryGetValue(item.Id, out var p)) continue;
            p.bar.Value = item.Fraction;
            // Stalled wins over paused: a stalled and paused bar is red, a paused one is faint,
            // and the rest use the accent.
            p.bar.Foreground = item.Stalled ? Kit.Red : item.Paused ? Kit.Faint : Kit.Accent;
            p.status.Text = item.Status;
            // A moving item shows its readout and its total joined by a dot; a still one shows the
            // total alone, because the null is filtered out before the join.
            p.numbers.Text = string.Join("  ·  ", new[] { item.Moving ? new Readout(item.Rate, item.Remaining).Text : null, Format.Bytes(item.Total) }.Where(x => x != null));
        }
        // With no items, the bar stack is hidden.
        bars.IsVisible = items.Count > 0;
    }
}
