using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Fenroria
{
    /// <summary>
    /// What the app remembers between launches — whether the sending features have been
    /// introduced, and the temporary sync pause (timed, and for chosen transfers).
    /// </summary>
    public static class BackgroundPrefs
    {
        public static bool Welcomed
        {
            get => Prefs.Get("welcomedBackground") == "1";
            set => Prefs.Set("welcomedBackground", value ? "1" : "0");
        }

        public static DateTime? SyncPausedUntil
        {
            // A missing, unparsable or zero value means no pause; reads always come back as UTC.
            get => long.TryParse(Prefs.Get("syncPausedUntil"), out var t) && t > 0
                ? DateTimeOffset.FromUnixTimeSeconds(t).UtcDateTime : (DateTime?)null;
            // new DateTimeOffset(d) reads d by its Kind, and an unspecified kind counts as local
            // time; null is stored as "0".
            set => Prefs.Set("syncPausedUntil", value is { } d ? new DateTimeOffset(d).ToUnixTimeSeconds().ToString() : "0");
        }

        /// <summary>Transfers individually held back from the next sync pass.</summary>
        public static List<string> SyncPausedIDs
        {
            get
            {
                // A missing or corrupt value reads as an empty list. Each read is a new list, so
                // changes must be assigned back.
                try { return JsonSerializer.Deserialize<List<string>>(Prefs.Get("syncPausedIDs") ?? "[]") ?? new List<string>(); }
                catch { return new List<string>(); }
            }
            set => Prefs.Set("syncPausedIDs", JsonSerializer.Serialize(value));
        }
    }
}
