/*
 * Summarises one loaded session into a SessionSummary record. SessionSummaryBuilder.Build keeps
 * the laps with a positive time and takes the quickest as the reference lap. It pins corner
 * boundaries from that lap, then folds every timed lap's corner metrics into per-corner best,
 * median and ratio figures. Lap-time, distance and running-time figures come from small helpers,
 * each with a fallback when its main data is absent. Median serves the corners, the braking points
 * and the typical lap.
 */
namespace LordeRa.Core.Analysis;

// SessionSummary is the per-session result. This file also holds the
// SessionSummaryBuilder that produces it.
/*
   One analysed session: what the app shows when a person picks a
   session.
*/
public sealed record SessionSummary(
    string FilePath,
    long FileSize,
    string FileName,
    DateTime SessionDate,
    string TrackName,
    string CarName,
    int TimedLapCount,
    float BestLapSeconds,
    // The optimal lap; null where it cannot be built.
    float? OptimalLapSeconds,
    // The typical brisk lap, not just the quickest one.
    float TypicalLapSeconds,
    float? AirTempC,
    float? TrackTempC,
    // Fingerprint of the geometry this was analysed against; empty when
    // the boundary could not be learned.
    string BoundaryFingerprint,
    IReadOnlyList<SegmentSummary> Segments,
    // Distance covered across the session.
    float DistanceMetres = 0f,
    // Seconds driven across the session's laps.
    float RunningSeconds = 0f,
    // 0 for sessions written before this was recorded.
    int CarRead = 0)
{
    public float DistanceKm => DistanceMetres / 1000f;
    public TimeSpan Running => TimeSpan.FromSeconds(RunningSeconds);

    // The gap between the best lap and the optimal one.
    public float? TimeOnTheTable => OptimalLapSeconds is { } o ? BestLapSeconds - o : null;
    /// <summary>
    /// Never negative when built by Build, since the typical lap is a median of times no quicker
    /// than the best.
    /// </summary>
    public float TypicalOffBest => TypicalLapSeconds - BestLapSeconds;
}

public static class SessionSummaryBuilder
{
    /// <summary>
    /// Flows one .ibt session through every calculator. Works with 1
    /// timed lap: everything degrades rather than fails.
    /// </summary>
    public static SessionSummary Build(Telemetry.LoadedSession session, string filePath, DateTime sessionDate)
    {
        // Laps with a null or non-positive time are dropped; if none remain, Build returns null
        // before anything else is computed.
        var laps = session.Laps.Where(l => l.LapTimeSeconds > 0).ToList();
        if (laps.Count == 0) return null;
        // On a tie, MinBy keeps the first lap found at that time.
        var best = laps.MinBy(l => l.LapTimeSeconds.Value);

        // A null result here leaves the segment list empty and the boundary fingerprint blank.
        var pinned = TrackSegments.GetOrPin(session.Stats.TrackName, session.Stats.CarName, session.FileName, best);
        var segments = new List<SegmentSummary>();
        if (pinned != null)
        {
            foreach (var corner in pinned.ToSegments())
            {
                var metrics = laps.Select(lap => CornerMetricsCalculator.Compute(lap, corner))
                                  .Where(m => m != null).Select(m => m).ToList();
                // A corner for which no lap produced metrics is left out, so corner numbers in
                // Segments can have gaps.
                if (metrics.Count == 0) continue;

                segments.Add(new SegmentSummary(
                    corner.Number,
                    metrics.Min(m => m.SegmentSeconds),
                    metrics.Max(m => m.MinSpeedKmh),
                    Median(metrics.Where(m => m.BrakingPointPct.HasValue).Select(m => m.BrakingPointPct.Value).ToList()),
                    // Steering per unit of yaw while the car is loaded.
                    SteerPerYaw(laps, corner)));
            }
        }

        // Quickest drive first.
        float bestSeconds = best.LapTimeSeconds.Value;
        // Keeps laps within 7% of the best, so slow laps fall away before the median: with a best
        // of 90 s the cutoff is 96.3 s.
        var byTime = laps.Select(l => l.LapTimeSeconds.Value)
                         .Where(t => t <= bestSeconds * 1.07f)
                         .OrderBy(t => t).ToList();
        var typical = byTime.Count > 0 ? byTime : laps.Select(l => l.LapTimeSeconds.Value).OrderBy(t => t).ToList();

        return new SessionSummary(
            FilePath: filePath,
            FileSize: new FileInfo(filePath).Length,
            FileName: session.FileName,
            SessionDate: sessionDate,
            TrackName: session.Stats.TrackName,
            CarName: session.Stats.CarName,
            TimedLapCount: laps.Count,
            BestLapSeconds: bestSeconds,
            OptimalLapSeconds: OptimalLapBuilder.Build(best, laps, session.Stats.TrackName)?.Seconds,
            TypicalLapSeconds: Median(typical) ?? bestSeconds,
            AirTempC: session.Stats.AirTempC,
            TrackTempC: session.Stats.TrackTempC,
            BoundaryFingerprint: pinned?.Fingerprint ?? string.Empty,
            Segments: segments,
            DistanceMetres: Distance(session),
            RunningSeconds: Running(session),
            CarRead: 1);
    }

    // Driven distance: the sum of the recorded lap lengths; where a file
    // lacks them, the length of one lap stands in and is multiplied by
    // the laps driven.
    private static float Distance(Telemetry.LoadedSession session)
    {
        // Sums over every lap, timed or not, unlike the lap-time figures.
        double fromLapLengths = session.Laps.Sum(l => l.MetresLength);
        if (fromLapLengths > 0) return (float)fromLapLengths;
        var lap = session.Laps.Select(l => TrackGeometry.LapLengthMetres(l.Samples))
                              .FirstOrDefault(l => l is > 0);
        // The first positive geometric length stands for every lap, so 4000 m across 3 laps gives
        // 12000 m.
        return lap is > 0 ? (float)(lap.Value * session.Laps.Count) : 0f;
    }

    private static float Running(Telemetry.LoadedSession session)
    {
        // Untimed laps add 0. Only when the total is zero does the span from the first to the last
        // sample of each lap with two or more samples stand in.
        float f = session.Laps.Sum(l => l.LapTimeSeconds ?? 0f);
        if (f > 0) return f;
        return session.Laps.Where(l => l.Samples.Count > 1)
                           .Sum(l => l.Samples[^1].ElapsedSeconds - l.Samples[0].ElapsedSeconds);
    }

    /// <summary>
    /// Steering per unit of yaw across a stretch, measured while the
    /// car is loaded so centred wheel and level car do not dilute it.
    /// </summary>
    private static float? SteerPerYaw(IReadOnlyList<Telemetry.LapTrace> laps, CornerSegment corner)
    {
        var ratios = new List<float>();
        foreach (var lap in laps)
            foreach (var s in lap.Samples)
            {
                // The stretch is half-open, so a sample exactly at EndPct is not counted for this
                // corner.
                if (s.DistancePct < corner.StartPct || s.DistancePct >= corner.EndPct) continue;
                float yaw = Math.Abs(s.YawRate);
                float steer = Math.Abs(s.SteeringWheelAngle);
                // Near-zero yaw or steering and speeds under 15 are skipped, which keeps tiny
                // denominators out of the division.
                if (yaw < 0.05f || steer < 0.05f || s.Speed < 15f) continue;
                // Speed scales the ratio: steering 0.5, speed 40 and yaw 0.4 give 50.
                ratios.Add(steer * s.Speed / yaw);
            }
        return Median(ratios);
    }

    private static float? Median(IReadOnlyList<float> values)
    {
        if (values.Count == 0) return null;
        var s = values.OrderBy(v => v).ToList();
        // An odd count takes the middle value and an even count averages the two middle ones, so
        // [1,2,3,4] gives 2.5.
        return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2f;
    }
}
