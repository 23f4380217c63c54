namespace Fenroria
{
    /// <summary>The words that mark a callback request as a hosted upload's message: the first of its hosts.</summary>
    public static class HostedMarker
    {
        public const string Slots = "@slots";
        public const string SlotsFor = "@slotsFor";
        public const string Hosted = "@hosted";
    }
}
