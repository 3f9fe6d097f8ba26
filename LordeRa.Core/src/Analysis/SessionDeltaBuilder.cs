/*
 * Compares a current session with a previous one: both are cut down to timed laps with a positive
 * lap time, and private helpers then work out pace, per-segment corner figures, setup changes and
 * engine limits, which are packed into one SessionDelta with the trimmed change note. The
 * flying-lap subsets are taken once from KartAnalysisBuilder and feed both the scatter figure and
 * the engine comparison. The class keeps no state between calls.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Two sessions side by side: how the pace sits in the distribution, how each corner
/// trace moved, and what changed between the two — so a run answers "better or worse:
/// by how much, where, and behind which change".
/// </summary>
public static class SessionDeltaBuilder
{
    // The typical pace and the comparison of the fastest groups both lean on the fastest
    // few laps; a kart has more than a couple of exactly optimal laps — this is how many
    // the pace is believed to be made of.
    private const int LapsToBelieve = 3;

    public static SessionDelta? Build(
        LoadedSession current,
        DateTime? currentWhen,
        TracksideNote? currentNote,
        LoadedSession previous,
        string? previousFileName,
        DateTime? previousWhen,
        TracksideNote? previousNote)
    {
        List<LapTrace> currentTimed = current.Laps.Where(l => l.IsComplete && l.LapTimeSeconds is > 0).ToList();
        List<LapTrace> previousTimed = previous.Laps.Where(l => l.IsComplete && l.LapTimeSeconds is > 0).ToList();
        // The helpers below read the first sorted time and take MinBy over these lists, so an
        // empty side returns null instead of a half-filled delta.
        if (currentTimed.Count == 0 || previousTimed.Count == 0)
        {
            return null;
        }

        var currentFlying = KartAnalysisBuilder.Flying(currentTimed);
        var previousFlying = KartAnalysisBuilder.Flying(previousTimed);

        return new SessionDelta(
            previousFileName,
            previousWhen,
            currentWhen is { } a && previousWhen is { } b ? a - b : null,
            currentWhen is { } c && previousWhen is { } d && c.Date == d.Date,
            Pace(currentTimed, previousTimed, currentFlying, previousFlying),
            SegmentDeltas(current, currentTimed, previousTimed),
            ChangesBetween(current, currentNote, previous, previousNote),
            string.IsNullOrWhiteSpace(currentNote?.Changes) ? null : currentNote!.Changes!.Trim(),
            Engines(currentFlying, previousFlying));
    }

    private static PaceDelta Pace(
        IReadOnlyList<LapTrace> currentTimed,
        IReadOnlyList<LapTrace> previousTimed,
        IReadOnlyList<LapTrace> currentFlying,
        IReadOnlyList<LapTrace> previousFlying)
    {
        var currentTimes = currentTimed.Select(l => l.LapTimeSeconds!.Value).OrderBy(t => t).ToList();
        var previousTimes = previousTimed.Select(l => l.LapTimeSeconds!.Value).OrderBy(t => t).ToList();

        // Negative means the current session is faster: current 60.1, 60.3, 60.5 averages 60.3 and
        // previous 60.4, 60.6, 60.8 averages 60.6, giving -0.3. It is null unless both sides have
        // at least three timed laps.
        float? bestThree = currentTimes.Count >= LapsToBelieve && previousTimes.Count >= LapsToBelieve
            ? currentTimes.Take(LapsToBelieve).Average() - previousTimes.Take(LapsToBelieve).Average()
            : null;

        // Both lists are sorted ascending, so index 0 is each session's best lap. Scatter reports
        // the looser of the two sessions, and the closing flag says whether both had at least
        // three flying laps.
        return new(
            currentTimes[0] - previousTimes[0],
            bestThree,
            Typical(currentTimes) - Typical(previousTimes),
            Math.Max(Scatter(currentFlying), Scatter(previousFlying)),
            currentFlying.Count >= LapsToBelieve && previousFlying.Count >= LapsToBelieve);
    }

    // The typical pace: the median of the laps taken as a run did not break off — times
    // within 7 % of the session's best.
    private static float Typical(IReadOnlyList<float> sortedTimes)
    {
        // Sorted 60.0, 61.0, 63.0, 70.0 gives a cut-off of 64.2, keeping 60.0, 61.0 and 63.0.
        var steady = sortedTimes.Where(t => t <= sortedTimes[0] * 1.07f).ToList();
        IReadOnlyList<float> group = steady.Count > 0
            ? steady
            : sortedTimes;
        // With the three steady laps above, index 3 / 2 = 1 returns 61.0. For an even count this
        // takes the upper of the two middle laps rather than averaging them.
        return group[group.Count / 2];
    }

    // How scattered the flying laps are: the standard deviation of their times. Two
    // sessions at the same best pace can imply opposite things — one repeatable, one a
    // lap that ran well once — and only this separates them. Zero for a single lap.
    private static float Scatter(IReadOnlyList<LapTrace> flying)
    {
        if (flying.Count < 2)
        {
            return 0;
        }
        var times = flying.Select(l => l.LapTimeSeconds!.Value).ToList();
        var mean = times.Average();
        // This is the population deviation, dividing by the count rather than count minus one.
        // Laps of 60 and 61 have a mean of 60.5 and squared deviations of 0.25 each, so 0.5 / 2 =
        // 0.25 and the result is 0.5.
        return (float)Math.Sqrt(times.Sum(t => (t - mean) * (t - mean)) / times.Count);
    }

    /// <summary>
    /// The segments both sessions crossed, each compared at the lap that crossed it
    /// fastest in each session — the trace of the two lines as they were actually driven.
    /// Most changed first.
    /// </summary>
    private static List<SegmentDelta> SegmentDeltas(
        LoadedSession current,
        IReadOnlyList<LapTrace> currentTimed,
        IReadOnlyList<LapTrace> previousTimed)
    {
        // Segments are laid out on the current session's fastest timed lap, and those same segment
        // definitions are then measured on every lap of both sessions.
        var anchor = currentTimed.MinBy(l => l.LapTimeSeconds!.Value)!;

        var deltas = new List<SegmentDelta>();
        foreach (var segment in TrackSegments.SegmentsFor(current.Stats.TrackName, anchor))
        {
            var now = BestThrough(currentTimed, segment);
            var before = BestThrough(previousTimed, segment);
            // A segment that one session never produced metrics for is dropped rather than
            // compared against nothing.
            if (now is not null && before is not null)
            {
                deltas.Add(new(segment.Number, before.SegmentSeconds, now.SegmentSeconds, before.MinSpeedKmh, now.MinSpeedKmh));
            }
        }

        // Ranking by absolute change puts a 0.4 s loss ahead of a 0.2 s gain.
        return deltas.OrderByDescending(d => Math.Abs(d.Delta)).ToList();
    }

    private static CornerLapMetrics? BestThrough(IReadOnlyList<LapTrace> laps, CornerSegment segment)
        => laps.Select(lap => CornerMetricsCalculator.Compute(lap, segment)).OfType<CornerLapMetrics>().MinBy(m => m.SegmentSeconds);

    /// <summary>
    /// Everything that differs between two sessions' running instructions. Dashboard
    /// page choices are left out: page order is display bookkeeping, not instructions
    /// that steer the kart through a corner.
    /// </summary>
    private static IReadOnlyList<SetupChange> ChangesBetween(
        LoadedSession current,
        TracksideNote? currentNote,
        LoadedSession previous,
        TracksideNote? previousNote)
    {
        // The previous setup is collapsed by case-insensitive name, keeping the first value of any
        // duplicate. It becomes the baseline passed to the current SessionSetup.For, so its
        // Changes are relative to the previous session.
        var before = SessionSetup.For(previous, previousNote, null)
            .Items
            .GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);

        return SessionSetup.For(current, currentNote, before).Changes.Where(c => !IsDashboardSetting(c.Path)).ToList();
    }

    private static bool IsDashboardSetting(string path)
        => path.Contains("DisplayPage", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each session's engine limit, and whether that limit moved; <see langword="null"/>
    /// unless both sessions yield one.
    /// </summary>
    private static EngineDelta? Engines(IReadOnlyList<LapTrace> currentFlying, IReadOnlyList<LapTrace> previousFlying)
    {
        var current = KartAnalysisBuilder.Engine(currentFlying);
        var previous = KartAnalysisBuilder.Engine(previousFlying);
        return current is not null && previous is not null
            ? new(previous, current)
            : null;
    }
}
