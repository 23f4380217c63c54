using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fenroria.UI;

/// <summary>
/// An incoming transfer.
/// </summary>
public sealed class IncomingPane(AppModel model, MainWindow window, Guid id) : Pane
{
    /// <summary>
    /// Holds file indices (f.index), not list positions. It is a field, so ticks survive a rebuild
    /// of the pane, and Accept receives it as the set to leave out.
    /// </summary>
    private readonly HashSet<int> skip = []; // the ones unticked before accepting

    /// <summary>
    /// Looked up on every use, so a transfer removed from the receiver gives null and the pane
    /// shows "gone".
    /// </summary>
    private IncomingTransfer? T => model.Receiver.Transfers.FirstOrDefault(t => t.id == id);

    protected override string Signature()
    {
        var t = T;
        // Covers what Build reads for layout, including chosenFolder so a new pick redraws the
        // folder line. Byte counts and speed are left out because Update sets them on the existing
        // controls.
        return t is null ? "gone" : $"{t.state}{t.note}{t.warn}{t.files.Count}{t.hasLogo}{t.folder}{t.queuePosition}{chosenFolder}";
    }

    private ProgressBar? progress;
    private TextBlock? numbers;
    private Button? acceptButton;
    private string? chosenFolder;

    protected override Control Build()
    {
        var t = T;
        if (t is null) return new TextBlock();

        var stack = new StackPanel { Spacing = 14, Margin = new Thickness(28, 22), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };

        var heading = Kit.Row(14);
        if (t.hasLogo == true && Kit.Logo(Branding.LogoFor(id)) is { } logo)
            heading.Children.Add(new Image { Source = logo, Height = 44, MaxWidth = 160, Stretch = Stretch.Uniform });
        var from = t.fromName + (string.IsNullOrEmpty(t.company) ? "" : ", " + t.company);
        heading.Children.Add(Kit.Column(3,
            Kit.Text(t.project.Length > 0 ? t.project : "Files", 22, FontWeight.SemiBold),
            Kit.Text($"From {from}" + (t.fromEmail != null ? $" <{t.fromEmail}>" : ""), 13, FontWeight.Normal, Kit.Secondary),
            Kit.Text($"{t.fileCount} file{(t.fileCount == 1 ? "" : "s")}"
                + (t.totalBytes > 0 ? $", {Format.Bytes(t.totalBytes)}" : "")
                + (t.box != null ? $" · to your {t.box}" : ""), 13, FontWeight.Normal, Kit.Secondary)));
        stack.Children.Add(Pane.WithTrash(heading, "Remove from Fenroria (an unfinished download goes to the Recycle Bin)", () => model.DeleteIncoming(id)));

        if (!string.IsNullOrEmpty(t.details))
        {
            // Uses the sender's first word. A name of only spaces falls back to the whole name.
            var who = t.fromName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? t.fromName;
            stack.Children.Add(Kit.Message("Message from " + who, t.details));
        }
        if (t.note != null)
            stack.Children.Add(t.warn == true ? Kit.Warn(t.note) : Kit.Text(t.note, 13, FontWeight.Medium, Kit.Secondary, wrap: true));

        // The accept card shows only until the transfer is accepted. After that the progress view
        // takes its place.
        if (t.state == InState.needsAccept && !t.accepted)
        {
            // Everything goes inside a new folder in the chosen one.
            var folder = chosenFolder ?? Prefs.ReceiveFolder;
            var change = Kit.Button("Change…", async () =>
            {
                var picked = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Save the files in" });
                if (picked.FirstOrDefault()?.TryGetLocalPath() is { } chosen) { chosenFolder = chosen; Refresh(); }
            });
            acceptButton = Kit.Button("Accept", () =>
            {
                // Reads chosenFolder at click time, not the folder captured when the card was
                // built.
                var to = chosenFolder ?? Prefs.ReceiveFolder;
                AcceptChosen(to);
            }, prominent: true, icon: "M11,4H13V16L18.5,10.5L19.92,11.92L12,19.84L4.08,11.92L5.5,10.5L11,16V4Z");
            var decline = Kit.Button("Decline", () => model.DeleteIncoming(id));
            stack.Children.Add(Kit.Card(Kit.Column(10,
                Kit.Text("Accept these files?", 15, FontWeight.SemiBold),
                Kit.Row(8, Kit.Icon("M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z", 15, Kit.Secondary), Kit.Text("Into a new folder in " + folder, 12.5, FontWeight.Normal, Kit.Secondary), change),
                Kit.Row(8, acceptButton, decline)), 14));
        }
        else
        {
            progress = Kit.Progress(t.Fraction);
            numbers = Kit.Text("", 12.5, FontWeight.Normal, Kit.Secondary);
            stack.Children.Add(Kit.Column(6, Kit.Text(AppModel.IncomingStatus(t), 13.5, FontWeight.Medium),
                progress, numbers));

            var buttons = Kit.Row(8);
            if (t.state is InState.receiving or InState.queued or InState.connecting or InState.waitingForSender)
                buttons.Children.Add(Kit.Button("Pause", () => { model.Receiver.Pause(id); model.Save(); }, icon: "M14,19H18V5H14M6,19H10V5H6V19Z"));
            if (t.state == InState.paused)
                buttons.Children.Add(Kit.Button("Resume", () => { model.Receiver.Resume(id); model.Save(); }, prominent: true, icon: "M8,5.14V19.14L19,12.14L8,5.14Z"));
            if (t.folder != null)
                buttons.Children.Add(Kit.Button(OperatingSystem.IsWindows() ? "Show in Explorer" : "Show in Finder", () => AppModel.Reveal(t.folder), icon: "M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z"));
            buttons.Children.Add(Kit.Button("Delete", () => model.DeleteIncoming(id), icon: "M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19M8,9H16V19H8V9M15.5,4L14.5,3H9.5L8.5,4H5V6H19V4H15.5Z"));
            stack.Children.Add(buttons);
            if (t.state == InState.done && t.folder != null)
                stack.Children.Add(Kit.Text($"Saved in {t.folder}, with “Transfer Info.txt”.", 12.5, FontWeight.Normal, Kit.Secondary, wrap: true));
        }

        if (t.linkID != null || t.code.Length > 0)
        {
            stack.Children.Add(Kit.Caption("Pass it on"));
            stack.Children.Add(Kit.ShareButtons(
                () => model.CopyHandler?.Invoke(t.linkID != null ? Links.WebURL(t.linkID) : t.code),
                () => AppModel.Compose([], "Fwd: " + t.project + " from " + t.fromName, model.ForwardBody(t)),
                () => model.CopyHandler?.Invoke(model.ForwardBody(t)),
                label: "Copy Message",
                size: 36,
                push: t.linkID == null ? null : () => Dialogs.Push(window, project: t.project, [], list => model.PushIncoming(t.id, list))));
        }

        if (t.files.Count > 0)
        {
            if (t.state == InState.needsAccept && !t.accepted)
            {
                // untick what you don't want; says how much you're taking; Tick All / Untick All
                var summary = Kit.Text("", 12, FontWeight.Normal, Kit.Secondary);
                var boxes = new List<CheckBox>();
                Button? all = null;
                void Tally()
                {
                    var taking = t.files.Where(f => !skip.Contains(f.index)).ToList();
                    summary.Text = $"{taking.Count} of {t.files.Count}, {Format.Bytes(taking.Sum(f => f.size))}";
                    // Accept is greyed while nothing is ticked. With no files, Tally never runs
                    // and the button stays enabled.
                    if (acceptButton != null) acceptButton.IsEnabled = taking.Count > 0;
                    if (all != null) all.Content = skip.Count == 0 ? "Untick All" : "Tick All";
                }
                var rows = new StackPanel { Spacing = 0 };
                // Only the first 2000 files get a row. Files past that can't be unticked here, but
                // Tally still counts them as taken because they are never in skip.
                foreach (var f in t.files.Take(2000))
                {
                    var idx = f.index;
                    var box = new CheckBox { IsChecked = !skip.Contains(idx), MinHeight = 0, Padding = new Thickness(4, 0), VerticalAlignment = VerticalAlignment.Center };
                    // This also fires when Untick All sets IsChecked, so skip and the summary
                    // follow bulk changes as well as single clicks.
                    box.IsCheckedChanged += (_, _) => { if (box.IsChecked == true) skip.Remove(idx); else skip.Add(idx); Tally(); };
                    boxes.Add(box);
                    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 1) };
                    grid.Children.Add(box);
                    var name = Kit.Text(f.path, 12.5, FontWeight.Normal); name.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(name, 1); grid.Children.Add(name);
                    var size = Kit.Text(Format.Bytes(f.size), 12, FontWeight.Normal, Kit.Secondary); size.Margin = new Thickness(12, 0, 0, 0); size.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(size, 2); grid.Children.Add(size);
                    rows.Children.Add(grid);
                }
                all = Kit.Button("Untick All", () =>
                {
                    var someUnticked = skip.Count > 0;
                    // If anything is unticked, every box is ticked. Only when all are ticked does
                    // it untick them all.
                    foreach (var b in boxes) b.IsChecked = someUnticked;  // a mixed state ticks them all
                });
                var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
                head.Children.Add(Kit.Caption("Files to download"));
                summary.VerticalAlignment = VerticalAlignment.Center; summary.Margin = new Thickness(0, 0, 10, 0); Grid.SetColumn(summary, 1); head.Children.Add(summary);
                Grid.SetColumn(all, 2); head.Children.Add(all);
                stack.Children.Add(head);
                stack.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 300 });
                // Runs once after the rows and the All button exist, so the summary, Accept and
                // the label match any skip carried over from an earlier build.
                Tally();
            }
            else
            {
                stack.Children.Add(Kit.Caption("Files"));
                // With skipped null the comparison is never true, so every file is listed.
                stack.Children.Add(Pane.FileList(t.files.Where(f => t.skipped?.Contains(f.index) != true), 400));
                if (t.skipped is { Count: > 0 } skipped)
                {
                    var names = string.Join(", ", t.files.Where(f => skipped.Contains(f.index)).Take(20).Select(f => f.path))
                        + (skipped.Count > 20 ? $", …and {skipped.Count - 20} more" : "");
                    stack.Children.Add(Kit.Text("Not downloaded (unticked): " + names, 12, FontWeight.Normal, Kit.Secondary, wrap: true));
                }
            }
        }
        return stack;
    }

    private async void AcceptChosen(string folder)
    {
        // Asks for a folder only if none was picked with Change. Cancelling the picker returns
        // before Accept, so the transfer stays waiting.
        if (chosenFolder is null && Prefs.AskWhereToSave)
        {
            var picked = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Save the files in" });
            if (picked.FirstOrDefault()?.TryGetLocalPath() is not { } chosen) return;   // cancelled
            folder = chosen;
        }
        try { Directory.CreateDirectory(folder); } catch { }
        model.Receiver.Accept(id, folder, skip);
        model.Save();
    }

    protected override void Update()
    {
        var t = T;
        // Does nothing until Build has made the progress bar and the numbers line. In the accept
        // view they are never created.
        if (t is null || progress is null || numbers is null) return;
        progress.Value = t.Fraction;
        // A stall counts only while receiving. A paused transfer shows grey even if it is listed
        // in Stalled.
        var stalled = t.state == InState.receiving && model.Stalled.Contains(t.id);
        // the bar takes the colour of what's happening: paused is grey, stalled is red
        progress.Foreground = stalled ? Kit.Red
            : t.state == InState.paused ? Kit.Faint
            : Kit.Accent;
        var line = new List<string> { $"{Format.Percent(t.Fraction)} · {Format.Bytes(t.receivedBytes)} of {Format.Bytes(t.WantedBytes)}" };
        // skipped is set only for a partial download, so only a partial download shows the file
        // count.
        if (t.skipped != null) line.Add($"{t.WantedDone} of {t.WantedCount} files");   // a partial copy says how many
        if (stalled)
        {
            line.Add("0 MB/s being shared");
        }
        else if (t.state == InState.receiving && model.Receiver.Readouts.TryGetValue(t.id, out var r))
        {
            // The speed readout is used only while receiving. Other states show just percent and
            // bytes.
            if (r.Text is { } text) line.Add(text);
        }
        numbers.Text = string.Join("  ·  ", line);
        numbers.Foreground = stalled ? Kit.Red : Kit.Secondary;
    }
}
