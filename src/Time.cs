namespace Fenroria;

/// All wire timestamps are fractional seconds since 1970.
public static class Time
{
    /// <summary>
    /// Non-UTC values are converted first, so 15,000,000 ticks past the epoch gives 1.5.
    /// </summary>
    public static double Seconds(DateTime value) => (value.ToUniversalTime() - DateTime.UnixEpoch).Ticks / 1e7;
    public static double Now => Seconds(DateTime.UtcNow);
    /// Canonical transfer IDs: uppercase, hyphenated.
    public static string Upper(this Guid g) => g.ToString("D").ToUpperInvariant();
}
