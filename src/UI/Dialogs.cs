/*
 * Builds Fenroria's small windows in code with Avalonia: messages, confirmations, first-launch
 * welcome, contact picking, push, receive, account, settings, expiry and the receiving-links
 * editor. Most sheets follow one pattern. Sheet makes a fixed-size window centred on its owner,
 * and the content is a Kit.Column with a margin. SizeToContent.Height lets the height follow the
 * content, and ShowDialog(owner) is called without awaiting its task. The stateful dialogs keep
 * their inputs in local variables and a local Render or Refill that clears and rebuilds the whole
 * view from model state; each action that changes that state calls it again. Hooks placed on
 * long-lived objects (OnVerified, the cloud OnChange delegates) are removed or restored in the
 * window's Closed handler, so a closed window is not rebuilt later.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Fenroria.UI;

/// <summary>Small modal windows: Receive, Account, Settings, receiving links, contacts, errors.</summary>
public static class Dialogs
{
    /// <summary>A titled, fixed-size modal window.</summary>
    static Window Sheet(string title, double width, double height) => new()
    {
        Title = title, Width = width, Height = height, CanResize = false, Background = Kit.WindowBack,
        WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = new WindowIcon(Kit.AppIcon()), ShowInTaskbar = false,
    };

    public static void Message(Window owner, string title, string text)
    {
        // The height of 200 is only a starting value; SizeToContent.Height below replaces it once
        // the wrapped text is measured, while the width stays at 440 and the user cannot resize.
        var w = Sheet(title, 440, 200);
        // OK only closes the window; nothing is reported back to the caller.
        var ok = Kit.Button("OK", () => w.Close(), prominent: true);
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        w.Content = Kit.Column(14, Kit.Text(title, 15, FontWeight.SemiBold), Kit.Text(text, 13, FontWeight.Normal, null, true), ok);
        ((StackPanel)w.Content).Margin = new(20);
        w.SizeToContent = SizeToContent.Height;
        // The task ShowDialog returns is not awaited, so Message returns as soon as the window
        // opens and the caller's code keeps running while it is up.
        w.ShowDialog(owner);
    }

    /// <summary>Shown once, on first launch: keep listening in the tray, and start with Windows or not.</summary>
    public static void Welcome(Window owner)
    {
        // The same string is used as the window title and as the bold heading inside it.
        var w = Sheet("Keep Fenroria listening?", 480, 260);
        // The checkbox starts from the current StartWithWindows state, so it shows what is really
        // set rather than a fixed default.
        var atLogin = new CheckBox { IsChecked = StartWithWindows.IsOn, Content = Kit.Text("Start Fenroria with Windows, in the tray") };
        // Continue applies the choice and marks the welcome as seen; the start-at-login setting
        // changes only here, not when the window is closed another way.
        var ok = Kit.Button("Continue", () => { StartWithWindows.Set(atLogin.IsChecked == true); BackgroundPrefs.Welcomed = true; w.Close(); }, prominent: true);
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        w.Content = Kit.Column(14,
            Kit.Text("Keep Fenroria listening?", 16, FontWeight.SemiBold),
            Kit.Text("Packages, receiving links and sync folders work while Fenroria runs, even with its window closed: it waits in the tray, next to the clock, and uses almost nothing until something arrives.", 13, FontWeight.Normal, null, true),
            atLogin,
            Kit.Text("Right-click the tray icon to send, receive or pause sync folders. You can change this any time in Settings.", 12, FontWeight.Normal, Kit.Secondary, true),
            ok);
        ((StackPanel)w.Content).Margin = new(20);
        w.SizeToContent = SizeToContent.Height;
        // Closing with the title bar also sets Welcomed, so the sheet is not shown again even if
        // Continue was never pressed; StartWithWindows is then left as it was.
        w.Closed += (_, _) => BackgroundPrefs.Welcomed = true;
        w.ShowDialog(owner);
    }

    /// <summary>
    /// Runs yes only when the action button is pressed; Cancel or closing the window never calls
    /// it.
    /// </summary>
    public static void Confirm(Window owner, string title, string text, string action, Action yes)
    {
        var w = Sheet(title, 440, 200);
        var cancel = Kit.Button("Cancel", () => w.Close());
        // The window closes before yes runs, so any dialog that yes opens, such as an error
        // Message, is not stacked on top of this one.
        var go = Kit.Button(action, () => { w.Close(); yes(); }, prominent: true);
        // The red background is set after Kit.Button returns, so it replaces whatever background
        // that helper gave the prominent button and marks the action as destructive.
        go.Background = new SolidColorBrush(Color.Parse("#C0392B"));
        var buttons = Kit.Row(8, cancel, go);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        w.Content = Kit.Column(14, Kit.Text(title, 15, FontWeight.SemiBold), Kit.Text(text, 13, FontWeight.Normal, null, true), buttons);
        ((StackPanel)w.Content).Margin = new(20);
        w.SizeToContent = SizeToContent.Height;
        w.ShowDialog(owner);
    }

    /// <summary>The list of known contacts, with a tick by each.</summary>
    static Control ContactList(List<string> chosen, Action changed)
    {
        // Each change to this text rebuilds the rows, keeping only contacts whose Matches accepts
        // the current text.
        var search = new TextBox { Watermark = "Search names, emails, companies" };
        var rows = new StackPanel { Spacing = 2, };
        // Rebuilds every row from ContactBook.List. Tick state is read back from chosen, which is
        // the real record of the selection, so a rebuild after a search or removal loses no ticks.
        void Refill()
        {
            rows.Children.Clear();
            var all = ContactBook.List;
            // With no contacts at all, a hint replaces the rows and the search box stays, with
            // nothing to filter.
            if (all.Count == 0) { rows.Children.Add(Kit.Text("No one yet. People you send to or receive from appear here automatically.", 13, FontWeight.Normal, Kit.Secondary, true)); return; }
            foreach (var c in all)
            {
                // A null search text is passed as an empty string.
                if (!c.Matches(search.Text ?? "")) continue;
                var box = new CheckBox { IsChecked = chosen.Any(e => e.ToLowerInvariant() == c.Id), VerticalAlignment = VerticalAlignment.Center };
                box.IsCheckedChanged += (_, _) =>
                {
                    chosen.RemoveAll(e => e.ToLowerInvariant() == c.Id);
                    if (box.IsChecked == true) chosen.Add(c.email);
                    // Lets the caller react to the new selection, for example Push recounting its
                    // button label.
                    changed();
                };
                var text = Kit.Column(1, Kit.Text(c.Title, 13.5));
                if (c.Subtitle.Length > 0) text.Children.Add(Kit.Text(c.Subtitle, 11.5, FontWeight.Normal, Kit.Secondary));
                // The bin button removes the contact from ContactBook and from chosen, tells the
                // caller, and rebuilds the rows so the removed person disappears.
                var remove = Kit.IconButton("M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19M8,9H16V19H8V9M15.5,4L14.5,3H9.5L8.5,4H5V6H19V4H15.5Z", "Remove from contacts", () =>
                {
                    chosen.RemoveAll(e => e.ToLowerInvariant() == c.Id);
                    ContactBook.Remove(c); changed(); Refill();
                });
                // Four columns: checkbox, avatar, name text taking the spare width, remove button.
                // The transparent background makes the empty parts of the row hit-testable, so
                // PointerPressed fires anywhere on it.
                var row = new Grid { ColumnDefinitions = new("Auto,Auto,*,Auto"), Background = Brushes.Transparent };
                var content = Kit.Avatar(c, 28);
                content.Margin = new(4, 0, 10, 0);
                text.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(box);
                Grid.SetColumn(content, 1); row.Children.Add(content);
                Grid.SetColumn(text, 2); row.Children.Add(text);
                Grid.SetColumn(remove, 3); row.Children.Add(remove);
                // A click elsewhere on the row toggles the checkbox. Clicks that start on a Button
                // or CheckBox are skipped, since those controls act themselves and a second toggle
                // would undo the first. Setting IsChecked raises IsCheckedChanged, so chosen is
                // updated the same way as a direct tick.
                row.PointerPressed += (_, e) => { if (e.Source is Button or CheckBox) return; box.IsChecked = box.IsChecked != true; };
                row.Margin = new(0, 3);
                rows.Children.Add(row);
            }
        }
        // PropertyChanged fires for many properties; only changes to Text trigger a rebuild.
        search.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) Refill(); };
        Refill();
        // A fixed height keeps long contact lists scrolling inside the box instead of growing the
        // sheet, which sizes its height to content.
        var scroll = new ScrollViewer { Content = rows, Height = 260,  };
        return Kit.Column(8, search, new Border { BorderBrush = Kit.Line, BorderThickness = new(1), CornerRadius = new(6), Padding = new(8, 4), Child = scroll });
    }

    /// <summary>
    /// Modal sheet to choose contacts for the "To:" box from the known contacts, with checkboxes.
    /// <paramref name="done"/> gets the chosen list when Done is clicked; Cancel leaves it untouched.
    /// </summary>
    public static void ChooseContacts(Window owner, List<string> current, Action<List<string>> done)
    {
        // The 440 height is replaced by SizeToContent below; the fixed-height scroll box in
        // ContactList keeps the result bounded.
        var w = Sheet("Contacts", 420, 440);
        // Ticks go to a copy, so the caller's list is untouched until Done; Cancel or closing
        // simply drops the copy.
        var chosen = new List<string>(current);
        // done receives the working list itself, already free of case-duplicate entries because of
        // how ContactList edits it.
        var ok = Kit.Button("Done", () => { done(chosen); w.Close(); }, prominent: true);
        var panel = Kit.Column(10, Kit.Text("Your contacts", 16, FontWeight.SemiBold),
            Kit.Text("Tick the people to send to. Everyone you send to or get files from is saved here.", 12.5, FontWeight.Normal, Kit.Secondary, true),
            ContactList(chosen, () => { }),
            Kit.Row(8, ok, Kit.Button("Cancel", () => w.Close()))); 
        panel.Margin = new(20);
        w.Content = panel;
        w.SizeToContent = SizeToContent.Height;
        w.ShowDialog(owner);
    }

    /// <summary>Send a transfer straight to other Fenroria users. <paramref name="push"/> returns an error, or null.</summary>
    public static void Push(Window owner, string project, List<string> already,
        Func<List<string>, Task<string?>> push)
    {
        // The window shows the project name in its header; the pushing itself is left to the push
        // callback.
        var w = Sheet("Push", 440, 520);
        // Starts empty: the people in already are only named in the prompt, not pre-ticked.
        var chosen = new List<string>();
        var typed = new TextBox { Watermark = "Or type an email" };
        var problem = Kit.Text("", 12.5, FontWeight.Medium, Kit.Red, true);
        // go stays null until it is assigned inside the layout expression further down. The first
        // explicit Refill call comes after that, so the null-forgiving uses in Refill and Send
        // rely on this order.
        Button? go = null;
        var body = new ContentControl();

        List<string> Targets() =>
            chosen.Concat((typed.Text ?? "").Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Where(ContactBook.Valid))
                .GroupBy(e => e.ToLowerInvariant()).Select(g => g.First()).ToList();
        // Recomputes the targets on every tick or keystroke. The button is disabled and plainly
        // labelled "Push" while there is no one to send to.
        void Refill()
        {
            var n = Targets().Count;
            go!.Content = n == 0 ? "Push" : $"Push to {(n == 1 ? "1 person" : $"{n} people")}";
            go.IsEnabled = n > 0;
        }
        // Shared by the Push button. The button is disabled while push runs, so a second click
        // cannot start a second send. An error message re-enables it for a retry. On success the
        // body is swapped for a confirmation while the header stays.
        async void Send()
        {
            var targets = Targets();
            go!.IsEnabled = false; problem.Text = "";
            var error = await push(targets);
            // push reports failure by returning a message; a null return means every target was
            // accepted.
            if (error != null) { problem.Text = error; go.IsEnabled = true; return; }
            var done = Kit.Button("Done", () => w.Close(), prominent: true);
            // A single recipient is named by address; more are given as a count.
            body.Content = Kit.Column(10,
                Kit.Text($"✓ Pushed to {(targets.Count == 1 ? targets[0] : $"{targets.Count} people")}", 15, FontWeight.SemiBold, Kit.Green),
                Kit.Text("If they don’t have Fenroria yet, send the link by Email too.", 12.5, FontWeight.Normal, Kit.Secondary, true), 
                done);
        }

        typed.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) Refill(); };
        // The prompt either invites a first choice or lists who already received this transfer,
        // joined with commas.
        body.Content = Kit.Column(10,
            Kit.Text(already.Count == 0 ? "Who gets it? People you’ve sent to or received from:"
                : $"Who gets it? (Already sent to {string.Join(", ", already)}.)", 12.5, FontWeight.Normal, Kit.Secondary, true),
            ContactList(chosen, Refill),
            typed,
            problem,
            Kit.Row(8, go = Kit.Button("Push", Send, prominent: true, icon: "M2,21L23,12L2,3V10L17,12L2,14V21Z"), Kit.Button("Cancel", () => w.Close())));
        // Sets the initial label and disabled state now that go exists.
        Refill();
        // The header row sits outside body, so it stays when body is replaced by the success
        // message.
        var panel = Kit.Column(10, Kit.Row(10, Kit.Icon("M2,21L23,12L2,3V10L17,12L2,14V21Z", 22, Kit.Brush("#7340F2")),
            Kit.Column(2, Kit.Text($"Push “{project}”", 16, FontWeight.SemiBold),
                Kit.Text("It pops up in their Fenroria with a notification. No email needed.", 12.5, FontWeight.Normal, Kit.Secondary))), body);
        panel.Margin = new(20);
        w.Content = panel;
        w.SizeToContent = SizeToContent.Height;
        w.ShowDialog(owner);
    }

    // ----- Receive from anyone ---------------------------------------------------------------------

    public static void Receive(Window owner, AppModel model)
    {
        // A code or a full link can be entered; model.Open decides which it is.
        var w = Sheet("Receive", 520, 260);
        var box = new TextBox { Watermark = "ABCD-EFGH-JKMN, or the whole link",  };
        box.FontSize = 15;
        var problem = Kit.Text("", 12.5, FontWeight.Medium, Kit.Red, true);
        Button? open = null;
        // Used by both the Open button and the Enter key.
        async void OpenIt()
        {
            var text = box.Text?.Trim() ?? "";
            // Checking IsEnabled here also stops Enter from starting a second claim, because key
            // presses reach this method even while the button is disabled.
            if (text.Length == 0 || open!.IsEnabled != true) return;
            open.IsEnabled = false;                 // a mis-click must not queue a second claim that counts again
            var error = await model.Open(text);
            // The button is re-enabled before the result is checked, so after an error the user
            // can correct the text and try again; on success the window closes instead.
            open.IsEnabled = true;
            if (error != null) problem.Text = error;
            else w.Close();
        }
        open = Kit.Button("Open", OpenIt, prominent: true);
        // Hands off to the model's request flow with an empty string and closes this sheet.
        var ask = Kit.Button("Ask Someone to Send…", () => { model.RequestFiles(""); w.Close(); });

        // Enter in the box acts like pressing Open.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) OpenIt(); };

        var panel = Kit.Column(12,
            Kit.Text("Receive files", 16, FontWeight.SemiBold),
            Kit.Text("Paste the link or the code you were sent (like ABCD-EFGH-JKMN).", 13, FontWeight.Normal, null, true),
            box, problem,
            Kit.Row(8, open, Kit.Button("Cancel", () => w.Close())),
            Kit.Text("Waiting on someone? Ask them to send you files with Fenroria:", 12.5, FontWeight.Normal, Kit.Secondary),
            ask);
        panel.Margin = new(20);
        w.Content = panel;
        w.SizeToContent = SizeToContent.Height;
        // Focus is set once the window has opened, so a code can be pasted straight away.
        w.Opened += (_, _) => box.Focus();
        w.ShowDialog(owner);
    }

    // ----- Account ---------------------------------------------------------------------------------

    public static void Account(Window owner, AppModel model)
    {
        // a is the model's own account object; its stage, Error and Info drive everything Render
        // shows, and signing in or out here changes it for the whole app.
        var a = model.Account;                       // the model already holds one
        var w = Sheet("Account", 440, 380);
        var panel = new StackPanel { Spacing = 10, Margin = new(20) };
        w.Content = panel;
        w.SizeToContent = SizeToContent.Height;

        var name = new TextBox { Watermark = "Your full name" };
        // Only the email is prefilled, from the last one used; the name and password start empty.
        var email = new TextBox { Watermark = "Email", Text = Fenroria.Account.LastEmail ?? "" };
        // The password starts revealed to match the checkbox, which starts ticked.
        var password = new TextBox { Watermark = "Password", PasswordChar = '•', RevealPassword = true };
        var showPassword = new CheckBox { Content = "Show password", IsChecked = true   };
        showPassword.IsCheckedChanged += (_, _) => password.RevealPassword = showPassword.IsChecked == true;
        var message = Kit.Text("", 12.5, FontWeight.Medium, Kit.Red, true);

        // Chooses between the sign-in and create-account forms in the default stage. It lives
        // outside Render, so it survives each rebuild.
        bool creating = false;

        // Clears the panel and rebuilds it for a.CurrentStage. Every button that changes the
        // account awaits its call and then calls Render, so the view follows the new stage.
        void Render()
        {
            panel.Children.Clear();
            // Error wins over Info, and the text is red only when it is an error; Info alone shows
            // in green.
            message.Text = a.Error ?? a.Info ?? "";
            message.Foreground = a.Error != null ? Kit.Red : Kit.Green;

            switch (a.CurrentStage)
            {
                case Fenroria.Account.Stage.AwaitingConfirmation:
                    panel.Children.Add(Kit.Text("Check your email", 16, FontWeight.SemiBold));
                    panel.Children.Add(Kit.Text("We sent a confirmation link to", 13, FontWeight.Normal, Kit.Secondary));
                    panel.Children.Add(new SelectableTextBlock
                    {
                        Text = a.Email, FontSize = 20, FontWeight = FontWeight.SemiBold
,
                    });
                    // Signs out but keeps the name, clears email and password, and switches to the
                    // create form, so the user can register again with another address without
                    // retyping the name.
                    panel.Children.Add(Kit.Button("Wrong address? Use a different email", () =>
                    {
                        var n = a.Name;
                        a.SignOut();
                        name.Text = n; email.Text = ""; password.Text = "";
                        creating = true;             // they were already creating the account
                        Render();
                    }));
                    // Confirmation is expected to arrive through OnVerified, which re-renders this
                    // view into the Verified stage.
                    panel.Children.Add(Kit.Text("Click the link in that email and Fenroria signs in by itself.", 13, FontWeight.Normal, null, true));
                    panel.Children.Add(message);
                    panel.Children.Add(Kit.Row(8,
                        Kit.Button("I’ve Clicked It", async () => { await a.CheckNow(); Render(); }, prominent: true),
                        Kit.Button("Send Again", async () => { await a.ResendConfirmation(); Render(); }),
                        Kit.Button("Sign Out", () => { a.SignOut(); creating = false; password.Text = ""; Render(); model.Changed(); }),
                        Kit.Button("Close", () => w.Close())));
                    // An alpha of 24 out of 255 makes a faint grey box behind the troubleshooting
                    // tips.
                    panel.Children.Add(new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(24, 128, 128, 128), 1),
                        CornerRadius = new(8),
                        Padding = new(12),
                        Child = Kit.Text("Not there?\n• It can take a few minutes.\n• Look in Spam, Junk, Promotions or All Mail for “Verify your email” from noreply@accounts.example.\n• School and kids’ (Family Link) accounts often block emails like this. If so, use a different email.", 12.5, FontWeight.Normal, Kit.Secondary, true),
                    });
                    break;

                // Shows who is signed in, with Sign Out and Close.
                case Fenroria.Account.Stage.Verified:
                    panel.Children.Add(Kit.Text("Signed in", 16, FontWeight.SemiBold));
                    panel.Children.Add(Kit.Text($"{a.Name}\n{a.Email}", 13, FontWeight.Normal, null, true));
                    panel.Children.Add(Kit.Text("The same account works in Fenroria for Mac and Review.", 12.5, FontWeight.Normal, Kit.Secondary, true));
                    panel.Children.Add(Kit.Row(8,
                        Kit.Button("Sign Out", () => { a.SignOut(); Render(); model.Changed(); }),
                        Kit.Button("Close", () => w.Close(), prominent: true)));
                    break;

                // Any stage other than the two above, including signed out, shows the sign-in or
                // create form; the name field appears only when creating.
                default:
                    panel.Children.Add(Kit.Text(creating ? "Create a Fenroria account" : "Sign in to Fenroria", 16, FontWeight.SemiBold));
                    panel.Children.Add(Kit.Text("Sending needs an account (the same as Fenroria for Mac and Review). Receiving doesn’t.", 12.5, FontWeight.Normal, Kit.Secondary, true));
                    if (creating) panel.Children.Add(name);
                    panel.Children.Add(email);
                    panel.Children.Add(password);
                    panel.Children.Add(showPassword);
                    panel.Children.Add(message);
                    // Whichever way the attempt ends, the password is cleared and the view
                    // re-rendered. The toggle button clears the old error, so a message from one
                    // form does not show on the other.
                    panel.Children.Add(Kit.Row(8,
                        Kit.Button(creating ? "Create Account" : "Sign In", async () =>
                        {
                            // Create uses name, email and password; SignIn passes email, password
                            // and the first entry of the name recents list, or an empty string
                            // when there is none.
                            if (creating) await a.Create(name.Text ?? "", email.Text ?? "", password.Text ?? "");
                            else await a.SignIn(email.Text ?? "", password.Text ?? "", Recents.List(Recents.Field.name).FirstOrDefault() ?? "");
                            password.Text = ""; Render(); model.Changed();
                        }, prominent: true),
                        Kit.Button(creating ? "I Have an Account" : "Create Account…", () => { creating = !creating; a.Error = null; Render(); }),
                        Kit.Button("Forgot Password", async () => { await a.ResetPassword(email.Text ?? ""); Render(); })));
                    // Close sits on its own line at the right, apart from the action buttons.
                    var close = Kit.Button("Close", () => w.Close()); close.HorizontalAlignment = HorizontalAlignment.Right;
                    panel.Children.Add(close);
                    break;
            }
        }

        // Render touches controls, so it is posted to the UI thread whichever thread raises
        // OnVerified. The handler goes when the window closes.
        Action verified = () => Avalonia.Threading.Dispatcher.UIThread.Post(Render);
        a.OnVerified += verified;
        w.Closed += (_, _) => a.OnVerified -= verified;
        // The first render runs before the window is shown, so it opens with its content already
        // in place and sized.
        Render();
        w.ShowDialog(owner);
    }

    // ----- Settings --------------------------------------------------------------------------------

    public static void Settings(Window owner, AppModel model)
    {
        // The 560 height is only a start; SizeToContent.Height sets the real height from the
        // panel.
        var w = Sheet("Settings", 560, 560);
        var panel = new StackPanel { Spacing = 12, Margin = new(22) };
        // The panel sits in a ScrollViewer so a settings page taller than the screen can still be
        // scrolled.
        w.Content = new ScrollViewer { Content = panel,  };
        w.SizeToContent = SizeToContent.Height;

        // Rebuilds the whole page. Every control is created fresh and reads its value from Prefs,
        // CloudPrefs or the model, so a rebuild after any change shows current values.
        void Render()
        {
            panel.Children.Clear();
            panel.Children.Add(Kit.Text("Settings", 18, FontWeight.SemiBold));

            // Profile -------------------------------------------------------------------------------
            panel.Children.Add(Kit.Caption("Profile"));
            var company = new TextBox { Watermark = "Your company (optional)", Text = Prefs.Get("company") ?? "", Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
            // The company name is saved, trimmed, on every keystroke; there is no separate save
            // step.
            company.TextChanged += (_, _) => Prefs.Set("company", company.Text?.Trim() ?? "");
            panel.Children.Add(Kit.Row(8, Kit.Text("Company", 13), company));
            panel.Children.Add(Kit.Text("Filled in on every new transfer, so you never type it twice.", 12, FontWeight.Normal, Kit.Secondary, true));

            // Receiving -----------------------------------------------------------------------------
            panel.Children.Add(Kit.Caption("Receiving"));
            var folderLabel = Kit.Text(Prefs.ReceiveFolder, 12.5, FontWeight.Normal, Kit.Secondary);
            // The picker is anchored to this settings window. Only a pick with a local path
            // changes the folder; cancelling leaves the preference as it was.
            var change = Kit.Button("Change…", async () =>
            {
                var top = TopLevel.GetTopLevel(w);
                var pick = await top!.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Received files go to" });
                if (pick.FirstOrDefault()?.TryGetLocalPath() is { } path) { Prefs.ReceiveFolder = path; Render(); }
            });
            panel.Children.Add(Kit.Row(8, Kit.Icon("M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z", 15, Kit.Secondary),
                folderLabel, change));
            var ask = new CheckBox { Content = "Ask where to save each transfer", IsChecked = Prefs.AskWhereToSave };
            // Each setting is written as soon as its box is ticked or cleared.
            ask.IsCheckedChanged += (_, _) => Prefs.AskWhereToSave = ask.IsChecked == true;
            panel.Children.Add(ask);
            var startup = new CheckBox { Content = "Start Fenroria with Windows and keep it running in the tray", IsChecked = StartWithWindows.IsOn };
            startup.IsCheckedChanged += (_, _) => StartWithWindows.Set(startup.IsChecked == true);
            panel.Children.Add(startup);
            panel.Children.Add(Kit.Text("So files people send you arrive even when you haven’t opened Fenroria, and a pop-up tells you about each new package.", 12, FontWeight.Normal, Kit.Secondary, true));

            // Cloud transfers ---------------------------------------------------------------------------
            panel.Children.Add(Kit.Caption("Cloud"));
            // One row per provider: connect it, and say who it is as.
            foreach (var a in new[] { model.Clouds.Google, model.Clouds.Dropbox })
            {
                var title = Kit.Text(CloudProviders.Title(a.Provider), 13, FontWeight.Medium);
                title.Width = 110;
                var row = Kit.Row(8, title);
                // Each provider is in one of three states: connected, shown with its email and a
                // Disconnect button; not available, shown as coming soon; or connectable, where
                // the button reads Start Again while a browser sign-in is pending.
                if (a.IsConnected)
                {
                    row.Children.Add(Kit.Text(a.Email ?? "Connected", 12.5, FontWeight.Normal, Kit.Secondary));
                    row.Children.Add(Kit.Button("Disconnect", a.SignOut));
                }
                else if (!a.IsAvailable)
                {
                    row.Children.Add(Kit.Text("Coming soon", 12.5, FontWeight.Normal, Kit.Secondary));
                }
                else
                {
                    if (a.IsSigningIn) row.Children.Add(Kit.Text("Finish in your browser…", 12.5, FontWeight.Normal, Kit.Secondary));
                    row.Children.Add(Kit.Button(a.IsSigningIn ? "Start Again" : "Connect…", a.SignIn, a.IsSigningIn == false));
                }
                panel.Children.Add(row);
                // A provider's last error appears under its row whatever state it is in.
                if (a.LastError != null) panel.Children.Add(Kit.Text(a.LastError, 12, FontWeight.Normal, Kit.Red, true));
            }
            // The limits keep the retention between 1 and 365 whole days.
            var days = new NumericUpDown
            {
                Value = CloudPrefs.KeepDays, Minimum = 1, Maximum = 365, Increment = 1, FormatString = "0", Width = 130,
            };
            // A cleared field gives a null Value and is ignored. The decimal is cast to int, and
            // after each change RepublishCloud is called so uploads already in the cloud follow
            // the new period.
            days.ValueChanged += (_, _) => { if (days.Value is decimal v) { CloudPrefs.KeepDays = (int)v; model.RepublishCloud(); } };
            panel.Children.Add(Kit.Row(8, Kit.Text("Delete uploads after", 13), days, Kit.Text("days", 13)));
            panel.Children.Add(Kit.Text("Your own account; Fenroria only sees the files it puts there, encrypted before they leave this computer. " +
                "With Google Drive or Dropbox picked on New Transfer, the package goes to your cloud before the link goes out, so they can download it while this computer is off. " +
                "After this many days Fenroria deletes it from your cloud and lets you know.", 12, FontWeight.Normal, Kit.Secondary, true));

            // Counts transfers whose cloud copy is ready and sums their sizes. For example, ready
            // transfers of 1.5 GB and 0.5 GB show as "2 packages" with Format.Bytes of 2 GB.
            var cloud = model.Sender.Transfers.Where(t => t.cloud?.Ready == true).ToList();
            if (cloud.Count > 0) panel.Children.Add(Kit.Text($"On your cloud now: {cloud.Count} package{(cloud.Count == 1 ? "" : "s")}, {Format.Bytes(cloud.Sum(t => t.TotalBytes))}", 12.5, FontWeight.Normal, Kit.Secondary));

            // Company logo --------------------------------------------------------------------------------------
            panel.Children.Add(Kit.Caption("Company logo"));
            panel.Children.Add(Kit.Text("Shown here and on New Transfer, sent with each transfer, and used as the received folder’s icon.", 12.5, FontWeight.Normal, Kit.Secondary, true));
            var logo = Kit.Row(10);
            // Kit.Logo returns null when there is no usable logo, and then no preview box is
            // added.
            var image = Kit.Logo(Branding.OwnData);
            if (image != null) logo.Children.Add(new Border
            {
                Child = new Image { Source = image, Height = 48, MaxWidth = 180, Stretch = Stretch.Uniform },
                BorderBrush = Kit.Line, BorderThickness = new(1), CornerRadius = new(6), Padding = new(6),
            });
            logo.Children.Add(Kit.Button("Choose…", async () =>
            {
                var top = TopLevel.GetTopLevel(w);
                var pick = await top!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Choose your logo",
                    FileTypeFilter = [new("Pictures") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp"] }],
                });
                if (pick.FirstOrDefault()?.TryGetLocalPath() is { } path)
                {
                    // If the picture cannot be used, SetOwn's exception message is shown over the
                    // settings window. The page is still re-rendered and the model told either
                    // way.
                    try { Branding.SetOwn(path); } catch (Exception e) { Message(w, "Couldn’t use that picture", e.Message); }
                    Render(); model.Changed();
                }
            }));
            // The remove button is offered only while an own logo is stored.
            if (Branding.OwnData != null) logo.Children.Add(Kit.TrashButton("Remove the logo", () => { Branding.RemoveOwn(); Render(); model.Changed(); }));
            panel.Children.Add(logo);

            // Connection ----------------------------------------------------------------------------
            panel.Children.Add(Kit.Caption("Connection"));
            var pm = model.PortMapper;
            // The headline gets a tick and green text when the port mapping looks good, and a
            // warning sign and warning colour otherwise.
            panel.Children.Add(Kit.Text((pm.IsGood ? "✓ " : "⚠ ") + pm.Headline, 13, FontWeight.Medium, pm.IsGood ? Kit.Green : Kit.WarnText, true));
            panel.Children.Add(Kit.Text(pm.Status, 12.5, FontWeight.Normal, Kit.Secondary, true));

            // Minimum and maximum keep the value inside the ushort range the port change below
            // needs, and above 1023.
            var port = new NumericUpDown { Value = Prefs.Port, Minimum = 1024, Maximum = 65535, Increment = 1, FormatString = "0", Width = 140 };
            // A cleared field gives a null value and nothing happens; otherwise the model switches
            // port and the page shows the new status.
            var use = Kit.Button("Use This Port", () => { if (port.Value is { } v) { model.ChangePort((ushort)v); Render(); } });
            panel.Children.Add(Kit.Row(8, Kit.Text("Port", 13), port, use, Kit.Button("Check Again", () =>
            {
                pm.Refresh();
                // The page re-renders once after a fixed four seconds to show whatever status the
                // port mapper reports by then.
                Avalonia.Threading.DispatcherTimer.RunOnce(Render, TimeSpan.FromSeconds(4));
            })));
            // Any problem the listener reports is shown under the port row.
            if (model.ListenerProblem != null) panel.Children.Add(Kit.Warn(model.ListenerProblem));

            // About ---------------------------------------------------------------------------------
            panel.Children.Add(Kit.Caption("About"));
            // The expiry note appears only when AppModel.Expires has a value, formatted in local
            // time.
            panel.Children.Add(Kit.Text($"Fenroria for Windows {AppModel.Build}{(AppModel.Expires is { } expires ? $" · test build, works until {expires.ToLocalTime():MMMM d, yyyy}" : "")}",
                12.5, FontWeight.Normal, Kit.Secondary, true));
            panel.Children.Add(Kit.Row(8,
                Kit.Button("Check for Updates…", () => Updater.Check(false)),
                Kit.Button("Done", () => w.Close(), prominent: true)));
        }

        // Existing OnChange delegates are saved first and called before Render, so whatever else
        // listens to them keeps working while this window is open.
        Render();
        // Re-render when a cloud account comes or goes, and put the old hooks back when the window closes.
        var g = model.Clouds.Google.OnChange; var d = model.Clouds.Dropbox.OnChange;
        model.Clouds.Google.OnChange = () => { g?.Invoke(); Render(); };
        model.Clouds.Dropbox.OnChange = () => { d?.Invoke(); Render(); };
        w.Closed += (_, _) => { model.Clouds.Google.OnChange = g; model.Clouds.Dropbox.OnChange = d; };
        w.ShowDialog(owner);
    }

    // ----- Expiry ----------------------------------------------------------------------------------

    public static Window Expired()
    {
        // Made without Sheet and returned rather than shown: it has no owner, centres on the
        // screen, and its height follows its content.
        var w = new Window
        {
            Title = "Fenroria", Width = 440, SizeToContent = SizeToContent.Height, CanResize = false,
            Background = Kit.WindowBack, WindowStartupLocation = WindowStartupLocation.CenterScreen, Icon = new WindowIcon(Kit.AppIcon()),
        };
        // The download page is derived from the web base by turning a "/get/" segment into "/"; a
        // base with no "/get/" is used as it is.
        var site = Links.WebBase.Replace("/get/", "/");
        w.Content = Kit.Column(14,
            Kit.Row(12, new Image { Source = Kit.AppIcon(), Width = 40, Height = 40  },
                Kit.Text("This test version has expired", 16, FontWeight.SemiBold)),
            Kit.Text("Test builds of Fenroria stop working 15 days after they’re made. Download the latest one to carry on; your transfers are kept.", 13, FontWeight.Normal, null, true),
            Kit.Row(8, Kit.Button("Download", () => { AppModel.OpenURL(site); w.Close(); }, prominent: true),
                Kit.Button("Quit", () => w.Close())));
        // The cast relies on Kit.Column returning a StackPanel, so a margin can be set after the
        // content is assigned.
        var panel = (StackPanel)w.Content!;
        panel.Margin = new(22);
        return w;
    }

    // ----- Receiving links -------------------------------------------------------------------------

    /// <summary>Every link: the permanent one and each project. Editable names, folders, code, cloud choice.</summary>
    public static void ReceivingLinks(Window owner, AppModel model, Guid? select)
    {
        // Unlike the sheets, this window can be resized, has minimum sizes, and is shown without
        // blocking its owner.
        var w = new Window
        {
            Title = "Receiving Links", Width = 820, Height = 560, MinWidth = 700, MinHeight = 460,
            Background = Kit.WindowBack, WindowStartupLocation = WindowStartupLocation.CenterOwner, Icon = new WindowIcon(Kit.AppIcon()),
        };
        var list = new StackPanel { Spacing = 2, Margin = new(8, 8) };
        var editor = new ContentControl();
        // The selection starts on the requested link or the permanent one. With no permanent link
        // and no request, newPermanent opens the setup form straight away.
        Guid? selected = select ?? model.Links.Permanent?.id;
        bool newProject = false, newPermanent = model.Links.Permanent == null && select == null;

        // Moves the selection or enters the new-project or new-permanent form, then rebuilds both
        // the list and the editor.
        void Select(Guid? id, bool project = false, bool permanent = false) { selected = id; newProject = project; newPermanent = permanent; Refill(); }
        // Builds one clickable list entry. When a link is given it also gets a bin button that
        // asks to confirm before deleting.
        Control Row(string title, string? sub, bool isSelected, Action click, ReceiveBox? box = null)
        {
            var text = Kit.Column(1, Kit.Text(title, 13, FontWeight.Medium));
            if (sub != null) text.Children.Add(Kit.Text(sub, 11.5, FontWeight.Normal, Kit.Secondary));
            var inner = new Grid { ColumnDefinitions = new("*,Auto") };
            inner.Children.Add(text);
            if (box != null)
            {
                var bin = Kit.TrashButton("Delete this link", () => Dialogs.Confirm(w, $"Delete “{box.Title}”?",
                    "Its code and link will say “Expired”, so no one can send to it any more. Files you already received stay.",
                    "Delete Link", () =>
                {
                    // After a delete the selection is cleared if it pointed at the removed link,
                    // so the editor falls back to the intro page.
                    model.Links.Remove(box.id);
                    if (selected == box.id) selected = null;
                    Refill(); model.Changed();
                }));
                Grid.SetColumn(bin, 1);
                inner.Children.Add(bin);
            }
            var row = new Border { Child = inner, Padding = new(10, 7), CornerRadius = new(7), Background = isSelected ? Kit.SelectedRow : Brushes.Transparent };
            row.Cursor = new Cursor(StandardCursorType.Hand);
            row.PointerPressed += (_, _) => click();
            return row;
        }
        // Rebuilds the side list and the editor together, so the highlighted row and the editor
        // always show the same link.
        void Refill()
        {
            list.Children.Clear();
            list.Children.Add(Kit.Caption("Permanent"));
            var p = model.Links.Permanent;
            // Without a permanent link, a setup entry takes its place and is highlighted while
            // that form is open.
            if (p == null) list.Children.Add(Row("Set Up Permanent Link…", "One per account, never expires", newPermanent, () => Select(null, permanent: true)));
            else list.Children.Add(Row("Permanent Receiving Link", "Code " + Links.Pretty(p.linkID), selected == p.id && !newProject, () => Select(p.id), p));

            var projects = Kit.Caption("Projects"); projects.Margin = new(0, 12, 0, 0);
            list.Children.Add(projects);
            // Project links are listed by name, followed by the entry that opens the new-project
            // form.
            foreach (var b in model.Links.Projects.OrderBy(b => b.name))
                list.Children.Add(Row(b.name, "Code " + Links.Pretty(b.linkID), selected == b.id && !newProject, () => Select(b.id), b));
            list.Children.Add(Row("+ New Project Link…", null, newProject, () => Select(null, project: true)));

            editor.Content = BuildEditor();
        }
        // Builds a folder field: a read-only path box, a Choose button and, for optional fields, a
        // clear button. The note beside the label is worked out from the path once, when the
        // editor is built, so it catches up with a newly chosen folder only at the next Refill.
        Control Field(string label, TextBox tb, bool optional)
        {
            var pick = Kit.Button("Choose…", async () =>
            {
                var pickF = await w.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = label });
                if (pickF.FirstOrDefault()?.TryGetLocalPath() is { } path) tb.Text = path;
            });
            // Columns: path box filling the width, a 6-pixel gap, Choose, then the optional clear
            // button.
            var grid = new Grid { ColumnDefinitions = new("*,6,Auto,Auto") };
            grid.Children.Add(tb);
            Grid.SetColumn(pick, 2); grid.Children.Add(pick);
            if (optional)
            {
                var clear = Kit.IconButton("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z", "No backup folder", () => tb.Text = "", 12);
                Grid.SetColumn(clear, 3);
                grid.Children.Add(clear);
            }
            var problem = tb.Text is { Length: > 0 } f ? Fenroria.ReceivingLinks.Describe(f) : "";
            return Kit.Column(4, Kit.Row(8, Kit.Text(label, 12.5, FontWeight.Medium), Kit.Text(problem, 11.5, FontWeight.Normal, Kit.Secondary)), grid);
        }
        // Builds the editor for the current selection: an intro page, the new-link form, or the
        // form for a saved link with its code and sharing tools.
        Control BuildEditor()
        {
            // Looked up by id from the saved links; it is null when nothing is selected or the id
            // is no longer among them.
            var box = selected is { } id ? model.Links.Boxes.FirstOrDefault(b => b.id == id) : null;
            var p = new StackPanel { Spacing = 12, Margin = new(22) };
            // With nothing selected and no new form open, the editor shows only an explanation of
            // receiving links.
            if (box == null && !newProject && !newPermanent)
            {
                p.Children.Add(Kit.Text("Receiving Links", 18, FontWeight.SemiBold));
                p.Children.Add(Kit.Text("A link anyone can use to send files to this PC, that never expires. The permanent link is one per account; a project link has its own folder.", 13, FontWeight.Normal, null, true));
                return p;
            }
            // The form is for the permanent link when the selected link is permanent, or when
            // nothing is selected and the permanent setup is open.
            bool permanent = box?.kind == BoxKind.permanent || (box == null && newPermanent);
            p.Children.Add(Kit.Text(permanent ? "Permanent Receiving Link" : box?.name ?? "New Project Link", 18, FontWeight.SemiBold));
            p.Children.Add(Kit.Text(permanent ? "Anyone with this link can send you files, any time. Files land in the main folder, or the backup folder when the main one is offline, read-only, or nearly full."
                : "Anyone with this link can send files for this project. Each transfer lands in its own folder inside the project’s folder.", 12.5, FontWeight.Normal, Kit.Secondary, true));
            var problem = Kit.Text("", 12.5, FontWeight.Medium, Kit.Red, true);
            var name = new TextBox { Watermark = "Project name", Text = box?.name ?? "" };
            // A new permanent link starts with the receive folder; a new project starts empty
            // until a name is typed. The box is read-only, so only Choose or the name changes it.
            var primary = new TextBox { Text = box?.primary ?? (permanent ? Prefs.ReceiveFolder : ""), IsReadOnly = true };
            var secondary = new TextBox { Text = box?.secondary ?? "", IsReadOnly = true, Watermark = "None" };
            if (!permanent) p.Children.Add(Kit.Column(4, Kit.Text("Project", 12.5, FontWeight.Medium), name));
            // For a new project, each edit to the name sets the folder to the receive folder plus
            // a safe form of the name, replacing any folder picked before. For example, "Harbor"
            // becomes that folder's child named by Receiver.SafeName("Harbor").
            if (!permanent && box == null) name.TextChanged += (_, _) =>
            {
                if (name.Text?.Trim() is { Length: > 0 } n) primary.Text = Path.Combine(Prefs.ReceiveFolder, Receiver.SafeName(n));
            };
            p.Children.Add(Field(permanent ? "Main folder" : "Folder", primary, false));
            if (permanent) p.Children.Add(Field("Backup folder (when the main one is offline or full)", secondary, true));

            // Cloud choice (null = straight to this PC)
            var choices = new List<CloudProvider?> { null };
            // When CloudPrefs.TestDir is set, the test provider is the only cloud choice;
            // otherwise Google Drive and Dropbox are offered.
            choices.AddRange(CloudPrefs.TestDir != null
                ? [CloudProvider.test]
                : new CloudProvider?[] { CloudProvider.google, CloudProvider.dropbox });
            var pick = new ComboBox { MinWidth = 280 };
            foreach (var c in choices)
            {
                // Straight-to-PC and the test provider are always selectable; the real providers
                // only when their account is connected, and otherwise they show a hint and are
                // disabled.
                bool connected = c is not { } q || q == CloudProvider.test || model.Clouds.Account(q).IsConnected;
                pick.Items.Add(new ComboBoxItem
                {
                    Content = c.HasValue
                        ? connected ? CloudProviders.Title(c.Value) : CloudProviders.Title(c.Value) + " (connect it in Settings ▸ Cloud)"
                        : "No: straight to this PC",
                    IsEnabled = connected,
                });
            }
            // IndexOf gives -1 when the stored provider is not among the choices, for example
            // Dropbox while TestDir is set. Math.Max turns that into 0, which is straight to this
            // PC.
            pick.SelectedIndex = Math.Max(0, choices.IndexOf(box?.cloud));
            p.Children.Add(Kit.Column(4,
                Kit.Text("Let senders upload to your cloud", 12.5, FontWeight.Medium),
                pick,
                Kit.Text("Senders can upload to your account first, so they need no cloud account and this PC can be off. " +
                    $"Fenroria takes the files when it’s on, and deletes them from your cloud after {CloudPrefs.KeepDays} days.", 11.5, FontWeight.Normal, Kit.Secondary, true)));

            if (box != null)                         // code and copying the link need a saved link
            {
                // The three share actions copy the web link, start an email with the message body,
                // and copy that body.
                p.Children.Add(Kit.Card(Kit.Column(10,
                    Kit.Row(30, Kit.CodeBadge(box.linkID, "Code"),
                        Kit.ShareButtons(
                            () => model.CopyHandler?.Invoke(Links.WebURL(box.linkID)),
                            () => AppModel.Compose([], "Send me files with Fenroria", LinkBody(model, box)),
                            () => model.CopyHandler?.Invoke(LinkBody(model, box)),
                            "Copy Message", 38)),
                    Kit.Text("Link: " + Links.WebURL(box.linkID), 12, FontWeight.Normal, Kit.Secondary),
                    Kit.Text(box.received == 0 ? "Nothing received yet."
                        : $"{box.received} transfer{(box.received == 1 ? "" : "s")} received, last {box.lastReceived?.ToLocalTime():MMM d, h:mm tt}.", 12, FontWeight.Normal, Kit.Secondary))));
            }
            p.Children.Add(problem);
            // Checks run in order: signed in, project name, folder. The first failure is shown in
            // the editor and nothing is saved.
            var buttons = Kit.Row(8, Kit.Button(box == null ? "Make the Link" : "Save", async () =>
            {
                if (!model.Account.IsVerified) { problem.Text = "Sign in first: links are kept with your account."; return; }
                var n = name.Text?.Trim() ?? "";
                if (!permanent && n.Length == 0) { problem.Text = "Give the project a name."; return; }
                var folder = primary.Text?.Trim() ?? "";
                if (folder.Length == 0) { problem.Text = "Choose a folder."; return; }
                // A folder that cannot be created does not stop the save; the link is saved with
                // the path as entered.
                try { Directory.CreateDirectory(folder); } catch { }
                // A new link gets a fresh id, secret and link ID and a UTC creation time; an
                // existing one keeps these and only its editable fields change.
                var b = box ?? new ReceiveBox { id = Guid.NewGuid(), kind = permanent ? BoxKind.permanent : BoxKind.project,
                    secret = Fenroria.ReceivingLinks.NewSecret(), linkID = Links.NewID(), created = DateTime.UtcNow };
                // The permanent link is stored with an empty name; the editor titles it itself.
                b.name = permanent ? "" : n;
                b.primary = folder;
                // A blank backup folder is stored as null, meaning there is no backup.
                b.secondary = string.IsNullOrWhiteSpace(secondary.Text) ? null : secondary.Text.Trim();
                // SelectedIndex is -1 when nothing is selected, and the clamp turns that into
                // straight to this PC.
                b.cloud = choices[Math.Max(0, pick.SelectedIndex)];
                var error = await model.Links.Save(b);
                problem.Text = error ?? "";
                // The saved link stays selected even when publishing failed, so the user sees the
                // link that was kept.
                selected = b.id; newProject = false; newPermanent = false;
                Refill(); model.Changed();
                // The link is kept here either way; Refill built a new editor, so a failed publish
                // is told the way Change Code tells it.
                if (error != null) Message(w, "Couldn’t publish the link", error);
            }, prominent: true));
            // Change Code is offered only for saved links. After the code changes the list and
            // editor are rebuilt, and a publishing error is shown in a message.
            if (box != null) buttons.Children.Add(Kit.Button("Change Code…", async () =>
            {
                var error = await model.Links.ChangeCode(box.id);
                Refill();
                if (error != null) Message(w, "Couldn’t publish the new code", error);
            }));
            // Deleting from the editor clears the selection whatever it was, so the intro page
            // returns.
            if (box != null) buttons.Children.Add(Kit.Button("Delete", () => Confirm(w, $"Delete “{box.Title}”?",
                "Its code and link will say “Expired”, so no one can send to it any more. Files you already received stay.",
                "Delete Link", () => { model.Links.Remove(box.id); selected = null; Refill(); model.Changed(); }),
                false, "M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19M8,9H16V19H8V9M15.5,4L14.5,3H9.5L8.5,4H5V6H19V4H15.5Z"));
            p.Children.Add(buttons);
            if (box != null) p.Children.Add(Kit.Text("Change Code makes the old link and code say “Expired”.", 11.5, FontWeight.Normal, Kit.Secondary));
            return new ScrollViewer { Content = p };
        }

        // A 250-pixel side list with a right border; docked left, it leaves the rest of the window
        // to the editor.
        var side = new Border { Width = 250, Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new(0, 0, 1, 0),
            Child = new ScrollViewer { Content = list,  } };
        var layout = new DockPanel();
        DockPanel.SetDock(side, Dock.Left);
        layout.Children.Add(side);
        layout.Children.Add(editor);
        w.Content = layout;
        // Fills the list and editor before the window is shown.
        Refill();
        w.Show(owner);
    }

    /// <summary>
    /// Builds the message sent to people who should send files: the web link, the app link, the
    /// pretty code and the sender's display name. A project link adds its name, for example " for
    /// Harbor"; the permanent link adds nothing.
    /// </summary>
    static string LinkBody(AppModel model, ReceiveBox b)
    {
        var what = b.kind == BoxKind.permanent ? "" : " for " + b.name;
        return $"You can send me files{what} with Fenroria, any time, with no size limit up to 1 TB:\n\n{Links.WebURL(b.linkID)}\n\n" +
               $"Already have Fenroria? Click {Links.AppURL(b.linkID)} or paste the code {Links.Pretty(b.linkID)} into Fenroria ▸ Receive.\n\nThanks,\n{model.DisplayName}";
    }
}
