/*
 * Builds a single history window that lists the package records in History.Entries. Rows can be
 * narrowed by direction, by a live cloud copy, or by search text. Show builds the controls once,
 * and the local Refill then rebuilds every row from scratch. Refill runs on each filter click,
 * each search edit, each History.Changed event and every 30 seconds, so text that depends on time
 * stays current. Availability and InCloud check each entry against the in-memory sender and
 * receiver transfers and against cloud expiry. The static open field keeps the window single, and
 * closing the window unsubscribes, stops the timer and clears the field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Fenroria.UI;

// Package history: every package you sent and received, with projects, people,
// codes and availability. Double-click a row to show it in the main window.
public static class HistoryWindow
{
    private enum Filter { All, Sent, Received, Cloud }
    /// <summary>
    /// Holds the window currently shown. Show reuses it, and the Closed handler resets it to null
    /// so that the next call builds a fresh window.
    /// </summary>
    private static Window? open;

    public static void Show(AppModel model)
    {
        if (open is not null) { open.Activate(); return; }
        Window w = new() { Title = "Package History", Width = 1100, Height = 560, MinWidth = 820, MinHeight = 340, Background = Kit.WindowBack, Icon = new WindowIcon(Kit.AppIcon()), WindowStartupLocation = WindowStartupLocation.CenterScreen };
        open = w;

        // The filter buttons and Refill share this local through their closures, so a filter
        // choice takes effect by setting it and then calling Refill.
        var filter = Filter.All;
        TextBox search = new() { Watermark = "Search projects, people, codes", Width = 260 };
        var rows = new StackPanel { Spacing = 0 };
        var count = Kit.Text("", 12, FontWeight.Normal, Kit.Secondary);
        var filterButtons = new List<(Filter f, Button b)>();

        // Same column layout for the header and the rows so the two stay aligned.
        const string widths = "22,2*,2*,130,130,120,2*,3*";
        Grid Header()
        {
            Grid g = new() { ColumnDefinitions = new ColumnDefinitions(widths), Margin = new Avalonia.Thickness(12, 4) };
            // The eight titles match the eight column widths. The first title is blank because
            // that column holds the direction arrow.
            string[] titles = ["", "Project", "To / From", "Code", "Date", "Size", "Downloaded By", "Available"];
            for (int i = 0; i < titles.Length; i++)
            {
                var t = Kit.Caption(titles[i]);
                Grid.SetColumn(t, i);
                g.Children.Add(t);
            }
            return g;
        }

        StackPanel filters = Kit.Row(6);
        foreach (var (f, label) in new[] { (Filter.All, "All"), (Filter.Sent, "Sent"), (Filter.Received, "Received"), (Filter.Cloud, "In the Cloud") })
        {
            // Each foreach iteration gets a fresh variable, so every button's lambda sets its own
            // filter value rather than the last one.
            var b = Kit.Button(label, () => { filter = f; Refill(); });
            filterButtons.Add((f, b));
            filters.Children.Add(b);
        }
        // Every keystroke rebuilds all rows.
        search.TextChanged += (_, _) => Refill();

        Grid top = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Avalonia.Thickness(12, 12, 12, 6) };
        top.Children.Add(filters);
        Grid.SetColumn(search, 2);
        top.Children.Add(search);
        Grid head = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Avalonia.Thickness(12, 6, 12, 10) };
        head.Children.Add(count);
        var note = Kit.Text("Greyed out: no longer available. Double-click to open; right-click for more.", 11.5, FontWeight.Normal, Kit.Secondary);
        Grid.SetColumn(note, 2);
        head.Children.Add(note);

        DockPanel layout = new();
        DockPanel.SetDock(top, Dock.Top);
        layout.Children.Add(top);
        var header = Header();
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        DockPanel.SetDock(head, Dock.Bottom);
        layout.Children.Add(head);
        // The scroll viewer is added last and without a dock, so it fills the space left between
        // the top bars and the bottom line.
        layout.Children.Add(new ScrollViewer { Content = rows });
        w.Content = layout;

        void Refill()
        {
            rows.Children.Clear();
            // The query and each field are both lowercased, which makes the match a
            // case-insensitive substring test. An empty query lets every entry through.
            string q = (search.Text ?? "").Trim().ToLowerInvariant();
            // A query matches the project, the person, the raw link, the pretty code, or the
            // joined downloader names. For example, "ann" matches an entry whose downloads include
            // "Anna".
            var listed = History.Entries
                .Where(e => filter switch { Filter.Sent => e.sent, Filter.Received => !e.sent, Filter.Cloud => InCloud(model, e), _ => true })
                .Where(e => q.Length == 0 || new[] { e.project, e.who, e.link ?? "", e.link is null ? "" : Links.Pretty(e.link), string.Join(" ", e.downloads.Select(d => d.name)) }.Any(s => s.ToLowerInvariant().Contains(q)))
                .ToList();
            // Flips after each drawn row, so the faint background alternates row by row.
            bool zebra = false;
            // Only the first 1000 matches are drawn, but the count text uses listed.Count, so it
            // can exceed the number of rows shown.
            foreach (HistoryEntry e in listed.Take(1000))
            {
                var (availText, available) = Availability(model, e);
                var fg = available ? Kit.Primary : Kit.Secondary;
                Grid row = new() { ColumnDefinitions = new ColumnDefinitions(widths), Margin = new Avalonia.Thickness(12, 5) };
                void Cell(Control c, int col) { Grid.SetColumn(c, col); row.Children.Add(c); }
                // Arrow up for sent packages, down for received ones.
                Cell(Kit.Icon(e.sent ? "M13,20H11V8L5.5,13.5L4.08,12.08L12,4.16L19.92,12.08L18.5,13.5L13,8V20Z" : "M11,4H13V16L18.5,10.5L19.92,11.92L12,19.84L4.08,11.92L5.5,10.5L11,16V4Z", 13, available ? (e.sent ? Kit.Brush("#FF9F0A") : Kit.Green) : Kit.Secondary), 0);
                TextBlock Col(string s)
                {
                    TextBlock t = Kit.Text(s, 12.5, FontWeight.Normal, fg);
                    t.TextTrimming = TextTrimming.CharacterEllipsis;
                    t.Margin = new Avalonia.Thickness(0, 0, 10, 0);
                    ToolTip.SetTip(t, s);
                    return t;
                }
                Cell(Col(e.project.Length == 0 ? "Untitled" : e.project), 1);
                Cell(Col((e.sent ? "To " : "From ") + e.who), 2);
                TextBlock code = Col(e.link is null ? "—" : Links.Pretty(e.link));
                code.FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace");
                Cell(code, 3);
                Cell(Col(e.created.ToLocalTime().ToString("MMM d, yyyy h:mm tt")), 4);
                Cell(Col($"{Format.Bytes(e.bytes)}, {e.files} file{(e.files == 1 ? "" : "s")}"), 5);
                Cell(Col(DownloadedBy(e)), 6);
                Cell(Col(availText), 7);
                // Unavailable rows are drawn at 55% opacity. The menu receives Refill so that
                // removing an entry redraws the list.
                var wrapper = new Border { Child = row, Opacity = available ? 1.0 : 0.55, Background = zebra ? new SolidColorBrush(Color.Parse("#0FFFFFFF")) : Brushes.Transparent, ContextMenu = Menu(model, e, Refill) };
                zebra = !zebra;
                // Only the id is kept for the handler, and ShowInMain looks the transfer up again
                // at the moment of the double-click.
                Guid id = e.id;
                wrapper.DoubleTapped += (_, _) => ShowInMain(model, id);
                rows.Children.Add(wrapper);
            }
            // The message tells apart an empty history from a filter or search that excluded
            // everything.
            if (listed.Count == 0)
                rows.Children.Add(new TextBlock { Text = History.Entries.Count == 0 ? "Packages you send and receive are listed here." : "Nothing matches.", Foreground = Kit.Secondary, Margin = new Avalonia.Thickness(16), HorizontalAlignment = HorizontalAlignment.Center });
            count.Text = $"{listed.Count} package{(listed.Count == 1 ? "" : "s")}";
            // The active filter's button is drawn in the accent colour with white text, and the
            // others in the card colour.
            foreach (var (f, b) in filterButtons)
            {
                b.Background = f == filter ? Kit.Accent : Kit.CardBack;
                b.Foreground = f == filter ? Brushes.White : Kit.Primary;
            }
        }

        // Posting queues Refill on the UI thread, since it touches controls, whatever thread
        // raises History.Changed.
        void OnChanged() => Dispatcher.UIThread.Post(Refill);
        History.Changed += OnChanged;
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += (_, _) => Refill();
        timer.Start();
        // Unsubscribing drops the static event's reference to this window's closure, and clearing
        // open lets Show build a new window later.
        w.Closed += (_, _) => { History.Changed -= OnChanged; timer.Stop(); open = null; };
        Refill();
        w.Show();
    }

    // Who downloaded the package: the recipients of a sent one, or "You" for a
    // finished incoming one.
    private static string DownloadedBy(HistoryEntry e)
    {
        // An incoming entry shows "You" only in state "done". A sent entry lists each downloader
        // with the local month and day.
        if (!e.sent)
            return e.state == "done" ? "You" : "—";
        if (e.downloads.Count > 0)
            return string.Join(", ", e.downloads.Select(d => $"{d.name} ({d.at.ToLocalTime():MMM d})"));
        return "—";
    }

    // True while the package has a live, unexpired cloud copy.
    private static bool InCloud(AppModel model, HistoryEntry e)
    {
        // Needs a via value, no deletion flag, and a known expiry that lies in the future.
        if (e.via is null || e.cloudDeleted == true || e.cloudUntil is not { } u || u < DateTime.UtcNow) return false;
        // Received entries qualify on the checks above alone. Sent ones also need an in-memory
        // transfer with a ready cloud copy that is not cancelled.
        return !e.sent || model.Sender.Transfers.Any(t => t.id == e.id && t.cloud is { Ready: true } && t.state != OutState.cancelled);
    }

    /// <summary>
    /// Returns the status text and whether the row is drawn as available. Checks run in order and
    /// the first match wins.
    /// </summary>
    private static (string text, bool available) Availability(AppModel model, HistoryEntry e)
    {
        // Stays null when there is no via value or when FromCode does not recognise it.
        string? cloud = e.via is null ? null : CloudProviders.FromCode(e.via) is { } codeProv ? CloudProviders.Title(codeProv) : null;
        string? until = e.cloudUntil?.ToLocalTime().ToString("MMM d, yyyy");
        if (e.sent)
        {
            // A package that was cancelled or removed while active is "no longer available".
            OutgoingTransfer? mine = model.Sender.Transfers.FirstOrDefault(t => t.id == e.id);
            // A sent entry with no in-memory transfer, or a cancelled one, is unavailable. The
            // suffix notes when it was removed.
            if (mine is null || mine.state == OutState.cancelled)
                return (e.removed is null ? "No longer available" : "No longer available (removed)", false);
            CloudCopy? cc = mine.cloud;
            if (cc is not null)
            {
                if (cc.deleted == true) return ("Cloud copy deleted", false);
                // A copy that is not ready still counts as available. It reads "Upload stopped"
                // once a problem is recorded.
                if (!cc.Ready) return (cc.problem is not null ? "Upload stopped" : "Uploading to " + cc.Place, true);
                // When hostedBy is set, the expiry check below is skipped.
                if (cc.hostedBy is not null) return (mine.state == OutState.done ? "Delivered via " + cc.Place : "In " + cc.Place, true);
                // The expiry is worked out from the KeepDays preference. A past expiry marks the
                // row unavailable.
                if (cc.Expires(CloudPrefs.KeepDays) is { } exp && exp < DateTime.UtcNow) return ("Cloud copy expired", false);
                return ("On " + CloudProviders.Title(cc.provider) + " until " + until, true);
            }
            // With no cloud copy, the package is served directly by this running app.
            return ("From this PC, while Fenroria is running", true);
        }
        // An incoming package that is still in progress reports its live status.
        IncomingTransfer? inMem = model.Receiver.Transfers.FirstOrDefault(t => t.id == e.id);
        // An incoming transfer still in progress reports its live status. It counts as available
        // unless it is stopped or failed.
        if (inMem is not null && inMem.state != InState.done)
        {
            string how = AppModel.IncomingStatus(inMem);
            return (how, inMem.state is not (InState.stopped or InState.failed));
        }
        // Once finished, the package is available while its folder still exists.
        if (e.folder is not null && Directory.Exists(e.folder)) return (e.removed is null ? "In its folder" : "In its folder (removed from list)", true);
        // The files were moved away, but the cloud copy is still there.
        if (cloud is not null && e.cloudDeleted != true && e.cloudUntil is { } cu && cu > DateTime.UtcNow)
            return ("Files moved; still on their " + cloud + " until " + until, true);
        return ("No longer available", false);
    }

    // Right-click menu for a history row.
    private static ContextMenu Menu(AppModel model, HistoryEntry e, Action refill)
    {
        var m = new ContextMenu();
        void Item(string title, Action a)
        {
            var mi = new MenuItem { Header = title };
            mi.Click += (_, _) => a();
            m.Items.Add(mi);
        }
        Item("Show", () => ShowInMain(model, e.id));
        if (e.link is not null)
        {
            // Both copy items do nothing when no CopyHandler is set.
            Item("Copy Code", () => model.CopyHandler?.Invoke(Links.Pretty(e.link)));
            Item("Copy Link", () => model.CopyHandler?.Invoke(Links.WebURL(e.link)));
        }
        if (!e.sent && e.folder is not null && Directory.Exists(e.folder))
            Item(OperatingSystem.IsWindows() ? "Show in Explorer" : "Show in Finder", () => AppModel.Reveal(e.folder));
        // Offered only for received entries with a link and no in-memory incoming transfer of the
        // same id, so a download that is still listed is not started twice.
        if (!e.sent && e.link is not null && !model.Receiver.Transfers.Any(t => t.id == e.id))
        {
            Item("Download Again…", async () =>
            {
                App.Window?.ShowAndActivate();
                // Open returns a problem text, or null on success.
                string? problem = await model.Open(Links.WebURL(e.link));
                if (problem is not null) App.Window?.ShowProblem(problem);
            });
        }
        m.Items.Add(new Separator());
        // Forget takes a set of ids, and refill redraws the rows afterwards.
        Item("Remove from History", () => { History.Forget(new HashSet<Guid> { e.id }); refill(); });
        return m;
    }

    // The package's pane on the main window: outgoing or incoming, whichever knows it.
    private static void ShowInMain(AppModel model, Guid id)
    {
        // The outgoing list is checked first. If neither list knows the id, nothing is selected
        // and the main window is not raised.
        if (model.Sender.Transfers.Any(t => t.id == id)) model.Select(AppModel.PaneKind.Outgoing, id);
        else if (model.Receiver.Transfers.Any(t => t.id == id)) model.Select(AppModel.PaneKind.Incoming, id);
        else return;
        App.Window?.ShowAndActivate();
    }
}
