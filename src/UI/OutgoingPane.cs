/*
 * Shows one outgoing transfer, found by its id in the sender's list, as a detail pane. The pane
 * has a header, the sender's message, a card for the cloud copy's state, share buttons, pause and
 * resume controls and the file list. Signature gives a string of the fields that shape the layout.
 * Build creates the controls and stores the progress bar and two text blocks in fields. Update
 * later writes live progress into those three controls, so it does nothing until Build has run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Fenroria.UI;

public sealed class OutgoingPane : Pane
{
    readonly AppModel model;
    readonly MainWindow window;
    readonly Guid id;
    ProgressBar progress;
    TextBlock status, numbers;

    public OutgoingPane(AppModel model, MainWindow window, Guid id)
    { this.model = model; this.window = window; this.id = id; }

    /// <summary>
    /// Searches model.Sender.Transfers on every access rather than caching, so it returns null once
    /// the transfer is removed; each method therefore reads it once into a local and checks for
    /// null.
    /// </summary>
    OutgoingTransfer T => model.Sender.Transfers.FirstOrDefault(t => t.id == id);

    /// <summary>
    /// A removed transfer gives "gone". Otherwise the string combines the fields that choose which
    /// cards Build shows, and the recipients its header names.
    /// </summary>
    protected override string Signature()
    {
        var t = T;
        return t == null
            ? "gone"
            : $"{t.state}{t.paused}{t.notice}{t.dropDelivered}{t.receiverName}{string.Join(",", t.recipients)}{t.cloud?.Ready}{t.cloud?.deleted}{t.cloud?.problem}{model.IsUploading(t.id)}";
    }

    protected override Control Build()
    {
        var t = T;
        if (t == null)
            return new TextBlock();

        var stack = new StackPanel { Spacing = 16, Margin = new Thickness(28, 22), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };

        // The drop name takes priority, then the joined recipients, then a generic phrase; for
        // example, recipients ["Ana", "Bo"] with no drop name give "Ana, Bo".
        var who = t.dropName != null
            ? t.dropName + "’s receiving link"
            : t.recipients.Count > 0 ? string.Join(", ", t.recipients) : "anyone with the link";

        stack.Children.Add(Pane.WithTrash(
            Kit.Column(4,
                Kit.Text(t.project, 22, FontWeight.SemiBold),
                Kit.Text(
                    $"To {who} · {t.files.Count} file{(t.files.Count == 1 ? "" : "s")}, {Format.Bytes(t.TotalBytes)} · {t.created.ToLocalTime():MMM d, h:mm tt}",
                    13, FontWeight.Normal, Kit.Secondary)),
            "Remove from Fenroria (the link stops working)",
            () => model.DeleteOutgoing(id)));

        if (t.details.Length > 0)
            stack.Children.Add(Kit.Message("Your message", t.details));

        var cloud = t.cloud;

        // The branches are checked in order and at most one status card is added: deleted copy,
        // then uploaded and hosted, then uploaded, then still uploading unless cancelled. The
        // problem warning below is added after whichever branch ran.
        if (cloud != null)
        {
            var place = cloud.Place;

            if (cloud.deleted == true)
            {
                stack.Children.Add(Kit.Card(Kit.Text(
                    $"The copy on {place} has been deleted. The link still works while this PC is on.",
                    13, FontWeight.Normal, Kit.Secondary, wrap: true), 14));
            }
            else if (cloud.Ready && cloud.hostedBy != null)
            {
                stack.Children.Add(Kit.Card(Kit.Text(
                    t.state == OutState.done
                        ? $"✓ Uploaded to {place}, and they have it."
                        : $"✓ Uploaded to {place}. Their Fenroria takes it from there when it’s on; this PC can be off.",
                    13.5, FontWeight.Medium, Kit.Green, wrap: true), 14));
            }
            else if (cloud.Ready)
            {
                // When Expires returns no value, the card omits the "until" date.
                var until = cloud.Expires(CloudPrefs.KeepDays);
                var stays = until.HasValue
                    ? $" until {until.Value.ToLocalTime():MMM d, h:mm tt}"
                    : "";

                stack.Children.Add(Kit.Card(Kit.Column(8,
                    Kit.Text($"✓ On {place}{stays}. They can download it while this PC is off.",
                        13.5, FontWeight.Medium, Kit.Green, wrap: true),
                    Kit.Button($"Delete from {place}",
                        () => model.DeleteCloudCopy(id, false))), 14));
            }
            else if (t.state != OutState.cancelled)
            {
                var uploading = cloud.hostedBy != null
                    ? $"Uploading to {place}. They get it when it’s done."
                    : $"Uploading to {place}. The link goes out when it’s done.";

                var row = Kit.Column(8, Kit.Text(uploading, 13.5, FontWeight.SemiBold));
                var line = Kit.Row(8);

                if (cloud.problem != null)
                {
                    line.Children.Add(Kit.Button("Try Again", () =>
                    {
                        // Clears the recorded failure for this id before restarting the upload,
                        // then calls Changed.
                        model.CloudFailedAt.Remove(id);
                        model.StartCloudUpload(id);
                        model.Changed();
                    }));
                }

                var peerToPeer = Kit.Button("Send Peer to Peer Instead",
                    () => model.SendPeerToPeerInstead(id));

                ToolTip.SetTip(peerToPeer,
                    "Stop uploading, delete what went up, and send it straight from this PC (it has to stay on).");

                line.Children.Add(peerToPeer);
                row.Children.Add(line);
                stack.Children.Add(Kit.Card(row, 14));
            }

            if (cloud.problem != null)
                stack.Children.Add(Kit.Warn(cloud.problem));
        }

        // Hides the link and share card for a cancelled transfer and while a cloud upload is still
        // pending (cloud present, not Ready, not deleted). A deleted cloud copy shows it again,
        // matching the text that the link still works.
        if (t.state != OutState.cancelled && !(t.cloud != null && !t.cloud.Ready && t.cloud.deleted != true))
        {
            var buttons = Kit.ShareButtons(
                () => model.CopyLink(t),
                () => model.ComposeEmail(t),
                () => model.CopyMessage(t),
                "Copy Message",
                size: 44,
                push: () => Dialogs.Push(window, t.project, t.recipients.ToList(), list => model.Push(t.id, list)));

            stack.Children.Add(Kit.Card(
                Kit.Row(36, Kit.CodeBadge(t.linkID), buttons), 14));
        }

        if (t.notice != null)
            stack.Children.Add(Kit.Warn(t.notice));

        // Reassigned on every Build, so Update always writes to the controls of the latest build.
        status = Kit.Text("", 13.5, FontWeight.Medium);
        numbers = Kit.Text("", 12.5, FontWeight.Normal, Kit.Secondary);
        progress = Kit.Progress(t.Fraction);

        stack.Children.Add(Kit.Column(6, status, progress, numbers));

        var actions = Kit.Row(8);
        // Pause or Resume appears only while the transfer is neither done nor cancelled; Resume
        // shows only when paused is true.
        if (t.state is not (OutState.done or OutState.cancelled))
        {
            if (t.paused == true)
                actions.Children.Add(Kit.Button("Resume", () =>
                {
                    // Resuming also calls Links.Deliver for this id, and both Pause and Resume
                    // save the model afterwards.
                    model.Sender.Resume(id);
                    model.Links.Deliver(id);
                    model.Save();
                },
                    false, "M8,5.14V19.14L19,12.14L8,5.14Z"));
            else
                actions.Children.Add(Kit.Button("Pause", () => { model.Sender.Pause(id); model.Save(); },
                    false, "M14,19H18V5H14M6,19H10V5H6V19Z"));
        }
        actions.Children.Add(Kit.Button("Delete", () => model.DeleteOutgoing(id),
            false, "M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19M8,9H16V19H8V9M15.5,4L14.5,3H9.5L8.5,4H5V6H19V4H15.5Z"));
        stack.Children.Add(actions);
        stack.Children.Add(Kit.Caption("Files, in sending order"));
        stack.Children.Add(Pane.FileList(t.files));
        return stack;
    }

    protected override void Update()
    {
        var t = T;
        // Returns early when the transfer is gone or Build has not yet created the controls.
        if (t == null || progress == null || status == null || numbers == null)
            return;

        // A transfer counts as active only when it is the sender's Active transfer and its state
        // is sending; its live fraction falls back to the stored Fraction when ActiveFraction is
        // null.
        var active = model.Sender.Active?.TransferID == t.id && t.state == OutState.sending;
        var fraction = active ? (model.Sender.ActiveFraction ?? t.Fraction) : t.Fraction;

        // While a cloud upload is pending and the transfer is not cancelled, the bar shows upload
        // progress instead of the sending fraction, and the method returns before the peer-to-peer
        // readout.
        if (t.cloud is { Ready: false, deleted: not true } c && t.state != OutState.cancelled)
        {
            // Zero total bytes gives 0 and avoids dividing by zero; 50 uploaded of 200 gives 0.25.
            var part = t.TotalBytes > 0 ? (double)c.uploadedBytes / t.TotalBytes : 0;

            progress.Value = part;
            progress.Foreground = c.problem != null ? Kit.Red : Kit.Accent;
            status.Text = model.OutgoingStatus(t);
            status.Foreground = Kit.Primary;

            // A problem, or no CloudSpeed entry for this id, gives a rate of 0, which leaves out
            // the speed and time-left suffix.
            var rate = c.problem == null ? model.CloudSpeed.GetValueOrDefault(t.id) : 0;

            var speed = rate > 0
                ? " · " + Format.Rate(rate) + (Format.Eta(t.TotalBytes - c.uploadedBytes, rate) is { } left ? " · " + left : "")
                : "";

            numbers.Text = $"{Format.Percent(part)} · {Format.Bytes(c.uploadedBytes)} of {Format.Bytes(t.TotalBytes)} uploaded{speed}";
            return;
        }

        progress.Value = fraction;
        // A stall only counts for the active transfer; it turns the bar red and replaces the
        // status text.
        var stalled = active && model.Stalled.Contains(t.id);
        progress.Foreground = stalled ? Kit.Red : Kit.Accent;
        status.Text = stalled ? "0 MB/s being shared" : model.OutgoingStatus(t);
        status.Foreground = stalled ? Kit.Red : Kit.Primary;

        var bits = new List<string>
        {
            $"{Format.Percent(fraction)} · {Format.Bytes((long)(t.TotalBytes * fraction))} of {Format.Bytes(t.TotalBytes)}"
        };

        if (active && model.Sender.Readout?.Text is { } readout)
            bits.Add(readout);

        // The count of waiting transfers is shown only on the active transfer's pane.
        var waiting = model.Sender.Waiting.Count;
        if (active && waiting > 0)
            bits.Add($"{waiting} waiting");

        // Adds the completion time when completed has a value.
        if (t.completed is { } completed)
            bits.Add($"finished {completed.ToLocalTime():MMM d, h:mm tt}");

        numbers.Text = string.Join("  ·  ", bits);
    }
}
