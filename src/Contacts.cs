using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Fenroria
{
    public sealed class Contact
    {
        public string email { get; set; } = "";
        public string name { get; set; }
        public string company { get; set; }
        public double lastUsed { get; set; }
        public int sent { get; set; }
        public int received { get; set; }

        public string Id => email.ToLowerInvariant();

        public string Title => string.IsNullOrWhiteSpace(name) ? email : name;

        /// <summary>
        /// The email appears here only when there is a name, because otherwise Title already shows
        /// it.
        /// </summary>
        public string Subtitle => string.Join(" · ", new[]
        {
            string.IsNullOrWhiteSpace(name) ? null : email,
            string.IsNullOrWhiteSpace(company) ? null : company,
        }.Where(x => x != null));

        public bool Matches(string q)
        {
            q = q.Trim();
            if (q.Length == 0) return true;
            return new[] { email, name ?? "", company ?? "" }.Any(s => s.Contains(q, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Who has been sent to and received from, by email address. One file, written once,
    /// read everywhere.
    /// </summary>
    public static class ContactBook
    {
        public static event Action Changed;

        /// <summary>The signed-in email — we never suggest someone to themselves.</summary>
        public static string OwnEmail = "";

        static string FilePath => Path.Combine(Paths.Data, "contacts.json");
        static readonly object gate = new();
        static List<Contact> all;

        /// <summary>Everyone, most recently used first, without the signed-in address.</summary>
        public static List<Contact> List
        {
            get
            {
                lock (gate)
                    return All.Where(c => c.Id != OwnEmail.ToLowerInvariant())
                              .OrderByDescending(c => c.lastUsed).ToList();
            }
        }

        /// <summary>
        /// This loads lazily on first use; touch it only while holding gate.
        /// </summary>
        static List<Contact> All => all ?? Load();

        static List<Contact> Load()
        {
            // A missing file leaves all null, so it falls through to seeding, and the seed makes
            // the file. One that is there but can't be read now is neither seeded nor written
            // over: all stays null, so the next use reads it again.
            try { all = JsonSerializer.Deserialize<List<Contact>>(File.ReadAllText(FilePath)); }
            catch when (File.Exists(FilePath)) { return []; }
            catch { }
            if (all == null)
            {
                // First run: who has already been sent to, most recent first.
                var now = Time.Now;
                all = Recents.List(Recents.Field.email).Where(Valid)
                             .Select((e, i) => new Contact { email = e, lastUsed = now - i, sent = 1 }).ToList();
                SaveLocked();
            }
            return all;
        }

        /// <summary>
        /// Remember someone. A name or company only fills in what's empty — it never clears one.
        /// </summary>
        public static void Note(string email, string name = null, string company = null, bool sent = false, bool received = false)
        {
            var addr = email?.Trim();
            if (addr == null || !Valid(addr)) return;
            name = name?.Trim();
            company = company?.Trim();
            lock (gate)
            {
                var c = All.FirstOrDefault(x => x.Id == addr.ToLowerInvariant());
                // A new contact keeps the address as it was first given; later notes only match it
                // by Id.
                if (c == null) All.Add(c = new Contact { email = addr });
                if (!string.IsNullOrEmpty(name)) c.name = name;
                if (!string.IsNullOrEmpty(company)) c.company = company;
                c.lastUsed = Time.Now;
                if (sent) c.sent++;
                if (received) c.received++;
                SaveLocked();
            }
            // This is raised after the lock is released, so handlers run outside gate.
            Changed?.Invoke();
        }

        public static void Remove(Contact c)
        {
            lock (gate) { All.RemoveAll(x => x.Id == c.Id); SaveLocked(); }
            Changed?.Invoke();
        }

        public static bool Valid(string email)
        {
            var s = email.Trim();
            var at = s.IndexOf('@');
            return at > 0 && s.IndexOf('.', at) > at && !s.Contains(' ');
        }

        static void SaveLocked()
        {
            // A failed save is ignored; the change stays in memory until the next successful save.
            // With the file unreadable there is nothing in memory to save.
            if (all == null) return;
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(all)); } catch { }
        }
    }
}
