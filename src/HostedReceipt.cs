using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenroria
{
    /// <summary>
    /// What the server sees when someone sends a drop: the names being delivered and
    /// their total size.
    /// </summary>
    public sealed class HostedRequest
    {
        public Guid t { get; set; }
        public string u { get; set; } = "";
        public string n { get; set; } = "";
        public string j { get; set; } = "";
        public List<string> names { get; set; } = new();

        /// <summary>Total size in bytes.</summary>
        public long b { get; set; }

        /// <summary>File count.</summary>
        public int f { get; set; }
    }

    /// <summary>What comes back for the uploader.</summary>
    public sealed class HostedReply
    {
        public bool ok { get; set; }
        public string message { get; set; }
        /// <summary>
        /// This defaults to empty, so a reply without slots reads as none; locs and days may be
        /// null.
        /// </summary>
        public Dictionary<string, string> slots { get; set; } = new();
        public Dictionary<string, string> locs { get; set; }
        public int? days { get; set; }
    }

    /// <summary>Sent once every file is up.</summary>
    public sealed class HostedDone
    {
        public string linkID { get; set; }
        /// <summary>
        /// Defaults to empty rather than null.
        /// </summary>
        public string code { get; set; } = "";
    }
}
