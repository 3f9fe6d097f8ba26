/*
 * Builds a text report that compares laps segment by segment against a target lap. Segments come
 * from TrackSegments.SegmentsFor and per-lap figures from CornerMetricsCalculator. For each
 * segment, the lap with the lowest positive segment time is treated as best. That best feeds both
 * the optimal-lap block and the highlight flag on report rows. BuildTable only joins the flagged
 * lines that BuildTableLines produces.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Builds the corner-by-corner comparison: every corner/straight segment of the target lap,
/// with each compared lap's time through it, gap to the target lap, braking/throttle points
/// and min speed.
/// </summary>
public static class CornerAnalysisBuilder
{
    /// <summary>
    /// Joins the lines with the platform newline and drops the highlight flags, so the plain-text
    /// version carries no best-lap marking.
    /// </summary>
    public static string BuildTable(LapTrace target, IReadOnlyList<LapTrace> comparisonLaps, string trackName)
        => string.Join(Environment.NewLine, BuildTableLines(target, comparisonLaps, trackName).Select(l => l.Text));

    /// <summary>
    /// The full analysis as a list of lines, each flagged when the given lap was fastest through
    /// that segment (used to highlight the best lap in the report view).
    /// </summary>
    public static IReadOnlyList<ReportLine> BuildTableLines(LapTrace target, IReadOnlyList<LapTrace> comparisonLaps, string trackName)
    {
        var lines = new List<ReportLine>();
        // Local helper that defaults to an empty, unhighlighted line; it is also passed to
        // AppendOptimalLap as an Action<string, bool>.
        void Add(string text = "", bool isBest = false) => lines.Add(new ReportLine(text, isBest));

        var segments = TrackSegments.SegmentsFor(trackName, target);
        if (segments.Count == 0)
        {
            Add("No segments detected on the target lap.");
            return lines;
        }

        var trackLengthM = TrackGeometry.LapLengthMetres(target.Samples);
        // Positions print in metres when the lap length is known and as a percentage otherwise;
        // for example 0.25 on a 4000 m lap gives "1000m", and without a length it gives "25.0%".
        string Dist(float pct) => trackLengthM is double metres ? $"{pct * metres:0}m" : $"{pct * 100f:0.0}%";

        Add($"Segments detected from target lap {LapLabels.Format(target.LapNumber)}{(target.LapTimeSeconds is float tt ? $" ({LapTimeFormatter.Format(tt)})" : "")}:");
        if (trackLengthM is double len)
            Add($"Track length {len:0}m; positions in metres from start/finish.");
        Add();

        var laps = new List<LapTrace> { target };
        // The target stays first so its row leads each table, and comparison entries equal to the
        // target are skipped so it is not listed twice.
        laps.AddRange(comparisonLaps.Where(l => l != target));

        // Metrics for every lap through every segment (laps that didn't reach it are left out).
        var metrics = new Dictionary<int, List<(LapTrace Lap, CornerLapMetrics? M)>>();
        var bestPerSegment = new Dictionary<int, CornerLapMetrics>();
        foreach (var corner in segments)
        {
            var segMetrics = laps
                .Select(l => (Lap: l, M: CornerMetricsCalculator.Compute(l, corner)))
                .Where(r => r.M is not null)
                .Select(r => (r.Lap, M: r.M!))
                .ToList();
            metrics[corner.Number] = segMetrics;

            // Segment times of zero or less are never counted as best; if no lap qualifies,
            // FirstOrDefault returns a default tuple whose M is null, and the segment gets no best
            // entry.
            var fastest = segMetrics.Where(r => r.M.SegmentSeconds > 0).OrderBy(r => r.M.SegmentSeconds).FirstOrDefault();
            if (fastest.M is not null) bestPerSegment[corner.Number] = fastest.M;
        }

        // The optimal-lap block is written before any per-segment table, so it appears at the top
        // of the report.
        AppendOptimalLap(Add, segments, laps, bestPerSegment);

        foreach (var corner in segments)
        {
            var segMetrics = metrics[corner.Number];
            var targetM = segMetrics.FirstOrDefault(r => r.Lap == target).M;
            // A segment the target lap has no metrics for is left out of the report entirely, even
            // if other laps reached it.
            if (targetM is null) continue;
            var best = bestPerSegment.GetValueOrDefault(corner.Number);

            Add($"S{corner.Number}  ({Dist(corner.StartPct)} - {Dist(corner.EndPct)}, apex {Dist(corner.ApexPct)})");
            // The column labels follow the target's FromSpeed flag, and that choice applies to
            // every row in the table.
            Add(targetM.FromSpeed ? "  Lap     Time      D vs tgt   Min km/h   Slows at   Pickup"
                                  : "  Lap     Time      D vs tgt   Min km/h   Brake at   Full thr");
            // The best flag matches on lap number, so any row sharing the best lap's number is
            // highlighted.
            Add(Row(targetM, targetM, isTarget: true, Dist), isBest: best?.LapNumber == targetM.LapNumber);
            foreach (var (lap, m) in segMetrics.Where(r => r.Lap != target))
                Add(Row(m!, targetM, isTarget: false, Dist), isBest: best?.LapNumber == m!.LapNumber);
            Add();
        }

        return lines;
    }

    private static void AppendOptimalLap(
        Action<string, bool> add,
        IReadOnlyList<CornerSegment> corners,
        IReadOnlyList<LapTrace> allLaps,
        IReadOnlyDictionary<int, CornerLapMetrics> bestBySegment)
    {
        // Only laps with a recorded lap time can be the best actual lap; if no lap has one, the
        // whole optimal block is skipped.
        var timedLaps = allLaps.Where(l => l.LapTimeSeconds is not null).ToList();
        if (timedLaps.Count == 0) return;

        add("OPTIMAL LAP (best time through each segment across the compared laps)", false);
        add("  Segment   Best      Lap", false);
        float optimalTotal = 0;
        var complete = true;
        foreach (var corner in corners)
        {
            // A segment with no best still leaves the listed rows in place, but it clears
            // complete, so the totals are not printed.
            if (bestBySegment.TryGetValue(corner.Number, out var best))
            {
                optimalTotal += best.SegmentSeconds;
                add($"  S{corner.Number,-8} {best.SegmentSeconds,-9:0.000} {LapLabels.Format(best.LapNumber)}", false);
            }
            else complete = false;
        }

        var bestActual = timedLaps.MinBy(l => l.LapTimeSeconds!.Value)!;
        if (complete)
        {
            add($"  Optimal lap: {LapTimeFormatter.Format(optimalTotal)}   " +
                $"Best actual: {LapTimeFormatter.Format(bestActual.LapTimeSeconds!.Value)} (lap {LapLabels.Format(bestActual.LapNumber)})", true);
            // For example, a best actual lap of 92.500 s against an optimal total of 91.800 s
            // prints 0.700s.
            add($"  Gap to optimal: {bestActual.LapTimeSeconds!.Value - optimalTotal:0.000}s", true);
        }
        add("", false);
    }

    private static string Row(CornerLapMetrics m, CornerLapMetrics target, bool isTarget, Func<float, string> dist)
    {
        var lap = isTarget ? LapLabels.Format(m.LapNumber) + "*" : LapLabels.Format(m.LapNumber);
        // The delta is signed against the target; for example 41.2 s against 40.9 s prints
        // "+0.300".
        var dt = isTarget ? "--" : $"{m.SegmentSeconds - target.SegmentSeconds:+0.000;-0.000}";
        var brake = m.BrakingPointPct is float b ? dist(b) : "--";
        var thr = m.ThrottleCommitPct is float th ? dist(th) : "--";
        return $"  {lap,-7} {m.SegmentSeconds,-9:0.000} {dt,-10} {m.MinSpeedKmh,-10:0.0} {brake,-10} {thr}";
    }
}
