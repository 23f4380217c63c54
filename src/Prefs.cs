namespace Fenroria;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

/// Persistent settings, stored as a JSON file under <c>Paths.Data</c>. Every read and
/// write is guarded by one lock.
public static class Prefs
{
    private static readonly object gate = new();

    private static string FilePath => Path.Combine(Paths.Data, "prefs.json");

    /// <summary>
    /// The store is loaded once and then cached, so edits made to prefs.json by anything else are
    /// not seen until restart.
    /// </summary>
    private static JsonObject? store;

    private static JsonObject Store
    {
        get
        {
            if (store is not null) return store;
            try
            {
                // A file that is missing, unparsable, or not a JSON object yields an empty store.
                // The first write then replaces the file with that store.
                if (JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject o) store = o;
            }
            catch { }
            return store ??= new JsonObject();
        }
    }

    /// <summary>
    /// Callers hold gate. The whole store is rewritten through a temporary file each time. A
    /// failure is ignored, and the value stays only in memory.
    /// </summary>
    private static void Flush()
    {
        try
        {
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, Store.ToJsonString());
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }

    // ── primitives ─────────────────────────────────────────────────────────
    public static string? Get(string key)
    {
        // A stored non-string value throws in GetValue and reads as null.
        lock (gate) { try { return Store[key]?.GetValue<string>(); } catch { return null; } }
    }

    public static void Set(string key, string value)
    {
        lock (gate) { Store[key] = value; Flush(); }
    }

    public static void Remove(string key)
    {
        lock (gate) { Store.Remove(key); Flush(); }
    }

    public static JsonObject? GetObject(string key)
    {
        // This returns a copy, so a caller's edits reach the store only through SetObject.
        lock (gate) { return Store[key]?.DeepClone() as JsonObject; }
    }

    public static void SetObject(string key, JsonNode value)
    {
        lock (gate) { Store[key] = value; Flush(); }
    }

    public static List<string> GetList(string key)
    {
        lock (gate)
        {
            if (Store[key] is not JsonArray arr) return new List<string>();
            // Null and empty entries are dropped.
            return arr.Select(n => (n?.GetValue<string>() ?? "")).Where(s => s.Length > 0).ToList();
        }
    }

    public static void SetList(string key, IEnumerable<string> list)
    {
        lock (gate) { Store[key] = new JsonArray(list.Select(s => (JsonNode)JsonValue.Create(s)!).ToArray()); Flush(); }
    }

    // ── the ones the app relies on ─────────────────────────────────────────

    /// A random identifier for this installation, created the first time it is asked for
    /// and kept so it never changes afterwards.
    public static Guid InstallID
    {
        get
        {
            // A missing or unparsable value makes a new identifier, which is then stored. The lock
            // makes a first read at the same time on two threads make only one.
            lock (gate)
            {
                if (Guid.TryParse(Get("installID"), out var g)) return g;
                g = Guid.NewGuid();
                Set("installID", Time.Upper(g));
                return g;
            }
        }
    }

    public static ushort Port
    {
        // The environment variable wins over the saved value. Zero or an unparsable value at
        // either level falls through to 8460.
        get => ushort.TryParse(Environment.GetEnvironmentVariable("FENRORIA_PORT"), out var e) && e > 0
                    ? e
                    : (ushort.TryParse(Get("port"), out var v) && v > 0 ? v : SyncConstants.DefaultPort);
        set => Set("port", value.ToString());
    }

    /// Where incoming transfers are saved when not otherwise chosen.
    public static string ReceiveFolder
    {
        get => Get("receiveFolder") ?? Path.Combine(Paths.Downloads, "Fenroria");
        set => Set("receiveFolder", value);
    }

    /// When on, every incoming transfer asks for a folder instead of silently using the
    /// receive folder.
    public static bool AskWhereToSave
    {
        // Only "1" counts as on, so a missing key means off.
        get => Get("askWhere") == "1";
        set => Set("askWhere", value ? "1" : "0");
    }
}
