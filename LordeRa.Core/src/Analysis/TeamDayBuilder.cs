/*
 * Assembles one track day's team brief as plain text from each driver's loaded sessions. The
 * output runs in this order: a header, a run-by-run table, per-driver session summaries, a
 * corner-by-corner table, repeat faults, then the debriefs. Build cuts the day's corner segments
 * once and reuses them for every driver. The driver loop fills dayFlying with each driver's flying
 * laps, and the corner table reads it afterwards, so that loop must come first. AppendRuns reads
 * the same flattened session list and maps each session object back to its driver to label the
 * rows.
 */
using System.Text;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// The fan-in brief: what several drivers' sessions at the same track say together. The corners
/// are resolved once, off the fastest lap of the day, so the segmentation cannot differ between
/// drivers and a corner is the same corner in every driver's laps.
///
/// The corner-by-corner view is the point: it shows who slows more than the rest in the same
/// place, who is quicker through it, and which corners carry the most spread — the content for
/// the write-up. Each driver's filed debrief is appended at the end, since the synthesis builds
/// on those conclusions.
/// </summary>
public static class TeamDayBuilder
{
    /// <summary>
    /// Returns an empty string when no driver has any session. Otherwise it returns the whole
    /// brief, with a blank line closing each section.
    /// </summary>
    public static string Build(IReadOnlyList<TeamDayDriver> drivers)
    {
        var sb = new StringBuilder();

        // The sessions are flattened in driver order, so all[0] is the first driver's first
        // session. That session alone supplies the track name used for segmenting and in the
        // header.
        var all = drivers.SelectMany(d => d.Sessions).ToList();
        if (all.Count == 0)
            return string.Empty;

        // This is true only when every session came from a MyChron logger. A single session from
        // another source drops the kart preamble, the per-driver kart line and the revs/kmh
        // figures in the run table.
        var kart = all.All(s => s.Source == SessionSource.MyChron);

        // Resolve the corners once for the whole day, off the single fastest completed lap of
        // the day, so every driver's table uses the same segments.
        var referenceLap = all
            .SelectMany(s => s.Laps.Where(l => l.IsComplete)).MinBy(l => l.LapTimeSeconds);
        var segmentsOfDay = TrackSegments.SegmentsFor(all[0].Stats.TrackName, referenceLap);

        if (kart)
        {
            sb.AppendLine("KART SESSIONS - MyChron loggers on real karts at a real track: GPS speed, revs and water");
            sb.AppendLine("temperature only - no brake, throttle, steering, tyre or pressure sensors. All sessions are");
            sb.AppendLine("timed from one line so corners line up across drivers.");
            sb.AppendLine();
        }

        // This is the earliest session that has a start time. When no session has one, the header
        // shows "unknown" for the day.
        var started = all.Where(s => s.StartedAt != null).MinBy(s => s.StartedAt);
        sb.AppendLine($"TEAM DAY - {drivers.Count} drivers, {all.Count} sessions");
        sb.AppendLine($"  Track: {all[0].Stats.TrackName ?? "unknown"}   Day: {started?.StartedAt?.ToString("ddd d MMM") ?? "unknown"}");
        sb.AppendLine($"  Segments are cut from the fastest lap of the day ({(referenceLap?.LapTimeSeconds is { } fastest ? LapTimeFormatter.Format(fastest) : "no timed lap")}).");
        sb.AppendLine();

        // The day's sessions may be more than one run; drivers who shared a run are driving
        // together, which is the comparison worth drawing.
        AppendRuns(sb, drivers, all, kart);

        // This maps each driver's name to all their flying laps of the day, sorted fastest first.
        // It is filled in the driver loop below and read by the corner table.
        var dayFlying = new Dictionary<string, List<LapTrace>>();

        foreach (var d in drivers)
        {
            sb.AppendLine($"{d.Name.ToUpperInvariant()} - {d.Sessions.Count} sessions");
            var sessionBests = new List<LapTrace>();
            // Sessions without a start time sort after all timed ones because they are given
            // DateTime.MaxValue.
            foreach (var s in d.Sessions.OrderBy(s => s.StartedAt ?? DateTime.MaxValue))
            {
                // The summary below takes flying[0] as the best lap and the first three as the
                // best three, so it uses Flying's laps in the order returned.
                var flying = KartAnalysisBuilder.Flying(s.Laps.Where(l => l.IsComplete));
                sessionBests.AddRange(flying);

                var driverNote = TracksideNotes.Load(s.FileName);
                // The label prefers the session name from the trackside notes when it is
                // non-empty. Failing that it uses the start time as HH:mm, then the file name.
                string when = driverNote?.SessionName is { Length: > 0 } named
                    ? named
                    : s.StartedAt?.ToString("HH:mm") ?? s.FileName;
                if (flying.Count == 0)
                {
                    sb.AppendLine($"  {when}: no flying laps");
                    continue;
                }

                // The "best three" figure averages however many laps Take(3) yields, so with one
                // flying lap it equals the best. "Typical" is the median lap time.
                sb.AppendLine(
                    $"  {when}: best {LapTimeFormatter.Format(flying[0].LapTimeSeconds!.Value)}, best three {flying.Take(3).Average(l => l.LapTimeSeconds!.Value):0.000}, " +
                    $"typical {KartAnalysisBuilder.Median(flying.Select(l => (double)l.LapTimeSeconds!.Value)):0.000}");

                // The driver's own setup for the session, from the team's notes: the numbers
                // against the lap times are what tells the brief which change did what. Only the
                // keys they wrote.
                var sheet = (driverNote?.Setup ?? new Dictionary<string, string>())
                    .Where(kv => !string.IsNullOrWhiteSpace(kv.Value)).ToList();
                // Only setup entries with a non-blank value are printed. A note with no filled-in
                // setup, or no note at all, prints no sheet line.
                if (sheet.Count > 0)
                    sb.AppendLine($"    sheet: {string.Join(", ", sheet.Select(kv => $"{kv.Key} {kv.Value}"))}");
            }

            dayFlying[d.Name] = sessionBests
                .OrderBy(l => l.LapTimeSeconds).ToList();

            if (kart)
            {
                // Engine can return null, in which case the driver gets no kart line. The pull
                // figures come from the bands starting at 60 and 80 percent.
                var engine = KartAnalysisBuilder.Engine(dayFlying[d.Name]);
                if (engine != null)
                    sb.AppendLine($"  Kart over the day: top {engine.TopSpeedKmh:0.0} km/h, peak {engine.PeakRpm:0} rpm, " +
                                  $"revs/kmh {engine.RevsPerKmh:0.0}, pull {AtBand(engine, 60)} / {AtBand(engine, 80)}");
            }
            sb.AppendLine();
        }

        if (segmentsOfDay.Count > 0)
        {
            sb.AppendLine("CORNER BY CORNER OVER THE DAY (each driver's typical time and slowest-point speed across all their");
            sb.AppendLine("flying laps of the day; loss to the quickest typical there)");
            foreach (var segment in segmentsOfDay)
            {
                // For each segment, Compute's null results are dropped by OfType. A driver with no
                // measurable lap through the segment is left out of that row. The rest are ranked
                // by median segment time.
                var perDriver = drivers
                    .Select(d => (d.Name, metrics: dayFlying[d.Name]
                        .Select(l => CornerMetricsCalculator.Compute(l, segment)).OfType<CornerLapMetrics>().ToList()))
                    .Where(r => r.metrics.Count > 0)
                    .Select(r => (r.Name,
                        typical: KartAnalysisBuilder.Median(r.metrics.Select(m => m.SegmentSeconds)),
                        slowest: KartAnalysisBuilder.Median(r.metrics.Select(m => m.MinSpeedKmh))))
                    .OrderBy(r => r.typical)
                    .ToList();
                // A segment nobody could be measured through prints nothing.
                if (perDriver.Count == 0)
                    continue;

                // The first entry after sorting sets the reference. Any driver whose typical
                // equals it exactly is also marked quickest. For example, typicals of 10.200 and
                // 10.450 print the second as (+0.250).
                var quickest = perDriver[0].typical;
                sb.AppendLine($"  S{segment.Number}: " + string.Join("; ", perDriver.Select(r =>
                    $"{r.Name} {r.typical:0.000}s{(r.typical == quickest ? " (quickest)" : $" (+{r.typical - quickest:0.000})")} slowest {r.slowest:0.0}")));
            }

            sb.AppendLine();
            sb.AppendLine("REPEAT FAULTS (per driver: segments where, session after session, more speed at the slowest");
            sb.AppendLine("point was clearly quicker - slowing more than the corner needs, whatever the setup)");
            // A segment counts when the driver has at least two sessions with six or more laps
            // through it and more than half of those say more speed there was quicker.
            foreach (var d in drivers)
            {
                var faults = new List<string>();
                foreach (var segment in segmentsOfDay)
                {
                    // Flying laps are taken again per session rather than from dayFlying, because
                    // the test counts sessions. Null results and sessions with fewer than six laps
                    // through the segment are dropped.
                    var carried = d.Sessions.Select(s => KartAnalysisBuilder.CarryingSpeedIn(
                        KartAnalysisBuilder.Flying(s.Laps.Where(l => l.IsComplete)), segment))
                        .OfType<CarryingSpeed>().Where(c => c.Laps >= 6).ToList();
                    int faulted = carried.Count(c => c.MoreSpeedWasQuicker);
                    // The fault rule applies here. With three qualifying sessions and two faulted,
                    // 4 > 3 counts. With two of four, 4 > 4 fails, so a tie does not count.
                    if (carried.Count >= 2 && faulted * 2 > carried.Count)
                        faults.Add($"S{segment.Number} ({faulted} of {carried.Count} sessions)");
                }
                sb.AppendLine($"  {d.Name}: {(faults.Count == 0 ? "none that repeat" : string.Join(", ", faults))}");
            }

            sb.AppendLine();
        }

        foreach (var d in drivers)
        {
            // Each driver gets a heading even without a debrief. The text of a debrief is split on
            // newlines, stripped of trailing carriage returns and indented by two spaces.
            sb.AppendLine(d.Debrief == null
                ? $"{d.Name.ToUpperInvariant()}'S DEBRIEF - not written yet"
                : $"{d.Name.ToUpperInvariant()}'S DEBRIEF (written for them earlier - build on its conclusions)");
            if (d.Debrief != null)
                foreach (var line in d.Debrief.Split('\n'))
                    sb.AppendLine($"  {line.TrimEnd('\r')}");
            sb.AppendLine();
        }

        return sb.ToString();

        // The pull time for the engine's band starting at `from` (% of peak), or "--" when the
        // engine has no such band.
        string AtBand(EngineSignature engine, int from)
        {
            // When no band starts at `from`, FirstOrDefault yields the default tuple. Its second
            // item is then zero, so "--" is printed.
            var band = engine.Pull.FirstOrDefault(p => p.Item1 == from);
            return band.Item2 > 0 ? $"{band.Item3:0.00}" : "--";
        }
    }

    /// <summary>
    /// The same runs the comparison reports put in separate columns (RunGrouping), walked in
    /// order, with the drivers who drove in each one. `all` is one day, so the causal rule never
    /// matters here.
    /// </summary>
    private static void AppendRuns(StringBuilder sb, IReadOnlyList<TeamDayDriver> drivers,
        IReadOnlyList<LoadedSession> all, bool kart)
    {
        var runs = RunGrouping.Group(all, null);
        // Several runs are still skipped when each of them holds a single session.
        if (runs.All(r => r.Sessions.Count < 2))
            return;   // one run, one driver: nothing to compare across

        // This looks up each session's driver by the session object. Any session not found falls
        // back to the recording's own driver field, trimmed, and then to the file name.
        var driverName = new Dictionary<LoadedSession, string>();
        foreach (var d in drivers)
            foreach (var s in d.Sessions)
                driverName[s] = d.Name;

        sb.AppendLine("RUN BY RUN - the day in the order it was driven, drivers who shared a run side by side.");
        sb.AppendLine("Typical is the middle flying lap, fairer than one good lap; the gap is on typical laps." +
            (kart ? " Revs/kmh is where a gearing change shows up." : ""));
        if (runs.Any(r => !string.IsNullOrWhiteSpace(r.Kind)))
        {
            sb.AppendLine("Where a run says what it was - race, testing - read those groups separately before reading the");
            sb.AppendLine("day as a whole. A driver quicker in testing and slower in the races averages out to level, and");
            sb.AppendLine("that average describes neither half. Say which runs a conclusion comes from.");
        }
        // A single run recorded in LordeRa is enough to print the "as recorded" line for the
        // whole table.
        sb.AppendLine(runs.Any(r => r.FromLordeRa)
            ? "  Runs are as recorded in LordeRa: which recording belongs to which run is known, not inferred."
            : $"  Runs are worked out from start times - recordings beginning within {RunGrouping.SameRunWithin.TotalMinutes:0} minutes of each other are taken to be the same run.");

        foreach (var run in runs)
        {
            // A session with no flying laps keeps a row with null figures, so it still appears in
            // its run.
            var rows = new List<(string Driver, double? Best, double? Typical, double? RevsPerKmh)>();
            foreach (var s in run.Sessions)
            {
                string driver = driverName.TryGetValue(s, out var n) ? n : s.Driver is { Length: > 0 } d ? d.Trim() : s.FileName;
                var flying = KartAnalysisBuilder.Flying(s.Laps.Where(l => l.IsComplete));
                rows.Add(flying.Count == 0
                    ? (driver, null, null, null)
                    : (driver,
                       flying.Min(l => (double)l.LapTimeSeconds!.Value),
                       KartAnalysisBuilder.Median(flying.Select(l => (double)l.LapTimeSeconds!.Value)),
                       kart ? KartAnalysisBuilder.Engine(flying)?.RevsPerKmh : null));
            }

            string when = run.StartedAt?.ToString("HH:mm") ?? "time unknown";
            string kind = run.Kind is { Length: > 0 } k ? $", {k}" : "";
            string name = run.Name is { Length: > 0 } nm ? $" \"{nm}\"" : "";
            // A run holding one session is labelled "(one driver out)" and gets no gap line.
            sb.AppendLine($"  Run {run.Number} of {runs.Count} - {when}{kind}{name}{(run.Sessions.Count == 1 ? " (one driver out)" : "")}");
            // Rows without a typical time sort last, via double.MaxValue.
            foreach (var r in rows.OrderBy(r => r.Typical ?? double.MaxValue))
            {
                sb.AppendLine(r.Best != null
                    ? $"    {r.Driver,-14} best {r.Best:0.000}  typical {r.Typical:0.000}" + (r.RevsPerKmh is { } rt ? $"  revs/kmh {rt:0.0}" : "")
                    : $"    {r.Driver,-14} no flying laps");
            }
            // The gap line needs at least two timed rows. Two rows give the leader and the margin.
            // More rows give the spread from first to last. For example, typicals of 50.1, 50.4
            // and 50.9 print "quickest, 0.800 covering all 3".
            var compared = rows.Where(r => r.Typical != null).OrderBy(r => r.Typical).ToList();
            if (compared.Count == 2)
                sb.AppendLine($"    {compared[0].Driver} by {compared[1].Typical!.Value - compared[0].Typical!.Value:0.000}");
            else if (compared.Count > 2)
                sb.AppendLine($"    {compared[0].Driver} quickest, {compared[^1].Typical!.Value - compared[0].Typical!.Value:0.000} covering all {compared.Count}");
        }

        sb.AppendLine();
    }
}
