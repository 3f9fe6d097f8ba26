/*
 * Builds an ideal lap by choosing, for each track section, the usable lap with the smallest
 * section time and copying that lap's samples for the section into a new trace. Each copied
 * sample's elapsed time is shifted so that its section starts at the sum of the best times of all
 * earlier sections. That sum becomes both the trace's lap time and the result's seconds.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// The fastest each part of the track has been driven, bolted together end to end: each section taken from
/// whichever lap was quickest through it. The result is not another lap in the sense of a run around the
/// circuit - it is the car's potential if every section could be held together at once, which no single lap
/// ever manages. It is a score to be beaten, not a pace to be copied.
/// </summary>
public sealed record OptimalLapResult(LapTrace Trace, float Seconds);

public static class OptimalLapBuilder
{
    /// <summary>
    /// Returns null when there is nothing to build from - no usable lap, a track with no corners marked on it,
    /// or a section that no lap covers.
    /// </summary>
    public static OptimalLapResult? Build(LapTrace target, IReadOnlyList<LapTrace> laps, string? trackName)
    {
        var segments = TrackSegments.SegmentsFor(trackName, target);
        var usable = laps.Where(CornerMetricsCalculator.Usable).ToList();
        // With no sections or no usable laps there is nothing to stitch, so the result is null.
        if (segments.Count == 0 || usable.Count == 0) return null;

        var stitched = new LapTrace(0) { IsComplete = true, PedalsMeasured = target.PedalsMeasured };
        var totalSeconds = 0f;

        foreach (var corner in segments)
        {
            // Which lap was quickest through this part of the track.
            LapTrace? best = null;
            var bestSeconds = float.MaxValue;
            foreach (var lap in usable)
            {
                var m = CornerMetricsCalculator.Compute(lap, corner);
                // The strict less-than keeps the earlier lap on a tie, and it skips laps with no
                // metrics for this section.
                if (m is null || !(m.SegmentSeconds < bestSeconds)) continue;
                bestSeconds = m.SegmentSeconds;
                best = lap;
            }
            if (best is null) return null;   // a lap of a different road will not cover a section of this one

            // A sample belongs to a section from StartPct up to but not including EndPct, except
            // that a section ending at or past 1 also keeps samples from there on.
            var slice = best.Samples.Where(s => s.DistancePct >= corner.StartPct
                && (s.DistancePct < corner.EndPct || corner.EndPct >= 1f)).ToList();
            if (slice.Count > 0)
            {
                // The slice is moved onto the stitched lap's clock: its own time starts where the previous
                // section ended.
                var sliceBase = corner.StartPct <= 0f ? 0f : slice[0].ElapsedSeconds;
                foreach (var s in slice)
                {
                    // Example: best times of 12.3 s and 8.1 s put the second section's first
                    // sample at 12.3 s and make the total 20.4 s.
                    stitched.Samples.Add(s with { ElapsedSeconds = totalSeconds + (s.ElapsedSeconds - sliceBase) });
                }
            }
            // The clock advances by the section's measured time, not by the span of the copied
            // samples.
            totalSeconds += bestSeconds;
        }

        stitched.LapTimeSeconds = totalSeconds;
        return new OptimalLapResult(stitched, totalSeconds);
    }
}
