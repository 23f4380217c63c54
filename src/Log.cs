namespace Fenroria;

// Debug logging, gated by FENRORIA_DEBUG or FENRORIA_SELFTEST. Off in normal
// runs so there's no log spam.
public static class Log
{
    /// <summary>
    /// Read once at type initialization, so setting either variable later has no effect.
    /// </summary>
    static readonly bool on =
        Environment.GetEnvironmentVariable("FENRORIA_DEBUG") != null
        || Environment.GetEnvironmentVariable("FENRORIA_SELFTEST") != null;
    static readonly object gate = new();

    public static void Debug(string s)
    {
        if (!on) return;
        // The lock keeps lines from different threads from interleaving.
        lock (gate) Console.Error.WriteLine("[fenroria] " + s);
    }
}
