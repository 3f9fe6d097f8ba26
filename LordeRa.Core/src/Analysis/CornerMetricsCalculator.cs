/*
 * Reads one lap through one corner segment: the time through it, the slowest speed, and where the
 * braking starts and the throttle is committed. Times come off the lap's own clock, interpolated at
 * the segment's two boundaries; a segment that starts at 0 starts at the line and one that ends at 1
 * ends at the lap time. Without pedal channels the braking and throttle points are read off the
 * speed instead, and FromSpeed says so.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>One lap through one segment. Positions are fractions 0..1 of the lap.</summary>
public sealed record CornerLapMetrics(
    int LapNumber,
    float SegmentSeconds,
    float MinSpeedKmh,
    float? BrakingPointPct,
    float? ThrottleCommitPct,
    bool FromSpeed);

public static class CornerMetricsCalculator
{
    /// <summary>On the brake, above this.</summary>
    private const float BrakeOn = 0.05f;

    /// <summary>Full throttle, close enough to call it full.</summary>
    private const float ThrottleFull = 0.9f;

    /// <summary>Slowing, when the speed has dropped this far below the fastest point (2 km/h).</summary>
    private const float SlowingMs = 2f / 3.6f;

    /// <summary>A lap that can be measured: timed, and with samples round it.</summary>
    public static bool Usable(LapTrace lap) => lap.LapTimeSeconds is > 0f && lap.Samples.Count > 1;

    /// <summary>
    /// Null when the lap does not cover the whole segment or has too few samples in it.
    /// </summary>
    public static CornerLapMetrics? Compute(LapTrace lap, CornerSegment segment)
    {
        var s = lap.Samples;
        if (s.Count < 2) return null;

        // The lap must reach the segment's start and its end; the last segment runs to the line.
        var endsAtLine = segment.EndPct >= 1f;
        if (s[0].DistancePct > segment.StartPct + 0.01f) return null;
        if (!endsAtLine && s[^1].DistancePct < segment.EndPct) return null;
        if (endsAtLine && s[^1].DistancePct < 0.99f && lap.LapTimeSeconds is null) return null;

        int from = IndexAtOrAfter(s, segment.StartPct);
        int to = endsAtLine ? s.Count : Math.Min(IndexAtOrAfter(s, segment.EndPct), s.Count);
        if (to - from < 2) return null;

        var startSeconds = segment.StartPct <= 0f ? 0f : TimeAt(s, segment.StartPct);
        var endSeconds = endsAtLine ? lap.LapTimeSeconds ?? s[^1].ElapsedSeconds : TimeAt(s, segment.EndPct);
        var segmentSeconds = endSeconds - startSeconds;
        if (segmentSeconds <= 0f) return null;

        int slow = from;
        for (int i = from; i < to; i++)
            if (s[i].Speed < s[slow].Speed) slow = i;

        float? braking = null, throttle = null;
        if (lap.PedalsMeasured)
        {
            // The first touch of the brake, and the first full throttle after the slowest point.
            for (int i = from; i < to && braking is null; i++)
                if (s[i].Brake > BrakeOn) braking = s[i].DistancePct;
            for (int i = slow; i < to && throttle is null; i++)
                if (s[i].Throttle >= ThrottleFull) throttle = s[i].DistancePct;
        }
        else
        {
            // Where the speed starts to fall from the fastest point before the slowest one, and
            // where it starts to climb again after it.
            int peak = from;
            for (int i = from; i <= slow; i++)
                if (s[i].Speed > s[peak].Speed) peak = i;
            if (s[peak].Speed - s[slow].Speed > SlowingMs)
            {
                braking = s[peak].DistancePct;
                for (int i = slow; i < to && throttle is null; i++)
                    if (s[i].Speed - s[slow].Speed > SlowingMs) throttle = s[i].DistancePct;
            }
        }

        return new CornerLapMetrics(lap.LapNumber, segmentSeconds, s[slow].Speed * 3.6f, braking, throttle,
            FromSpeed: !lap.PedalsMeasured);
    }

    /// <summary>The lap clock at a track position, interpolated between the samples either side.</summary>
    private static float TimeAt(IReadOnlyList<LapSample> s, float pct)
    {
        int i = IndexAtOrAfter(s, pct);
        if (i == 0) return s[0].ElapsedSeconds;
        if (i >= s.Count) return s[^1].ElapsedSeconds;
        var a = s[i - 1];
        var b = s[i];
        var span = b.DistancePct - a.DistancePct;
        return span <= 0f ? b.ElapsedSeconds
            : a.ElapsedSeconds + (b.ElapsedSeconds - a.ElapsedSeconds) * (pct - a.DistancePct) / span;
    }

    /// <summary>First sample at or past a track position, or the sample count when none is.</summary>
    private static int IndexAtOrAfter(IReadOnlyList<LapSample> samples, float distancePct)
    {
        for (int i = 0; i < samples.Count; i++)
            if (samples[i].DistancePct >= distancePct) return i;
        return samples.Count;
    }
}
