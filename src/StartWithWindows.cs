using Microsoft.Win32;

namespace Fenroria;

/// <summary>
/// "Start with Windows" runs the app at login with a window-less flag, so an automatic start
/// comes up in the tray. HKCU\...\Run needs no elevation, and the login entry always names the
/// current executable.
/// </summary>
public static class StartWithWindows
{
    public const string Flag = "--background";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// An unset preference reads as on, because only "0" turns it off.
    /// </summary>
    public static bool IsOn => Prefs.Get("startWithWindows") != "0";

    public static void Set(bool on)
    {
        Prefs.Set("startWithWindows", on ? "1" : "0");
        Apply();
    }

    public static void Apply()
    {
        // Tests never touch the registry.
        if (!OperatingSystem.IsWindows() || AppModel.Testing) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (IsOn)
            {
                var path = Environment.ProcessPath;
                // The path is quoted so spaces in it don't split the command. Without a path the
                // entry is removed, not left stale.
                if (path != null) key.SetValue("Fenroria", $"\"{path}\" {Flag}");
                else key.DeleteValue("Fenroria", false);
            }
            else key.DeleteValue("Fenroria", false);
        }
        catch { }
    }
}
