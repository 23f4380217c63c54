namespace Fenroria
{

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// Byte counts, speeds and countdowns rendered for a person, all on decimal K/M/G base
/// (1 KB = 1,000 bytes).
public static class Format
{
    /// The human reading of a size — "400 bytes", "14 KB", "1.5 MB", "2.25 GB".
    public static string Bytes(long n)
    {
        if (n < 1000) return n + (n == 1 ? " byte" : " bytes");

        string[] u = { "KB", "MB", "GB", "TB", "PB" };
        double v = n;
        int i = -1;
        // This divides by 1,000 until the value is under 1,000 or the unit is PB, and i is the
        // index into u. For example, 1,500,000 gives v = 1.5 and i = 1, which reads "1.5 MB".
        while (v >= 1000 && i < u.Length - 1) { v /= 1000.0; i++; }

        // KB shows no decimals, MB shows one, and GB and above show two. For example,
        // 2,250,000,000 reads "2.25 GB".
        int d = i switch { 1 => 1, >= 2 => 2, _ => 0 };
        if (i == 0) return Math.Round(v) + " KB";   // whole KB are enough precision for progress
        return v.ToString("F" + d, CultureInfo.CurrentCulture) + " " + u[i];
    }

    /// <summary>
    /// The fractional part of the rate is dropped before formatting.
    /// </summary>
    public static string Rate(double bps) => Bytes((long)bps) + "/s";

    /// A rough countdown of what is left at <paramref name="rate"/>, or null while the rate
    /// is not yet meaningful.
    public static string? Eta(long remaining, double? rate)
    {
        // With no rate, or a rate of 1 byte/s or less, no countdown is shown.
        if (rate is null or <= 1) return null;

        // The one-second floor means the countdown never reads "0s left". For example, 90 s reads
        // "1m 30s" and 93,900 s reads "26h 5m", because hours are not rolled into days.
        double s = Math.Max(1, remaining / rate.Value);
        TimeSpan t = TimeSpan.FromSeconds(s);
        string left = s >= 3600 ? $"{(int)t.TotalHours}h {t.Minutes}m"
                    : s >= 60   ? $"{t.Minutes}m {t.Seconds}s"
                    : $"{(int)s}s";
        return $"{left} left";
    }

    /// "83%".
    public static string Percent(double f) => $"{(int)Math.Floor(f * 100)}%";
}

/// The speed-and-countdown line shown under a progress bar as bytes move.
public sealed record Readout(double? Rate, long Remaining)
{
    public const double Interval = 5;

    /// <summary>
    /// The rate and the countdown are joined when both exist. The result is null only when neither
    /// does.
    /// </summary>
    public string? Text => new[] { Rate is { } r ? Format.Rate(r) : null, Format.Eta(Remaining, Rate) }
        .Where(x => x is not null)
        .ToList() is { Count: > 0 } xs ? string.Join("  ·  ", xs) : null;
}

/// A byte rate measured over the samples of the last ten seconds.
public sealed class RateMeter
{
    private readonly List<(DateTime at, long total)> samples = new();

    public void Add(long total)
    {
        DateTime now = DateTime.UtcNow;
        samples.Add((now, total));
        // Only the last ten seconds of samples are kept, so the rate follows recent speed rather
        // than the whole transfer.
        samples.RemoveAll(s => (now - s.at).TotalSeconds > 10);
    }

    /// Null until the samples span at least two seconds.
    public double? Rate
    {
        get
        {
            if (samples.Count < 2) return null;
            double span = (samples[^1].at - samples[0].at).TotalSeconds;
            if (span < 2) return null;
            // For example, totals of 0 and 10,000,000 bytes five seconds apart give 2,000,000
            // bytes/s.
            return (samples[^1].total - samples[0].total) / span;
        }
    }

    public void Reset() => samples.Clear();
}
}
