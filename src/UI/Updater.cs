using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;

namespace Fenroria.UI
{
    /// <summary>
    /// Compares the site's version-windows.json with AppModel.Build, then offers to download and
    /// swap in the new exe.
    /// </summary>
    public static class Updater
    {
        private sealed class Latest
        {
            public string build { get; set; } = "";
            public string? expires { get; set; }
        }

        /// The site URL without the "/get/" suffix, where the manifests and the installer zip live.
        public static string SiteBase => Links.WebBase.Replace("/get/", "/");

        /// <summary>
        /// Stops a second check from starting while one is running. It is cleared in finally, so a
        /// failed check doesn't block later ones.
        /// </summary>
        private static bool checking;

        /// <summary>Check online for a newer build. With <paramref name="quiet"/> (the automatic launch check), nothing is said when
        /// you're up to date or the site isn't reachable, and a build you chose "Later" for (saved in the config, so it's remembered
        /// across restarts) isn't re-offered; the explicit check always answers.</summary>
        public static void Check(bool quiet)
        {
            if (checking) return;
            checking = true;
            MainThread.Run(async () =>
            {
                try
                {
                    Latest? latest = null;
                    try
                    {
                        // The changing t value makes every request a new URL, so an HTTP cache
                        // can't return an old manifest.
                        var data = await Cloud.Http.GetByteArrayAsync($"{SiteBase}version-windows.json?t={Time.Now}");
                        latest = Json.Decode<Latest>(data);
                    }
                    catch { /* offline or the site is down */ }

                    // A missing or empty build counts as a failed check, not as an older version.
                    if (latest is null || latest.build.Length == 0)
                    {
                        if (!quiet) Say("Couldn’t check for updates", "Is this PC online? You can also download the latest version from " + SiteBase + ".");
                        return;
                    }
                    // An equal build counts as up to date.
                    if (Compare(latest.build, AppModel.Build) <= 0)
                    {
                        if (!quiet) Say("Fenroria is up to date", "You have the latest version (" + AppModel.Build + ").");
                        return;
                    }
                    // Only that exact build is suppressed, and only on quiet checks; any newer
                    // build is offered again.
                    if (quiet && Prefs.Get("skippedBuild") == latest.build) return;

                    Offer(latest);
                }
                finally { checking = false; }
            });
        }

        /// <summary>Dotted builds compared numerically ("2026.7.5.12" > "2026.7.4.30").</summary>
        private static int Compare(string a, string b)
        {
            // Non-numeric parts count as 0, and so do missing ones: "1.2" equals "1.2.0", and
            // "1.10" > "1.9".
            long[] pa = a.Split('.').Select(s => long.TryParse(s, out var v) ? v : 0).ToArray();
            long[] pb = b.Split('.').Select(s => long.TryParse(s, out var v) ? v : 0).ToArray();
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                long x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
                int c = x.CompareTo(y);
                if (c != 0) return c;
            }
            return 0;
        }

        private static void Say(string title, string text)
        {
            var win = App.Window;
            if (win is null) return;
            win.ShowAndActivate();
            Dialogs.Message(win, title, text);
        }

        private static void Offer(Latest latest)
        {
            var win = App.Window;
            if (win is null) return;
            win.ShowAndActivate();
            var dlg = new Window
            {
                Title = "Update", Width = 460, SizeToContent = SizeToContent.Height, CanResize = false,
                Background = Kit.WindowBack, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Icon = new WindowIcon(Kit.AppIcon(0))
            };
            dlg.Content = Kit.Column(14,
                Kit.Text("A new version of Fenroria is available", 15, FontWeight.SemiBold),
                Kit.Text($"Version {latest.build} (you have {AppModel.Build}). Install it now? Fenroria restarts; transfers pick up where they left off.", 13, wrap: true),
                Kit.Row(8,
                    Kit.Button("Install and Restart", () => { dlg.Close(); MainThread.Run(Install); }, prominent: true),
                    Kit.Button("Later", () => { Prefs.Set("skippedBuild", latest.build); dlg.Close(); })
                ));
            ((Control)dlg.Content!).Margin = new Avalonia.Thickness(20);
            dlg.ShowDialog(win);
        }

        /// Download the installer zip to a temp folder, unzip it next to a swap script that waits for this process to exit, moves
        /// the new Fenroria.exe over the old one, and relaunches; then Fenroria quits.
        private static async Task Install()
        {
            string? exe = Environment.ProcessPath;
            // The exe swap only makes sense for the installed Windows exe.
            if (!OperatingSystem.IsWindows() || exe is null || !exe.EndsWith("Fenroria.exe", StringComparison.OrdinalIgnoreCase))
            {   // running from source (dotnet run) or anything but the installed build: open the download page instead
                AppModel.OpenURL(SiteBase); return;
            }
            try
            {
                // A fresh folder per attempt. ExtractToDirectory throws if a file it would write
                // already exists.
                string work = Path.Combine(Path.GetTempPath(), "fenroria-update-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                string zip = Path.Combine(work, "Fenroria-Windows.zip");
                var data = await Cloud.Http.GetByteArrayAsync($"{SiteBase}Fenroria-Windows.zip?t={Time.Now}");
                await File.WriteAllBytesAsync(zip, data);
                ZipFile.ExtractToDirectory(zip, work);
                // The exe is searched for in subfolders too, so a zip with an inner folder still
                // works.
                string? newExe = Directory.GetFiles(work, "Fenroria.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (newExe is null) throw new FenroriaException("The download didn’t contain Fenroria.exe.");

                App.Model.Save();            // queued transfers pick up where they left off on the other side
                string cmd = Path.Combine(work, "swap.cmd");
                int pid = Environment.ProcessId;
                // cmd expands %…% in batch files, so literal percent signs in paths must be
                // doubled.
                static string Batch(string path) => path.Replace("%", "%%");
                File.WriteAllText(cmd,
                    "@echo off\r\n" +
                    $":wait\r\ntasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
                    $"move /Y \"{Batch(newExe)}\" \"{Batch(exe)}\" >nul\r\n" +
                    $"start \"\" \"{Batch(exe)}\"\r\n");
                // The script runs hidden and detached; it outlives this process and relaunches the
                // app.
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"") { CreateNoWindow = true, UseShellExecute = false });
                if (App.Window is not null) App.Window.ReallyQuit = true;   // the main window is closing, not hiding to the tray
                // The script is already waiting, so quitting here is what lets the move happen.
                App.Quit(null);
            }
            catch (Exception exc) { Say("Couldn’t install the update", exc.Message + " You can download it from " + SiteBase + "."); }
        }
    }
}
