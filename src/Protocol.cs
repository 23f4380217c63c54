/*
 * Register creates the scheme's class key under HKCU\Software\Classes, with an empty "URL
 * Protocol" marker, an icon and an open command. It skips non-Windows and test runs, stops if the
 * process path is unknown, and swallows registry errors.
 */
using Microsoft.Win32;

namespace Fenroria;

// Registers the fenroria: scheme for the current user so its links open this program.
public static class Protocol
{
    public static void Register()
    {
        if (!OperatingSystem.IsWindows() || AppModel.Testing) return;
        try
        {
            var exe = Environment.ProcessPath;
            if (exe == null) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\fenroria");
            key.SetValue("", "URL:Fenroria");
            key.SetValue("URL Protocol", "");
            using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            // The shell substitutes the clicked link for %1, so it reaches the program as a quoted
            // argument.
            cmd.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch { }
    }
}
