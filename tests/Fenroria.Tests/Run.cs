using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Fenroria.Tests;

/// <summary>Runs the built program as a separate copy, the way a person or a second computer would.</summary>
static class Run
{
    /// <summary>This process's own data folder and port, set before any of the program's classes load.</summary>
    [ModuleInitializer]
    internal static void Scratch()
    {
        Environment.SetEnvironmentVariable("FENRORIA_HOME", Folder());
        Environment.SetEnvironmentVariable("FENRORIA_PORT", "8590");
    }

    public static string Folder()
    {
        var d = Path.Combine(Path.GetTempPath(), "fenroria-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A copy of the program, headless, with its own environment; its output is collected.</summary>
    public sealed class Copy : IDisposable
    {
        readonly Process p;
        readonly System.Text.StringBuilder output = new();
        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>A null value leaves the variable out, though this process has it.</summary>
        public Copy(params (string key, string? value)[] env)
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "Fenroria.dll");
            var info = new ProcessStartInfo("dotnet", [dll]) { RedirectStandardOutput = true, RedirectStandardError = true };
            info.Environment["FENRORIA_HEADLESS"] = "1";
            info.Environment["FENRORIA_DEBUG"] = "1";
            foreach (var (k, v) in env) if (v == null) info.Environment.Remove(k); else info.Environment[k] = v;
            p = Process.Start(info)!;
            p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }

        /// <summary>Waits until the output holds the text, or the process ends, or the time runs out.</summary>
        public bool WaitFor(string text, double seconds = 60) => Until(() => Output.Contains(text), seconds);

        /// <summary>The exit code once the process and its output have ended, or -1 when the time runs out.</summary>
        public int WaitExit(double seconds = 120)
        {
            if (!p.WaitForExit(TimeSpan.FromSeconds(seconds))) return -1;
            p.WaitForExit();
            return p.ExitCode;
        }

        public void Dispose() { try { p.Kill(true); p.WaitForExit(5000); } catch { } }
    }

    public static bool Until(Func<bool> done, double seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end) { if (done()) return true; Thread.Sleep(200); }
        return done();
    }

    /// <summary>Every file under a folder by relative path, with its bytes.</summary>
    public static Dictionary<string, byte[]> Tree(string dir) =>
        Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(dir, f), File.ReadAllBytes);

    /// <summary>True once the synced copy of a shared folder, inside the guest's folder, holds the same files.</summary>
    public static bool Mirrors(string share, string into)
    {
        var mirror = Path.Combine(into, Path.GetFileName(share));
        if (!Directory.Exists(mirror)) return false;
        var (mine, theirs) = (Tree(share), Tree(mirror));
        return mine.Count == theirs.Count && mine.All(f => theirs.TryGetValue(f.Key, out var b) && b.SequenceEqual(f.Value));
    }

    public static string Sample(int bigBytes = 3_000_000)
    {
        var d = Folder();
        Directory.CreateDirectory(Path.Combine(d, "pkg", "sub"));
        File.WriteAllText(Path.Combine(d, "pkg", "a.txt"), "hello");
        File.WriteAllBytes(Path.Combine(d, "pkg", "sub", "big.bin"), System.Security.Cryptography.RandomNumberGenerator.GetBytes(bigBytes));
        return Path.Combine(d, "pkg");
    }
}
