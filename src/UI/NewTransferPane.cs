/*
 * Builds the form for starting a new outgoing transfer: sender name, company, project, an optional
 * message, recipients and a list of files, plus a choice between sending peer to peer or through a
 * connected Google Drive or Dropbox account. Build lays out the controls, Update recomputes
 * enabled states, highlights and hint texts from the current files, sign-in state and chosen
 * method, and UpdateFiles redraws the file list and then calls Update. Long-lived controls such as
 * the text boxes, the file rows and the hint blocks are created once and moved into each new
 * layout. When the model holds a drop target, sending goes to its owner, optionally uploading
 * first to that owner's cloud. Send turns the form into a transfer through model.Sender.Create,
 * then either starts a cloud upload or publishes a link, and clears the form on success.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fenroria.UI;

/// <summary>
/// Form state lives in fields so that it survives each rebuild of the layout; only the containers
/// created inside Build are replaced.
/// </summary>
public sealed class NewTransferPane : Pane
{
    /// <summary>
    /// Decides what happens once the transfer exists: Copy, Email, Message and Push come from the
    /// share buttons, and Drop comes from the single Send button. With a cloud upload, the choice
    /// is stored as the upload's follow-up step.
    /// </summary>
    private enum Way { Copy, Email, Message, Push, Drop }

    /// <summary>
    /// Serves as the watermark of the project box and as the project name when that box is left
    /// blank.
    /// </summary>
    public const string DefaultProject = "Fenroria Package Delivery";

    /// <summary>
    /// Caps the message: it is the text box's MaxLength, the counter's denominator and the length
    /// that Send cuts the trimmed message to.
    /// </summary>
    public const int MessageLimit = 1000;

    private readonly AppModel model;

    private readonly MainWindow window;

    /// <summary>
    /// The cloud of the drop target's owner to upload through. It is null unless the hosted
    /// checkbox is on and a drop target exists, and also null when FromCode yields no provider for
    /// the target's code.
    /// </summary>
    private CloudProvider? HostedProvider =>
        hostedOn && model.DropTarget is { } target ? CloudProviders.FromCode(target.Payload.r) : null;

    /// <summary>
    /// The sender's own cloud account to upload to, or null for peer to peer. With
    /// CloudPrefs.TestDir set, any chosen method resolves to the test account without checking a
    /// connection. Otherwise the chosen provider must be connected, so a remembered Dropbox choice
    /// with Dropbox disconnected falls back to null.
    /// </summary>
    private CloudAccount? CloudAccount =>
        CloudPrefs.TestDir != null
            ? (method == null ? null : model.Clouds.Test)
            : method is { } p && model.Clouds.Account(p).IsConnected ? model.Clouds.Account(p) : null;

    private bool UseCloud => CloudAccount != null;

    /// <summary>
    /// The company from the saved preferences, trimmed; it is empty when none is stored.
    /// </summary>
    public static string ProfileCompany => Prefs.Get("company")?.Trim() ?? "";

    private readonly TextBox name;

    private readonly TextBox company;

    private readonly TextBox project;

    private readonly TextBox details;

    /// <summary>
    /// Assigned in Build; it is null until the first build, which is why UpdateFiles checks it.
    /// </summary>
    private Border zoneBox = null!;

    private TextBlock zoneHint = null!;

    private readonly TextBlock messageCount;

    private readonly TextBox recipients;

    /// <summary>
    /// The files queued for this transfer, in send order. The list is kept across rebuilds and
    /// deduplicated by Path in Add.
    /// </summary>
    private readonly List<PickedFile> files = [];

    /// <summary>
    /// Reused by every build, so Build detaches it from the previous ScrollViewer before placing it
    /// in a new one.
    /// </summary>
    private readonly StackPanel fileRows = new() { Spacing = 0 };

    private readonly TextBlock totals = Kit.Text("", 12.5, color: Kit.Secondary);

    private readonly TextBlock problem = Kit.Text("", 12.5, FontWeight.Medium, Kit.Red, true);

    private Button send = null!;

    private readonly Control ways;

    private readonly TextBlock sendHint = Kit.Text("", 12, FontWeight.Normal, Kit.Secondary, true);

    private readonly TextBlock methodNote = Kit.Text("", 12, FontWeight.Normal, Kit.Secondary, true);

    /// <summary>
    /// Filled by MethodButton during Build and cleared at the start of each build, so Update only
    /// restyles buttons that are on screen.
    /// </summary>
    private readonly List<(CloudProvider? Id, Button Button)> methodButtons = [];

    /// <summary>
    /// Starts from the remembered choice; null means peer to peer.
    /// </summary>
    private CloudProvider? method = CloudPrefs.Method;

    /// <summary>
    /// True while Send runs. Update then disables sending, so a second click can't start another
    /// transfer.
    /// </summary>
    private bool working;

    private bool countWired;

    /// <summary>
    /// Whether to upload through the drop target owner's cloud. It is on by default and kept across
    /// rebuilds, so the checkbox keeps its state.
    /// </summary>
    private bool hostedOn = true;

    public NewTransferPane(AppModel model, MainWindow window)
    {
        this.model = model;
        this.window = window;

        name = Field("Your full name");
        // Prefers the account name, then the most recently used name. The company below follows
        // the same order, using the profile company first.
        name.Text = model.Account.Name.Length > 0
            ? model.Account.Name
            : Recents.List(Recents.Field.name).FirstOrDefault() ?? "";

        company = Field("Company");
        company.Text = ProfileCompany.Length > 0
            ? ProfileCompany
            : Recents.List(Recents.Field.company).FirstOrDefault() ?? "";

        project = Field(DefaultProject);

        details = new TextBox
        {
            Watermark = "Message to the receiver (optional)",
            MinWidth = 200,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxLength = MessageLimit,
            MinHeight = 52,
            MaxHeight = 130,
        };

        messageCount = Kit.Text("", 11.5, color: Kit.Secondary);

        recipients = Field("Their email (optional; several: separate with commas)");

        // The default button used before any drop target; Build replaces it with one that names
        // the target's owner.
        send = Kit.Button("Send", () => Send(Way.Drop), true, "M13,20H11V8L5.5,13.5L4.08,12.08L12,4.16L19.92,12.08L18.5,13.5L13,8V20Z");
        // Each share button calls Send with its own Way, so all of them go through the same
        // validation and dispatch.
        ways = Kit.ShareButtons(
            () => Send(Way.Copy),
            () => Send(Way.Email),
            () => Send(Way.Message),
            "Copy Message",
            push: () => Send(Way.Push));
    }

    /// <summary>
    /// A change in sign-in stage, drop target or its cloud, cloud connections, the resolved cloud
    /// account or the hosted checkbox yields a different string.
    /// </summary>
    protected override string Signature() =>
        $"{model.Account.CurrentStage}{model.DropTarget?.Payload.t}{model.DropTarget?.Payload.r}" +
        $"{model.Clouds.Google.IsConnected}{model.Clouds.Dropbox.IsConnected}" +
        $"{CloudAccount?.Email}{hostedOn}";

    /// <summary>
    /// Makes one sending-method tile. Peer to peer (null) is always enabled, while a cloud tile is
    /// enabled only when its account is connected. Clicking records the choice both in the field
    /// and in CloudPrefs, then restyles the tiles through Update.
    /// </summary>
    private Button MethodButton(CloudProvider? p, string title, string icon)
    {
        var enabled = p is not { } id || model.Clouds.Account(id).IsConnected;
        var button = new Button
        {
            Width = 120,
            Height = 64,
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(10),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = enabled,
            Content = new StackPanel
            {
                Spacing = 5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { Kit.Icon(icon, 20), Kit.Text(title, 13, FontWeight.SemiBold) },
            },
        };
        ((StackPanel)button.Content).Children[0].HorizontalAlignment = HorizontalAlignment.Center;
        ((StackPanel)button.Content).Children[1].HorizontalAlignment = HorizontalAlignment.Center;
        ToolTip.SetTip(button, enabled
            ? (p == null ? "Straight from this PC to theirs" : $"Upload to your {title} first, so this PC can be off")
            : $"Connect {title} in Settings ▸ Cloud");
        button.Click += (_, _) =>
        {
            method = p;
            CloudPrefs.Method = p;
            Update();
        };
        methodButtons.Add((p, button));
        return button;
    }

    /// <summary>
    /// Lays out the whole pane from the current model state. Containers are new each time, but the
    /// long-lived fields are reused, each one detached from its old parent first because an
    /// Avalonia control can have only one parent. Ends with UpdateFiles, which also runs Update.
    /// </summary>
    protected override Control Build()
    {
        var stack = new StackPanel { Spacing = 14, Margin = new Thickness(28, 22), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };

        var logo = Kit.Logo(Branding.OwnData);
        var header = Kit.Row(12);
        if (logo != null)
            header.Children.Add(new Image { Source = logo, Height = 34, MaxWidth = 140, Stretch = Stretch.Uniform });
        header.Children.Add(Kit.Text("New Transfer", 22, FontWeight.SemiBold));
        // Centres the title text, which is the last child added.
        header.Children[^1].VerticalAlignment = VerticalAlignment.Center;
        // Drops the buttons from an earlier build before the three tiles below add themselves.
        methodButtons.Clear();
        var methods = Kit.Row(8,
            MethodButton(null, "Peer to Peer", "M21,9L17,5V8H10V10H17V13M7,11L3,15L7,19V16H14V14H7V11Z"),
            MethodButton(CloudProvider.google, "Google Drive", "M14,13V17H10V13H7L12,8L17,13M19.35,10.03C18.67,6.59 15.64,4 12,4C9.11,4 6.6,5.64 5.35,8.03C2.34,8.36 0,10.9 0,14A6,6 0 0,0 6,20H19A5,5 0 0,0 24,15C24,12.36 21.95,10.22 19.35,10.03Z"),
            MethodButton(CloudProvider.dropbox, "Dropbox", "M21,16.5C21,16.88 20.79,17.21 20.47,17.38L12.57,21.82C12.41,21.94 12.21,22 12,22C11.79,22 11.59,21.94 11.43,21.82L3.53,17.38C3.21,17.21 3,16.88 3,16.5V7.5C3,7.12 3.21,6.79 3.53,6.62L11.43,2.18C11.59,2.06 11.79,2 12,2C12.21,2 12.41,2.06 12.57,2.18L20.47,6.62C20.79,6.79 21,7.12 21,7.5V16.5M12,4.15L10.11,5.22L16,8.61L17.96,7.5L12,4.15M6.04,7.5L12,10.85L13.96,9.75L8.08,6.35L6.04,7.5M5,15.91L11,19.29V12.58L5,9.21V15.91M19,15.91V9.21L13,12.58V19.29L19,15.91Z"));
        var header2 = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header2.Children.Add(header);
        Grid.SetColumn(methods, 1);
        header2.Children.Add(methods);
        header.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(header2);

        if (model.DropTarget is { } target)
        {
            var title = target.BoxTitle.Length == 0
                ? $"Sending to {target.OwnerName}"
                : $"Sending to {target.OwnerName} · {target.BoxTitle}";
            // Clearing the target sets it to null and tells the model it changed, switching the
            // pane back to normal sending.
            var clear = Kit.IconButton("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z", "Send normally instead", () =>
            {
                model.DropTarget = null;
                model.Changed();
            }, 13);
            var banner = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            banner.Children.Add(Kit.Row(8,
                Kit.Icon("M12,5A7,7 0 0,0 5,12H7A5,5 0 0,1 12,7V5M12,1A11,11 0 0,0 1,12H3A9,9 0 0,1 12,3V1M12,9A3,3 0 0,0 9,12A3,3 0 0,0 12,15A3,3 0 0,0 15,12A3,3 0 0,0 12,9Z", 16, Kit.Accent),
                Kit.Text(title, 13.5, FontWeight.SemiBold)));
            Grid.SetColumn(clear, 1);
            banner.Children.Add(clear);
            Control bannerContent = banner;

            // The checkbox appears only when the target's code maps to a known provider. It
            // toggles hostedOn, which HostedProvider and therefore Send read.
            if (CloudProviders.FromCode(target.Payload.r) is { } host)
            {
                var box = new CheckBox
                {
                    Content = $"Upload to {target.OwnerName}’s {CloudProviders.Title(host)} first",
                    IsChecked = hostedOn,
                    FontSize = 13,
                };
                ToolTip.SetTip(box, "You need no cloud account, and neither computer has to reach the other. Off: straight from this PC.");
                box.IsCheckedChanged += (_, _) =>
                {
                    hostedOn = box.IsChecked == true;
                    Update();
                };
                bannerContent = Kit.Column(6, banner, box);
            }
            stack.Children.Add(new Border
            {
                Background = Kit.SelectedRow,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8),
                Child = bannerContent,
            });
        }

        // Unverified accounts get a sign-in card, and Update also keeps sending disabled for them.
        // An account awaiting confirmation gets a check button and a sign-out button instead of
        // sign in.
        if (!model.Account.IsVerified)
        {
            stack.Children.Add(Kit.Card(Kit.Column(8,
                Kit.Text("Sign in to send", 15, FontWeight.SemiBold),
                Kit.Text("Sending needs a Fenroria account (the same accounts as Review and Fenroria for Mac). Receiving doesn’t.", 13, FontWeight.Normal, null, true),
                model.Account.CurrentStage == Account.Stage.AwaitingConfirmation
                    ? Kit.Row(8,
                        Kit.Button("Check Confirmation…", () => Dialogs.Account(window, model)),
                        Kit.Button("Sign Out", () =>
                        {
                            model.Account.SignOut();
                            model.Changed();
                        }, prominent: false))
                    : Kit.Row(8, Kit.Button("Sign In…", () => Dialogs.Account(window, model))))));
        }

        // Labels sit in a fixed 150-wide column and fields fill the rest. Row puts a label in
        // column 0 and the control in column 1 of the given row.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto") };
        void Row(int r, string label, Control c)
        {
            var header = Kit.Text(label, 13, color: Kit.Secondary);
            header.VerticalAlignment = VerticalAlignment.Center;
            header.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(header, r);
            grid.Children.Add(header);
            c.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(c, r);
            Grid.SetColumn(c, 1);
            grid.Children.Add(c);
        }
        // Refills a blank company from the profile on every build.
        if (string.IsNullOrWhiteSpace(company.Text)) company.Text = ProfileCompany;
        var names = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        var fromName = Kit.RecentField(name, Recents.Field.name);
        var fromCo = Kit.RecentField(company, Recents.Field.company);
        names.Children.Add(fromName);
        Grid.SetColumn(fromCo, 2);
        names.Children.Add(fromCo);
        Row(0, "From", names);
        // A drop target fixes the receiver, so the To row is left out and row 1 stays empty.
        if (model.DropTarget == null) Row(1, "To", Kit.EmailField(recipients, window));
        Row(2, "Project", Kit.RecentField(project, Recents.Field.project));
        messageCount.HorizontalAlignment = HorizontalAlignment.Right;
        // The counter appears only past 800 characters: 850 typed shows "850 of 1000", while 800
        // or fewer hides it.
        void UpdateCount()
        {
            var count = details.Text?.Length ?? 0;
            messageCount.Text = count > 800 ? $"{count} of {MessageLimit}" : "";
            messageCount.IsVisible = messageCount.Text.Length > 0;
        }
        // details lasts across rebuilds, so it is wired once.
        if (!countWired) { details.TextChanged += (_, _) => UpdateCount(); countWired = true; }
        UpdateCount();
        Row(3, "Message", Kit.Column(2, details, messageCount));
        stack.Children.Add(grid);

        zoneBox = new Border
        {
            BorderBrush = Kit.Faint,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10),
            Background = Kit.Panel,
            Padding = new Thickness(16),
            MinHeight = 120,
        };
        var pickFiles = Kit.Button("Add Files…", () => PickFiles(false), prominent: false);
        var pickFolder = Kit.Button("Add Folder…", () => PickFiles(true), prominent: false);
        var clearFiles = Kit.Button("Clear", () =>
        {
            files.Clear();
            UpdateFiles();
        }, prominent: false);
        zoneHint = Kit.Text("Drop files or folders here. They go in the order listed; folders keep their structure.", 12.5, FontWeight.Normal, Kit.Secondary, true);
        // fileRows is shared across builds, so it is taken out of the old ScrollViewer before the
        // new one adopts it.
        if (fileRows.Parent is ScrollViewer rowsOld) rowsOld.Content = null;
        zoneBox.Child = Kit.Column(10,
            zoneHint,
            Kit.Row(8, pickFiles, pickFolder, clearFiles),
            new ScrollViewer { Content = fileRows, MaxHeight = 200 },
            totals);
        DragDrop.SetAllowDrop(zoneBox, true);
        // Accepts a drag only when it carries files, and then shows a copy effect.
        zoneBox.AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None);
        zoneBox.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // Keeps only items that have a local path; any others are dropped without notice.
            var paths = (e.Data.GetFiles() ?? []).Select(f => f.TryGetLocalPath()).Where(p => p != null).Cast<string>().ToList();
            Add(paths!);
        });
        stack.Children.Add(zoneBox);

        // The method note, the problem text and the send hint are reused controls, moved from the
        // previous layout into this one.
        if (methodNote.Parent is Panel mnOldPanel) mnOldPanel.Children.Remove(methodNote);
        stack.Children.Add(methodNote);

        if (problem.Parent is Panel problemOld) problemOld.Children.Remove(problem);
        stack.Children.Add(problem);

        // With a drop target there is a single Send button; without one, the share buttons offer
        // the ways to send the link.
        if (model.DropTarget is { } target2)
        {
            send = Kit.Button($"Send to {target2.OwnerName}", () => Send(Way.Drop), true, "M13,20H11V8L5.5,13.5L4.08,12.08L12,4.16L19.92,12.08L18.5,13.5L13,8V20Z");
            if (sendHint.Parent is Panel p3) p3.Children.Remove(sendHint);
            stack.Children.Add(Kit.Row(10, send, sendHint));
        }
        else
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            if (sendHint.Parent is Panel p4) p4.Children.Remove(sendHint);
            row.Children.Add(Kit.Column(3, Kit.Text("Send it", 15, FontWeight.SemiBold), sendHint));
            row.Children[0].VerticalAlignment = VerticalAlignment.Center;
            if (ways.Parent is Panel p5) p5.Children.Remove(ways);
            Grid.SetColumn(ways, 1);
            row.Children.Add(ways);
            stack.Children.Add(Kit.Card(row));
        }

        UpdateFiles();
        return stack;
    }

    private static TextBox Field(string watermark) => new() { Watermark = watermark, MinWidth = 200 };

    /// <summary>
    /// Recomputes everything that depends on state without rebuilding the layout. Sending is ready
    /// only when no send is running, the account is verified, at least one file is queued and the
    /// total is no larger than SyncConstants.MaxTransferBytes.
    /// </summary>
    protected override void Update()
    {
        var ready = !working && model.Account.IsVerified && files.Count > 0 &&
                    files.Sum(f => f.Size) <= SyncConstants.MaxTransferBytes;
        send.IsEnabled = ready;
        ways.IsEnabled = ready;
        ways.Opacity = ready ? 1 : 0.45;
        foreach (var (id, button) in methodButtons)
        {
            // Disabled tiles never highlight. Peer to peer lights up whenever no cloud account
            // resolves, and a cloud tile lights up only when it is the chosen method and resolves.
            // A chosen but disconnected Dropbox therefore shows Peer to Peer selected.
            var selected = button.IsEnabled && (id == null ? !UseCloud : method == id && UseCloud);
            button.Background = selected ? Kit.Accent : Kit.CardBack;
            button.Foreground = selected ? Brushes.White : (button.IsEnabled ? Kit.Primary : Kit.Faint);
            button.BorderBrush = selected ? Kit.Brush("#5A89EC") : Kit.Line;
            button.BorderThickness = new Thickness(1);
            button.Opacity = button.IsEnabled ? 1 : 0.5;
        }

        // A hosted upload wins over the sender's own cloud, in the same order that Send checks
        // them; peer to peer is the fallback.
        methodNote.Text = (HostedProvider, model.DropTarget) switch
        {
            (var provider, { } target) when provider != null => $"Uploads to {target.OwnerName}’s {CloudProviders.Title(provider.Value)} first; they download from there, so this PC can be off once it’s up. Encrypted; no account needed.",
            _ when CloudAccount is { } account => $"Uploads to your {CloudProviders.Title(account.Provider)}{(account.Email != null ? " (" + account.Email + ")" : "")} first; the link goes out when it’s up, and they download from there, so this PC can be off. Encrypted; deleted after {CloudPrefs.KeepDays} days.",
            _ => "Peer to Peer: straight from this PC, up to 1 TB. Keep Fenroria running until they’ve downloaded.",
        };
        // Covers four cases in turn: a drop target with either kind of upload first, a drop target
        // sent peer to peer, the sender's own cloud without a target, and plain peer to peer.
        sendHint.Text = model.DropTarget != null && (HostedProvider != null || UseCloud)
            ? "It goes out when the upload is done; then this PC can be off."
            : model.DropTarget != null
                ? "Files stay on this PC until the receiver fetches them. Keep Fenroria running."
                : UseCloud
                    ? "Pick how to send the link. It goes out when the upload is done; then this PC can be off."
                    : "Pick how to send the link. Files stay on this PC until they fetch them, so keep Fenroria running.";
    }

    /// <summary>
    /// Opens the system picker for files or folders, allowing several at once, and passes on only
    /// items that have a local path. Add ignores an empty result.
    /// </summary>
    private async Task PickFiles(bool folder)
    {
        var p = window.StorageProvider;
        var items = folder
            ? (await p.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Add Folder", AllowMultiple = true })).Cast<IStorageItem>()
            : (await p.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Add Files", AllowMultiple = true })).Cast<IStorageItem>();
        Add(items.Select(f => f.TryGetLocalPath()).Where(p => p != null).Cast<string>().ToList());
    }

    /// <summary>
    /// Expands the paths through AppModel.Expand and appends only entries whose Path isn't queued
    /// yet. The set gains each path as it is accepted, so duplicates within one batch are dropped
    /// too.
    /// </summary>
    private void Add(List<string> paths)
    {
        if (paths.Count == 0) return;
        var picked = AppModel.Expand(paths);
        var have = files.Select(f => f.Path).ToHashSet();
        files.AddRange(picked.Where(f => have.Add(f.Path)));
        UpdateFiles();
    }

    /// <summary>
    /// Redraws the file list, the totals line and the drop zone's size, then runs Update, since
    /// readiness depends on the files.
    /// </summary>
    private void UpdateFiles()
    {
        fileRows.Children.Clear();
        // Shows at most 500 rows: with 620 files, 500 rows appear followed by a line reading "…and
        // 120 more".
        foreach (var f in files.Take(500).ToList())
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 1) };
            var label = Kit.Text(f.RelativePath, 12.5);
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);
            var size = Kit.Text(Format.Bytes(f.Size), 12, color: Kit.Secondary);
            size.Margin = new Thickness(12, 0, 4, 0);
            size.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(size, 1);
            row.Children.Add(size);
            var remove = Kit.IconButton("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z", "Remove", () =>
            {
                // Each remove button captures its own entry and redraws the list after removing
                // it.
                files.Remove(f);
                UpdateFiles();
            }, 12);
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
            fileRows.Children.Add(row);
        }
        if (files.Count > 500) fileRows.Children.Add(Kit.Text($"…and {files.Count - 500} more", 12, color: Kit.Secondary));

        var total = files.Sum(f => f.Size);
        // One file reads "1 file" and several read "N files", followed by the total size. A total
        // above SyncConstants.MaxTransferBytes adds the limit warning and turns the line red.
        totals.Text = files.Count == 0
            ? ""
            : $"{files.Count} file{(files.Count == 1 ? "" : "s")}, {Format.Bytes(total)}" + (total > SyncConstants.MaxTransferBytes ? "  — over the 1 TB limit for one transfer" : "");
        totals.Foreground = total > SyncConstants.MaxTransferBytes ? Kit.Red : Kit.Secondary;
        // These checks guard against zoneBox and zoneHint being unset, since they are only
        // assigned in Build.
        if (zoneBox != null)
        {
            // An empty list keeps a tall zone that shows the hint; once files exist, the zone
            // shrinks to fit them.
            zoneBox.MinHeight = files.Count == 0 ? 120 : 0;
            zoneBox.Padding = new Thickness(files.Count == 0 ? 16 : 12);
        }
        if (zoneHint != null) zoneHint.IsVisible = files.Count == 0;
        Update();
    }

    /// <summary>
    /// Splits on commas, semicolons, spaces and newlines and keeps the trimmed tokens that contain
    /// @. A token without @ is dropped without a message, while one with @ that ContactBook.Valid
    /// rejects stops Send.
    /// </summary>
    private static List<string> Emails(string text) =>
        text.Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Trim())
            .Where(e => e.Contains('@'))
            .ToList();

    /// <summary>
    /// Builds and dispatches a transfer from the form. Validation happens before working is set, so
    /// an invalid address returns with the form untouched. Everything after runs inside try, so
    /// finally always clears working and refreshes the pane, early returns included.
    /// </summary>
    private async Task Send(Way way)
    {
        problem.Text = "";
        var yourName = name.Text?.Trim() ?? "";
        var yourCompany = company.Text?.Trim() ?? "";
        var projectName = project.Text?.Trim() ?? "";
        var message = details.Text?.Trim() ?? "";
        // Cuts the trimmed message to MessageLimit characters.
        if (message.Length > MessageLimit) message = message[..MessageLimit];
        var target = model.DropTarget;
        // A drop target goes to its owner only, so no recipient list is parsed.
        var to = target != null ? new List<string>() : Emails(recipients.Text ?? "");
        if (target == null && to.FirstOrDefault(e => !ContactBook.Valid(e)) is { } invalid)
        {
            problem.Text = "“" + invalid + "” doesn’t look like an email address.";
            return;
        }

        working = true;
        Update();
        try
        {
            // Recents receive the values as typed, before blanks are replaced by the defaults
            // below.
            Recents.Add(yourName, Recents.Field.name);
            Recents.Add(yourCompany, Recents.Field.company);
            Recents.Add(projectName, Recents.Field.project);
            // A blank name falls back to the account name, then to the operating system's user
            // name.
            if (yourName.Length == 0) yourName = model.Account.Name.Length > 0 ? model.Account.Name : Environment.UserName;
            if (yourCompany.Length == 0) yourCompany = ProfileCompany;
            if (projectName.Length == 0) projectName = DefaultProject;
            // Each recipient is remembered in recents and noted in the contact book.
            foreach (var e in to)
            {
                Recents.Add(e, Recents.Field.email);
                ContactBook.Note(e, null, null, true, false);
            }

            // files.ToList() passes a new list, so clearing files after a successful send leaves
            // the transfer's list as it was.
            var t = model.Sender.Create(yourName, yourCompany, model.Account.Email, projectName, message, to, files.ToList());
            if (target != null)
            {
                t.dropTo = target.Payload.Code;
                t.dropName = target.OwnerName;
            }
            // Hosted path: the upload goes to the target owner's cloud with drop as the follow-up.
            // The target is cleared and the form reset right away, without waiting for the upload.
            if (target != null && HostedProvider is { } host)
            {
                t.cloud = new CloudCopy
                {
                    provider = host,
                    pieceSize = AppModel.CloudPiece,
                    then = "drop",
                    hostedBy = target.OwnerName,
                };
                model.DropTarget = null;
                model.Save();
                model.StartCloudUpload(t.id);
                files.Clear();
                project.Text = "";
                details.Text = "";
                UpdateFiles();
                model.Select(AppModel.PaneKind.Outgoing, t.id);
                return;
            }
            // Own-cloud path: the chosen Way becomes the upload's follow-up step, with Drop
            // mapping to "drop". The form resets while the upload runs.
            if (CloudAccount is { } cloud)
            {
                t.cloud = new CloudCopy
                {
                    provider = cloud.Provider,
                    pieceSize = AppModel.CloudPiece,
                    then = way is Way.Copy ? "copy" : way is Way.Email ? "email" : way is Way.Message ? "message" : way is Way.Push ? "push" : "drop",
                };
                if (target != null) model.DropTarget = null;
                model.Save();
                model.StartCloudUpload(t.id);
                files.Clear();
                project.Text = "";
                details.Text = "";
                recipients.Text = "";
                UpdateFiles();
                model.Select(AppModel.PaneKind.Outgoing, t.id);
                return;
            }

            // Peer-to-peer path: the model is saved, then Send awaits a link. On error, the new
            // transfer is removed and the form keeps its contents, so the user can try again.
            model.Save();
            if (await model.Publish(t) is { } error)
            {
                problem.Text = "Couldn’t make the link: " + error;
                model.Sender.Remove(t.id);
                return;
            }
            // A drop target is delivered through model.Links; otherwise any recipients are posted
            // to inboxes.
            if (target != null)
            {
                model.DropTarget = null;
                model.Links.Deliver(t.id);
            }
            else if (to.Count > 0)
                await model.PostToInboxes(t);

            files.Clear();
            project.Text = "";
            details.Text = "";
            recipients.Text = "";
            UpdateFiles();
            model.Select(AppModel.PaneKind.Outgoing, t.id);

            // Copy, Email and Message act on the new link. Push opens the push dialog only when
            // there were no recipients; Push with recipients, and Drop, do nothing more here.
            switch (way)
            {
                case Way.Copy: model.CopyLink(t); break;
                case Way.Email: model.ComposeEmail(t); break;
                case Way.Message: model.CopyMessage(t); break;
                case Way.Push when to.Count == 0:
                    Dialogs.Push(window, t.project, new List<string>(), list => model.Push(t.id, list));
                    break;
            }
        }
        finally
        {
            working = false;
            Update();
        }
    }
}
