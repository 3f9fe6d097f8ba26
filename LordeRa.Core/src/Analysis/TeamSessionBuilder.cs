/*
 * Turns several drivers' recordings of one session into a single plain-text report, section by
 * section, in one StringBuilder. Only drivers with at least one lap over the minimum are kept, and
 * they are ranked by best lap. Segments and lap length come once from the quickest driver's
 * fastest lap, and every later section uses them. The flying-lap dictionary and the timesIn
 * dictionary are both keyed by driver name, so each name must be unique (Names provides such
 * labels), and timesIn is filled by the corner section before the losses section reads it.
 */
using System.Text;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// What several drivers in the same car and the same session add up to, when their recordings are put
/// together: who was quickest in each corner, how much the rest lost there, who slowed for a corner and
/// who had speed left over, and what each kart is geared with.
/// <para>
/// The segments are cut from the single best lap anyone did, so everyone is measured against the same
/// landmarks.
/// </para>
/// </summary>
public static class TeamSessionBuilder
{
    /// <summary>
    /// Each driver's name. Where two drivers share a name (ignoring case), the time their run started is
    /// added, or their position in the list when that time is unknown.
    /// </summary>
    public static IReadOnlyList<string> Names(IReadOnlyList<LoadedSession> sessions)
    {
        // Labels come back in the same order as the sessions. For "Sam", "sam" and "Alex", where
        // the second "sam" has no start time, the result is "Sam (14:05)", "sam (2)" and "Alex":
        // each keeps its own casing, and the fallback number is the position counted from one.
        var raw = sessions.Select(SessionFiles.DriverName).ToList();
        return raw.Select((name, i) => raw.Count(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) <= 1
            ? name
            : $"{name} ({sessions[i].StartedAt?.ToString("HH:mm") ?? (i + 1).ToString()})").ToList();
    }

    public static string Build(IReadOnlyList<TeamEntry> entries, string? forDriver = null)
    {
        var sb = new StringBuilder();
        // A driver with no lap above the minimum is dropped from every section, not only from the
        // pace figures.
        var drivers = entries.Where(e => e.Session.Laps.Any(l => l.LapTimeSeconds is > KartAnalysisBuilder.MinLapSeconds))
            .ToList();
        // Nobody with a usable lap means no report at all, and callers get an empty string instead
        // of headings.
        if (drivers.Count == 0) return string.Empty;
        // Whether the karts are on MyChron decides much of the wording below.
        bool areKarts = drivers.All(e => e.Session.Source == SessionSource.MyChron);

        // These flying laps feed the pace line, the kart-by-kart figures, the corner medians and
        // the carrying-speed test. ToDictionary throws if two entries share a Name.
        var flying = drivers.ToDictionary(e => e.Name,
            e => KartAnalysisBuilder.Flying(e.Session.Laps.Where(l => l.LapTimeSeconds is > KartAnalysisBuilder.MinLapSeconds)));
        // A driver with no recorded best lap sorts last through float.MaxValue. OrderBy is stable,
        // so equal best laps keep the entries' given order.
        var order = drivers.OrderBy(e => e.Session.Stats.BestLapSeconds ?? float.MaxValue).ToList();

        // One outline for the whole team - the quickest driver's fastest lap - fitted once, before anything
        // below uses a metre.
        var quickest = order[0];
        // The outline lap is the minimum over this driver's laps above the minimum time, and
        // later lines read its LapTimeSeconds.Value.
        var outlineLap = quickest.Session.Laps
            .Where(l => l.LapTimeSeconds is > KartAnalysisBuilder.MinLapSeconds)
            .MinBy(l => l.LapTimeSeconds);
        var segments = TrackSegments.SegmentsFor(quickest.Session.Stats.TrackName, outlineLap);
        // A null length is allowed here: Pct then prints positions as percentages of the lap
        // instead of metres.
        double? lengthM = TrackGeometry.LapLengthMetres(outlineLap.Samples);

        // The same corner columns are labelled by what karts can show (speed only) or by pedal
        // events for cars.
        string slow = areKarts ? "slows at" : "brakes at";
        string full = areKarts ? "picks up" : "full throttle";

        if (areKarts)
        {
            sb.AppendLine("KART SESSION - recorded on MyChron loggers on real karts at a real track, not a sim.");
            sb.AppendLine("They measure GPS speed and position, engine revs and water temperature only: no brake,");
            sb.AppendLine("throttle, steering, gear, tyre or pressure sensor. Braking and cornering forces are");
            sb.AppendLine("worked out from the GPS speed. All recordings are timed from one line so corners line up.");
            sb.AppendLine();
        }
        // The driver count printed here is after the filter above, so sessions without a usable
        // lap are not counted.
        sb.AppendLine($"TEAM SESSION - {drivers.Count} drivers in the same run");
        sb.AppendLine($"  Track: {quickest.Session.Stats.TrackName ?? "unknown"}   Started: " +
                      string.Join(", ", order.Select(e =>
                          $"{e.Name} {e.Session.StartedAt?.ToString("ddd HH:mm") ?? "?"}")));
        sb.AppendLine($"  Segments are cut from the fastest lap anyone did ({quickest.Name}, {LapTimeFormatter.Format(outlineLap.LapTimeSeconds.Value)}).");
        if (forDriver != null)
            sb.AppendLine($"  THIS REPORT IS FOR {forDriver.ToUpperInvariant()} - write to them; the others are here to learn from.");
        sb.AppendLine();

        // ---------------- Run summary per driver ----------------
        foreach (var entry in order)
        {
            var s = entry.Session;
            var laps = s.Laps.Where(l => l.LapTimeSeconds is > KartAnalysisBuilder.MinLapSeconds).ToList();
            var flyingLaps = flying[entry.Name];
            sb.AppendLine($"{entry.Name.ToUpperInvariant()} - {s.Stats.CarName ?? "unknown"} ({s.FileName})");
            sb.AppendLine($"  Laps: {string.Join(" ", laps.Select(l => l.LapTimeSeconds.Value.ToString("0.00")))}");
            // The measures of a run that the best lap alone is not: the best three averaged, the typical
            // flying lap, and how much the flying laps vary, in seconds.
            if (flyingLaps.Count > 0)
            {
                // The best lap is taken over all usable laps, while the average, median and spread
                // use only the flying ones.
                float best = laps.Min(l => l.LapTimeSeconds!.Value);
                var times = flyingLaps.Select(l => (double)l.LapTimeSeconds!.Value).ToList();
                double mean = times.Average();
                // This is a population standard deviation (dividing by the count). For 60.0, 60.2
                // and 60.4 s the mean is 60.2 and the spread is sqrt(0.08 / 3) = 0.163 s.
                double spread = Math.Sqrt(times.Sum(t => (t - mean) * (t - mean)) / times.Count);
                // "Best three" averages the first three laps in the order Flying returns them, or
                // fewer when fewer exist.
                sb.AppendLine($"  Pace: best {LapTimeFormatter.Format(best)}, best three averaged " +
                              $"{flyingLaps.Take(3).Average(l => (double)l.LapTimeSeconds!.Value):0.000}, " +
                              $"typical {KartAnalysisBuilder.Median(times):0.000} ({flyingLaps.Count} laps within 2% of their best, varying by {spread:0.000}s)");
                // The laps more than 15% off the best, listed so the times above are not read as covering them.
                var slow2 = laps.Where(l => l.LapTimeSeconds.Value > best * 1.15).Select(l => l.LapNumber).ToList();
                // With a best of 50.00 s, any lap over 57.50 s is listed here by lap number.
                if (slow2.Count > 0)
                    sb.AppendLine("  Slow laps (formation, start, pit, traffic or an incident - the logger cannot tell which): " + string.Join(", ", slow2));
            }
            // Each setup line from SessionSetup is indented two spaces under the driver's heading.
            foreach (string line in SessionSetup.Describe(SessionSetup.For(s, entry.Note, null), null, areKarts))
                sb.AppendLine($"  {line}");

            // A missing note or a blank Changes text skips the heading as well as the body.
            if (!string.IsNullOrWhiteSpace(entry.Note?.Changes))
            {
                sb.AppendLine("  Changes / notes written down:");
                Indent(sb, entry.Note.Changes, "    ");
            }
            if (!string.IsNullOrWhiteSpace(entry.Note?.Feel))
            {
                sb.AppendLine("  How it felt / what was seen:");
                Indent(sb, entry.Note.Feel, "    ");
            }
            sb.AppendLine();
        }

        // ---------------- Gearing and cornering load, per kart (kart sessions only) ----------------
        if (areKarts)
        {
            sb.AppendLine("KART BY KART (each driver's three fastest laps: top speed and peak revs; revs per km/h goes up");
            sb.AppendLine("with a bigger rear sprocket; pull = how hard the kart gained speed at 60-70 and 80-90 km/h, in g -");
            sb.AppendLine("the same speed for everyone, so a difference in pull is the engine, not the driver)");
            sb.AppendLine("The second line per kart is the gearing, read where the kart is going straight, and what the");
            sb.AppendLine("back axle does through the corners. Revs per km/h above is measured over all the fast running,");
            sb.AppendLine("cornering included, so it reads a few per cent higher than the gearing is - compare the karts");
            sb.AppendLine("on the straight-line figure, not that one.");
            sb.AppendLine("The excursion is the rest of it. A kart's rear axle is solid, so in a corner the outside rear");
            sb.AppendLine("wheel - travelling further than the middle of the kart, where the GPS sits - drags the axle");
            sb.AppendLine("round faster than the ground speed accounts for. It grows the tighter the corner is taken and");
            sb.AppendLine("the further the inside rear lifts, and nothing here separates those two: a tighter line and a");
            sb.AppendLine("chassis that jacks more read the same. It is a real difference between two karts or two");
            sb.AppendLine("drivers, and a question for the track rather than an answer.");
            foreach (var entry in order)
            {
                // The kart figures use the flying laps only, so slow laps do not pull down top
                // speed or peak revs.
                var laps = flying[entry.Name];
                var e = KartAnalysisBuilder.Engine(laps);
                // When no engine figures can be read, the driver is left out of this section
                // entirely, gearing line included.
                if (e == null) continue;
                string water = entry.Session.WaterTempC is { } w ? $", water {w.Item1:0}-{w.Item2:0} C" : "";
                sb.AppendLine($"  {entry.Name,-18} top {e.TopSpeedKmh:0.0} km/h, peak {e.PeakRpm:0} rpm, revs/kmh {e.RevsPerKmh:0.0}, " +
                              $"revved out {e.RevvedOutSeconds:0.00}s, pull {Pull(60)} / {Pull(80)}{water}");
                // Sprocket counts come from the written setup sheet. The rolling-circumference
                // clause below appears only when Read returns a circumference.
                var (angled, cornered) = DriveTrain.GearingFromSheet(entry.Note?.Setup);
                var drive = DriveTrain.Read(laps, angled, cornered);
                if (drive != null)
                {
                    sb.AppendLine($"  {"",-18} gearing {drive.GearRevsPerKmh:0.0} revs/kmh going straight; " +
                                  $"axle runs {drive.CorneringExcursionPct:0.0}% ahead of the ground through hard corners" +
                                  (drive.RollingCircumferenceM is double ring ? $"; sheet says {angled}/{cornered}, which puts the rear tyre at {ring:0.000} m round" +
                                      (drive.Doubtful ? " - AND THAT IS NOT A KART TYRE, so the sprockets written down are not the ones that were on it" : "") : ""));
                    sb.AppendLine($"  {"",-18} by cornering load: {string.Join(", ", drive.Bands.Select(b =>
                        $"{b.FromG:0.0}-{b.ToG:0.0} g {b.ExcursionPct:+0.0;-0.0}%"))}");
                }

                // The pull measured from the given speed, or "--" where there was none.
                string Pull(int from)
                {
                    // A missing band gives the default tuple, whose Item2 of zero prints "--".
                    // Item1 is the starting speed in km/h, so Pull(60) reads the 60-70 band.
                    var band = e.Pull.FirstOrDefault(p => p.Item1 == from);
                    return band.Item2 <= 0 ? "--" : $"{band.Item3:0.00}";
                }
            }
            sb.AppendLine();
        }
        else
        {
            // Circuit sessions: the cars really are different, so their setups are worth reading out in full.
            var quickSetup = CarSetupValues.Parse(quickest.Session.CarSetupYaml);
            sb.AppendLine($"CAR SETUPS AGAINST THE QUICKEST DRIVER'S ({quickest.Name}) - read from each file");
            foreach (var e in order.Skip(1))
            {
                // These are as recorded in the files, so they are comparable file to file, not a claim about
                // what a driver should change.
                var changes = CarSetupValues.Diff(quickSetup, CarSetupValues.Parse(e.Session.CarSetupYaml));
                // At most twenty differences are printed per driver. With 27, the first twenty are
                // shown followed by "(+7 more)".
                sb.AppendLine(changes.Count == 0
                    ? $"  {e.Name}: same setup"
                    : $"  {e.Name}: " + string.Join("; ", changes.Take(20).Select(c => $"{Short(c.Path)} {c.Before} -> {c.After}")) +
                      (changes.Count > 20 ? $" (+{changes.Count - 20} more)" : ""));
            }
            sb.AppendLine();
        }

        // When the outline yields no segments, the report ends after the summaries and the kart or
        // setup section.
        if (segments.Count == 0) return sb.ToString();

        // ---------------- Corner by corner ----------------
        var timesIn = order.ToDictionary(e => e.Name, _ => new List<(int corner, double loss)>());
        // This holds one entry per segment that had data: the lowest single segment time by
        // anyone, and whose it was.
        var optimal = new List<(int corner, double best, string whose)>();

        sb.AppendLine("CORNER BY CORNER (each driver's typical flying lap: segment time, loss to the quickest typical");
        sb.AppendLine(areKarts
            ? "time there, speed at the slowest point, where they start slowing and pick up again - metres from the line)"
            : "time there, speed at the slowest point, where they brake and go back to full throttle - metres from the line)");
        if (areKarts)
        {
            sb.AppendLine("Each driver then gets how they took it: speed in and speed out, how hard and for how long they");
            sb.AppendLine("slowed, the sideways force, how fast the kart was turning, and how long it spent near the");
            sb.AppendLine("slowest point - a long time there is a corner being driven in two bites rather than one arc.");
            sb.AppendLine("The sideways force comes from how tightly the GPS path curved at that speed, so it says what");
            sb.AppendLine("the kart did and not what the tyres did: a kart gripping and a kart sliding at the same force");
            sb.AppendLine("look identical here. Treat it as how hard the corner was taken, not as how close to the limit.");
        }
        foreach (var segment in segments)
        {
            sb.AppendLine($"  S{segment.Number} ({Pct(segment.StartPct)} - {Pct(segment.EndPct)})");
            var overall = new List<(TeamEntry car, double seg, double best, double minKmh, float? brake, float? throttle, KartCornerStats? how)>();
            foreach (var car in order)
            {
                // Compute can give something other than a CornerLapMetrics, and OfType drops it.
                // Only laps measured in this segment count toward the medians.
                var metrics = flying[car.Name].Select(l => CornerMetricsCalculator.Compute(l, segment)).OfType<CornerLapMetrics>().ToList();
                if (metrics.Count == 0) continue;
                overall.Add((car,
                    KartAnalysisBuilder.Median(metrics.Select(m => (double)m.SegmentSeconds)),
                    metrics.Min(m => m.SegmentSeconds),
                    KartAnalysisBuilder.Median(metrics.Select(m => m.MinSpeedKmh)),
                    MedianPct(metrics.Select(m => m.BrakingPointPct)),
                    MedianPct(metrics.Select(m => m.ThrottleCommitPct)),
                    areKarts ? KartAnalysisBuilder.Typical(flying[car.Name], segment) : null));
            }
            if (overall.Count == 0) continue;
            // Two different minima are taken. The lowest median ranks the drivers, while the
            // lowest single time feeds the optimal lap. With medians A 5.20 and B 5.10, and single
            // bests A 5.02 and B 5.05, B is marked quickest here but A is credited with 5.02.
            double all = overall.Min(r => r.seg);
            var best = overall.MinBy(r => r.best);
            optimal.Add((segment.Number, best.best, best.car.Name));

            foreach (var r in overall.OrderBy(r => r.seg))
            {
                timesIn[r.car.Name].Add((segment.Number, r.seg - all));
                // Exact equality marks the quickest, so drivers with identical medians are all
                // marked.
                string lost = r.seg == all ? "  <- quickest here" : $"  (+{r.seg - all:0.000})";
                sb.AppendLine($"    {r.car.Name,-18} {r.seg:0.000}s{lost}  slowest {r.minKmh:0.0} km/h  {slow} " +
                              $"{Pct(r.brake)}  {full} {Pct(r.throttle)}  (best {r.best:0.000})");
                // Only kart sessions carry these per-corner figures, because for cars the value
                // passed is null.
                if (r.how is {} w)
                    sb.AppendLine($"    {"",-18} in {w.EntryKmh:0.0}, out {w.ExitKmh:0.0} km/h; " +
                                  $"slowing {w.BrakingG:0.00} g for {w.SlowingSeconds:0.00} s; side {w.CorneringG:0.00} g; " +
                                  $"turning {w.TurnRateDegS:0} deg/s; {w.NearSlowestSeconds:0.00} s near the slowest point");
            }
        }
        sb.AppendLine();

        // ---------------- Team optimal lap ----------------
        sb.AppendLine("TEAM OPTIMAL LAP (the quickest time through each segment by anyone, and who)");
        // Segments are listed in the order they were processed, skipping any where nobody had
        // data.
        sb.AppendLine("  " + string.Join(", ", optimal.Select(o => $"S{o.corner} {o.best:0.000} {o.whose}")));
        // The sum covers only the segments in the optimal list, so a segment with no data shortens
        // the total.
        sb.AppendLine($"  Adds up to {LapTimeFormatter.Format((float)optimal.Sum(o => o.best))} - the fastest real lap was " +
                      $"{LapTimeFormatter.Format(outlineLap.LapTimeSeconds.Value)} ({quickest.Name})");
        sb.AppendLine();

        // ---------------- Where each driver loses ----------------
        sb.AppendLine("WHERE EACH DRIVER LOSES MOST (typical time lost to the quickest typical in each segment, biggest first)");
        foreach (var entry in order)
        {
            // Losses below 0.0005 s would print as +0.000 and are dropped from the top three. The
            // total still sums every loss. Losses of 0.30, 0.12, 0.05 and 0.0002 list three
            // segments, with a total of +0.470.
            var lost = timesIn[entry.Name].Where(l => l.loss > 0.0005).OrderByDescending(l => l.loss).Take(3).ToList();
            sb.AppendLine(lost.Count == 0
                ? $"  {entry.Name}: quickest in every segment"
                : $"  {entry.Name}: " + string.Join(", ", lost.Select(w => $"S{w.corner} +{w.loss:0.000}")) +
                  $" (total over the lap +{timesIn[entry.Name].Sum(l => l.loss):0.000})");
        }
        sb.AppendLine();

        // ---------------- Carrying speed ----------------
        // Per driver, from their own flying laps: whether the laps with more speed at the slowest point were
        // the quicker ones through the segment.
        sb.AppendLine("CARRYING SPEED (per driver per segment: 'yes' = across their flying laps, the ones with more");
        // These lines describe the test that CarryingSpeedIn carries out, so the wording must
        // follow it if that changes.
        sb.AppendLine("speed at the slowest point were clearly quicker through the segment over 6+ laps - that driver");
        sb.AppendLine("is slowing more than the corner needs there)");
        foreach (var segment in segments)
        {
            var parts = new List<string>();
            foreach (var car in order)
            {
                // A null result, such as a segment this driver never got through on a flying lap,
                // leaves the driver out of that segment's line.
                var c = KartAnalysisBuilder.CarryingSpeedIn(flying[car.Name], segment);
                if (c == null) continue;
                // "Too few laps" is printed only when the more-speed result is false and fewer
                // than six laps were compared. A true result prints "yes" whatever the lap count.
                parts.Add($"{car.Name} {(c.MoreSpeedWasQuicker ? "yes" : c.Laps >= 6 ? "no" : "too few laps")} " +
                          $"(typical {c.TypicalKmh:0.0}, their quickest-through {c.QuickestThroughKmh:0.0})");
            }
            // A segment where no driver produced a result is left out instead of printing an empty
            // line.
            if (parts.Count > 0) sb.AppendLine($"  S{segment.Number}: {string.Join("; ", parts)}");
        }
        sb.AppendLine();

        return sb.ToString();

        // A fraction of the way round, turned into metres where the outline has a length, and a percentage
        // where it does not.
        string Pct(float? fraction)
        {
            // With a fraction of 0.25 and a 1200 m outline this gives "300m", and without a length
            // it gives "25.0%". A missing fraction prints "--".
            if (fraction is not float f) return "--";
            return lengthM is double len ? $"{f * len:0}m" : $"{f * 100f:0.0}%";
        }
    }

    /// <summary>The median of the values that are present, or null when none are.</summary>
    private static float? MedianPct(IEnumerable<float?> values)
    {
        // Laps with no braking or throttle point are dropped before the median, so one lap without
        // a value does not blank the column.
        var present = values.Where(v => v.HasValue).Select(v => (double)v!.Value).ToList();
        return present.Count == 0 ? null : (float)KartAnalysisBuilder.Median(present);
    }

    /// <summary>A setup path without its leading "CarSetup" element, which is the same heading for every
    /// line.</summary>
    private static string Short(string path)
    {
        // "CarSetup / Chassis / Ride height" becomes "Chassis / Ride height". A single-element
        // path, or one whose first element differs, is returned unchanged.
        var parts = path.Split(" / ");
        return parts.Length <= 1 || !parts[0].Equals("CarSetup", StringComparison.OrdinalIgnoreCase)
            ? path
            : string.Join(" / ", parts.Skip(1));
    }

    private static void Indent(StringBuilder sb, string text, string prefix)
    {
        // Splitting on '\n' and trimming '\r' handles both line-ending styles. Blank lines in a
        // note are kept as a prefix-only line.
        foreach (var line in text.Split('\n')) sb.AppendLine(prefix + line.TrimEnd('\r'));
    }
}
