/*
 * Chooses at startup between a windowless run and the desktop app. Either environment variable
 * selects headless mode, which runs the model on a private message loop. Otherwise a second launch
 * hands its arguments to the running copy and returns 0. The first launch registers the link
 * scheme and the start-with-Windows setting, then runs the toolkit until an explicit shutdown.
 */
using Avalonia;
using Avalonia.Controls;

namespace Fenroria;

public static class Program
{
    public static AppModel Model = null!;

    [STAThread]
    public static int Main(string[] args)
    {
        if (Environment.GetEnvironmentVariable("FENRORIA_SELFTEST") is not null
            || Environment.GetEnvironmentVariable("FENRORIA_HEADLESS") == "1")
            return RunHeadless();
        if (!SingleInstance.Claim(args)) return 0;      // a link went to the running Fenroria
        Protocol.Register();                            // the fenroria:// scheme
        StartWithWindows.Apply();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<UI.App>()
        .UsePlatformDetect()
        .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);

    private static int RunHeadless()
    {
        var loop = new MainLoop();
        // MainThread must route to this loop before anything is posted, because the model itself
        // is created inside a posted callback.
        MainThread.Use(a => loop.Post(_ => a(), null));
        MainThread.Post(() =>
        {
            Model = new AppModel();
            Model.Start();
        });
        Console.CancelKeyPress += (_, e) =>  // exit on Ctrl-C as well.
        {
            e.Cancel = true;
            MainThread.Post(() => { Model?.Save(); Environment.Exit(0); });
        };
        loop.Run();
        return 0;
    }
}
