/*
 * Measures how each clean lap is driven through each braking corner, using the pedal and steering
 * samples, and turns those measurements into medians and per-lap totals. Measure finds the
 * braking, the slowest point, the brake peak, the release, the throttle pickup and held full
 * throttle in one segment, and adds up sample intervals into a CornerLapStyle. Gather keeps the
 * timed laps within 7% of the best, measures them on every segment from TrackSegments, and keeps
 * corners with at least three measurements. Summarise and Build both start from Gather. Build also
 * appends AppendQuickLaps' comparison of each corner's fastest third against the rest, and Median
 * skips NaN so missing pickups and ramps drop out.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// HOW he drives the corner — measured from the pedals and the wheel, on the
/// laps that are clean (within 7% of his best).
///
/// This reads his feet and his hands: how quickly he puts the brake on and how
/// quickly he lets it off, whether he trails the brake into the corner, how
/// fast he picks the throttle back up and gets to full throttle, whether he
/// catches a slide, how often he corrects the wheel, and how long he spends on
/// neither pedal between the brake and the throttle.
///
/// Nothing here says what he should do. The same numbers are read for a quick
/// lap and a slow one, and the difference between them is what is reported.
///
/// Needs the pedals. Without them there is nothing to say about any of it.
/// </summary>
public static class DrivingStyle
{
    /// <summary>
    /// Only used as TurningG * G, so LatAccel is compared against 0.5 × 9.81 = 4.905.
    /// </summary>
    private const double G = 9.81;

    /// <summary>Off the brake / off the throttle, below this.</summary>
    private const float BrakeOn = 0.05f;
    /// <summary>
    /// Pedals are treated as fractions from 0 to 1, since the peak brake is multiplied by 100 for
    /// the report. The tests are strict greater-than, so a throttle of exactly 0.1 counts as off.
    /// </summary>
    private const float ThrottleOn = 0.1f;

    /// <summary>Full throttle, close enough to call it full.</summary>
    private const float ThrottleFull = 0.9f;

    /// <summary>Cornering hard enough to be "into the corner".</summary>
    private const double TurningG = 0.5;

    /// <summary>A counter-steer, and the wheel back towards centre.</summary>
    private const double CorrectionRad = 0.09;   // ~5°

    /// <summary>Yaw that is a slide, for working out what steering he put in.</summary>
    private const double SlideYawRad = 0.10;

    /// <summary>
    /// One lap through one corner, or null if the pedals were not recorded, the
    /// segment is too short, there is no braking in it, or the brake is only a
    /// touch. All the times are taken from the lap's own clock.
    /// </summary>
    public static CornerLapStyle? Measure(LapTrace lap, CornerSegment corner)
    {
        // The same null also makes Gather return nothing when the target lap has no pedals.
        if (!lap.PedalsMeasured) return null;

        var s = lap.Samples;

        // Elapsed seconds between two samples, whatever order they're in.
        double Seconds(int from, int to) =>
            s[Math.Max(from, to)].ElapsedSeconds - s[Math.Min(from, to)].ElapsedSeconds;

        // from is inclusive and to is exclusive, so s[to - 1] is the last sample used. If the lap
        // never reaches the corner's end, to is the sample count. If it never reaches the start,
        // both are the count and the length check below fails.
        int from = IndexAtOrAfter(s, corner.StartPct);
        int to = Math.Min(IndexAtOrAfter(s, corner.EndPct), s.Count);
        // This also guarantees that s[to - 1] and s[from] exist for the later look-ups.
        if (to - from < 10) return null;

        // ### The braking.

        int brakeStart = -1;
        // Finds the first sample in the segment above the brake threshold. If none is found, the
        // segment has no braking and the lap is not measured here.
        for (int i = from; i < to; i++)
            if (s[i].Brake > BrakeOn)
            {
                brakeStart = i;
                break;
            }

        if (brakeStart < 0) return null;

        // Already on the brake where the segment starts: back to where he first
        // touched it, and the segment starts there too.
        while (brakeStart == from && brakeStart > 0 && s[brakeStart - 1].Brake > BrakeOn)
        {
            // This only runs while the brake was already on at the segment's first sample.
            // Example: if the brake reads 0.6 at sample 120 and was first over 0.05 at sample 112,
            // brakeStart and from both become 112. From then on the attack, braking and fallback
            // segment times count from the first touch.
            brakeStart--;
            from = brakeStart;
        }

        // The slowest point from the braking on.
        int slow = brakeStart;
        // The test is strict less-than, so the earliest of several equal minimum speeds is kept.
        for (int i = brakeStart; i < to; i++)
            if (s[i].Speed < s[slow].Speed) slow = i;

        // A brake still on at the end, with the slowest point in the last few
        // samples, is an approach, not a braking zone: the segment cut off
        // halfway down the straight.
        if (slow >= to - 3 && s[to - 1].Brake > BrakeOn) return null;

        // ### Braking, measured.

        // The hardest press between touching the brake and the slowest point.
        int peak = brakeStart;
        // The peak is searched only up to the slowest point, and equal peaks keep the earliest
        // sample.
        for (int i = brakeStart; i <= slow; i++)
            if (s[i].Brake > s[peak].Brake) peak = i;

        float pressed = s[peak].Brake;
        // Any braking zone that never goes past 20% brake is dropped for this lap, like a segment
        // with no braking at all.
        if (pressed < 0.2f) return null;   // a tap is not a braking zone

        // ThrottleFull is reused here as a fraction of the peak. Attack ends at the first sample
        // at or above 90% of the peak, and never later than the peak itself. Example: a peak of
        // 0.8 gives a threshold of 0.72.
        int attackFrom = brakeStart;
        while (attackFrom < peak && s[attackFrom].Brake < ThrottleFull * pressed) attackFrom++;

        // Off the brake only once he is back on the gas (if he ever is in it).
        int offBrake = peak;
        // Any throttle before the slowest point does not stop the scan. offBrake ends up one past
        // the last braking sample seen before the first throttle after the slowest point. Example:
        // brake last over 0.05 at 140 and throttle at 150 gives offBrake 141.
        for (int i = peak; i < to; i++)
        {
            if (s[i].Brake > BrakeOn) offBrake = i + 1;    // +1: this sample is already off
            if (s[i].Throttle > ThrottleOn && i > slow) break;
        }
        // If the brake is still on at the last sample, offBrake would be to, which is past the
        // segment; this keeps it in range for Seconds.
        offBrake = Math.Min(offBrake, to - 1);

        // Pickup: the first time back on the gas after letting the brake go.
        int pickup = -1;
        // The search starts at offBrake, so throttle applied while still braking is never taken as
        // the pickup. A pickup of -1 means the throttle never came back in the segment.
        for (int i = offBrake; i < to; i++)
            if (s[i].Throttle > ThrottleOn)
            {
                pickup = i;
                break;
            }

        // Full throttle: stays there — not the first metre of it, which is often
        // a lift mid-corner that then gets put back down.
        int? fullAt = null;
        if (pickup >= 0)
            for (int i = pickup; i < to; i++)
            {
                if (s[i].Throttle < ThrottleFull) continue;

                bool held = true;
                // Full throttle must hold for six samples, or for fewer when the segment ends
                // first.
                for (int j = i; j < Math.Min(i + 6, to); j++)
                    if (s[j].Throttle < ThrottleFull)
                    {
                        held = false;
                        break;
                    }

                if (held) { fullAt = i; break; }
            }
        // Without a held full throttle, the through-corner tallies run to the segment's last
        // sample.
        int full = fullAt ?? to - 1;

        // ### Through the corner: the wheel.

        double trail = 0, coast = 0, catching = 0, both = 0, turning = 0;
        // Speed times 3.6 converts metres per second to km/h, the unit the report prints.
        double slowKmh = s[slow].Speed * 3.6;

        // Each sample adds the time since the previous one to every tally whose condition it
        // meets. One interval can count as trail, overlap and waiting at the same time.
        for (int i = brakeStart + 1; i <= full; i++)
        {
            // The Math.Max stops a clock that steps backwards from subtracting from the tallies.
            double tDelta = Math.Max(0, s[i].ElapsedSeconds - s[i - 1].ElapsedSeconds);
            var p = s[i];

            // Still on the brake with over half a g sideways: trailing it into
            // the corner.
            if (p.Brake > BrakeOn && Math.Abs(p.LatAccel) > TurningG * G) trail += tDelta;

            // Neither pedal, between lifting off and squeezing on.
            if (i > offBrake - 1 && (pickup < 0 || i < pickup))
                if (p.Brake <= BrakeOn && p.Throttle <= ThrottleOn) coast += tDelta;

            // Both pedals at once, counted anywhere from just after the first brake touch to full
            // throttle.
            if (p.Brake > BrakeOn && p.Throttle > ThrottleOn) both += tDelta;

            // Steering against the rotation, catching it.
            if (Math.Abs(p.YawRate) > SlideYawRad && Math.Abs(p.SteeringWheelAngle) > CorrectionRad &&
                Math.Sign(p.YawRate) != Math.Sign(p.SteeringWheelAngle))
                catching += tDelta;

            // Within a couple of km/h of the slowest point.
            if (p.Speed * 3.6 <= slowKmh + 2) turning += tDelta;
        }

        // The segment time comes from CornerMetricsCalculator when it returns a value. Otherwise
        // it is the lap clock from from, which may have moved back to the first touch, to the last
        // segment sample.
        var metrics = CornerMetricsCalculator.Compute(lap, corner);
        float segmentSeconds = metrics?.SegmentSeconds
            ?? s[to - 1].ElapsedSeconds - s[from].ElapsedSeconds;

        // Pickup is positive when the throttle came back at or after the slowest point and
        // negative before it. Example: slowest at 10.20 s and pickup at 10.55 s gives +0.35.
        // Pickup is NaN when there was no pickup, and ramp is null without both a pickup and a
        // held full throttle.
        return new CornerLapStyle(
            lap.LapNumber,
            segmentSeconds,
            slowKmh,                                   // slowest speed
            pressed,                                   // peak brake
            Seconds(brakeStart, attackFrom),           // attack
            trail,
            Seconds(peak, offBrake),                   // release
            coast,
            pickup < 0 ? double.NaN : (pickup >= slow ? 1 : -1) * Seconds(slow, pickup),
            fullAt.HasValue && pickup >= 0 ? Seconds(pickup, fullAt.Value) : null,   // ramp
            Corrections(s, brakeStart, full),
            catching,                                  // countersteer
            both,                                      // overlap
            turning,                                   // waiting
            Seconds(brakeStart, offBrake));            // braking
    }

    /// <summary>
    /// Steering corrections between two samples.
    ///
    /// A lock counts as drawn on once the wheel is past 5° to one side. When it
    /// has then come back by more than 5° from its furthest point, and is wound
    /// on again by more than 5° from a low point that is still over 5°, that is
    /// one correction, and the lock is drawn on again before another counts.
    /// Going past 5° the other way starts a new lock. A steady wheel counts none.
    /// </summary>
    internal static int Corrections(IReadOnlyList<LapSample> s, int from, int to)
    {
        // sign 0 means no lock yet, so samples before the wheel first passes 5° count nothing.
        int corrections = 0, sign = 0;
        // building is true while the lock winds out towards a peak, and false while it unwinds
        // towards a trough.
        bool building = true;
        double storedPeak = 0;
        double storedTrough = 0;

        // Example: angles 0.20, 0.30, 0.18, 0.15, 0.26 rad. The peak reaches 0.30, and the drop to
        // 0.18 (0.12) starts unwinding. The trough falls to 0.15, and the rise to 0.26 (0.11 from
        // a trough over 0.09) counts one correction.
        for (int i = from; i <= to && i < s.Count; i++)
        {
            var angle = s[i].SteeringWheelAngle;
            var magnitude = Math.Abs(angle);
            // Within a lock only the magnitude is used, so a small angle to the other side, under
            // 5°, reads as a low point on the current lock.
            var sign_ = Math.Sign(angle);

            // Past 5° the other way: drawing a new lock.
            if (magnitude > CorrectionRad && sign_ != sign)
            {
                sign = sign_;
                building = true;
                storedPeak = magnitude;
            }
            // Already carrying a lock.
            else if (sign != 0)
            {
                if (building)
                {
                    if (magnitude > storedPeak) storedPeak = magnitude;
                    else if (storedPeak - magnitude > CorrectionRad) { building = false; storedTrough = magnitude; }
                }
                else
                {
                    // The trough must stay over 5°. A wheel unwound almost to centre and then
                    // turned in again is not a correction.
                    if (magnitude < storedTrough) storedTrough = magnitude;
                    else if (magnitude - storedTrough > CorrectionRad && storedTrough > CorrectionRad)
                    {
                        // Wound back on from a low point still over 5°: counted,
                        // and the lock is built again.
                        corrections++;
                        building = true;
                        storedPeak = magnitude;
                    }
                }
            }
        }

        return corrections;
    }

    // ------------------------------------------------------------------------
    // The whole lap: per corner, across the clean laps
    // ------------------------------------------------------------------------

    private static (List<LapTrace> Clean, List<(CornerSegment Corner, List<CornerLapStyle> Laps)> ByCorner)?
        Gather(LapTrace target, IReadOnlyList<LapTrace> laps, string trackName)
    {
        // No pedals, nothing to say — and nothing to say with fewer than three
        // timed, clean laps either.
        if (!target.PedalsMeasured) return null;

        var all = new List<LapTrace> { target };
        // The target goes first, and ReferenceEquals keeps it from being added twice when it is
        // also in laps.
        all.AddRange(laps.Where(l => !ReferenceEquals(l, target)));

        // Untimed laps are dropped, including the target if it has no lap time.
        var timed = all.Where(l => l.LapTimeSeconds != null).ToList();
        if (timed.Count < 3) return null;

        var best = timed.Min(l => l.LapTimeSeconds!.Value);
        // Example: a best of 90.0 s keeps every timed lap up to 96.3 s.
        var clean = timed.Where(l => l.LapTimeSeconds!.Value <= best * 1.07f).ToList();
        if (clean.Count < 3) return null;

        // Every clean lap is measured on every segment, and the laps Measure rejects are dropped
        // by OfType.
        var byCorner = TrackSegments.SegmentsFor(trackName, target)
            .Select(c => (Corner: c, Laps: clean.Select(l => Measure(l, c))
                .OfType<CornerLapStyle>()
                .ToList()))
            // Enough clean laps measured for the corner, or the numbers are not
            // worth printing — a straight nobody brakes on has nothing in it.
            .Where(c => c.Laps.Count >= 3)
            .ToList();

        // With no corner measured on three clean laps, Summarise returns null and Build returns an
        // empty string.
        return byCorner.Count > 0 ? (clean, byCorner) : null;
    }

    public static StyleSummary? Summarise(LapTrace target, IReadOnlyList<LapTrace> laps, string trackName)
    {
        var gathered = Gather(target, laps, trackName);
        if (gathered is not { } g) return null;

        var (clean, byCorner) = g;

        var measurements = byCorner.SelectMany(c => c.Laps).ToList();

        // Coast, corrections and countersteer are summed over all corners and measured laps, then
        // divided by the clean lap count. A lap that was not measured on a corner adds nothing but
        // still counts in the divisor. The 1e-6 floor keeps the trail share finite when there is
        // no braking time.
        return new StyleSummary(
            measurements.Sum(x => x.TrailSeconds) /
                Math.Max(1e-6, measurements.Sum(x => x.BrakingSeconds)),   // share of braking done turning
            measurements.Sum(x => x.CoastSeconds) / clean.Count,
            measurements.Sum(x => x.Corrections) / (double)clean.Count,
            measurements.Sum(x => x.CountersteerSeconds) / clean.Count,
            Median(measurements, x => x.WaitingSeconds),
            clean.Count);
    }

    public static string Build(LapTrace target, IReadOnlyList<LapTrace> laps, string trackName)
    {
        var gathered = Gather(target, laps, trackName);
        // An empty string rather than a header, so a caller gets nothing when there is nothing to
        // report.
        if (gathered is not { } g) return string.Empty;

        var (clean, byCorner) = g;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("DRIVING STYLE (read off the pedals and the steering wheel on the clean laps - within 7% of");
        sb.AppendLine("the best. Only braking corners are listed; a segment taken flat or with a lift has no");
        sb.AppendLine("braking to read. Medians across laps. Brake = hardest press, in %. Attack = seconds from");
        sb.AppendLine("touching the brake to nearly that peak. Trail = seconds still on the brake while the car");
        sb.AppendLine("was already turning (over half a g sideways). Release = seconds from the peak to fully off.");
        sb.AppendLine("Coast = seconds on neither pedal between brake and throttle. Pickup = when the throttle came");
        sb.AppendLine("back on against the slowest point (minus = before it). Ramp = seconds from pickup to full");
        sb.AppendLine("throttle. Fixes = steering corrections in the corner beyond turn-in and unwind. Catch =");
        sb.AppendLine("seconds steering against the rotation, catching a slide. Wait = seconds within 2 km/h of");
        sb.AppendLine("the slowest speed: short is a V-shaped corner, long a U. There is no right value for any");
        sb.AppendLine("of these - they describe how he drives.)");

        // The widths in this header match the per-corner rows below so the columns line up.
        sb.AppendLine(
            $"  {"",-4} {"Brake",6} {"Attack",7} {"Trail",6} {"Release",8} {"Coast",6} {"Pickup",7} {"Ramp",5} {"Fixes",6} {"Catch",6} {"Wait",5} {"Slowest",8}");

        // Each cell is the median over the laps measured on that corner. Pickup and ramp go
        // through Format, so a corner where none of them measured shows "--".
        foreach (var (corner, laps2) in byCorner)
        {
            sb.AppendLine(
                $"  S{corner.Number,-3} " +
                $"{Median(laps2, x => x.PeakBrake) * 100,5:0}%" + " " +
                $"{Median(laps2, x => x.AttackSeconds),7:0.00}" + " " +
                $"{Median(laps2, x => x.TrailSeconds),6:0.00}" + " " +
                $"{Median(laps2, x => x.ReleaseSeconds),8:0.00}" + " " +
                $"{Median(laps2, x => x.CoastSeconds),6:0.00}" + " " +
                $"{Format(Median(laps2, x => x.PickupSeconds), "+0.00;-0.00"),7}" + " " +
                $"{Format(Median(laps2, x => x.RampSeconds ?? double.NaN), "0.00"),5}" + " " +
                $"{Median(laps2, x => x.Corrections),6:0.#}" + " " +
                $"{Median(laps2, x => x.CountersteerSeconds),6:0.00}" + " " +
                $"{Median(laps2, x => x.WaitingSeconds),5:0.00}" + " " +
                $"{Median(laps2, x => x.MinSpeedKmh),6:0.0}km/h");
        }

        // Pools every corner's measurements, so a lap counts once for each corner it was measured
        // on.
        var measurements = byCorner.SelectMany(x => x.Laps).ToList();

        sb.AppendLine();
        sb.AppendLine("  Across all braking corners: " +
                      $"brake {Median(measurements, x => x.PeakBrake) * 100:0}%, attack {Median(measurements, x => x.AttackSeconds):0.00}s, " +
                      $"trail {Median(measurements, x => x.TrailSeconds):0.00}s, release {Median(measurements, x => x.ReleaseSeconds):0.00}s, " +
                      $"coast {Median(measurements, x => x.CoastSeconds):0.00}s, pickup {Format(Median(measurements, x => x.PickupSeconds), "+0.00;-0.00")}s, " +
                      "ramp " + Format(Median(measurements, x => x.RampSeconds ?? double.NaN), "0.00") + "s");

        // The sums are divided by the clean lap count, which gives per-lap totals rather than
        // medians.
        sb.AppendLine($"  Per lap: {measurements.Sum(x => x.Corrections) / (double)clean.Count:0.0} steering corrections, " +
                      $"{measurements.Sum(x => x.CountersteerSeconds) / clean.Count:0.00}s catching slides, " +
                      $"{measurements.Sum(x => x.CoastSeconds) / clean.Count:0.00}s coasting, " +
                      $"{measurements.Sum(x => x.OverlapSeconds) / clean.Count:0.00}s on both pedals");

        // Example: 12 s of trail out of 40 s of braking prints 30%.
        sb.AppendLine($"  Roughly {measurements.Sum(x => x.TrailSeconds) / Math.Max(1e-6, measurements.Sum(x => x.BrakingSeconds)) * 100:0}% of his braking time is done with the car already turning.");

        // The quick-laps section is always appended, even when no corner has enough laps, so that
        // case is reported in words.
        AppendQuickLaps(sb, byCorner);
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// What the quick laps through a corner do that the slow ones don't.
    ///
    /// Per corner with at least six clean laps: the laps sorted by the time
    /// through the segment, the fastest third (at least two) kept apart from the
    /// rest, and each style metric's median taken on both sides. A difference is
    /// printed only when it is big enough to matter and bigger than the spread
    /// that metric already shows across all of the corner's laps.
    /// </summary>
    private static void AppendQuickLaps(
        System.Text.StringBuilder sb,
        IReadOnlyList<(CornerSegment Corner, List<CornerLapStyle> Laps)> byCorner)
    {
        var found = new List<string>();

        // Only corners with six or more measured laps are compared.
        foreach (var (corner, laps) in byCorner.Where(c => c.Laps.Count >= 6))
        {
            var ordered = laps.OrderBy(x => x.SegmentSeconds).ToList();
            // Example: 6 laps split 2 and 4, 7 laps split 2 and 5, and 10 laps split 3 and 7.
            var split = Math.Max(2, ordered.Count / 3);
            var quick = ordered.Take(split).ToList();
            var rest = ordered.Skip(split).ToList();

            var corner_found = new List<string>();

            // Meaningful means a number a driver feels, and the difference must
            // also beat the spread this metric already shows across the corner's
            // laps (the median distance from the median).
            //
            // Printed with a sign, so the two lists are unambiguous side by
            // side: a positive number is more of it on the quick laps, a
            // negative number is less.
            void Note(string name, Func<CornerLapStyle, double> metric, double meaningful, string format, string unit)
            {
                var q = Median(quick, metric);
                var r = Median(rest, metric);
                var all = Median(ordered, metric);
                // The spread is the median absolute deviation over all of the corner's laps.
                var spread = Median(ordered, x => Math.Abs(metric(x) - all));

                // The threshold is the larger of the fixed amount and the spread. Example: pickup
                // with a spread of 0.12 s and a difference of 0.10 s is not printed, even though
                // 0.10 is over 0.08. A NaN on either side, such as ramps that never measured,
                // skips the metric.
                if (double.IsNaN(q) || double.IsNaN(r) || Math.Abs(q - r) < Math.Max(meaningful, spread)) return;
                corner_found.Add($"{name} {(q - r).ToString(format)}{unit}");
            }

            Note("slowest point", x => x.MinSpeedKmh, 1.0, "+0.0;-0.0", " km/h");
            Note("brake", x => x.PeakBrake * 100, 5, "+0;-0", "%");
            Note("trail", x => x.TrailSeconds, 0.08, "+0.00;-0.00", "s");
            Note("release", x => x.ReleaseSeconds, 0.08, "+0.00;-0.00", "s");
            Note("coast", x => x.CoastSeconds, 0.08, "+0.00;-0.00", "s");
            Note("pickup", x => x.PickupSeconds, 0.08, "+0.00;-0.00", "s");
            Note("ramp", x => x.RampSeconds ?? double.NaN, 0.1, "+0.00;-0.00", "s");
            Note("fixes", x => x.Corrections, 0.5, "+0.0;-0.0", "");
            Note("wait", x => x.WaitingSeconds, 0.08, "+0.00;-0.00", "s");

            if (corner_found.Count == 0) continue;

            // The gap is the rest's median segment time minus the quick laps' median, so it reads
            // as a positive number of seconds.
            var gap = Median(rest, x => x.SegmentSeconds) - Median(quick, x => x.SegmentSeconds);

            found.Add($"  S{corner.Number} (quickest {quick.Count} laps, {gap:0.000}s quicker than the other {rest.Count}): " +
                      string.Join(", ", corner_found));
        }

        // The header is written before the checks, so it appears even when only a message follows.
        sb.AppendLine();
        sb.AppendLine("WHAT HIS QUICKEST LAPS DO DIFFERENTLY (per corner: his quickest third of laps through it,");
        sb.AppendLine("against the rest - plus means more or later on the quick laps. Only differences big enough");
        sb.AppendLine("to matter are shown; corners with fewer than six clean laps are left out.)");

        // This is tested against byCorner and not against found, so it tells too few laps apart
        // from no difference.
        if (byCorner.All(c => c.Laps.Count < 6))
        {
            sb.AppendLine("  Too few clean laps to compare - it takes six. Say nothing about what the quick laps do.");
            return;
        }

        if (found.Count == 0)
        {
            sb.AppendLine("  Nothing stands out - the quick and slow laps through each corner are driven the same way.");
            return;
        }

        // Lines are printed in the corner order Gather produced.
        found.ForEach(l => sb.AppendLine(l));
    }

    /// <summary>"--" where it is NaN, rather than "NaN" in the middle of a table.</summary>
    private static string Format(double value, string format) => double.IsNaN(value) ? "--" : value.ToString(format);

    /// <summary>Median across laps, skipping any that didn't measure (NaN).</summary>
    private static double Median<T>(IEnumerable<T> items, Func<T, double> metric)
    {
        // Example: 4, 1, 8, 3 sorts to 1, 3, 4, 8 and gives (3 + 4) / 2 = 3.5.
        var values = items.Select(metric).Where(v => !double.IsNaN(v)).OrderBy(v => v).ToList();
        // With no measured values the median is NaN, which Format prints as "--" and Note skips.
        if (values.Count == 0) return double.NaN;
        int mid = values.Count / 2;
        return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2;
    }

    /// <summary>First sample at or past a track position.</summary>
    private static int IndexAtOrAfter(IReadOnlyList<LapSample> samples, float distancePct)
    {
        // Returns the first sample in list order that reaches the position, and the sample count
        // if none does.
        for (int i = 0; i < samples.Count; i++)
            if (samples[i].DistancePct >= distancePct) return i;
        return samples.Count;
    }
}
