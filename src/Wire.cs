/*
 * These are shared sync protocol constants and the byte-sized message kinds. Hello is 1 and each
 * later kind takes the next number, so reordering changes their values.
 */
using System.Text.Json.Serialization;

namespace Fenroria
{
    public static class SyncConstants
    {
        public const int ProtocolVersion = 1;
        public const ushort DefaultPort = 8460;
        public const long MaxTransferBytes = 1_000_000_000_000L;
    }

    public enum WireKind : byte
    {
        hello = 1, manifest, start, queued, request, piece,
        progress, done, stopped, ping, dialBack,
        error, syncHello, syncInfo, syncList, syncGet, syncPiece,
        dropOffer, dropAck, dropHello
    }
}
