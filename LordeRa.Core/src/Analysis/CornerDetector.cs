/*
 * Splits a lap into corner segments by scanning a smoothed speed trace with hysteresis. The scan
 * alternates between tracking a speed peak and a speed valley. A segment is recorded once speed
 * climbs past the hysteresis above a valley. That segment runs from the preceding peak and has its
 * apex at the valley. A second pass then stitches each segment's end to the next segment's start.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>One corner or straight, delimited by its start/end as fractions 0..1 of the lap.</summary>
public sealed record CornerSegment(int Number, float StartPct, float ApexPct, float EndPct);

/// <summary>
/// Auto-detection of corners from the telemetry trace:
/// smooth the speed, then cut the lap wherever it hits a valley (apex) or peak (top of a straight).
/// </summary>
public static class CornerDetector
{
    // A valley/peak counts as a corner when speed swings this far away (then again the other way)
    // without the other extreme showing up in between - i.e. an actual corner sweep, not noise.
    private const float HysteresisMs = 12.0f / 3.6f;   // 12 km/h
    private const int SmoothingWindow = 9;             // samples

    public static IReadOnlyList<CornerSegment> Detect(LapTrace lap)
    {
        var samples = lap.Samples;
        // With the 9-sample window, any lap of fewer than 27 samples yields no segments.
        if (samples.Count < SmoothingWindow * 3) return Array.Empty<CornerSegment>();

        var speeds = SmoothSpeed(samples);

        var segments = new List<CornerSegment>();
        // The scan starts out following a rising speed, looking for the top of a straight.
        var trackingLow = true;
        var extremeSpeed = speeds[0];
        var extremeIdx = 0;
        var otherIdx = 0;

        for (var i = 1; i < samples.Count; i++)
        {
            var s = speeds[i];
            if (trackingLow)
            {
                if (s > extremeSpeed) { extremeSpeed = s; extremeIdx = i; }
                else if (s < extremeSpeed - HysteresisMs)
                {
                    otherIdx = extremeIdx;              // that high point was the top of the previous straight
                    trackingLow = false;
                    extremeSpeed = s;
                    extremeIdx = i;
                }
            }
            else
            {
                if (s < extremeSpeed) { extremeSpeed = s; extremeIdx = i; }
                else if (s > extremeSpeed + HysteresisMs)
                {
                    // The end value of 1 is a placeholder; the stitching pass overwrites it for
                    // every segment but the last, which keeps its end at the finish line.
                    segments.Add(new CornerSegment(segments.Count + 1, samples[otherIdx].DistancePct, samples[extremeIdx].DistancePct, 1f));
                    trackingLow = true;
                    extremeSpeed = s;
                    extremeIdx = i;
                }
            }
        }

        // Each segment's end is where the next one starts.
        for (var i = 0; i < segments.Count - 1; i++)
            segments[i] = segments[i] with { EndPct = segments[i + 1].StartPct };
        // The first segment is stretched back to 0 so the stretch before the first detected peak
        // is included.
        if (segments.Count > 0)
            segments[0] = segments[0] with { StartPct = 0f };

        return segments;
    }

    /// <summary>
    /// Computes a centred moving average that shrinks near the ends of the lap; at index 0, for
    /// example, only samples 0 through 4 are averaged.
    /// </summary>
    private static float[] SmoothSpeed(IReadOnlyList<LapSample> samples)
    {
        var result = new float[samples.Count];
        var half = SmoothingWindow / 2;
        for (var i = 0; i < samples.Count; i++)
        {
            var from = Math.Max(0, i - half);
            var to = Math.Min(samples.Count - 1, i + half);
            float sum = 0;
            for (var j = from; j <= to; j++) sum += samples[j].Speed;
            result[i] = sum / (to - from + 1);
        }
        return result;
    }
}
