/*
 * Builds one plain-text coaching report for a session by appending sections, in a fixed order, to
 * a single StringBuilder that BuildSummary owns and passes to each private Append helper. The
 * order runs: kart caveat, driver profile, last drill, earlier sessions, session facts, trackside
 * notes, measured findings, lap times, segment table and spread, driving style, head-to-head, then
 * the kart or tyre section, and finally setup text. When a comparison session is given, most
 * headings switch to SESSION A / SESSION B labels, and session B gets its own facts, notes, lap
 * times, tyre trends and setup where they apply. Helpers with nothing to report return before
 * writing a heading, so an empty section leaves no trace.
 */
using System.Text;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

public static class SessionReportBuilder
{
    /// <summary>
    /// Returns the finished report text. comparisonLaps may mix laps from both sessions, which is
    /// why the driving-style step filters it back to session A's laps. lapLengthMetres is used only
    /// to phrase and convert the homework drill.
    /// </summary>
    public static string BuildSummary(LoadedSession session, LapTrace target, IReadOnlyList<LapTrace> comparisonLaps,
        LoadedSession? comparisonSession = null, string? comparisonFileName = null,
        IReadOnlyList<SessionSummary>? history = null, DrillResult? homework = null,
        double? lapLengthMetres = null, IReadOnlyList<SetupFinding>? setupFindings = null)
    {
        var sb = new StringBuilder();
        // Only a MyChron source counts as a kart. This one flag switches on the sensor caveat, the
        // kart wording in the segment legend, and the kart section in place of tyre trends.
        bool isKart = session.Source == SessionSource.MyChron;

        if (isKart)
        {
            // Goes first so that every later figure is read knowing that brake, throttle and tyre
            // channels don't exist for this session.
            sb.AppendLine("KART SESSION - recorded on a MyChron logger on a real kart at a real track, not a sim.");
            sb.AppendLine("It measures GPS speed and position, engine revs and water temperature only: no brake,");
            sb.AppendLine("throttle, steering, gear, tyre or fuel sensor. Braking and cornering forces are worked");
            sb.AppendLine("out from the GPS speed.");
            sb.AppendLine();
        }

        // The driver's standing notes, loaded for the kind of vehicle this
        // session was driven in (kart/sim). Nothing loaded -> section omitted.
        var driverProfile = DriverProfile.Load(VehicleBook.KindFor(session.Stats.CarName, session.Source));
        if (driverProfile is not null)
        {
            sb.AppendLine("DRIVER PROFILE (standing notes about this driver, carried across sessions -");
            sb.AppendLine("rules and constraints listed here are hard limits; respect them without");
            sb.AppendLine("being reminded, and never suggest something a note rules out)");
            sb.AppendLine(driverProfile);
            sb.AppendLine();
        }

        // Homework sits near the top because its own text asks for it to be discussed before
        // anything else; progress follows it as background.
        AppendHomework(sb, homework, lapLengthMetres);
        AppendProgress(sb, history);

        // The heading only gains the "A" label when there is a B to tell it apart from.
        AppendSessionFacts(sb, comparisonSession is null ? "SESSION" : "SESSION A (the driver's main session)", session);
        if (comparisonSession is not null)
        {
            AppendSessionFacts(sb, $"SESSION B (comparison: {comparisonFileName ?? "second session"})", comparisonSession);
            sb.AppendLine("NOTE: laps labelled B# below come from session B - a different session,");
            sb.AppendLine("possibly on a different day, in different conditions, or driven by a");
            sb.AppendLine("different driver. All other laps are session A.");
            // Adds the extra line only when both sessions carry a non-empty driver name and the
            // names differ once trimmed and compared without case.
            if (DifferentDrivers(session, comparisonSession))
                sb.AppendLine($"The two sessions were driven by different drivers: A by {session.Driver}, B by {comparisonSession.Driver}.");
            sb.AppendLine();
        }


        AppendTracksideNotes(sb, comparisonSession is null ? "TRACKSIDE NOTES" : "SESSION A TRACKSIDE NOTES", session);
        if (comparisonSession is not null)
            AppendTracksideNotes(sb, "SESSION B TRACKSIDE NOTES", comparisonSession);
        AppendSetupFindings(sb, setupFindings);

        // Laps with no lap time are dropped here. The same list feeds session A's tyre trends, so
        // "first" and "last" there mean the first and last timed laps.
        var timedLaps = session.Laps.Where(l => l.LapTimeSeconds is not null).ToList();
        sb.AppendLine(comparisonSession is null ? "LAP TIMES (all timed laps this session)" : "SESSION A LAP TIMES");
        foreach (var l in timedLaps)
        {
            // The marker uses reference identity, so it appears only when target is this exact
            // object from session.Laps. A target drawn from session B, or an equal copy, gets no
            // marker.
            string marker = ReferenceEquals(l, target) ? "  <- target/best" : "";
            // The null-forgiving operator matches the filter above, which kept only laps with a
            // time.
            sb.AppendLine($"  Lap {l.LapNumber}: {LapTimeFormatter.Format(l.LapTimeSeconds!.Value)}{marker}");
        }
        if (comparisonSession is not null)
        {
            sb.AppendLine();
            sb.AppendLine("SESSION B LAP TIMES");
            // Session B's laps are shown as B1, B2 and so on, matching the "B#" labels that the
            // note above told the reader to expect.
            foreach (var l in comparisonSession.Laps.Where(l => l.LapTimeSeconds is not null))
                sb.AppendLine($"  Lap B{l.LapNumber}: {LapTimeFormatter.Format(l.LapTimeSeconds!.Value)}");
        }
        sb.AppendLine();

        sb.AppendLine("PER-SEGMENT COMPARISON (segments auto-detected from target lap's speed trace,");
        sb.AppendLine("tiling the whole lap from start/finish line back to start/finish line - each is");
        sb.AppendLine("one braking zone/corner complex plus adjoining straight; positions are metres");
        // The kart legend describes GPS-derived slowing and pickup points, because there is no
        // brake or throttle channel to quote.
        if (isKart)
        {
            sb.AppendLine("along the lap from the start/finish line; 'Slows at' = where the kart began slowing");
            sb.AppendLine("hard, from the GPS speed - no brake sensor, so this is not a brake pedal reading;");
            sb.AppendLine("'Pickup' = where it started gaining speed again after the slowest point; * marks");
            sb.AppendLine("the target lap)");
        }
        else
        {
            sb.AppendLine("along the lap from the start/finish line; 'Brake at' = where braking began;");
            sb.AppendLine("'Full thr' = where throttle was committed past 90% after the apex; * marks the");
            sb.AppendLine("target lap)");
        }
        sb.AppendLine();
        sb.AppendLine(CornerAnalysisBuilder.BuildTable(target, comparisonLaps, session.Stats.TrackName));
        // Spread is computed over the same lap set and track segments as the table, so the two
        // sections line up by segment number.
        AppendCornerConsistency(sb, target, comparisonLaps, session.Stats.TrackName);

        // How the driver drives, judged from this session's own laps only.
        sb.Append(DrivingStyle.Build(target,
            comparisonLaps.Where(l => session.Laps.Contains(l)).ToList(),
            session.Stats.TrackName));

        // The head-to-head section is written only in comparison mode, using labels that name the
        // drivers when they differ.
        if (comparisonSession is not null)
        {
            var (nameA, nameB) = Names(session, comparisonSession);
            sb.Append(HeadToHeadBuilder.Build(target, comparisonLaps, nameA, nameB,
                session.Stats.TrackName));
        }

        if (isKart)
        {
            // No tyre sensors on a kart - say so instead of emitting the
            // temp/pressure trends below, which would all read zero.
            sb.Append(KartAnalysisBuilder.Build(session, target, comparisonLaps, comparisonSession));
        }
        else
        {
            // Sim sessions get session A's tyre trends here; a kart's would come out as zeros.
            AppendTyreTrends(sb, timedLaps, comparisonSession is null ? "TYRE TRENDS" : "SESSION A TYRE TRENDS");
        }
        // Session B's own tyre trends only make sense when session B has tyre
        // sensors - a kart session's "temps" would all read zero.
        if (comparisonSession is not null && comparisonSession.Source != SessionSource.MyChron)
            AppendTyreTrends(sb, comparisonSession.Laps.Where(l => l.LapTimeSeconds is not null).ToList(), "SESSION B TYRE TRENDS");

        // Setup text is written only when it holds something other than whitespace.
        if (!string.IsNullOrWhiteSpace(session.CarSetupYaml))
        {
            sb.AppendLine(comparisonSession is null ? "CAR SETUP (from the session file)" : "SESSION A CAR SETUP");
            sb.AppendLine(session.CarSetupYaml);
        }
        // Session B's setup is printed only when it is non-blank and not identical to A's under
        // ordinal comparison. If A has no setup and B does, B's is printed under the "differs"
        // heading.
        if (comparisonSession?.CarSetupYaml is { } b && !string.IsNullOrWhiteSpace(b)
            && !string.Equals(b, session.CarSetupYaml, StringComparison.Ordinal))
        {
            sb.AppendLine();
            sb.AppendLine($"SESSION B CAR SETUP (differs from session A)");
            sb.AppendLine(b);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Both names must be non-empty. Trimming and case-insensitive comparison mean that "A. Driver
    /// " and "a. driver" count as the same person, so no different-driver note appears.
    /// </summary>
    private static bool DifferentDrivers(LoadedSession a, LoadedSession b) =>
        a.Driver is { Length: > 0 } da && b.Driver is { Length: > 0 } db
        && !string.Equals(da.Trim(), db.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Falls back to plain "session A"/"session B" when the drivers match or either name is
    /// missing, so the same driver is never named twice.
    /// </summary>
    private static (string nameA, string nameB) Names(LoadedSession a, LoadedSession b) =>
        DifferentDrivers(a, b)
            ? ($"{a.Driver} (session A)", $"{b.Driver} (session B)")
            : ("session A", "session B");

    /// <summary>
    /// Appends a session's trackside notes - the driver's or a crew member's
    /// own words on what was changed and how it felt, plus (for a kart) the
    /// setup sheet. Nothing sent when there's nothing recorded - a session
    /// with no note at all doesn't get an empty section.
    /// </summary>
    private static void AppendTracksideNotes(StringBuilder sb, string heading, LoadedSession session)
    {
        // Notes are looked up by the session's file name, and the result may be null.
        var note = TracksideNotes.Load(session.FileName);
        var automated = new List<string>();

        // Kart sessions: the setup sheet, filled in from the note and, where
        // available, the values from the last session on this kart.
        if (session.Source == SessionSource.MyChron)
        {
            // When there are no previous values, null is passed both as the fallback and as the
            // source description, so the setup lines carry no "from the last session" attribution.
            var lastValues = TracksideNotes.LastValues(session.Stats.CarName, session.StartedAt, session.FileName, session.Driver);
            var chassis = SessionSetup.For(session, note, lastValues.Count > 0 ? lastValues : null);
            automated.AddRange(SessionSetup.Describe(chassis, lastValues.Count > 0 ? "the last session on this kart" : null, true));
        }

        // The heading is skipped only when there is neither note content nor any kart setup line
        // to show.
        if (note is null || note.IsEmpty)
        {
            if (automated.Count == 0)
                return;
        }
        sb.AppendLine($"{heading} (written by the driver and crew - things the data may not show)");
        foreach (var line in automated)
            sb.AppendLine($"  {line}");
        // The null-conditional covers a missing note. Inside the block, Changes is known to be
        // non-blank.
        if (!string.IsNullOrWhiteSpace(note?.Changes))
        {
            sb.AppendLine("  Other changes, and why:");
            AppendIndented(sb, note.Changes);
        }
        // Feel is handled the same way as Changes: it prints only when present, under its own
        // subheading.
        if (!string.IsNullOrWhiteSpace(note?.Feel))
        {
            sb.AppendLine("  How it felt / what was seen:");
            AppendIndented(sb, note.Feel);
        }
        sb.AppendLine();
    }

    /// <summary>
    /// What the car's own records show about the session, labelled as a
    /// measurement rather than a statement of what anyone chose.
    /// </summary>
    private static void AppendSetupFindings(StringBuilder sb, IReadOnlyList<SetupFinding>? findings)
    {
        // A null or empty list writes nothing, so no empty heading appears.
        if (findings is null || findings.Count == 0)
            return;

        sb.AppendLine("WHAT THE CAR DID (measured across the session, not settings anyone chose)");
        foreach (var f in findings)
        {
            sb.AppendLine($"  {f.Heading}: {f.Measurement}");
            // The interpretation line is optional per finding and is indented one level under its
            // measurement.
            if (f.Reading is not null)
                sb.AppendLine($"    What that pattern usually means: {f.Reading}");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// The drill the driver was asked to work on at the end of the previous
    /// report, taken through to this session: what he was asked, how many
    /// timed laps he managed it on this time (plus the comparison against how
    /// often he was managing it when the drill was first set), and the best he
    /// achieved in the target segment.
    /// </summary>
    private static void AppendHomework(StringBuilder sb, DrillResult? homework, double? lapLengthMetres)
    {
        // A drill result with zero timed laps is skipped entirely, which avoids printing "0 of 0".
        if (homework is null || homework.LapsTotal == 0)
            return;

        var d = homework.Drill;
        sb.AppendLine("HOMEWORK FROM LAST TIME (a drill you set at the end of the previous report)");
        sb.AppendLine($"  You asked him to {d.AsInstruction(lapLengthMetres)}.");
        sb.AppendLine($"  This session he managed it on {homework.LapsMet} of {homework.LapsTotal} timed laps.");
        // The before-and-after comparison needs baseline laps. The improved or not-improved
        // wording comes from DrillResult.Improved, not from comparing the counts here.
        if (d.BaselineTotal > 0)
        {
            sb.AppendLine($"  When the drill was set he was managing it on {d.BaselineMet} of {d.BaselineTotal} laps, " +
                          $"so this is {(homework.Improved ? "an improvement" : "not an improvement")}.");
        }
        if (homework.BestValue is { } best)
        {
            // Speed and segment-time metrics print as km/h and seconds. Any other metric is
            // treated as a fraction of the lap. For example, a best of 0.25 on a 1200 m lap prints
            // "300m", and with no lap length it prints "25.0%".
            string readout = d.Metric switch
            {
                DrillMetric.MinSpeed => $"{best:F1} km/h",
                DrillMetric.SegmentTime => $"{best:F3}s",
                _ => lapLengthMetres is { } m ? $"{best * m:F0}m" : $"{best * 100f:F1}%",
            };
            sb.AppendLine($"  His best in that segment this session was {readout}.");
        }
        sb.AppendLine("  Say how it went before anything else, and judge it fairly - if conditions were");
        sb.AppendLine("  worse than when the drill was set, take that into account rather than calling it");
        sb.AppendLine("  a failure.");
        sb.AppendLine();
    }

    /// <summary>
    /// Earlier sessions at this track in this car - best laps, optimals and
    /// consistency, and the per-segment bests across them. Context only:
    /// none of it is on this session's own laps, so it must not be mistaken
    /// for a finding about them.
    /// </summary>
    private static void AppendProgress(StringBuilder sb, IReadOnlyList<SessionSummary>? history)
    {
        // With no history, the whole progress block, including both headings, is omitted.
        if (history is null || history.Count == 0)
            return;

        sb.AppendLine("PREVIOUS SESSIONS AT THIS TRACK IN THIS CAR (oldest first, this session not included)");
        foreach (var h in history)
        {
            string optimal = h.OptimalLapSeconds is { } o ? LapTimeFormatter.Format(o) : "n/a";
            // The track temperature suffix appears only when that session recorded one.
            string temp = h.TrackTempC is { } t ? $", track {t:F0} C" : "";
            sb.AppendLine($"  {h.SessionDate:d MMM yyyy HH:mm}: best {LapTimeFormatter.Format(h.BestLapSeconds)}, "
                + $"optimal {optimal}, typical lap {h.TypicalOffBest:F2}s off his best, {h.TimedLapCount} timed laps{temp}");
        }
        // Only sessions that carry segment times take part in the best-segment table.
        var withSegments = history.Where(h => h.Segments.Count > 0).ToList();
        if (withSegments.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("HIS BEST SEGMENT TIMES BEFORE THIS SESSION (best of each segment across those sessions,");
            // The comparison date and every "was" figure come from the last entry of
            // withSegments, the most recent session since history is supplied oldest first.
            sb.AppendLine($"with what he managed on {withSegments[^1].SessionDate:d MMM} for comparison)");
            // Segment numbers are the union across all those sessions, in ascending order. A
            // segment that is missing from the last entry prints without a "was" figure.
            foreach (int number in withSegments.SelectMany(h => h.Segments).Select(x => x.Number).Distinct().OrderBy(n => n))
            {
                var across = withSegments.SelectMany(h => h.Segments).Where(x => x.Number == number).ToList();
                var lastTime = withSegments[^1].Segments.FirstOrDefault(x => x.Number == number);
                string lastTxt = lastTime is null ? "" : $" (was {lastTime.BestSeconds:F3}s)";
                // The best is the minimum across every session. For example, S3 times of 31.204
                // and 30.987 give "best 30.987s".
                sb.AppendLine($"  S{number}: best {across.Min(x => x.BestSeconds):F3}s{lastTxt}");
            }
        }
        sb.AppendLine();
    }

    private static void AppendSessionFacts(StringBuilder sb, string heading, LoadedSession session)
    {
        var s = session.Stats;
        sb.AppendLine(heading);
        if (session.Source == SessionSource.MyChron)
            sb.AppendLine("  Recorded on: MyChron kart logger (real kart)");
        sb.AppendLine($"  Car: {s.CarName ?? "unknown"}");
        sb.AppendLine($"  Track: {s.TrackName ?? "unknown"}");
        // The driver, start time, temperatures, fuel and brake bias lines appear only when the
        // session has those values, so a kart's facts stay short.
        if (session.Driver is { Length: > 0 } driverName)
            sb.AppendLine($"  Driver: {driverName}");
        if (session.StartedAt is { } startedAt)
            sb.AppendLine($"  Started: {startedAt:ddd d MMM yyyy HH:mm}");
        sb.AppendLine($"  Laps completed: {s.LapCount}");
        sb.AppendLine($"  Best lap: {(s.BestLapSeconds is { } best ? LapTimeFormatter.Format(best) : "n/a")}");
        // Both temperatures are needed. If only one is known, the line is left out rather than
        // half-filled.
        if (s.AirTempC is { } at && s.TrackTempC is { } tt)
            sb.AppendLine($"  Air / track temp: {at:0.0} C / {tt:0.0} C");
        if (s.AvgFuelPerLapL is { } fuel)
            sb.AppendLine($"  Avg fuel burn: {fuel:0.00} L/lap");
        if (s.BrakeBiasPct is { } bias)
            sb.AppendLine($"  Brake bias: {bias:0.00}%");
        sb.AppendLine();
    }

    /// <summary>
    /// Per-segment consistency: how much each segment's time varied across the
    /// compared laps - lap-to-lap repeatability, which raw segment times alone
    /// don't show (a segment could be quick on average but with wild spread).
    /// </summary>
    private static void AppendCornerConsistency(StringBuilder sb, LapTrace target,
        IReadOnlyList<LapTrace> laps, string? trackName)
    {
        // Segments are resolved from the track name and the target lap, the same inputs the table
        // uses.
        var corners = TrackSegments.SegmentsFor(trackName, target);
        // Fewer than three segments' worth of laps cannot give a meaningful spread, so the section
        // is left out.
        if (corners.Count == 0 || laps.Count < 3)
            return;

        sb.AppendLine("SEGMENT CONSISTENCY (std dev of segment time across the compared laps - higher = less repeatable)");
        foreach (var corner in corners)
        {
            // Laps for which Compute returns null are dropped, so a segment's count can be lower
            // than the number of laps compared.
            var times = laps.Select(l => CornerMetricsCalculator.Compute(l, corner))
                .Where(m => m is not null).Select(m => m!.SegmentSeconds).ToList();
            // Each segment also needs at least three usable times, otherwise its line is skipped.
            if (times.Count < 3)
                continue;
            double mean = times.Average();
            // This is a population standard deviation, dividing by n. For example, 20.0, 20.2 and
            // 20.4 give a mean of 20.2 and squared deviations summing to 0.08; 0.08/3 ≈ 0.0267,
            // whose square root ≈ 0.163, printed as "0.163s over 3 laps".
            double sd = Math.Sqrt(times.Sum(t => (t - mean) * (t - mean)) / times.Count);
            sb.AppendLine($"  S{corner.Number}: {sd:0.000}s over {times.Count} laps");
        }
        sb.AppendLine();
    }

    private static void AppendTyreTrends(StringBuilder sb, IReadOnlyList<LapTrace> timedLaps, string heading)
    {
        // A trend needs two laps to compare.
        if (timedLaps.Count < 2)
            return;

        // First and last follow list order, not lap number or lap time.
        var first = timedLaps[0];
        var last = timedLaps[^1];

        // Each figure is the mean over every sample in the lap, not a reading at one point on the
        // lap.
        static double AvgFrontTemp(LapTrace lap) => lap.Samples.Average(s => s.FrontTyreTempC);
        static double AvgRearTemp(LapTrace lap) => lap.Samples.Average(s => s.RearTyreTempC);

        sb.AppendLine($"{heading} (lap-average surface temps and pressures, first timed lap vs last)");
        sb.AppendLine($"  Front temp: {AvgFrontTemp(first):0.0} C -> {AvgFrontTemp(last):0.0} C");
        sb.AppendLine($"  Rear temp: {AvgRearTemp(first):0.0} C -> {AvgRearTemp(last):0.0} C");
        sb.AppendLine($"  Front pressure: {first.Samples.Average(s => s.FrontTyrePressureKpa):0.0} kPa -> {last.Samples.Average(s => s.FrontTyrePressureKpa):0.0} kPa");
        sb.AppendLine($"  Rear pressure: {first.Samples.Average(s => s.RearTyrePressureKpa):0.0} kPa -> {last.Samples.Average(s => s.RearTyrePressureKpa):0.0} kPa");
        sb.AppendLine();
    }

    private static void AppendIndented(StringBuilder sb, string text)
    {
        // Splitting on '\n' and then trimming '\r' handles both LF and CRLF notes. Each line is
        // indented four spaces, placing it under the two-space subheading.
        foreach (var line in text.Split('\n'))
            sb.AppendLine($"    {line.TrimEnd('\r')}");
    }
}
