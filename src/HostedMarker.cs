namespace Fenroria
{
    /// <summary>Field names of the small JSON object kept in a cloud marker file.</summary>
    public static class HostedMarker
    {
        public const string Slots = "@slots";
        public const string SlotsFor = "@slotsFor";
        public const string Hosted = "@hosted";
    }
}
