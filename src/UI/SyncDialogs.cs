/*
 * Builds the “Sync Folder” dialog and the pane that shows one synced folder afterwards. The dialog
 * gathers a folder, a read-only or read-write mode, the sender’s name and company, and recipient
 * emails. Its Share button checks them, creates the share through model.Syncer, saves and
 * publishes it, and may then open a pre-written email. SyncPane keeps only the share’s id and
 * looks the share up on every use. Build lays out the controls for the share’s role and state,
 * Update fills in live status text and progress, and Signature returns a string of the fields the
 * built layout depends on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Fenroria.UI;

/// <summary>
/// "Sync Folder…": keep a folder in step with someone else's computer. You pick the folder and who gets it,
/// we publish a link (so the other side can collect it) and email them that link so they can pick it up.
/// </summary>
public static class SyncDialogs
{
    /// <summary>
    /// Every piece of form state is a local captured by the handlers, so each call gets a fresh
    /// form. ShowDialog is not awaited, so Create returns as soon as the window is shown.
    /// </summary>
    public static void Create(Window owner, AppModel model)
    {
        var w = new Window
            { Title = "Sync Folder", Width = 580, CanResize = false, Background = Kit.WindowBack,
              WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = new WindowIcon(Kit.AppIcon()),
              ShowInTaskbar = false, SizeToContent = SizeToContent.Height };

        // Stays null until the picker returns a folder with a local path, and the Share handler
        // stops while it is null.
        string? folder = null;
        var folderText = Kit.Text("None chosen", 13, FontWeight.Normal, Kit.Secondary, false);
        folderText.TextTrimming = TextTrimming.CharacterEllipsis; folderText.VerticalAlignment = VerticalAlignment.Center;
        // Declared first as null so the button’s own click handler can relabel it to “Change…”;
        // share and stop use the same pattern.
        Button? choose = null;
        choose = Kit.Button("Choose…", async () =>
        {
            var sp = w.StorageProvider;
            // A cancelled picker gives an empty list, so FirstOrDefault is null and nothing
            // changes; a picked item without a local path is ignored too.
            var f = (await sp.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Sync This Folder" })).FirstOrDefault();
            if (f?.TryGetLocalPath() is { } p) { folder = p; folderText.Text = p; folderText.Foreground = Kit.Primary; choose!.Content = "Change…"; }
        });

        var readOnly = new RadioButton { Content = "Read only", IsChecked = true, GroupName = "mode" };
        var readWrite = new RadioButton { Content = "Read & Write", GroupName = "mode" };
        var modeNote = Kit.Text("", 12, FontWeight.Normal, Kit.Secondary, true);
        // Only readOnly’s change event is wired below, which is enough because both buttons share
        // the “mode” group, so switching either one also flips readOnly.
        void ShowMode() => modeNote.Text = readWrite.IsChecked == true
            ? "Changes on either computer go to the other. If both change the same file, the older copy is kept alongside as “(conflict…)”."
            : "They get your files and every change you make. Their changes stay on their computer.";
        readOnly.IsCheckedChanged += (_, _) => ShowMode();
        // Called once here so the note is filled before the user clicks anything.
        ShowMode();

        var name = new TextBox { Watermark = "Your full name", Text = model.DisplayName };
        // Prefilled with the first remembered company, or empty when none is remembered.
        var company = new TextBox { Watermark = "Company", Text = Recents.List(Recents.Field.company).FirstOrDefault() ?? "" };
        var to = new TextBox { Watermark = "Their email" };
        var linkOnly = new CheckBox { Content = "Just make a link (no email)" };
        var emailField = Kit.EmailField(to, w);
        // Hiding the field leaves any typed text in place, but it is not read when linkOnly is
        // ticked, because the email list is then empty.
        linkOnly.IsCheckedChanged += (_, _) => emailField.IsVisible = linkOnly.IsChecked != true;
        var problem = Kit.Text("", 12.5, FontWeight.Medium, Kit.Red, true);

        Button? share = null;
        share = Kit.Button("Share Folder", async () =>
        {
            // Checks run in order (signed in, folder, name, emails), and each failure shows one
            // message and returns before anything is recorded or created.
            problem.Text = "";
            if (!model.Account.IsVerified) { problem.Text = "Sign in first to share a folder."; return; }
            if (folder == null) { problem.Text = "Choose a folder to sync."; return; }
            var yourName = name.Text?.Trim() ?? "";
            if (yourName.Length == 0) { problem.Text = "Add your name."; return; }
            var justLink = linkOnly.IsChecked == true;
            var emails = justLink ? new List<string>() : SplitEmails(to.Text);
            if (!justLink && (emails.Count == 0 || emails.Any(e => !ContactBook.Valid(e))))
            { problem.Text = "Add their email address (or tick “Just make a link”)."; return; }

            // Disabled before the awaits so a second click can’t create a duplicate share; it is
            // re-enabled only when publishing fails, and otherwise the window closes.
            share!.IsEnabled = false;
            var comp = company.Text?.Trim() ?? "";
            // Recents are written before publishing, so they are kept even if publishing then
            // fails; an empty company is still passed to Recents.Add.
            Recents.Add(yourName, Recents.Field.name);
            Recents.Add(comp, Recents.Field.company);
            foreach (var e in emails) { Recents.Add(e, Recents.Field.email); ContactBook.Note(e); }

            // The share is created and saved before publishing; if Publish returns an error
            // string, the share is removed again by its id.
            var sync = model.Syncer.Create(folder, readWrite.IsChecked == true, yourName, comp, emails);
            model.Save();
            var error = await model.Publish(sync);
            if (error != null)
            {
                problem.Text = "Couldn’t make the link: " + error;
                model.Syncer.Remove(sync.id); share.IsEnabled = true; return;
            }
            // Reached only after a successful publish: post to inboxes, select the new share’s
            // pane, then close the dialog.
            await model.PostToInboxes(sync);
            model.Select(AppModel.PaneKind.Sync, sync.id);
            w.Close();

            if (!justLink)
            {
                // Open a compose window with the message already written.
                var body = model.SyncBody(sync);
                // The subject is built from the share’s host name and folder name, and the
                // recipients are the same list that was validated above.
                AppModel.Compose(emails, sync.hostName + " shared the folder " + sync.name + " with you", body);
            }
        }, true);

        // Label · control rows.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("100,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        // Puts the label in column 0 and the control in column 1 of row r. The label’s top margin
        // of 6 offsets it against the control, and both get a bottom gap of 10.
        void Add(int r, string label, Control c)
        {
            var l = Kit.Text(label, 13, FontWeight.Normal, Kit.Secondary); l.Margin = new Thickness(0, 6, 0, 10);
            Grid.SetRow(l, r); grid.Children.Add(l);
            c.Margin = new Thickness(0, 0, 0, 10); Grid.SetRow(c, r); Grid.SetColumn(c, 1); grid.Children.Add(c);
        }
        // Three columns: icon, path text stretching in the middle (trimmed with an ellipsis), and
        // the Choose button at the end.
        var folderRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var folderIcon = Kit.Icon("M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z", 15, Kit.Secondary); folderIcon.Margin = new Thickness(0, 0, 8, 0);
        folderRow.Children.Add(folderIcon);
        Grid.SetColumn(folderText, 1); folderRow.Children.Add(folderText);
        Grid.SetColumn(choose!, 2); folderRow.Children.Add(choose!);
        Add(0, "Folder", folderRow);
        Add(1, "They can", Kit.Column(4, Kit.Row(16, readOnly, readWrite), modeNote));
        var nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
        nameRow.Children.Add(name); Grid.SetColumn(company, 2); nameRow.Children.Add(company);
        Add(2, "From", nameRow);
        Add(3, "To", Kit.Column(6, linkOnly, emailField));

        var panel = Kit.Column(14,
            Kit.Row(10, Kit.Icon("M12,18A6,6 0 0,1 6,12C6,11 6.25,10.03 6.7,9.2L5.24,7.74C4.46,8.97 4,10.43 4,12A8,8 0 0,0 12,20V23L16,19L12,15M12,4V1L8,5L12,9V6A6,6 0 0,1 18,12C18,13 17.75,13.97 17.3,14.8L18.76,16.26C19.54,15.03 20,13.57 20,12A8,8 0 0,0 12,4Z", 26, Kit.Accent),
                Kit.Column(2, Kit.Text("Sync Folder", 17, FontWeight.SemiBold), Kit.Text("Keeps a folder in step with someone else’s computer, Mac or PC, straight between the two.", 12.5, FontWeight.Normal, Kit.Secondary))),
            grid, problem, Kit.Row(8, share!, Kit.Button("Cancel", () => w.Close())));
        // Sign-in state is read only once, when the dialog opens. Index 1 puts the warning
        // directly under the header row.
        if (!model.Account.IsVerified) panel.Children.Insert(1, Kit.Warn("Sign in first (Settings ▸ Account) to share a folder."));
        panel.Margin = new Thickness(22);
        w.Content = panel;
        w.ShowDialog(owner);
    }

    static List<string> SplitEmails(string? s) =>
        (s ?? "").Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).ToList();
}

/// <summary>The pane showing one folder that's synced with someone.</summary>
public sealed class SyncPane : Pane
{
    /// <summary>
    /// The pane keeps only the id; the share itself is looked up through S every time, so a removed
    /// share shows up as null.
    /// </summary>
    readonly AppModel model;
    readonly MainWindow window;
    readonly Guid id;
    /// <summary>
    /// Set only by Build’s status branch; Update does nothing while they are null, as for an offer
    /// that has not been accepted yet.
    /// </summary>
    TextBlock? status, numbers;
    ProgressBar? progress;
    /// <summary>
    /// Per-pane choice of where an incoming folder goes; it starts at Prefs.ReceiveFolder and is
    /// changed by the Change… picker.
    /// </summary>
    string saveIn = Prefs.ReceiveFolder;

    public SyncPane(AppModel model, MainWindow window, Guid id) { this.model = model; this.window = window; this.id = id; }

    SyncShare? S => model.Syncer.Shares.FirstOrDefault(s => s.id == id);

    protected override string Signature()
    {
        // Concatenates every field the layout depends on, including Busy and saveIn, so a change
        // to any of them changes the string. A null peerName adds nothing, and a removed share
        // gives "gone".
        var s = S; if (s == null) return "gone";
        return $"{s.accepted}{s.paused}{s.peerName}{s.folder}{s.name}{s.readWrite}{model.Syncer.StatusFor(id).Busy}{saveIn}";
    }

    protected override Control Build()
    {
        var s = S;
        // An empty placeholder is returned when the share no longer exists.
        if (s == null) return new TextBlock();

        var root = new StackPanel { Spacing = 16, Margin = new Thickness(28, 22), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Center };

        var who = s.role == SyncRole.host
            ? s.peerName != null ? "Linked with " + s.peerName : (s.recipients.Count == 0 ? "Not linked yet" : "Sent to " + string.Join(", ", s.recipients))
            : "From " + s.hostName + (string.IsNullOrEmpty(s.company) ? "" : ", " + s.company);
        root.Children.Add(Kit.Column(4,
            Kit.Row(10, Kit.Icon("M12,18A6,6 0 0,1 6,12C6,11 6.25,10.03 6.7,9.2L5.24,7.74C4.46,8.97 4,10.43 4,12A8,8 0 0,0 12,20V23L16,19L12,15M12,4V1L8,5L12,9V6A6,6 0 0,1 18,12C18,13 17.75,13.97 17.3,14.8L18.76,16.26C19.54,15.03 20,13.57 20,12A8,8 0 0,0 12,4Z", 22, Kit.Accent), Kit.Text(s.name, 22, FontWeight.SemiBold)),
            Kit.Text(s.ModeText, 13, FontWeight.Normal, Kit.Secondary),
            Kit.Row(6, Kit.Icon("M12,4A4,4 0 0,1 16,8A4,4 0 0,1 12,12A4,4 0 0,1 8,8A4,4 0 0,1 12,4M12,14C16.42,14 20,15.79 20,18V20H4V18C4,15.79 7.58,14 12,14Z", 14, Kit.Secondary), Kit.Text(who, 13))));

        // A folder is waiting for this computer to say where it should go.
        if (s.role == SyncRole.guest && !s.accepted)
        {
            var where = Kit.Text(saveIn, 12.5, FontWeight.Normal, Kit.Secondary);
            var changeIn = Kit.Button("Change…", async () =>
            {
                var f = (await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Put the synced folder in" })).FirstOrDefault();
                // saveIn is part of Signature, so picking a new folder changes the signature as
                // well as the text shown.
                if (f?.TryGetLocalPath() is { } p) { saveIn = p; Refresh(); }
            });
            root.Children.Add(Kit.Card(Kit.Column(10,
                Kit.Text($"{s.hostName} wants to keep the folder “{s.name}” in sync with this computer ({(s.readWrite ? "read & write" : "read only")}).", 13.5, FontWeight.Normal, null, true),
                Kit.Row(8, Kit.Text("Put it in:", 13), Kit.Icon("M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z", 14, Kit.Secondary), where, changeIn),
                Kit.Text("A folder named “" + s.name + "” is made there.", 12, FontWeight.Normal, Kit.Secondary),
                Kit.Row(8,
                    Kit.Button("Accept", () => { model.Syncer.Accept(id, saveIn); Refresh(); }, true),
                    Kit.Button("Decline", () => { model.Syncer.Remove(id); model.Select(AppModel.PaneKind.NewTransfer); })))));
        }
        else
        {
            // This branch covers host shares and accepted guest shares; the controls are kept in
            // fields so Update can change them in place.
            status = Kit.Text("", 14, FontWeight.SemiBold);
            numbers = Kit.Text("", 12.5, FontWeight.Normal, Kit.Secondary);
            progress = Kit.Progress(0, false);
            var statusCard = Kit.Column(8, status, progress, numbers);
            if (s.folder != null) statusCard.Children.Add(Kit.Text(s.folder, 12, FontWeight.Normal, Kit.Secondary));
            statusCard.Children.Add(Kit.Text("Syncs while Fenroria is open on both computers. Changes made while one is off catch up when both are back.", 12, FontWeight.Normal, Kit.Secondary, true));
            root.Children.Add(Kit.Card(statusCard));
        }

        // On your computer: the code they use to accept, with buttons to copy the link, email it or copy the message.
        if (s.role == SyncRole.host && s.linkID is { } linkID && !s.paused)
        {
            // Shown only to a host whose share has a link id and is not paused. The copy actions
            // do nothing when CopyHandler is null.
            var shareButtons = Kit.ShareButtons(
                () => model.CopyHandler?.Invoke(Links.WebURL(linkID)),
                () => AppModel.Compose(s.recipients, s.hostName + " shared the folder " + s.name + " with you", model.SyncBody(s)),
                () => model.CopyHandler?.Invoke(model.SyncBody(s)), label: "Copy Message", size: 44);
            root.Children.Add(Kit.Card(Kit.Row(36, Kit.CodeBadge(linkID, "Their code"), shareButtons)));
        }

        var actions = Kit.Row(8);
        // Only offered when the share has a local folder; the label follows the operating system.
        if (s.folder != null) actions.Children.Add(Kit.Button(OperatingSystem.IsWindows() ? "Show in Explorer" : "Show in Finder", () => AppModel.Reveal(s.folder), false, "M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z"));
        // Pause and resume apply only to accepted shares, so a pending offer gets neither.
        if (s.accepted)
        {
            if (s.paused) actions.Children.Add(Kit.Button("Resume Syncing", () => model.Syncer.Resume(id), false, "M8,5.14V19.14L19,12.14L8,5.14Z"));
            else actions.Children.Add(Kit.Button("Pause", () => model.Syncer.Pause(id), false, "M14,19H18V5H14M6,19H10V5H6V19Z"));
        }
        Button? stop = null;
        stop = Kit.Button("Stop Syncing", () =>
        {
            // A two-click confirm. The first click sets Tag to true and changes the label, and the
            // delayed callback clears both again. A second click before that removes the share and
            // switches to the NewTransfer pane.
            if (stop!.Tag is not true)
            {
                stop!.Tag = true; stop!.Content = "Click again to stop (files stay on both computers)";
                MainThread.After(4, () => { stop!.Tag = null; stop!.Content = "Stop Syncing"; });
            }
            else { model.Syncer.Remove(id); model.Select(AppModel.PaneKind.NewTransfer); }
        }, false, "M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19M8,9H16V19H8V9M15.5,4L14.5,3H9.5L8.5,4H5V6H19V4H15.5Z");
        actions.Children.Add(stop);
        root.Children.Add(actions);
        return root;
    }

    protected override void Update()
    {
        // Returns early until Build has created the status controls.
        if (status == null || progress == null || numbers == null) return;
        var live = model.Syncer.StatusFor(id);
        // An empty status text is shown as “Starting…”.
        status.Text = live.Text.Length == 0 ? "Starting…" : live.Text;
        // Green only when connected and idle; otherwise the primary colour is used.
        status.Foreground = live.Connected && !live.Busy ? Kit.Green : Kit.Primary;
        progress.IsVisible = live.Busy && live.Fraction != null;
        progress.Value = live.Fraction ?? 0;
        var parts = new List<string>();
        // With Busy set, a Fraction of 0.5 and 1 pending file, this adds Format.Percent(0.5)
        // followed by “· 1 file to go”; any other count gets “files”.
        if (live.Busy && live.Fraction is { } f) parts.Add($"{Format.Percent(f)} · {live.PendingFiles} file{(live.PendingFiles == 1 ? "" : "s")} to go");
        if (live.Busy && live.Readout?.Text is { } r) parts.Add(r);
        // Parts are joined with a spaced dot, and the line is hidden when there are none.
        numbers.Text = string.Join("  ·  ", parts);
        numbers.IsVisible = parts.Count > 0;
    }
}
