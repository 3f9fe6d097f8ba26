/*
 * Builds the test-day debrief as one string in a single pass over the sessions sorted by start
 * time. Build finds the fastest lap across all sessions and cuts corner segments and a lap length
 * from it. It then writes a section per session, carrying setup values from each sheet into the
 * next and comparing notes and pace with the session before. The lists filled in that loop (flying
 * laps, setup sheets and notes lines, indexed like the sorted sessions) feed the engine, tyre,
 * corner and carrying-speed sections that follow, which only read them. Kart-only sections appear
 * when every session came from a MyChron logger.
 */
using System.Text;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Several sessions recorded on the same day read back as one: lap times and pace in
/// order, the setup and notes for each session, engine and tyres, and corner by corner
/// through the segments of the best lap of the day - the same stretch of track in
/// every session, so each session's figures compare one against the other.
/// </summary>
public static class TestDayDebriefBuilder
{
    public static string Build(IReadOnlyList<DebriefSession> sessions)
    {
        // Sessions with no time sort after all the dated ones; OrderBy is stable, so undated
        // sessions keep their input order among themselves.
        var ordered = sessions.OrderBy(s => s.When ?? DateTime.MaxValue).ToList();
        var sb = new StringBuilder();
        // Empty input returns an empty string before anything below reads ordered[0].
        if (ordered.Count == 0) return string.Empty;

        // True only when every session is a MyChron log; it switches on the kart header, the
        // engine and tyre sections and the kart columns in the corner table.
        bool allKarts = ordered.All(s => s.Session.Source == SessionSource.MyChron);
        var lead = ordered[0].Session;
        var names = ordered.Select((s, i) => Name(s, i)).ToList();
        // The fastest positive lap time across every session, not just the first. Segments and lap
        // length are cut from this one lap, so segment boundaries are identical for all sessions.
        var track = ordered.SelectMany(s => s.Session.Laps.Where(l => l.LapTimeSeconds is > 0))
            .MinBy(l => l.LapTimeSeconds);
        // The track name comes from the first session in time order only.
        var segments = TrackSegments.SegmentsFor(lead.Stats.TrackName, track);
        // Used by the local Where function to turn lap fractions into metres; when it is null,
        // positions print as percentages instead.
        double? lengthM = track is null ? null : TrackGeometry.LapLengthMetres(track.Samples);

        if (allKarts)
        {
            sb.AppendLine("KART SESSION - recorded on a MyChron logger on a real kart at a real track, not a sim.");
            sb.AppendLine("It measures GPS speed and position, engine revs and water temperature only: no brake,");
            sb.AppendLine("throttle, steering, gear, tyre, tyre pressure or air/track temperature sensor. Braking and");
            sb.AppendLine("cornering forces are worked out from the GPS speed.");
            sb.AppendLine();
        }
        string? karter = DriverProfile.Load(VehicleBook.KindFor(lead.Stats.CarName, lead.Source));
        if (karter != null)
        {
            sb.AppendLine("DRIVER PROFILE (standing notes about this driver - rules and constraints here are hard limits)");
            sb.AppendLine(karter);
            sb.AppendLine();
        }

        sb.AppendLine($"TEST DAY DEBRIEF - {ordered.Count} sessions in the order they were driven");
        sb.AppendLine("  Car: " + (lead.Stats.CarName ?? "unknown") + "   Track: " + (lead.Stats.TrackName ?? "unknown")
            + (lead.Driver is { Length: > 0 } extra ? "   Driver: " + extra : ""));
        sb.AppendLine("  Segments are cut from the best lap of the whole day (" + (track is null ? "no timed lap" : LapTimeFormatter.Format(track.LapTimeSeconds!.Value)) + ") and are the same stretch of track in every session.");
        sb.AppendLine();

        var flyingBySession = new List<List<LapTrace>>();
        var sheets = new List<SessionSetupSheet>();
        var written = new List<string?>();
        // Setup values from the most recent sheet that had any items; each session's sheet is
        // built from these so unchanged values carry forward.
        IReadOnlyDictionary<string, string>? carried = null;
        // Counts sessions whose setup lines included a "Setup sheet (" line. The flag passed to
        // Describe stays true for the first session and for every later one until such a line has
        // appeared.
        int setupChangedMeasurement = 0;
        for (int i = 0; i < ordered.Count; i++)
        {
            var entry = ordered[i];
            var loaded = entry.Session;
            var note = entry.Note;
            var all = loaded.Laps.Where(l => l.LapTimeSeconds is > 0).ToList();
            var flying = KartAnalysisBuilder.Flying(all);
            flyingBySession.Add(flying);

            sb.AppendLine($"{names[i].ToUpperInvariant()} - {loaded.StartedAt?.ToString("ddd d MMM HH:mm") ?? "time unknown"} ({loaded.FileName})");

            var carriedIn = carried;
            // Only when nothing has been carried yet does a MyChron session fall back to the last
            // values stored in trackside notes for this car, time, file and driver; an empty
            // result counts as none.
            if (carriedIn == null && loaded.Source == SessionSource.MyChron)
            {
                var last = TracksideNotes.LastValues(loaded.Stats.CarName, loaded.StartedAt, loaded.FileName, loaded.Driver);
                carriedIn = last is { Count: > 0 } ? last : null;
            }
            var sheet = SessionSetup.For(loaded, note, carriedIn);
            // Sheets with no items leave carried alone, so a later session still inherits the last
            // non-empty sheet.
            if (sheet.Items.Count > 0) carried = sheet.Values;
            string? previous = i > 0 ? names[i - 1] : null;
            var setupLines = SessionSetup.Describe(sheet, previous, i == 0 || setupChangedMeasurement == 0).ToList();
            if (setupLines.Any(l => l.StartsWith("Setup sheet (", StringComparison.Ordinal))) setupChangedMeasurement++;
            foreach (string line in setupLines) sb.AppendLine("  " + line);
            sheets.Add(sheet);

            string? notesLine = SessionNotesLine(note);
            // Kept per session, in the same order as the sorted sessions, for the next session's
            // comparison and the engine table.
            written.Add(notesLine);
            if (i > 0)
            {
                var changed = sheet.Changes.Select(c => c.Path).ToList();
                string? before = written[i - 1];
                // A notes line counts as a change only if it is present and differs, ignoring
                // case, from the previous session's line. A notes line that disappears adds
                // nothing.
                if (notesLine != null && !string.Equals(notesLine, before, StringComparison.OrdinalIgnoreCase))
                    changed.Add("the session notes (\"" + notesLine + "\"" + (before == null ? "" : ", was \"" + before + "\"") + " - if that names the motor or carb, it changed too)");
                // Two or more entries means several changes at once, e.g. one setup path plus a
                // new notes line.
                if (changed.Count >= 2)
                    sb.AppendLine("  MORE THAN ONE THING CHANGED going into this session: " + string.Join("; ", changed)
                        + ". Their effects cannot be told apart from this session alone.");
            }
            // When a note exists but both Changes and Feel are blank, neither heading prints and
            // the "nothing written down" line is also skipped.
            if (note is { IsEmpty: false })
            {
                if (!string.IsNullOrWhiteSpace(note.Changes))
                {
                    sb.AppendLine("  Other changes / conditions written down for this session:");
                    Indent(sb, note.Changes, "    ");
                }
                if (!string.IsNullOrWhiteSpace(note.Feel))
                {
                    sb.AppendLine("  How it felt / what was seen:");
                    Indent(sb, note.Feel, "    ");
                }
            }
            else if (sheet.Changes.Count == 0)
                sb.AppendLine("  (nothing written down for this session - no changes or feel recorded)");

            // A session with no flying laps gets its header, setup and notes but no pace. Its
            // empty entry in flyingBySession makes the next session skip the comparison and the
            // later tables skip it.
            if (all.Count == 0 || flying.Count == 0) { sb.AppendLine("  No timed laps."); sb.AppendLine(); continue; }

            float best = all.Min(l => l.LapTimeSeconds!.Value);
            // Averages the first three entries of flying, or fewer if it holds fewer.
            double sessionBest = flying.Take(3).Average(l => l.LapTimeSeconds!.Value);
            double soFar = KartAnalysisBuilder.Median(flying.Select(l => (double)l.LapTimeSeconds!.Value));
            // Population standard deviation, dividing by the count. See StdDev.
            double variation = StdDev(flying.Select(l => (double)l.LapTimeSeconds!.Value).ToList());

            sb.AppendLine("  Laps: " + string.Join(" ", all.Select(l => l.LapTimeSeconds!.Value.ToString("0.00"))));
            // With a best of 48.00 s the cut-off is 55.20 s; a 56.1 s lap is listed and a 55.0 s
            // lap is not.
            var slow = all.Where(l => l.LapTimeSeconds!.Value > best * 1.15).Select(l => l.LapNumber).ToList();
            if (slow.Count > 0)
                sb.AppendLine($"  Slow laps (more than 15% off best - a formation or start lap, pit, traffic or an incident; the logger cannot tell which): {string.Join(", ", slow)}");
            sb.AppendLine($"  Pace: best {LapTimeFormatter.Format(best)}, best three averaged {sessionBest:0.000}, typical flying lap {soFar:0.000} " +
                          $"({flying.Count} laps within 2% of best, varying by {variation:0.000}s)");
            // Laps are taken in recorded order. With best 48.00 the bar is 48.48 s, and the first
            // lap at or under it is reported.
            var arrived = all.FirstOrDefault(l => l.LapTimeSeconds!.Value <= best * 1.01);
            var fly = flying.OrderBy(l => l.LapNumber).ToList();
            // Early and late need at least four flying laps. With five laps half is 2, so laps 1-2
            // are compared against laps 4-5 and the middle lap is left out.
            int half = fly.Count / 2;
            if (arrived != null) sb.AppendLine($"  Came in: first lap within 1% of this session's best was lap {arrived.LapNumber} of {all.Count}");
            if (half >= 2)
            {
                var firstFlying = fly.Take(half).ToList();
                var lastFlying = fly.Skip(fly.Count - half).ToList();
                sb.AppendLine($"  Early vs late flying laps: pace {firstFlying.Average(l => l.LapTimeSeconds!.Value):0.000} -> " +
                    $"{lastFlying.Average(l => l.LapTimeSeconds!.Value):0.000}; " +
                    $"cornering grip {Grip(firstFlying, segments):0.00} g -> {Grip(lastFlying, segments):0.00} g " +
                    "(average of each corner's hardest sideways force)");
            }
            // Grip returns NaN when no segment produced kart corner stats, and that prints as NaN.
            sb.AppendLine($"  Cornering grip over the session: {Grip(flying, segments):0.00} g");
            if (loaded.WaterTempC is { } wter) sb.AppendLine($"  Engine water temperature: {wter.Min:0}-{wter.Max:0} C (the engine, not the weather)");
            string? mChronTemp = KartAnalysisBuilder.LoggerTemperature(loaded);
            if (mChronTemp != null) sb.AppendLine("  " + mChronTemp);
            if (loaded.Stats.AirTempC is { } air && loaded.Stats.TrackTempC is { } trk)
                sb.AppendLine($"  Air / track temperature: {air:0.0} C / {trk:0.0} C");

            // The current session is known to have flying laps, because of the continue above.
            // This also requires the previous one to have some.
            if (i > 0 && flyingBySession[i - 1].Count > 0)
            {
                var carPrev = flyingBySession[i - 1];
                double prevSession = carPrev.Take(3).Average(l => l.LapTimeSeconds!.Value);
                double prevSoFar = KartAnalysisBuilder.Median(carPrev.Select(l => (double)l.LapTimeSeconds!.Value));
                // The custom format puts a sign on both parts. +0.250 means a quarter second
                // slower than the previous session, and an exact zero prints as +0.000.
                sb.AppendLine($"  Against {names[i - 1]}: best three {sessionBest - prevSession:+0.000;-0.000}s, typical {soFar - prevSoFar:+0.000;-0.000}s (minus = quicker)");
            }
            sb.AppendLine();
        }

        if (allKarts)
        {
            sb.AppendLine("ENGINE AND GEARING BY SESSION (top speed and revs from each session's three fastest laps;");
            sb.AppendLine("revved out = seconds a lap at the top of the revs no longer gaining speed; revs/kmh goes up");
            sb.AppendLine("with a bigger rear sprocket. Pull = how hard it gained speed in each 10 km/h band, in g -");
            sb.AppendLine("40-60 is out of the slow corners and is limited by rear grip as much as the engine; 60 up to");
            sb.AppendLine("top speed is mostly the engine, and the last band runs to the top speed. Onto the straight = speed at the start of the run to the lap's top");
            sb.AppendLine("speed, and gained = how much it added down that straight: a session that came onto the");
            sb.AppendLine("straight slower and still reached the same top speed pulled harder. Motor/carb = what was");
            sb.AppendLine("written for the session, where anything was.)");
            for (int i = 0; i < ordered.Count; i++)
            {
                // Sessions for which Engine returns null get no row at all.
                var eng = KartAnalysisBuilder.Engine(flyingBySession[i]);
                if (eng is null) continue;
                // Bands with Hi of zero or below are dropped. The rest print as "lo-hi:g".
                string bands = string.Join(" ", eng.Pull.Where(p => p.To > 0).Select(p => $"{p.From}-{p.To}:{p.Pull:0.000}"));
                // The straight clause is omitted when no lap had enough samples for Straight.
                string straight = Straight(flyingBySession[i]) is (double lo, double hi) s ? $", onto the straight {lo:0.0} km/h, gained {hi - lo:0.0}" : "";
                string motor = MotorOrCarb(sheets[i], written[i]) is { } mc ? ", motor/carb: " + mc : "";
                sb.AppendLine($"  {names[i],-16} top {eng.TopSpeedKmh:0.0} km/h, peak {eng.PeakRpm:0} rpm, revved out {eng.RevvedOutSeconds:0.00}s, " +
                              $"revs/kmh {eng.RevsPerKmh:0.0}, lowest {eng.LowestRpm:0} rpm{straight}{motor}");
                sb.AppendLine($"  {"",-16} pull {bands}");
            }
            sb.AppendLine();
        }

        if (allKarts && segments.Count > 0) AppendTyres(sb, segments, flyingBySession, sheets, names);

        if (segments.Count > 0)
        {
            sb.AppendLine("CORNER BY CORNER THROUGH THE DAY (typical flying lap in each session: segment time, speed at");
            // Karts print the extended column list, which continues on the next two lines; sims
            // get the shorter list, closed on this line.
            sb.AppendLine(allKarts ? "the slowest point, hardest cornering force, fastest turn rate, seconds spent within 5 km/h of the" : "the slowest point, where braking began and where full throttle came back, in metres from the line)");
            if (allKarts)
            {
                sb.AppendLine("slowest speed ('waiting' - long means the kart was waited on to turn), and where it started");
                sb.AppendLine("slowing, in metres from the line)");
            }
            foreach (var segment in segments)
            {
                sb.AppendLine($"  S{segment.Number} ({Where(segment.StartPct)} - {Where(segment.EndPct)})");
                for (int i = 0; i < ordered.Count; i++)
                {
                    var carLaps = flyingBySession[i];
                    // OfType drops laps for which Compute returned null, so a session counts only
                    // laps that gave metrics for this segment.
                    var cm = carLaps.Select(l => CornerMetricsCalculator.Compute(l, segment)).OfType<CornerLapMetrics>().ToList();
                    if (cm.Count == 0) continue;
                    double med = KartAnalysisBuilder.Median(cm.Select(m => m.SegmentSeconds));
                    // Median of each lap's lowest speed within the segment, not the lowest speed
                    // seen in any lap.
                    double slow = KartAnalysisBuilder.Median(cm.Select(m => m.MinSpeedKmh));
                    float? brake = MedianPct(cm.Select(m => m.BrakingPointPct));
                    if (allKarts)
                    {
                        var kart = carLaps.Select(l => KartAnalysisBuilder.Compute(l, segment)).OfType<KartCornerStats>().ToList();
                        // In kart mode a session with segment metrics but no kart stats is left
                        // out of the row for this segment.
                        if (kart.Count == 0) continue;
                        sb.AppendLine($"    {names[i],-16} {med:0.000}s  slowest {slow:0.0} km/h  side {KartAnalysisBuilder.Median(kart.Select(s => s.CorneringG)):0.00} g  " +
                                      $"turn {KartAnalysisBuilder.Median(kart.Select(s => s.TurnRateDegS)):0} deg/s  waiting {KartAnalysisBuilder.Median(kart.Select(s => s.NearSlowestSeconds)):0.00}s  " +
                                      $"slows at {Where(brake)}");
                    }
                    else
                    {
                        sb.AppendLine($"    {names[i],-16} {med:0.000}s  slowest {slow:0.0} km/h  brake at {Where(brake)}  " +
                                      $"full throttle {Where(MedianPct(cm.Select(m => m.ThrottleCommitPct)))}");
                    }
                }
            }
            sb.AppendLine();

            sb.AppendLine("CARRYING SPEED THROUGH THE DAY (over-slowing check per session: \'yes\' = across that session\'s");
            sb.AppendLine("flying laps, the ones with more speed at the slowest point were clearly quicker through the");
            sb.AppendLine("segment, over 6+ laps. A 'yes' that repeats in session after session, whatever the setup, is");
            sb.AppendLine("the driver slowing more than the corner needs - not the kart.)");
            foreach (var segment in segments)
            {
                var parts = new List<string>();
                int yes = 0, enough = 0;
                for (int i = 0; i < ordered.Count; i++)
                {
                    var c = KartAnalysisBuilder.CarryingSpeedIn(flyingBySession[i], segment);
                    if (c is null) continue;
                    // "yes" is counted whether or not the session had six laps, while enough
                    // counts only sessions with six or more. The label reads "too few laps" only
                    // when the answer is not yes.
                    bool e = c.Laps >= 6; if (e) enough++; if (c.MoreSpeedWasQuicker) yes++;
                    parts.Add($"{names[i]} {(c.MoreSpeedWasQuicker ? "yes" : e ? "no" : "too few laps")} " +
                              $"(typical {c.TypicalKmh:0.0}, quickest through at {c.QuickestThroughKmh:0.0})");
                }
                if (parts.Count > 0) sb.AppendLine($"  S{segment.Number}: yes in {yes} of {enough} sessions with enough laps - {string.Join("; ", parts)}");
            }
            sb.AppendLine();
        }

        return sb.ToString();

        // pct is a fraction of the lap: 0.25 on a 1200 m lap prints "300m", with no length it
        // prints "25.0%", and null prints "--".
        string Where(float? pct)
            => pct is not { } p ? "--" : lengthM is { } m ? $"{p * m:0}m" : $"{p * 100f:0.0}%";
    }

    /// <summary>
    /// Tyres through the day, the part the logger can show: it sees GPS speed and revs,
    /// not the rubber, so the signs worth having are where the fastest corner's
    /// slowest-point speed falls as the tyres go off, the late pace in each session,
    /// and whether the revs-per-kmh holds.
    /// </summary>
    private static void AppendTyres(StringBuilder sb, IReadOnlyList<CornerSegment> segments,
        IReadOnlyList<List<LapTrace>> flyingBySession, IReadOnlyList<SessionSetupSheet> sheets, IReadOnlyList<string> names)
    {
        // For each segment, builds a per-session list of median slowest-point speed, null where a
        // session gave no metrics. It keeps segments where at least one session has a value and
        // picks the one with the highest average over the sessions present.
        var slowest = segments
            .Select(s => (segment: s, session: Enumerable.Range(0, flyingBySession.Count)
                .Select(i => { var m = flyingBySession[i].Select(l => CornerMetricsCalculator.Compute(l, s)).OfType<CornerLapMetrics>().Select(x => x.MinSpeedKmh).ToList(); return m.Count == 0 ? (double?)null : KartAnalysisBuilder.Median(m); }).ToList()))
            .Where(x => x.session.Any(v => v.HasValue))
            .DefaultIfEmpty()
            .MaxBy(x => x.session?.Where(v => v.HasValue).Average());
        // With no candidates DefaultIfEmpty supplies the default tuple, whose null segment ends the
        // section before anything is written.
        if (slowest.segment is null) return;

        // Per session, the value of an item named "Tyre set" (any case), or null, indexed like
        // sheets.
        var setSheets = sheets.Select(d => d.Items.FirstOrDefault(it => string.Equals(it.Name, "Tyre set", StringComparison.OrdinalIgnoreCase))?.Value).ToList();
        sb.AppendLine("TYRES THROUGH THE DAY (the logger cannot see the tyres; these are the signs it can see.");
        sb.AppendLine($"S{slowest.segment.Number} is the fastest corner - its slowest-point speed leans hardest on the rear and falls");
        sb.AppendLine("steadily as the tyres go off. Late pace = the second half of the session's flying laps, once the");
        sb.AppendLine("tyres are in. Revs/kmh creeping up on the same gearing = the rear slipping.");
        sb.AppendLine(setSheets.Any(t => t != null) ? "Tyre set as written for each session.)" : "No tyre set was written down, so assume one set all day unless the notes say otherwise.)");

        for (int i = 0; i < flyingBySession.Count; i++)
        {
            var laps = flyingBySession[i];
            if (laps.Count == 0) continue;
            var inOrder = laps.OrderBy(l => l.LapNumber).ToList();
            // At least one lap. Five flying laps give the last two, and a single lap gives itself.
            int half = Math.Max(1, inOrder.Count / 2);
            double later = inOrder.Skip(inOrder.Count - half).Average(l => l.LapTimeSeconds!.Value);
            double? revs = KartAnalysisBuilder.Engine(laps)?.RevsPerKmh;
            sb.AppendLine($"  {names[i],-16} S{slowest.segment.Number} slowest {slowest.session[i]:0.0} km/h, late pace {later:0.000}" +
                (revs is double r ? $", revs/kmh {r:0.0}" : "") +
                (setSheets[i] is { } t ? $", tyre set {t}" : ""));
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Speed at the start of the run to the lap's top speed, and the top speed itself,
    /// as medians over the flying laps: a session that comes onto the straight slower
    /// and still reaches the same top speed pulled harder.
    /// </summary>
    internal static (double FromKmh, double TopKmh)? Straight(IReadOnlyList<LapTrace> flying)
    {
        var fromList = new List<double>();
        var topList = new List<double>();
        foreach (var lap in flying)
        {
            // Sample speed multiplied by 3.6, i.e. m/s to km/h.
            var kmh = lap.Samples.Select(s => s.Speed * 3.6).ToList();
            int m = kmh.Count;
            // Laps with under 20 samples are skipped entirely, for both lists.
            if (m < 20) continue;
            // IndexOf finds the first sample at the maximum speed.
            int top = kmh.IndexOf(kmh.Max());
            double from = kmh[top];
            int i = top;
            for (int step = 1; step < m; step++)
            {
                // Walks backwards from the top-speed sample, wrapping from the lap's start to its
                // end, for at most one full lap.
                i = (i - 1 + m) % m;
                // Tracks the lowest speed behind the top and stops once speed climbs more than 3
                // km/h above it, i.e. after passing the corner exit. Going back from 120 through
                // 110, 95, 80, 78, 79, 82 gives 78, stopping at 82.
                if (kmh[i] < from) from = kmh[i];
                else if (kmh[i] > from + 3.0) break;
            }
            fromList.Add(from);
            topList.Add(kmh[top]);
        }
        // The two medians are taken independently, so the pair may not come from the same lap.
        // Null when no lap qualified.
        return fromList.Count == 0 ? null : (KartAnalysisBuilder.Median(fromList), KartAnalysisBuilder.Median(topList));
    }

    /// <summary>The driver's session notes, if there are any (what was changed, how it felt).</summary>
    private static string? SessionNotesLine(TracksideNote? note)
        => (note?.Changes + "\n" + note?.Feel).Split('\n').Select(l => l.Trim())
            .Where(l => l.StartsWith("Session notes:", StringComparison.OrdinalIgnoreCase))
            .Select(l => l["Session notes:".Length..].Trim()).FirstOrDefault(l => l.Length > 0);

    /// <summary>
    /// What was written about the motor or carb for a session: the session notes if
    /// there are any, otherwise the sheet's engine, motor or carb items.
    /// </summary>
    private static string? MotorOrCarb(SessionSetupSheet sheet, string? notesLine)
    {
        // A notes line wins outright, even when the sheet also has engine items.
        if (notesLine != null) return $"notes say \"{notesLine}\"";
        // Matches item names containing engine, motor or carb anywhere, ignoring case.
        var hit = sheet.Items.Where(it => it.Name.Contains("engine", StringComparison.OrdinalIgnoreCase)
            || it.Name.Contains("motor", StringComparison.OrdinalIgnoreCase)
            || it.Name.Contains("carb", StringComparison.OrdinalIgnoreCase)).ToList();
        if (hit.Count > 0) return $"sheet says {string.Join(", ", hit.Select(it => it.Name + " " + it.Value + (it.Source == SetupSource.CarriedForward ? " (carried from an earlier session)" : "")))} - may not be today's";
        return null;
    }

    /// <summary>
    /// A note's session name, trimmed, is used whenever its untrimmed length is positive. Otherwise
    /// the name is 1-based from the sorted position, e.g. index 0 gives "Session 1".
    /// </summary>
    public static string Name(DebriefSession session, int index)
        => session.Note?.SessionName is { Length: > 0 } n ? n.Trim() : $"Session {index + 1}";

    private static double Grip(IReadOnlyList<LapTrace> laps, IReadOnlyList<CornerSegment> segments)
    {
        // For each segment, takes the median cornering force over the laps that produced kart
        // stats. Segments with none are dropped before averaging.
        var perSegment = segments.Select(seg => laps.Select(l => KartAnalysisBuilder.Compute(l, seg))
            .OfType<KartCornerStats>().Select(s => s.CorneringG).ToList()).Where(values => values.Count > 0)
            .Select(values => KartAnalysisBuilder.Median(values)).ToList();
        // NaN rather than zero when no segment gave a value.
        return perSegment.Count == 0 ? double.NaN : perSegment.Average();
    }

    private static float? MedianPct(IEnumerable<float?> values)
    {
        // Null entries are dropped before the median. Values widen to double for
        // KartAnalysisBuilder.Median and narrow back to float.
        var present = values.Where(v => v.HasValue).Select(v => (double)v!.Value).ToList();
        return present.Count == 0 ? null : (float)KartAnalysisBuilder.Median(present);
    }

    private static double StdDev(IReadOnlyList<double> values)
    {
        // Fewer than two values give 0 instead of a spread.
        if (values.Count < 2) return 0;
        double mean = values.Average();
        // For 50.0 and 50.2 the mean is 50.1 and the squared deviations sum to 0.02. Divided by 2
        // that is 0.01, so the result is 0.1.
        return Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / values.Count);
    }

    private static void Indent(StringBuilder sb, string text, string prefix)
    {
        // Splits on newline only and strips a trailing carriage return, so text with CRLF line
        // endings also prints one line per note line.
        foreach (string line in text.Split('\n'))
            sb.AppendLine(prefix + line.TrimEnd('\r'));
    }
}
