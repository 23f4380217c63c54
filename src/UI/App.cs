/*
 * Avalonia application that sets a dark theme and, once the framework is ready, wires the shared
 * model to the UI dispatcher, the clipboard and notifications. It shows the main window unless
 * --background was passed, and builds a tray menu. A one-second timer refreshes the tray from the
 * model. OpenLink and Quit are static so they can be reached from outside the window. An expired
 * copy skips all of this and runs only its expiry dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace Fenroria.UI;

public sealed class App : Avalonia.Application
{
    public static AppModel Model = null!;
    /// <summary>
    /// Null until OnFrameworkInitializationCompleted creates it, and it stays null for an expired
    /// copy, hence the null-conditional calls throughout.
    /// </summary>
    public static MainWindow? Window;
    private TrayIcon? tray;
    private NativeMenuItem? trayStatus, pauseHour, pauseTomorrow, resumeSync;
    private NativeMenuItemSeparator? syncSeparator;
    /// <summary>
    /// trayBadge remembers the waiting count last drawn on the icon, so UpdateTray redraws only on
    /// change; trayTicks counts timer ticks for the ten-second idle refresh.
    /// </summary>
    private int trayBadge, trayTicks;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme
        {
            Palettes =
            {
                [ThemeVariant.Dark] = new ColorPaletteResources
                {
                    Accent = Color.Parse("#346BE3"),
                    RegionColor = Color.Parse("#1B2029"),
                    AltHigh = Color.Parse("#1B2029"),
                    ChromeMediumLow = Color.Parse("#262D3B"),
                    ChromeMedium = Color.Parse("#2B3343"),
                    ChromeLow = Color.Parse("#121722"),
                    ListLow = Color.Parse("#24375F"),
                    ListMedium = Color.Parse("#2C4377"),
                }
            }
        });
        // Forcing Dark makes the dark palette above the one in use whatever the system setting is.
        RequestedThemeVariant = ThemeVariant.Dark;
        // Plain buttons draw no background of their own, at rest, on hover or pressed.
        Styles.Add(new Style(x => x.OfType<Button>().Class("plain").Template().Name("PART_ContentPresenter")) { Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) } });
        Styles.Add(new Style(x => x.OfType<Button>().Class("plain").Class(":pointerover").Template().Name("PART_ContentPresenter")) { Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) } });
        Styles.Add(new Style(x => x.OfType<Button>().Class("plain").Class(":pressed").Template().Name("PART_ContentPresenter")) { Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) } });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Set before the model exists, so anything the model posts through MainThread lands on the
        // UI dispatcher.
        MainThread.Use(a => Dispatcher.UIThread.Post(a));
        Branding.Convert = Kit.ConvertPicture;
        // Without a classic desktop lifetime, no model, window or tray is created.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) { base.OnFrameworkInitializationCompleted(); return; }
        // An expired copy shows only its own window and stops when that window closes.
        if (AppModel.IsExpired) { var expired = Dialogs.Expired(); expired.Closed += (_, _) => desktop.Shutdown(0); desktop.MainWindow = expired; expired.Show(); base.OnFrameworkInitializationCompleted(); return; }

        Model = new AppModel();
        // Avalonia's clipboard is async and toolkit-side; the model stays UI-free, so the handler is injected here.
        Model.CopyHandler = text => (Window as TopLevel)?.Clipboard?.SetTextAsync(text);
        Model.NotifyHandler = (title, body, reveal) => Window?.Notify(title, body, reveal);
        Model.Start();
        Window = new MainWindow(Model);
        desktop.MainWindow = Window;
        // Args may be null when there are none. The welcome dialog is queued at background
        // priority instead of opened inline, and only on a first run outside testing.
        if (desktop.Args is null || !desktop.Args.Contains("--background"))
        {
            Window.Show();
            if (!BackgroundPrefs.Welcomed && !AppModel.Testing)
                Dispatcher.UIThread.Post(() => Dialogs.Welcome(Window), DispatcherPriority.Background);
        }
        // The tray is built even when the window stays hidden, so in background mode it is the
        // only visible surface.
        SetUpTray(desktop);
        // fenroria:// links from a second launch arrive here
        SingleInstance.OnLink = text => Dispatcher.UIThread.Post(() => OpenLink(text));
        // Links queued before OnLink was assigned are opened here, after the handler is in place,
        // so none are dropped.
        foreach (var text in SingleInstance.TakePending()) OpenLink(text);

        // Every second while something moves, otherwise every tenth second, so the tray stays current without the window open.
        DispatcherTimer.Run(() => { if (Model.Activities.Count > 0 || ++trayTicks % 10 == 0) UpdateTray(); return true; }, TimeSpan.FromSeconds(1));
        if (!AppModel.Testing)
        {
            // The update check waits five seconds after startup and is skipped under test.
            DispatcherTimer.RunOnce(() => Updater.Check(true), TimeSpan.FromSeconds(5));
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// Carry out a way-in: a fenroria:// link.
    public static void OpenLink(string text)
    {
        // Every link raises the window; the text show does only that.
        Window?.ShowAndActivate();
        if (text == "show") return;
        // Model.Open yields a problem description or null, and only a non-null problem is shown in
        // the window.
        MainThread.Run(async () =>
        {
            var problem = await Model.Open(text);
            if (problem is not null) Window?.ShowProblem(problem);
        });
    }

    private void SetUpTray(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Builds the menu once. The status line, the sync separator and the three sync items are
        // kept in fields so UpdateTray can later change their header and visibility.
        var menu = new NativeMenu();
        trayStatus = new NativeMenuItem("Nothing moving") { IsEnabled = false };
        var openItem = new NativeMenuItem("Open Fenroria");
        openItem.Click += (_, _) => Window?.ShowAndActivate();
        var newTransferItem = new NativeMenuItem("New Transfer…");
        newTransferItem.Click += (_, _) => { Model.Select(AppModel.PaneKind.NewTransfer); Window?.ShowAndActivate(); };
        var receiveItem = new NativeMenuItem("Receive…");
        receiveItem.Click += (_, _) => { Window?.ShowAndActivate(); Window?.ShowReceive(); };
        pauseHour = new NativeMenuItem("Pause Sync Folders for 1 Hour");
        pauseHour.Click += (_, _) => { Model.PauseSync(DateTime.UtcNow.AddHours(1)); UpdateTray(); };
        pauseTomorrow = new NativeMenuItem("Pause Sync Folders Until Tomorrow");
        // The pause ends at 08:00 local time on the day after today, converted to UTC. Chosen at
        // 23:30 on the 5th, it lasts until 08:00 on the 6th, 8.5 hours away; chosen at 00:30 on
        // the 6th, it lasts until 08:00 on the 7th.
        pauseTomorrow.Click += (_, _) => { Model.PauseSync(DateTime.Today.AddDays(1).AddHours(8).ToUniversalTime()); UpdateTray(); };
        resumeSync = new NativeMenuItem("Resume Sync Folders");
        resumeSync.Click += (_, _) => { Model.PauseSync(null); UpdateTray(); };
        syncSeparator = new NativeMenuItemSeparator();
        var historyItem = new NativeMenuItem("Package History…");
        var settingsItem = new NativeMenuItem("Settings…");
        settingsItem.Click += (_, _) => { Window?.ShowAndActivate(); if (Window is not null) Dialogs.Settings(Window, Model); };
        historyItem.Click += (_, _) => HistoryWindow.Show(Model);
        var quitItem = new NativeMenuItem("Quit Fenroria");
        quitItem.Click += (_, _) => Quit(desktop);
        menu.Items.Add(trayStatus);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(newTransferItem);
        menu.Items.Add(receiveItem);
        menu.Items.Add(openItem);
        menu.Items.Add(historyItem);
        var helpItem = new NativeMenuItem("Fenroria Help");
        helpItem.Click += (_, _) => AppModel.OpenHelp();
        menu.Items.Add(helpItem);
        menu.Items.Add(syncSeparator);
        menu.Items.Add(pauseHour);
        menu.Items.Add(pauseTomorrow);
        menu.Items.Add(resumeSync);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(settingsItem);
        menu.Items.Add(quitItem);
        // This is the same icon UpdateTray restores when the waiting count drops back to zero.
        tray = new TrayIcon { Icon = new WindowIcon(Kit.AppIcon(1)), ToolTipText = "Fenroria", Menu = menu, IsVisible = true };
        tray.Clicked += (_, _) => Window?.ShowAndActivate(); // click the icon to bring it back
        TrayIcon.SetIcons(this, [tray]);
    }

    private void UpdateTray()
    {
        if (tray is null || trayStatus is null) return;
        // Sync items show only for a verified account with at least one share. Pause items show
        // while not paused and Resume shows while paused, so one set or the other is visible,
        // never both.
        var hasShare = Model.Account.IsVerified && Model.Syncer.Shares.Count > 0;
        var paused = Model.SyncPausedUntil is not null;
        if (syncSeparator is not null) syncSeparator.IsVisible = hasShare;
        if (pauseHour is not null) pauseHour.IsVisible = hasShare && !paused;
        if (pauseTomorrow is not null) pauseTomorrow.IsVisible = hasShare && !paused;
        if (resumeSync is not null) resumeSync.IsVisible = hasShare && paused;
        var title = Model.TrayTitle;
        var acts = Model.Activities;
        var waiting = Model.WaitingCount;

        // The icon itself carries the alert. Changed-only, because the tray loop
        // ticks every second and an icon set every tick would flicker.
        if (waiting != trayBadge)
        {
            trayBadge = waiting;
            tray.Icon = new WindowIcon(waiting > 0 ? Kit.BadgedTrayIcon() : Kit.AppIcon(1));
            // The window title mirrors the badge, for example "Fenroria (3 waiting)".
            if (Window is not null) Window.Title = waiting > 0 ? $"Fenroria ({waiting} waiting)" : "Fenroria";
        }
        // Waiting packages take over the tooltip and status only when nothing is moving; any
        // activity wins. With 1 waiting the text reads "1 new package waiting", with 3 it reads "3
        // new packages waiting".
        if (acts.Count == 0 && waiting > 0)
        {
            tray.ToolTipText = $"Fenroria: {waiting} new package{(waiting == 1 ? "" : "s")} waiting";
            trayStatus.Header = $"{waiting} new package{(waiting == 1 ? "" : "s")} waiting";
            return;
        }
        // With no activity the listening summary is shown. Otherwise the model's tray title and
        // the first activity's title are shown, split over two lines in the tooltip.
        tray.ToolTipText = acts.Count == 0 ? "Fenroria: " + Model.ListeningSummary : "Fenroria  " + title + "\n" + acts[0].Title;
        trayStatus.Header = acts.Count == 0 ? Model.ListeningSummary : title + "   " + acts[0].Title;
    }

    public static void Quit(IClassicDesktopStyleApplicationLifetime? desktop = null)
    {
        // When called without a lifetime, it falls back to the current application's. The model is
        // saved before shutdown, and Model is null-checked because an expired copy never creates
        // it.
        desktop ??= Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        Model?.Save();
        desktop?.Shutdown();
    }
}
