/*
 * Produces a display copy of a lap's throttle trace in which short throttle pulses are zeroed when
 * they happen under brake or across a downshift. Apply scans the samples for runs of active
 * throttle and measures each run's time span. Each short run is then tested for braking throughout
 * or for a gear drop. WentDownAGear widens the comparison window with StepBack and StepForward.
 * The input samples are never modified.
 */
using LordeRa.Core.Telemetry;
using System.Collections.Generic;

namespace LordeRa.LiveTelemetry.Charting;

/// <summary>
/// Cleans up the throttle trace for display. Drivers blip the throttle while
/// braking (heel-and-toe) and across downshifts; left raw, those short pulses
/// read like throttle application in the middle of a braking zone.
///
/// A run of throttle above the active threshold is masked to 0 when it is
/// short (no longer than <see cref="MaxBlipSeconds"/>) and either the brake
/// was engaged for every sample of it, or the gear went down across it.
/// Anything else is kept as recorded.
/// </summary>
public static class ThrottleBlipFilter
{
    // Brake above this counts as the driver being on the brake.
    private const float BrakeEngagedThreshold = 0.1f;

    // Throttle above this counts as the pedal being applied.
    private const float ThrottleActiveThreshold = 0.05f;

    // Longest run that can still be a blip.
    private const float MaxBlipSeconds = 0.35f;

    // How far before and after a run the gear is compared.
    private const float GearLookSeconds = 0.25f;

    /// <summary>
    /// Returns throttle values aligned with <paramref name="samples"/>
    /// (matching <see cref="LapSample.Throttle"/>); samples of a masked blip
    /// are set to 0.
    /// </summary>
    public static float[] Apply(IReadOnlyList<LapSample> samples)
    {
        // Copies the throttle values first so that masking only changes the returned array, and
        // every unmasked sample passes through unchanged.
        var shown = new float[samples.Count];
        for (var i = 0; i < samples.Count; i++)
            shown[i] = samples[i].Throttle;

        var index = 0;
        while (index < samples.Count)
        {
            if (shown[index] <= ThrottleActiveThreshold)
            {
                index++;
                continue;
            }

            // The inner loop reports braking only if every sample of the run has brake above the
            // threshold. A single sample at or below the threshold clears the flag.
            var start = index;
            var brakingThroughout = true;
            for (; index < samples.Count && shown[index] > ThrottleActiveThreshold; index++)
            {
                if (samples[index].Brake <= BrakeEngagedThreshold)
                    brakingThroughout = false;
            }

            // The index now points past the run, so a skipped run simply resumes scanning there.
            // The span is measured from the run's first sample to its last. A one-sample run spans
            // 0 s and always counts as short.
            var end = index - 1;
            if (samples[end].ElapsedSeconds - samples[start].ElapsedSeconds > MaxBlipSeconds)
                continue;

            // Example: throttle 0.4 and 0.3 at 10.1 s and 10.2 s span 0.1 s. They are zeroed if
            // both samples are braking, or if the gear drops from 4 to 3 across the window.
            if (brakingThroughout || WentDownAGear(samples, start, end))
            {
                for (var j = start; j <= end; j++)
                    shown[j] = 0f;
            }
        }
        return shown;
    }

    private static bool WentDownAGear(IReadOnlyList<LapSample> samples, int start, int end)
    {
        // Gears are read at the far edges of the look window, not at the adjacent samples, so a
        // shift logged a few samples away from the pulse still counts.
        int gearBefore = samples[StepBack(samples, start)].Gear;
        int gearAfter = samples[StepForward(samples, end)].Gear;
        // Both gears must be positive. A change such as 3 to 0 (or any change involving a value of
        // 0 or below) never counts, while 4 to 3 does.
        return gearBefore > 0 && gearAfter > 0 && gearAfter < gearBefore;
    }

    private static int StepBack(IReadOnlyList<LapSample> samples, int from)
    {
        var limit = samples[from].ElapsedSeconds - GearLookSeconds;
        var index = from;
        // Walks back while the earlier sample is still within GearLookSeconds. With a start at
        // 10.0 s and samples every 0.1 s, the limit is 9.75 s and the walk stops at 9.8 s. At
        // index 0 it returns the run's own first sample.
        while (index > 0 && samples[index - 1].ElapsedSeconds >= limit)
            index--;
        return index;
    }

    private static int StepForward(IReadOnlyList<LapSample> samples, int from)
    {
        var limit = samples[from].ElapsedSeconds + GearLookSeconds;
        var index = from;
        // This is the mirror of StepBack. An end at 10.2 s gives a limit of 10.45 s and stops at
        // the 10.4 s sample, or at the last sample of the lap.
        while (index < samples.Count - 1 && samples[index + 1].ElapsedSeconds <= limit)
            index++;
        return index;
    }
}
