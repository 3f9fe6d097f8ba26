/*
 * Counts, for each corner of the car, how the time on the chosen laps spreads over damper speed:
 * 10 mm/s bins from -150 to 150 mm/s, with one end bin each side for everything quicker. Positive
 * is bump, negative is rebound; the slow/fast split is at 25 mm/s. Percentages are of every
 * measured sample of the laps, so a corner's bins add up to 100.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

public sealed record DamperBin(float MiddleMmS, double Percent);

public sealed record DamperHistogram(
    Corner Corner, IReadOnlyList<DamperBin> Bins,
    double BumpPercent, double ReboundPercent,
    double LowSpeedBumpPercent, double LowSpeedReboundPercent,
    double HighSpeedBumpPercent, double HighSpeedReboundPercent)
{
    private const float BinMmS = 10f;
    private const float RangeMmS = 150f;
    private const float SlowMmS = 25f;

    /// <summary>One histogram per corner, or null when none of the laps carries suspension data.</summary>
    public static IReadOnlyList<DamperHistogram>? Build(IReadOnlyList<LapTrace> laps)
    {
        var samples = laps.SelectMany(l => l.Samples).Where(s => s.Suspension.Measured).ToList();
        if (samples.Count == 0) return null;
        return Enum.GetValues<Corner>().Select(corner =>
        {
            var speeds = samples.Select(s => s.Suspension.ShockVelocity(corner) * 1000f).ToList();
            double Share(Func<float, bool> which) => 100d * speeds.Count(which) / speeds.Count;
            // The end bins sit one bin beyond the range; a speed of exactly 0 counts as neither way.
            var bins = speeds
                .GroupBy(v => Math.Abs(v) >= RangeMmS
                    ? MathF.Sign(v) * (RangeMmS + BinMmS / 2)
                    : MathF.Floor(v / BinMmS) * BinMmS + BinMmS / 2)
                .OrderBy(g => g.Key)
                .Select(g => new DamperBin(g.Key, 100d * g.Count() / speeds.Count))
                .ToList();
            return new DamperHistogram(corner, bins,
                Share(v => v > 0), Share(v => v < 0),
                Share(v => v > 0 && v <= SlowMmS), Share(v => v < 0 && v >= -SlowMmS),
                Share(v => v > SlowMmS), Share(v => v < -SlowMmS));
        }).ToList();
    }
}
