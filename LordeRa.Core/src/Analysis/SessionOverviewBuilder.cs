/*
 * Builds a driver-facing overview from the session's laps that have a positive lap time, and
 * returns null when there are none or when SessionSummaryBuilder returns no summary. Pace mixes
 * summary figures with the mean of the three fastest timed laps. Corner costs compare the fastest
 * lap with the fastest pass through each segment across all timed laps. The trend and engine
 * signature use only the laps KartAnalysisBuilder.Flying keeps.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>The best lap's cost on one corner, set against the session's best pass through it.</summary>
public sealed record SegmentCost(int Number, float BestLapSeconds, float SessionBestSeconds,
    int SessionBestLapNumber, float BestLapMinSpeedKmh, float SessionBestMinSpeedKmh)
{
    /// <summary>
    /// Positive means the best lap lost time in this corner, e.g. 4.80 against 4.65 gives 0.15 s.
    /// </summary>
    public float GapSeconds => BestLapSeconds - SessionBestSeconds;
    /// <summary>
    /// Positive means the session-best pass carried more minimum speed than the best lap did.
    /// </summary>
    public float SpeedGapKmh => SessionBestMinSpeedKmh - BestLapMinSpeedKmh;
}

/// <summary>How the driver's pace moved across the session.</summary>
public sealed record SessionTrend(float EarlySeconds, float LateSeconds, int EarlyLaps, int LateLaps,
    float ScatterSeconds)
{
    /// <summary>
    /// Positive means late laps were slower, e.g. 62.6 against 62.0 gives 0.6 s, which is Clear
    /// when scatter is below 0.6.
    /// </summary>
    public float Delta => LateSeconds - EarlySeconds;

    /// <summary>True only when the shift is larger than the ordinary lap-to-lap spread.</summary>
    public bool Clear => Math.Abs(Delta) > ScatterSeconds;
}

public sealed record SessionOverview(PaceOverview Pace, IReadOnlyList<SegmentCost> Segments,
    SessionTrend? Trend, EngineSignature? Engine, bool PedalsMeasured);

public static class SessionOverviewBuilder
{
    public static SessionOverview? Build(LoadedSession session, string filePath, DateTime sessionDate)
    {
        // The property pattern drops laps with a null, zero or negative time.
        var timed = session.Laps.Where(t => t.LapTimeSeconds is > 0f).ToList();
        if (timed.Count == 0) return null;

        var summary = SessionSummaryBuilder.Build(session, filePath, sessionDate);
        if (summary is null) return null;

        // On a tie, MinBy keeps the first such lap in list order.
        var best = timed.MinBy(t => t.LapTimeSeconds!.Value)!;
        var flying = KartAnalysisBuilder.Flying(timed);

        var optimal = timed.Select(l => l.LapTimeSeconds!.Value).OrderBy(t => t).Take(3).ToList();
        // Stays null with fewer than three timed laps; for 61.2, 61.5 and 61.9 it gives 61.53.
        float? optimalAverage = optimal.Count == 3 ? optimal.Average() : null;

        var pace = new PaceOverview(
            TimedLaps: timed.Count,
            BestSeconds: summary.BestLapSeconds,
            BestThreeSeconds: optimalAverage,
            TypicalSeconds: summary.TypicalLapSeconds,
            OptimalSeconds: summary.OptimalLapSeconds);

        // Pedals count as measured for every source except MyChron.
        bool measured = session.Source != SessionSource.MyChron;

        return new SessionOverview(
            pace,
            SegmentCosts(session, timed, best),
            Trend(flying),
            KartAnalysisBuilder.Engine(flying),
            measured);
    }

    /// <summary>Every corner scored on the best lap against the session's best pass through it,
    /// ranked to where the driver gave the most back.</summary>
    private static List<SegmentCost> SegmentCosts(LoadedSession session,
        IReadOnlyList<LapTrace> timed, LapTrace best)
    {
        var costs = new List<SegmentCost>();

        // The best lap is passed in when the segments are resolved for the track.
        foreach (var segment in TrackSegments.SegmentsFor(session.Stats.TrackName, best))
        {
            var bestMetrics = CornerMetricsCalculator.Compute(best, segment);
            // A corner the best lap yields no metrics for is left out of the ranking.
            if (bestMetrics is null) continue;

            var lapMetrics = timed
                .Select(lap => CornerMetricsCalculator.Compute(lap, segment))
                .OfType<CornerLapMetrics>()
                .ToList();
            if (lapMetrics.Count == 0) continue;

            var sessionBest = lapMetrics.MinBy(m => m.SegmentSeconds)!;
            costs.Add(new SegmentCost(segment.Number, bestMetrics.SegmentSeconds,
                sessionBest.SegmentSeconds, sessionBest.LapNumber,
                bestMetrics.MinSpeedKmh, sessionBest.MinSpeedKmh));
        }

        // Ranked by gap, with the largest loss first.
        return costs.OrderByDescending(c => c.GapSeconds).ToList();
    }

    /// <summary>Early against late lap times, set against the session's own scatter. Only laps
    /// looking like the session's pace qualify: red flags and in/out laps would read as
    /// "getting worse" while telling the driver nothing.</summary>
    private static SessionTrend? Trend(IReadOnlyList<LapTrace> flying)
    {
        // With at least eight laps, the first three and the last three never share a lap.
        if (flying.Count < 8) return null;

        var ordered = flying.OrderBy(l => l.LapNumber).Select(l => l.LapTimeSeconds!.Value).ToList();
        var early = ordered.Take(3).ToList();
        // Skip(Count - 3) keeps the last three laps by lap number.
        var late = ordered.Skip(ordered.Count - 3).ToList();

        float mean = ordered.Average();
        // Population standard deviation over every qualifying lap, dividing by N, e.g. times 60
        // and 62 give a spread of 1.
        float spread = (float)Math.Sqrt(ordered.Sum(t => (t - mean) * (t - mean)) / ordered.Count);

        return new SessionTrend(early.Average(), late.Average(), early.Count, late.Count, spread);
    }
}
