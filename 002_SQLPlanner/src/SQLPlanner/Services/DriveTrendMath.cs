/*
 * Turns drive capacity readings into trend points and summary figures. MakePoint stamps each point
 * with an invariant-culture "s" timestamp; Compute reads the first, last and peak points and calls
 * GrowthPerDay, which parses those timestamps back to fit a slope. Callers must supply points
 * oldest first.
 */
using SQLPlanner.Models;

namespace SQLPlanner.Services;

/// <summary>
/// Pure series math for the drive free-space trend.
/// No DB, no static state. Depletion is computed as least squares on used-space
/// over elapsed time: free shrinks at the same rate used grows, and a regression
/// doesn't lurch around on the one wild sample.
/// </summary>
public static class DriveTrendMath
{
    private const double MinMeaningfulGrowthGbPerDay = 0.01; // below this, "days to full" is noise
    private const double MinSpanDaysForRate = 0.5;           // need half a day of samples to trust a rate

    /// <summary>
    /// Used space is clamped at 0 when free exceeds total, and a zero total gives 0 percent rather
    /// than a division by zero. For example, 500 total and 120 free gives 380 used and 76.0
    /// percent.
    /// </summary>
    public static DriveTrendPoint MakePoint(DateTime t, double totalGb, double freeGb)
    {
        var used = Math.Max(0, totalGb - freeGb);
        return new DriveTrendPoint
        {
            T = t.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
            TotalGb = totalGb,
            FreeGb = freeGb,
            UsedGb = used,
            UsedPct = totalGb > 0 ? Math.Round(used * 100 / totalGb, 1) : 0
        };
    }

    /// <summary>Points must be ordered oldest → newest. Null on an empty series.</summary>
    public static DriveTrendKpis? Compute(IReadOnlyList<DriveTrendPoint> pts)
    {
        if (pts == null || pts.Count == 0) return null;
        var first = pts[0];
        var last = pts[^1];
        // On ties the earliest point at the highest percentage is kept, since only a strictly
        // greater value replaces it.
        var peak = pts[0];
        foreach (var p in pts)
            if (p.UsedPct > peak.UsedPct) peak = p;

        var k = new DriveTrendKpis
        {
            CurrentUsedGb = last.UsedGb,
            CurrentFreeGb = last.FreeGb,
            TotalGb = last.TotalGb,
            CurrentUsedPct = last.UsedPct,
            ChangeGb = Math.Round(last.UsedGb - first.UsedGb, 1),
            ChangePctPoints = Math.Round(last.UsedPct - first.UsedPct, 1),
            PeakUsedPct = peak.UsedPct,
            PeakAt = peak.T,
            Samples = pts.Count,
            FirstAt = first.T,
            LastAt = last.T
        };

        var growth = GrowthPerDay(pts);
        k.GrowthPerDayGb = growth.HasValue ? Math.Round(growth.Value, 2) : (double?)null;
        // DaysToFull stays unset for a slow, flat or shrinking trend, or for a drive with no free
        // space. For example, 120 GB free at 2.4 GB per day gives 50 days.
        if (growth.HasValue && growth.Value >= MinMeaningfulGrowthGbPerDay && last.FreeGb > 0)
            k.DaysToFull = Math.Round(last.FreeGb / growth.Value, 0);

        return k;
    }

    /// <summary>
    /// Returns the slope of used GB against days since the first sample. It is null with fewer than
    /// three points, a span under half a day, or all timestamps equal.
    /// </summary>
    public static double? GrowthPerDay(IReadOnlyList<DriveTrendPoint> pts)
    {
        if (pts == null || pts.Count < 3) return null;
        var first = DateTime.Parse(pts[0].T, System.Globalization.CultureInfo.InvariantCulture);
        var xs = new double[pts.Count];
        for (int i = 0; i < pts.Count; i++)
            xs[i] = (DateTime.Parse(pts[i].T, System.Globalization.CultureInfo.InvariantCulture) - first).TotalDays;
        // Relies on the ordering: the last offset is taken as the whole span.
        if (xs[^1] < MinSpanDaysForRate) return null;

        double meanX = xs.Average();
        double meanY = pts.Average(p => p.UsedGb);
        double num = 0, den = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            num += (xs[i] - meanX) * (pts[i].UsedGb - meanY);
            den += (xs[i] - meanX) * (xs[i] - meanX);
        }
        return den > 0 ? num / den : null;
    }
}
