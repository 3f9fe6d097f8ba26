/*
 * Turns a session's lap traces into a plain-text kart report built up in one StringBuilder. Build
 * picks the corner segments for the target lap and splits the comparison laps into two groups with
 * LapLabels.IsComparison. It keeps only each group's flying laps, then appends the corner-detail,
 * carrying-speed and engine sections, followed by a note on the logger's channels. Compute works
 * out one lap's figures for one segment from per-sample speed, acceleration and yaw rate. Typical,
 * AppendCarryingSpeed and CarryingSpeedIn run Compute over many laps and reduce the results with
 * Median and Pearson. Sample speeds are turned from m/s into km/h by multiplying by 3.6, and
 * accelerations into g by dividing by G.
 */
using System.Text;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Kart telemetry has no pedals or steering wheel, so the cornering analysis is built from GPS
/// speed rather than from driver inputs. Speeds read the same either way: a kart arrives at a
/// slow corner faster than it leaves it, slows in it, and speeds up out of it.
/// </summary>
public static class KartAnalysisBuilder
{
    /// <summary>
    /// Converts sample accelerations in m/s² to g, and scales the g thresholds used when filtering
    /// samples, such as 0.03 * G and 0.05 * G.
    /// </summary>
    private const double G = 9.81;
    /// <summary>
    /// Converts the sample yaw rate from radians per second to degrees per second for the 'Turn'
    /// column.
    /// </summary>
    private const double RadiansToDegrees = 180.0 / Math.PI;

    // "Flying laps" for engine and carrying-speed work: laps a tenth or so off the best tend to
    // include a slow corner, a mis-shift or a crash, so the typical values are taken over laps
    // with a lap time within 2% of the best.
    private const double FlyingLapMargin = 1.02;

    /// <summary>A lap shorter than this is a pass through the timing line, not a lap.</summary>
    public const float MinLapSeconds = 10f;

    // A strong negative link between slowest-point speed and time through the segment is the
    // over-braking story: a lap that carried more speed went through quicker.
    private const double StrongLink = -0.5;
    /// <summary>
    /// With fewer laps than this, the link value is still printed but no verdict is drawn from it.
    /// </summary>
    private const int MinLapsForLink = 6;

    /// <summary>
    /// Sections come out in a fixed order: corner detail, carrying speed, engine, then logger
    /// channels. The two corner sections are skipped when the track has no segments, but the engine
    /// section is still written.
    /// </summary>
    public static string Build(LoadedSession session, LapTrace target,
        IReadOnlyList<LapTrace> comparisonLaps, LoadedSession? comparisonSession = null)
    {
        StringBuilder sb = new();

        IReadOnlyList<CornerSegment> segments = TrackSegments.SegmentsFor(session.Stats.TrackName, target);

        List<LapTrace> flyingA = Flying(comparisonLaps.Where(l => !LapLabels.IsComparison(l.LapNumber)));
        List<LapTrace> flyingB = Flying(comparisonLaps.Where(l => LapLabels.IsComparison(l.LapNumber)));
        // Session B figures appear only when the comparison session is a MyChron one and it has at
        // least one timed flying lap; otherwise its laps are left out entirely.
        bool twoSessions = comparisonSession?.Source == SessionSource.MyChron && flyingB.Count > 0;

        if (segments.Count > 0)
        {
            // Passing null for B makes the corner table print a single 'typical' row per segment
            // instead of 'typical A' and 'typical B'.
            AppendCornerDetail(sb, segments, target, flyingA, twoSessions ? flyingB : null);
            AppendCarryingSpeed(sb, segments, flyingA, twoSessions ? "SESSION A " : "");
            if (twoSessions)
                AppendCarryingSpeed(sb, segments, flyingB, "SESSION B ");
        }

        AppendEngine(sb, flyingA, session, twoSessions ? "SESSION A ENGINE AND GEARING" : "ENGINE AND GEARING");
        if (twoSessions)
            AppendEngine(sb, flyingB, comparisonSession!, "SESSION B ENGINE AND GEARING");

        // Returns null when there is nothing beyond revs and temperatures to list, so no empty
        // block or blank line is written.
        string? channels = LoggerChannelsNote(session);
        if (channels != null)
        {
            sb.AppendLine(channels);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// The logger's own temperature sensor, reduced to a line for the logger tab. It reads high in
    /// direct sun, so it is a rough guide only.
    /// </summary>
    public static string? LoggerTemperature(LoadedSession session)
    {
        // Only a channel that is both named exactly "Logger Temperature" and decoded is used; any
        // other case leaves ch null.
        LoggerChannel? ch = session.LoggerChannels?.FirstOrDefault(c => c.Name == "Logger Temperature" && c.Decoded);
        // Returns null when the channel is missing or either its Min or Max is null, so a
        // half-known range is never printed.
        if (ch?.Min is not float min || ch.Max is not float max) return null;
        return $"Logger temperature: {min:0}-{max:0} C (the logger's own temperature - a rough guide to the air temperature, reads high in direct sun)";
    }

    /// <summary>
    /// A block for the corner-analysis file listing the logger channels beyond revs and water
    /// temperature. Channels that hold a reading but have not been decoded are listed as such only,
    /// so a guess at their scale never reaches an analysis file.
    /// </summary>
    public static string? LoggerChannelsNote(LoadedSession session)
    {
        if (session.LoggerChannels is not { } all) return null;
        // These channels are reported elsewhere (engine section or logger tab), so they are
        // excluded here to avoid listing them twice.
        string[] shown = ["RPM", "Water Temp", "Logger Temperature"];
        // Only fitted channels are listed; undecoded ones carry their name alone, with no range.
        List<string> undecoded = all
            .Where(c => c.Fitted && !c.Decoded && !shown.Contains(c.Name))
            .Select(c => c.Name).ToList();
        // Decoded ranges use the "0.#" format, so a minimum of 12.34 prints as 12.3.
        List<string> decoded = all
            .Where(c => c.Fitted && c.Decoded && !shown.Contains(c.Name))
            .Select(c => $"{c.Name} {c.Min:0.#}-{c.Max:0.#}").ToList();
        if (undecoded.Count == 0 && decoded.Count == 0) return null;
        StringBuilder sb = new("LOGGER CHANNELS (beyond revs and temperatures)");
        if (decoded.Count > 0)
            sb.Append($"\n  Also recorded: {string.Join(", ", decoded)}");
        if (undecoded.Count > 0)
            sb.Append($"\n  Recorded but not yet decoded - listed only, do not use: {string.Join(", ", undecoded)}");
        return sb.ToString();
    }

    /// <summary>
    /// Works the kart's cornering out from GPS speed alone. Returns null when the lap does not
    /// cover the whole segment.
    /// </summary>
    public static KartCornerStats? Compute(LapTrace lap, CornerSegment segment)
    {
        // Reuse the existing corner metrics for the time through the segment.
        CornerLapMetrics? baseLine = CornerMetricsCalculator.Compute(lap, segment);
        // A null baseline means the lap cannot give a segment time, so no kart figures are
        // produced either.
        if (baseLine == null) return null;

        List<LapSample> samples = lap.Samples;
        // 'from' is the first sample at or past the segment start. 'to' is an exclusive end: the
        // first sample at or past the segment end, or the sample count when the lap never reaches
        // it.
        int from = IndexAtOrAfter(samples, segment.StartPct);
        int to = Math.Min(IndexAtOrAfter(samples, segment.EndPct), samples.Count);
        // Fewer than five samples inside the segment is too few to separate entry, apex and exit.
        if (to - from < 5) return null;

        // Slowest point of the segment, and the fastest point before it (where the slowing began).
        int apex = from;
        // The strict comparison keeps the first sample of equal lowest speed as the apex.
        for (int i = from; i < to; i++)
            if (samples[i].Speed < samples[apex].Speed) apex = i;
        // An apex on the first sample means the kart never slowed inside the segment. An apex on
        // the last sample means it never picked up speed again. Either case is rejected, so entry,
        // apex and exit are always different samples.
        if (apex == from || apex >= to - 1) return null;

        // Entry is the fastest sample before the apex, keeping the first one on ties; this is
        // where the slowing is taken to begin.
        int entry = from;
        for (int i = from; i < apex; i++)
            if (samples[i].Speed > samples[entry].Speed) entry = i;

        // Starting from 0 and keeping the minimum means that if no sample between entry and apex
        // was slowing, BrakingG comes out as 0 rather than negative.
        double brakingG = 0;
        for (int i = entry; i <= apex; i++)
            brakingG = Math.Min(brakingG, samples[i].LongAccel);

        double corneringG = 0, turnRate = 0, slowSeconds = 0;
        // A sample counts as near the slowest speed when it is within 5 km/h of the apex speed.
        // For example, an apex of 13.9 m/s is 50.04 km/h, giving a threshold of 55.04 km/h.
        double threshold = samples[apex].Speed * 3.6 + 5;
        for (int i = from; i < to; i++)
        {
            corneringG = Math.Max(corneringG, Math.Abs(samples[i].LatAccel));
            turnRate = Math.Max(turnRate, Math.Abs(samples[i].YawRate));
            // Peak side force and turn rate include the first sample, but time needs a previous
            // sample, so the first sample adds no waiting time.
            if (i <= from) continue;
            double kmh = samples[i].Speed * 3.6;
            // Each sample interval is credited by the speed at its ending sample.
            if (kmh < threshold)
                slowSeconds += samples[i].ElapsedSeconds - samples[i - 1].ElapsedSeconds;
        }

        // Exit is the last sample inside the segment. ApexRpm is null when the apex sample has no
        // positive revs, which is what AppendRow shows as "--".
        return new KartCornerStats(
            LapNumber: lap.LapNumber,
            SegmentSeconds: baseLine.SegmentSeconds,
            EntryKmh: samples[entry].Speed * 3.6,
            ApexKmh: samples[apex].Speed * 3.6,
            BrakingG: -brakingG / G,
            SlowingSeconds: samples[apex].ElapsedSeconds - samples[entry].ElapsedSeconds,
            CorneringG: corneringG / G,
            TurnRateDegS: turnRate * RadiansToDegrees,
            NearSlowestSeconds: slowSeconds,
            ExitKmh: samples[to - 1].Speed * 3.6,
            ApexRpm: samples[apex].Rpm > 0 ? samples[apex].Rpm : null
        );
    }

    /// <summary>
    /// Laps without a lap time are dropped first. The cutoff is best × 1.02, so a best of 50.0 s
    /// keeps laps up to 51.0 s. The list is sorted fastest first, which Engine relies on when it
    /// takes the first three laps.
    /// </summary>
    internal static List<LapTrace> Flying(IEnumerable<LapTrace> laps)
    {
        List<LapTrace> all = laps.Where(l => l.LapTimeSeconds != null).ToList();
        // With no timed laps, the empty list is returned; Min would throw on it.
        if (all.Count == 0) return all;
        float best = all.Min(l => l.LapTimeSeconds!.Value);
        return all.Where(l => l.LapTimeSeconds!.Value <= best * FlyingLapMargin)
                  .OrderBy(l => l.LapTimeSeconds).ToList();
    }

    /// <summary>
    /// Writes up to three rows per segment. The target row is left out when Compute rejects the
    /// target lap, and a typical row is left out when no flying lap gives figures.
    /// </summary>
    private static void AppendCornerDetail(StringBuilder sb, IReadOnlyList<CornerSegment> segments,
        LapTrace target, IReadOnlyList<LapTrace> flyingA, IReadOnlyList<LapTrace>? flyingB)
    {
        sb.AppendLine("KART CORNER DETAIL (worked out from GPS speed - there is no brake, throttle or steering");
        sb.AppendLine("sensor on a kart logger. Speeds in km/h: 'In' = fastest point before the corner, where");
        sb.AppendLine("the slowing starts; 'Slowest' = slowest point; 'Out' = leaving the segment. 'Slow g' =");
        sb.AppendLine("hardest slowing; 'Slow s' = seconds from 'In' down to 'Slowest'; 'Side g' = hardest");
        sb.AppendLine("cornering force; 'Turn' = fastest the kart turned, degrees per second; 'Waiting' =");
        sb.AppendLine("seconds spent within 5 km/h of the slowest speed - long means the kart was being waited");
        sb.AppendLine("on to turn; 'Revs' = engine revs at the slowest point. Forces are good to a few");
        sb.AppendLine("hundredths of a g - smaller differences than that are noise. 'Typical' rows are the");
        sb.AppendLine("middle value across the flying laps, so one odd lap does not skew them.)");
        sb.AppendLine();
        // The column widths here must match the format widths in AppendRow, or the rows will not
        // line up under the header.
        sb.AppendLine($"  {"Seg",-4} {"Lap",-9} {"Time",6} {"In",6} {"Slowest",8} {"Out",6} {"Slow g",7} {"Slow s",7} {"Side g",7} {"Turn",6} {"Waiting",8} {"Revs",6}");

        foreach (CornerSegment segment in segments)
        {
            KartCornerStats? target_ = Compute(target, segment);
            if (target_ != null)
                AppendRow(sb, $"S{segment.Number}", LapLabels.Format(target.LapNumber) + "*", target_);

            KartCornerStats? medianA = Typical(flyingA, segment);
            if (medianA != null) AppendRow(sb, "", flyingB == null ? "typical" : "typical A", medianA);

            if (flyingB != null)
            {
                KartCornerStats? medianB = Typical(flyingB, segment);
                if (medianB != null) AppendRow(sb, "", "typical B", medianB);
            }
        }

        sb.AppendLine("  (* = target lap)");
        sb.AppendLine();
    }

    private static void AppendRow(StringBuilder sb, string segment, string label, KartCornerStats s)
    {
        // "--" marks a lap or median with no rev reading at the apex.
        string revs = s.ApexRpm is double rv ? $"{rv:0}" : "--";
        sb.AppendLine($"  {segment,-4} {label,-9} {s.SegmentSeconds,6:0.000} {s.EntryKmh,6:0.0} {s.ApexKmh,8:0.0} {s.ExitKmh,6:0.0} {s.BrakingG,7:0.00} {s.SlowingSeconds,7:0.00} {s.CorneringG,7:0.00} {s.TurnRateDegS,6:0} {s.NearSlowestSeconds,8:0.00} {revs,6}");
    }

    /// <summary>
    /// Each field is the median taken on its own, so the row can mix values from different laps.
    /// For example, apex speeds of 50, 52 and 55 give 52. LapNumber is 0, and the revs median uses
    /// only the laps that had revs.
    /// </summary>
    public static KartCornerStats? Typical(IReadOnlyList<LapTrace> laps, CornerSegment segment)
    {
        List<KartCornerStats> all = laps.Select(l => Compute(l, segment)).OfType<KartCornerStats>().ToList();
        if (all.Count == 0) return null;
        List<double> revs = all.Where(s => s.ApexRpm != null).Select(s => s.ApexRpm!.Value).ToList();
        return new KartCornerStats(
            0,
            (float)Median(all.Select(s => s.SegmentSeconds)),
            Median(all.Select(s => s.EntryKmh)),
            Median(all.Select(s => s.ApexKmh)),
            Median(all.Select(s => s.BrakingG)),
            Median(all.Select(s => s.SlowingSeconds)),
            Median(all.Select(s => s.CorneringG)),
            Median(all.Select(s => s.TurnRateDegS)),
            Median(all.Select(s => s.NearSlowestSeconds)),
            Median(all.Select(s => s.ExitKmh)),
            revs.Count > 0 ? Median(revs) : null);
    }

    private static void AppendCarryingSpeed(StringBuilder sb, IReadOnlyList<CornerSegment> segments, IReadOnlyList<LapTrace> flying, string prefix)
    {
        // Fewer than three flying laps gives too little spread to compare, so the whole section is
        // omitted, heading included.
        if (flying.Count < 3) return;

        sb.AppendLine($"{prefix}CARRYING SPEED (over-slowing check, {flying.Count} flying laps within {(FlyingLapMargin - 1) * 100:0}% of the best).");
        sb.AppendLine("For each segment: the slowest-point speeds he drove, and whether the laps with more speed");
        sb.AppendLine("there got through the segment quicker. 'Link' runs from -1 to +1: -0.5 or lower means");
        sb.AppendLine($"clearly yes (only claimed with {MinLapsForLink}+ laps), near 0 means speed there was not what decided the");
        sb.AppendLine("time. Where the link is strong, the laps below his quickest-through speed were slowing more");
        sb.AppendLine("than the corner needed - over-braking, in effect, even with no brake sensor to show it.");

        foreach (CornerSegment segment in segments)
        {
            List<KartCornerStats> stats = flying.Select(l => Compute(l, segment)).OfType<KartCornerStats>().ToList();
            // A segment is skipped when fewer than three laps give figures for it, even if enough
            // flying laps exist.
            if (stats.Count < 3) continue;

            List<double> apexes = stats.Select(s => s.ApexKmh).ToList();
            List<double> times = stats.Select(s => (double)s.SegmentSeconds).ToList();
            // The correlation pairs each lap's apex speed with its segment time. It is null when
            // every apex speed or every time is identical.
            double? link = Pearson(apexes, times);
            KartCornerStats quickest = stats.MinBy(s => s.SegmentSeconds)!;
            double typical = Median(apexes);
            // Counts laps more than 1 km/h slower at the apex than the lap quickest through the
            // segment. With a quickest apex of 52.0, only laps below 51.0 count.
            int slower = stats.Count(s => s.ApexKmh < quickest.ApexKmh - 1);

            // A verdict needs at least six laps. A link of -0.5 or lower reads as "WAS quicker",
            // +0.5 or higher as "NOT quicker", and anything between prints no verdict.
            string verdict = link is double l && stats.Count >= MinLapsForLink
                ? l <= StrongLink ? "  -> more speed here WAS quicker"
                : l >= -StrongLink ? "  -> more speed here was NOT quicker (overdriving it costs time)"
                : ""
                : "";

            // The format always shows a sign, for example +0.42 or -0.61.
            string linkText = link is double lv ? $"{lv:+0.00;-0.00}" : "n/a";
            sb.AppendLine($"  S{segment.Number}: slowest point {apexes.Min():0.0}-{apexes.Max():0.0} km/h, typical {typical:0.0}; "
                + $"quickest through at {quickest.ApexKmh:0.0} km/h (lap {LapLabels.Format(quickest.LapNumber)}); "
                + $"{slower} of {stats.Count} laps over 1 km/h slower than that; time spread {times.Max() - times.Min():0.000}s; "
                + $"link {linkText}{verdict}");
        }

        sb.AppendLine();
    }

    private static void AppendEngine(StringBuilder sb, IReadOnlyList<LapTrace> flying, LoadedSession session, string heading)
    {
        EngineSignature? engine = Engine(flying);
        // With no flying laps, nothing is written, including the water and logger temperature
        // lines that would otherwise close this section.
        if (engine is null) return;
        // Math.Min(3, ...) mirrors Engine's Take(3), so the heading states how many laps the top
        // speed and peak revs came from.
        sb.AppendLine($"{heading} ({Math.Min(3, flying.Count)} fastest laps; pull = how hard the kart was gaining speed, in g)");
        sb.AppendLine($"  Top speed: {engine.TopSpeedKmh:0.0} km/h");
        if (engine.PeakRpm is double peak)
        {
            sb.AppendLine($"  Peak revs: {peak:0} rpm");
            sb.AppendLine($"  Time per lap within 200 rpm of peak revs and no longer gaining speed: {engine.RevvedOutSeconds:0.00}s");
            if (engine.RevsPerKmh is double rk)
                sb.AppendLine($"  Revs per km/h when accelerating above 80 km/h: {rk:0.0} (goes up with a bigger rear sprocket)");
            sb.AppendLine($"  Lowest revs in a lap (at the slowest corner): typical {engine.LowestRpm:0} rpm");
        }
        if (engine.Pull.Count > 0)
            sb.AppendLine($"  Pull by speed (km/h g): {string.Join(", ", engine.Pull.Select(p => $"{p.From}-{p.To} {p.Pull:0.00}"))}");
        DriveSignature? drive = DriveTrain.Read(flying);
        // The gearing and axle lines are written only when DriveTrain.Read returns a result for
        // these laps.
        if (drive is not null)
        {
            sb.AppendLine($"  Gearing going straight: {drive.GearRevsPerKmh:0.0} revs/kmh - this is the gearing. The");
            sb.AppendLine("    revs/kmh above takes in the corners too, where the axle runs ahead of the ground speed,");
            sb.AppendLine("    so it reads a few per cent higher than the sprockets fitted.");
            sb.AppendLine($"  Through hard corners the axle runs {drive.CorneringExcursionPct:0.0}% ahead of the ground: the");
            sb.AppendLine("    outside rear wheel travels further than the middle of the kart, and the axle is solid.");
            sb.AppendLine("    Bigger means a tighter line or more inside-wheel lift; this cannot say which.");
            sb.AppendLine("    By cornering load: " + string.Join(", ",
                drive.Bands.Select(b => $"{b.FromG:0.0}-{b.ToG:0.0} g {b.ExcursionPct:+0.0;-0.0}%")));
        }
        if (session.WaterTempC is { } water)
            sb.AppendLine($"  Water temperature: {water.Item1:0}-{water.Item2:0} C");
        string? loggerTemp = LoggerTemperature(session);
        if (loggerTemp != null)
            sb.AppendLine($"  {loggerTemp}");
        sb.AppendLine();
    }

    /// <summary>
    /// Top speed and peak revs come from the three fastest laps, because Flying sorted them. Revs
    /// per km/h, lowest revs and pull use every flying lap.
    /// </summary>
    public static EngineSignature? Engine(IReadOnlyList<LapTrace> flying)
    {
        if (flying.Count == 0) return null;
        List<LapTrace> laps = flying.Take(3).ToList();

        double topSpeed = Median(laps.Select(l => l.Samples.Max(s => s.Speed) * 3.6));
        double? peakRpm = null, revvedOut = null, revsPerKmh = null, lowestRpm = null;
        // The rev figures stay null when no sample in the three fastest laps has positive revs.
        if (laps.Any(l => l.Samples.Any(s => s.Rpm > 0)))
        {
            peakRpm = Median(laps.Select(l => l.Samples.Max(s => (double)s.Rpm)));
            // Revs are counted as 'revved out' within 200 rpm of the median peak while
            // accelerating at under 0.03 g. A peak of 14200 counts samples at 14000 rpm and above.
            revvedOut = Median(laps.Select(l => SecondsWhere(l, s => s.Rpm >= peakRpm.Value - 200 && s.LongAccel < 0.03 * G)));
            // Only samples above 80 km/h that are clearly gaining speed are used. For example,
            // 12000 rpm at 100 km/h gives a ratio of 120.
            List<double> ratios = flying.SelectMany(l => l.Samples)
                .Where(s => s.Speed * 3.6 > 80 && s.LongAccel > 0.05 * G && s.Rpm > 0)
                .Select(s => (double)s.Rpm / (s.Speed * 3.6)).ToList();
            revsPerKmh = ratios.Count > 0 ? Median(ratios) : null;
            // Each lap's lowest revs ignore zero readings, and the median is taken across laps.
            lowestRpm = Median(flying.Select(l => (double)l.Samples.Where(s => s.Rpm > 0).Min(s => s.Rpm)));
        }

        List<(int From, int To, double Pull)> pull = [];
        // Laps with no samples count as 0, so the top of the curve comes from the fastest sample
        // in any flying lap.
        double topOfCurve = flying.Max(l => l.Samples.Count != 0 ? l.Samples.Max(s => s.Speed) : 0f) * 3.6;
        // Bands start at 40 km/h in 10 km/h steps, and the last band is clipped at the rounded-up
        // top speed. A top speed of 97.3 makes the last band 90-98.
        for (int from = 40; from < topOfCurve; from += 10)
        {
            int to = from + 10;
            List<double> band = flying.SelectMany(l => l.Samples)
                .Where(s => s.Speed * 3.6 >= from && s.Speed * 3.6 < to && s.LongAccel > 0.05 * G)
                .Select(s => s.LongAccel / G).ToList();
            // A band needs at least ten accelerating samples, or its median is too thin to print.
            if (band.Count >= 10)
                pull.Add((from, Math.Min(to, (int)Math.Ceiling(topOfCurve)), Median(band)));
        }

        return new EngineSignature(topSpeed, peakRpm, revvedOut, revsPerKmh, lowestRpm, pull);
    }

    /// <summary>
    /// Gives the same figures as a carrying-speed line, as a record. Its flag is true only under
    /// the conditions that print "WAS quicker".
    /// </summary>
    public static CarryingSpeed? CarryingSpeedIn(IReadOnlyList<LapTrace> flying, CornerSegment segment)
    {
        List<KartCornerStats> stats = flying.Select(l => Compute(l, segment)).OfType<KartCornerStats>().ToList();
        if (stats.Count < 3) return null;
        List<double> apexes = stats.Select(s => s.ApexKmh).ToList();
        double? link = Pearson(apexes, stats.Select(s => (double)s.SegmentSeconds).ToList());
        KartCornerStats quickest = stats.MinBy(s => s.SegmentSeconds)!;
        return new CarryingSpeed(
            link, stats.Count,
            link is double l && stats.Count >= MinLapsForLink && l <= StrongLink,
            quickest.ApexKmh, Median(apexes),
            stats.Count(s => s.ApexKmh < quickest.ApexKmh - 1));
    }

    /// <summary>
    /// Each interval is credited when its ending sample meets the condition; the first sample adds
    /// nothing.
    /// </summary>
    private static double SecondsWhere(LapTrace lap, Func<LapSample, bool> condition)
    {
        double seconds = 0;
        for (int i = 1; i < lap.Samples.Count; i++)
            if (condition(lap.Samples[i]))
                seconds += lap.Samples[i].ElapsedSeconds - lap.Samples[i - 1].ElapsedSeconds;
        return seconds;
    }

    /// <summary>
    /// An empty input gives NaN. An even count averages the middle two, so {1, 3, 5, 7} gives 4.
    /// </summary>
    internal static double Median(IEnumerable<double> values)
    {
        List<double> sorted = values.OrderBy(v => v).ToList();
        if (sorted.Count == 0) return double.NaN;
        int mid = sorted.Count / 2;
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }

    internal static double Median(IEnumerable<float> values) => Median(values.Select(v => (double)v));

    /// <summary>
    /// Pearson correlation of paired values, from -1 to +1. It returns null when either list has no
    /// spread, where the division would be by zero.
    /// </summary>
    private static double? Pearson(IReadOnlyList<double> x, IReadOnlyList<double> y)
    {
        double mx = x.Average(), my = y.Average();
        double dx = Math.Sqrt(x.Sum(a => (a - mx) * (a - mx))), dy = Math.Sqrt(y.Sum(b => (b - my) * (b - my)));
        if (dx == 0 || dy == 0) return null;
        return x.Zip(y).Sum(p => (p.First - mx) * (p.Second - my)) / (dx * dy);
    }

    /// <summary>
    /// Returns the first sample whose distance percentage reaches the given value, or the sample
    /// count when none does.
    /// </summary>
    private static int IndexAtOrAfter(IReadOnlyList<LapSample> samples, float distancePct)
    {
        for (int i = 0; i < samples.Count; i++)
            if (samples[i].DistancePct >= distancePct) return i;
        return samples.Count;
    }
}
