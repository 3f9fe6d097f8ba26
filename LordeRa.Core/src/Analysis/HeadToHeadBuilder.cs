/*
 * Builds a plain-text head-to-head report that compares two drivers' flying laps segment by
 * segment. Build splits the laps into sides A and B by the comparison label and keeps only each
 * side's flying laps using Flying. For each segment it computes per-lap metrics and prints best
 * and median times, plus the median laps' slowest speed and pedal points; karts also get a
 * corner-handling block. Segment times are summed into whole-lap totals at the end, and Where and
 * Median reduce each side's values to one typical number.
 */
using System.Text;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Lines up two drivers' flying laps segment by segment. A gets the laps not labelled as
/// comparison laps, and B gets the comparison laps. For each segment it gives the best
/// and typical times and what the typical laps did there, as one block of text.
/// </summary>
public static class HeadToHeadBuilder
{
    /// <summary>
    /// A flying lap is one within 2% of the fastest lap on its side.
    /// </summary>
    private const double FlyingLapMargin = 1.02;

    /// <summary>
    /// Builds the head-to-head table. The segments come from the track and the
    /// <c>target</c> lap. Returns an empty string when there are no segments, or when
    /// either side has no flying lap.
    /// </summary>
    public static string Build(LapTrace target, IReadOnlyList<LapTrace> comparisonLaps,
        string nameA, string nameB, string trackName)
    {
        var segments = TrackSegments.SegmentsFor(trackName, target);
        // The same list feeds both sides; the lap-number label alone decides the side, so a lap
        // never lands on both.
        var scoredA = Flying(comparisonLaps.Where(l => !LapLabels.IsComparison(l.LapNumber)));
        var scoredB = Flying(comparisonLaps.Where(l => LapLabels.IsComparison(l.LapNumber)));
        // Filtering runs before this check, so a side whose laps all lack a positive time also
        // yields the empty string.
        if (segments.Count == 0 || scoredA.Count == 0 || scoredB.Count == 0)
            return string.Empty;

        // The length may be null, and Where then reports positions as a percentage of the lap
        // instead of metres.
        var lengthM = TrackGeometry.LapLengthMetres(target.Samples);
        var measured = target.PedalsMeasured; // true brake/throttle, not the GPS-derived estimate
        // Without measured pedals, the wording says slowing and picking up speed rather than
        // braking and throttle, since those points are only estimates.
        var house = measured ? "brake at" : "slows at";
        var pin = measured ? "full throttle at" : "picks up at";
        var sb = new StringBuilder();
        sb.AppendLine($"HEAD TO HEAD - A = {nameA}, B = {nameB} ({scoredA.Count} and {scoredB.Count} flying laps, each within 2% of");
        sb.AppendLine("its own best). Per segment: best time each, typical time each (the middle lap, fairer when");
        sb.AppendLine("one had a single good lap), and what the typical laps did - speed at the slowest point, and");
        sb.AppendLine($"where each {(measured ? "started braking and went back to full throttle" : "started slowing and picked up speed again")}, in metres from the line. 'B vs A' is B's time minus A's:");
        sb.AppendLine("negative = B quicker there.");
        if (!measured)
        {
            sb.AppendLine();
            sb.AppendLine("A kart also gets how each of them took the corner: speed in and speed out, how hard and for");
            sb.AppendLine("how long they slowed, the sideways force, how fast the kart was turning, and how long it spent");
            sb.AppendLine("near the slowest point - a long time there is a corner taken in two bites rather than one arc.");
            sb.AppendLine("The sideways force comes from how tightly the GPS path curved at that speed, so it says what");
            sb.AppendLine("the kart did and not what the tyres did: a kart gripping and a kart sliding at the same force");
            sb.AppendLine("read the same here. It is how hard the corner was taken, not how close to the limit it was.");
        }

        // The totals grow only for segments printed below; a segment skipped for missing metrics
        // adds nothing to either side.
        var bestA = 0d; var bestB = 0d; var typicalA = 0d; var typicalB = 0d;
        foreach (var segment in segments)
        {
            // OfType drops the laps for which Compute gives null, so a side can have fewer metric
            // rows than flying laps.
            var a = scoredA.Select(l => CornerMetricsCalculator.Compute(l, segment)).OfType<CornerLapMetrics>().ToList();
            var b = scoredB.Select(l => CornerMetricsCalculator.Compute(l, segment)).OfType<CornerLapMetrics>().ToList();
            if (a.Count == 0 || b.Count == 0) continue;

            // Each side's best can come from a different lap in every segment, so the summed bests
            // can beat any single lap actually driven.
            double bA = a.Min(m => m.SegmentSeconds); double bB = b.Min(m => m.SegmentSeconds);
            var tA = Median(a.Select(m => (double)m.SegmentSeconds));
            var tB = Median(b.Select(m => (double)m.SegmentSeconds));
            bestA += bA; bestB += bB; typicalA += tA; typicalB += tB;

            // The format puts an explicit sign on the gap: A 12.500 and B 12.345 print as -0.155,
            // and a tie prints as +0.000.
            sb.AppendLine($"  S{segment.Number}: best A {bA:0.000} B {bB:0.000} (B vs A {bB - bA:+0.000;-0.000}); " +
                $"typical A {tA:0.000} B {tB:0.000} (B vs A {tB - tA:+0.000;-0.000})");
            sb.AppendLine($"      slowest point A {Median(a.Select(m => (double)m.MinSpeedKmh)):0.0} B {Median(b.Select(m => (double)m.MinSpeedKmh)):0.0} km/h; " +
                $"{house} A {Where(a.Select(m => m.BrakingPointPct), lengthM)} B {Where(b.Select(m => m.BrakingPointPct), lengthM)}; " +
                $"{pin} A {Where(a.Select(m => m.ThrottleCommitPct), lengthM)} B {Where(b.Select(m => m.ThrottleCommitPct), lengthM)}");
            if (!measured)
            {
                // How each kart took the corner: what the three core numbers miss - what
                // came in, what left, how hard and for how long it slowed, how sideways
                // the line got, how fast the kart turned, and how long it was near the
                // slowest point.
                var ka = KartAnalysisBuilder.Typical(scoredA, segment);
                var kb = KartAnalysisBuilder.Typical(scoredB, segment);
                // The corner-handling lines appear only when both sides produced a typical kart
                // analysis for this segment.
                if (ka is not null && kb is not null)
                {
                    sb.AppendLine($"      in A {ka.EntryKmh:0.0} B {kb.EntryKmh:0.0} km/h, out A {ka.ExitKmh:0.0} B {kb.ExitKmh:0.0} km/h; " +
                        $"side A {ka.CorneringG:0.00} B {kb.CorneringG:0.00} g; " +
                        $"turning A {ka.TurnRateDegS:0} B {kb.TurnRateDegS:0} deg/s");
                    sb.AppendLine($"      slowing A {ka.BrakingG:0.00} g for {ka.SlowingSeconds:0.00} s, " +
                        $"B {kb.BrakingG:0.00} g for {kb.SlowingSeconds:0.00} s; " +
                        $"near the slowest A {ka.NearSlowestSeconds:0.00} s B {kb.NearSlowestSeconds:0.00} s");
                }
            }
        }

        // The sums are cast to float for the formatter, while the gaps in brackets are printed
        // from the double sums.
        sb.AppendLine($"  Whole lap: best segments add up to A {LapTimeFormatter.Format((float)bestA)}, B {LapTimeFormatter.Format((float)bestB)} " +
            $"(B vs A {bestB - bestA:+0.000;-0.000}); typical A {LapTimeFormatter.Format((float)typicalA)}, " +
            $"B {LapTimeFormatter.Format((float)typicalB)} (B vs A {typicalB - typicalA:+0.000;-0.000})");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// The laps with a time, kept when they are within <see cref="FlyingLapMargin"/> of
    /// the fastest of them.
    /// </summary>
    private static List<LapTrace> Flying(IEnumerable<LapTrace> laps)
    {
        // The pattern rejects both null and zero-or-negative times, so untimed laps never set the
        // best.
        var scored = laps.Where(l => l.LapTimeSeconds is > 0).ToList();
        if (scored.Count == 0) return scored;
        var best = scored.Min(l => l.LapTimeSeconds!.Value);
        // With a best of 50.0 s the cutoff is 51.0 s, so a 50.9 s lap stays and a 51.2 s lap is
        // dropped.
        return scored.Where(l => l.LapTimeSeconds!.Value <= best * FlyingLapMargin).ToList();
    }

    /// <summary>"57.1%", or a distance when the track length is known: "823m".</summary>
    private static string Where(IEnumerable<float?> points, double? lengthM)
    {
        // Laps with no value for this point are skipped, and if none remain the point prints as
        // "--".
        var vals = points.Where(p => p.HasValue).Select(p => (double)p!.Value).ToList();
        if (vals.Count == 0) return "--";
        var m = Median(vals);
        // Points are fractions of the lap: 0.571 on a 1441 m track gives "823m", or "57.1%" with
        // no length.
        return lengthM.HasValue ? $"{m * lengthM.Value:0}m" : $"{m * 100:0.0}%";
    }

    private static double Median(IEnumerable<double> values)
    {
        var s = values.OrderBy(v => v).ToList();
        // Sorted {1,2,3,4} gives (2+3)/2 = 2.5, and an odd count gives the middle item. Callers
        // pass only non-empty lists.
        return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2d;
    }
}
