using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Fenroria
{
    public sealed class HistoryEntry
    {
        public Guid id { get; set; }
        public bool sent { get; set; }
        public string project { get; set; } = "";

        /// <summary>The receiving link chosen for this drop.</summary>
        public string link { get; set; }

        /// <summary>Who it went to — a list for sends, one name for receipts.</summary>
        public string who { get; set; } = "";

        /// <summary>The cloud service it went through, or <c>null</c>.</summary>
        public string via { get; set; }

        public long bytes { get; set; }
        public int files { get; set; }
        public DateTime created { get; set; }
        public DateTime? completed { get; set; }

        /// <summary>Who downloaded a send, when — proof it arrived.</summary>
        public List<HistoryDownload> downloads { get; set; } = new();

        /// <summary>Where a received drop was saved.</summary>
        public string folder { get; set; }

        /// <summary>When the drop is removed from the cloud service.</summary>
        public DateTime? cloudUntil { get; set; }

        /// <summary>Whether the cloud copy has been deleted.</summary>
        public bool? cloudDeleted { get; set; }

        /// <summary>When it left the list here — null while it's still there.</summary>
        public DateTime? removed { get; set; }

        /// <summary>How it ended, as the transfer recorded.</summary>
        public string state { get; set; } = "";
    }

    public sealed class HistoryDownload
    {
        public string name { get; set; } = "";
        public DateTime at { get; set; }
    }

    /// <summary>
    /// The recent-drops list, written to disk. Written only when it actually changes.
    /// </summary>
    public static class History
    {
        public static event Action Changed;
        static string FilePath => Path.Combine(Paths.Data, "history.json");

        /// <summary>
        /// This records the file text in saved, so a first Write with nothing changed skips the
        /// disk.
        /// </summary>
        static List<HistoryEntry> Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<HistoryEntry>();
                saved = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<List<HistoryEntry>>(saved, Json.Wire) ?? new List<HistoryEntry>();
            }
            catch { return new List<HistoryEntry>(); }
        }

        /// <summary>
        /// Static initializers run in textual order; saved has no initializer, so the value Load
        /// stores there survives. Giving it one would wipe it.
        /// </summary>
        public static List<HistoryEntry> Entries { get; private set; } = Load();
        static string saved;   // what's on disk, so an unchanged list isn't rewritten

        /// <summary>Fold the transfers in as they change, and mark the ones that are gone.</summary>
        public static void Update(IEnumerable<OutgoingTransfer> sent, IEnumerable<IncomingTransfer> received)
        {
            var known = new Dictionary<Guid, HistoryEntry>();
            // If the file holds duplicate ids, the first is kept and the rest are dropped on the
            // next write.
            foreach (var e in Entries) known.TryAdd(e.id, e);
            var live = new HashSet<Guid>();

            // Sends with no files aren't counted as live, so an existing entry for one is marked
            // removed below.
            foreach (var t in sent.Where(t => t.files.Count > 0))
            {
                live.Add(t.id);
                if (!known.TryGetValue(t.id, out var e)) known[t.id] = e = new HistoryEntry { id = t.id, sent = true, created = t.created };
                e.project = t.project;
                e.who = t.dropName != null ? t.dropName + "’s receiving link"
                      : t.recipients.Count == 0 ? "Link" : string.Join(", ", t.recipients);
                e.link = t.linkID;
                e.via = t.cloud is { } cloud ? CloudProviders.Code(cloud.provider) : null;
                e.bytes = t.TotalBytes;
                e.files = t.files.Count;
                // This keeps an earlier completion time when the transfer no longer reports one.
                e.completed = t.completed ?? e.completed;
                // Worked example: uploaded on the 1st with KeepDays 7 gives the 8th.
                e.cloudUntil = t.cloud?.uploadedAt is { } up ? up.AddDays(CloudPrefs.KeepDays) : (DateTime?)null;
                e.cloudDeleted = t.cloud?.deleted;
                e.state = t.state.ToString();
                // A transfer that reappears is shown again.
                e.removed = null;
                // Update runs repeatedly for the same finished send; the one-minute check in
                // NoteDownload stops it piling up copies.
                if (t.state == OutState.done && t.receiverName is { } who) NoteDownload(e, who, t.completed ?? DateTime.UtcNow);
            }
            foreach (var t in received)
            {
                live.Add(t.id);
                if (!known.TryGetValue(t.id, out var e)) known[t.id] = e = new HistoryEntry { id = t.id, sent = false, created = t.added };
                e.project = t.project;
                e.who = t.fromName + (string.IsNullOrEmpty(t.company) ? "" : ", " + t.company);
                e.link = t.linkID;
                // An explicit viaCloud wins. Otherwise the payload's service is used, unless the
                // cloud attempt failed.
                e.via = t.viaCloud ?? (t.cloudFailed == true ? null : t.Payload?.o?.v);
                // Before the file list arrives, the announced totals stand in for the chosen
                // subset.
                e.bytes = t.files.Count == 0 ? t.totalBytes : t.WantedBytes;
                e.files = t.files.Count == 0 ? t.fileCount : t.WantedCount;
                e.completed = t.completed ?? e.completed;
                e.folder = t.folder;
                // The payload time is in Unix seconds.
                e.cloudUntil = t.Payload?.o is { } c ? DateTime.UnixEpoch.AddSeconds(c.x) : (DateTime?)null;
                e.state = t.state.ToString();
                e.removed = null;
            }

            // Gone from here.
            foreach (var e in known.Values.Where(e => !live.Contains(e.id) && e.removed == null))
                e.removed = DateTime.UtcNow;

            Entries = known.Values.OrderByDescending(e => e.created).ToList();
            Write();
        }

        /// <summary>One downloader, once within a minute.</summary>
        public static void NoteDownload(Guid id, string name, DateTime at)
        {
            var e = Entries.FirstOrDefault(e => e.id == id);
            if (e == null) return;
            NoteDownload(e, name, at);
            Write();
        }
        static void NoteDownload(HistoryEntry e, string name, DateTime at)
        {
            // Same name within 60 seconds either way counts as a repeat: 12:00:00 and 12:00:59
            // merge, 12:01:00 doesn't.
            if (e.downloads.Any(d => d.name == name && Math.Abs((d.at - at).TotalSeconds) < 60)) return;
            e.downloads.Add(new HistoryDownload { name = name, at = at });
        }

        /// <summary>Forget the given ones now.</summary>
        public static void Forget(ISet<Guid> ids)
        {
            Entries.RemoveAll(e => ids.Contains(e.id));
            Write();
        }

        static void Write()
        {
            try
            {
                var json = JsonSerializer.Serialize(Entries, Json.Wire);
                // Changed fires only when the serialized text differs from what was last written
                // or loaded.
                if (json == saved) return;
                var tmp = FilePath + ".tmp";
                // Writing a temp file and moving it over the old one means an interrupted write
                // never leaves a half-written history. Only a text that reached the disk counts
                // as written.
                File.WriteAllText(tmp, json);
                File.Move(tmp, FilePath, overwrite: true);
                saved = json;
                Changed?.Invoke();
            }
            catch { }
        }
    }
}
