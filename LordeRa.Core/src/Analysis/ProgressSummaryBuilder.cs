/*
 * Turns a driver's session history at one circuit into a headline and a list of notes comparing
 * the latest session with the first, reading the list oldest first and newest last. Build picks
 * the headline from the best-lap change, then adds notes for consistency, time on the table, track
 * temperature spread and per-segment movement. Each note is gated by the shared 0.05-second
 * threshold or by its own condition. BuildSegments supplies the per-segment rows, using only
 * sessions whose boundary fingerprint matches the newest one, and Build reads those rows to name
 * the biggest gain and a segment that hasn't moved.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// One bullet on the Progress page: a headline change between your first session here and your
/// latest, with a fact underneath so the page reads as observation rather than praise.
/// </summary>
public sealed record ProgressReport(
    string Headline,
    IReadOnlyList<string> Notes,
    IReadOnlyList<SegmentProgress> Segments);

/// <summary>
/// Builds the week-by-week comparison from a history of <see cref="SessionSummary"/> rows.
/// </summary>
/// <remarks>
/// This is the one place the progress promise is kept or broken: if you can't find yourself here,
/// we've built a ranking engine and called it motivation. So every comparison is against your own
/// first session at the same circuit, never against anyone else.
///
/// It reuses what's already computed rather than recomputing from raw telemetry - the import already
/// filled in segment bests and typical-lap spread. Segment numbering is only comparable when the gate
/// spacing matches, so comparisons are limited to sessions whose
/// <see cref="SessionSummary.BoundaryFingerprint"/> agrees with the latest; with fewer than two such
/// sessions there are no segment comparisons at all.
/// </remarks>
public static class ProgressSummaryBuilder
{
    /// <summary>Below this a "change" is noise - two different lines, not a different driver.</summary>
    private const float MeaningfulSeconds = 0.05f;

    /// <summary>
    /// Index 0 is taken as the first session and the last index as the latest, so the caller must
    /// pass sessions in date order; nothing here sorts them.
    /// </summary>
    public static ProgressReport Build(IReadOnlyList<SessionSummary> sessions)
    {
        // An empty history returns a placeholder report before any indexing, since sessions[0]
        // would throw on an empty list.
        if (sessions.Count == 0)
        {
            return new ProgressReport(
                "No sessions to compare yet.",
                Array.Empty<string>(),
                Array.Empty<SegmentProgress>());
        }

        SessionSummary first = sessions[0];
        SessionSummary latest = sessions[^1];

        // The single fastest lap you have ever done here, not the latest session's best. If they're
        // the same, that is itself an observation; if not, it's context for the best-lap line.
        SessionSummary fastestEver = sessions.MinBy(s => s.BestLapSeconds);

        List<string> notes = new();

        // --- The one number most people check first. ----------------------------------------------
        // The note under it gives first, latest and quickest-ever laps, so the headline number
        // always comes with its context.
        string headline;
        // With one session there is nothing to compare against, so it returns early, and the notes
        // list and segment work are never reached.
        if (sessions.Count == 1)
        {
            headline = $"One session here so far, on {first.SessionDate:d MMM}. Best lap {LapTimeFormatter.Format(first.BestLapSeconds)}.";
            return new ProgressReport(
                headline,
                new[] { "Drive here again and this page will show what has changed." },
                Array.Empty<SegmentProgress>());
        }

        // A positive value means the latest best lap is quicker. For example, a first lap of
        // 92.40s and a latest of 91.80s give 0.60, which passes the 0.05s threshold and produces
        // the "taken off" headline; a delta of -0.03 falls inside ±0.05 and reads as unchanged.
        float bestLapDelta = first.BestLapSeconds - latest.BestLapSeconds;
        headline = bestLapDelta > MeaningfulSeconds
            ? $"You've taken {bestLapDelta:F2} seconds off your best lap here since {first.SessionDate:d MMM}."
            : bestLapDelta < -MeaningfulSeconds
                ? $"Your best lap in the latest session was {-bestLapDelta:F2} seconds off what you managed on {first.SessionDate:d MMM}."
                : "Your best lap here is about where it was when you started.";

        // This note is added on every path with two or more sessions, so in that case the returned
        // notes are never empty.
        notes.Add(
            $"First session {first.SessionDate:d MMM}: {LapTimeFormatter.Format(first.BestLapSeconds)}. " +
            $"Latest {latest.SessionDate:d MMM}: {LapTimeFormatter.Format(latest.BestLapSeconds)}. " +
            $"Quickest ever: {LapTimeFormatter.Format(fastestEver.BestLapSeconds)} on {fastestEver.SessionDate:d MMM}.");

        // --- Consistency: is the *typical* lap closer to your best than it used to be? -------------
        float consistencyDeltaSeconds = first.TypicalOffBest - latest.TypicalOffBest;
        // TypicalOffBest is a gap to the best lap, so smaller is better and a positive delta means
        // more consistent: 1.20s falling to 0.90s gives 0.30 and the "more consistent" wording.
        if (MathF.Abs(consistencyDeltaSeconds) > MeaningfulSeconds)
        {
            notes.Add(consistencyDeltaSeconds > 0f
                ? $"You're more consistent: a typical lap used to be {first.TypicalOffBest:F2}s off your best, now it's {latest.TypicalOffBest:F2}s."
                : $"Less consistent lately: a typical lap is {latest.TypicalOffBest:F2}s off your best, against {first.TypicalOffBest:F2}s at the start.");
        }

        // --- Time on the table, latest only. -------------------------------------------------------
        // There's no "first session" version of this, and it's the closest thing here to an ask -
        // so it's worded as the gap it is, not as a target.
        if (latest.TimeOnTheTable is { } onTheTable)
        {
            // This note is only added when the latest session has a value; a null TimeOnTheTable
            // leaves it out.
            notes.Add(
                $"In the latest session there was still {onTheTable:F2}s sitting on the table - that's the gap between your best lap " +
                "and gluing together your own best pieces of it.");
        }

        // --- Temperature: the honest caveat, and the page's own worked example. --------------------
        // Conditions on a different day can't be restored, so track temperature is surfaced here
        // as context rather than as something controlled.
        List<float> temps = sessions.Where(s => s.TrackTempC.HasValue).Select(s => s.TrackTempC!.Value).ToList();
        // This needs at least two sessions that recorded a temperature, so Min and Max have
        // something to span, and a spread above 8 C: readings of 18 and 29 give 11 and add the
        // note, while 18 and 25 do not.
        if (temps.Count > 1 && temps.Max() - temps.Min() > 8f)
        {
            notes.Add(
                $"Worth knowing: track temperature ranged from {temps.Min():F0} C to {temps.Max():F0} C across these sessions " +
                $"(latest {latest.TrackTempC:F0} C). A hotter track means less grip, so a slower day isn't always a worse day.");
        }

        // --- Named segments: where the movement actually came from. --------------------------------
        IReadOnlyList<SegmentProgress> segments = BuildSegments(sessions);
        // An empty list means there were fewer than two comparable sessions, so both segment notes
        // are skipped.
        if (segments.Count > 0)
        {
            // Lead with the biggest gain, but only if it's real.
            SegmentProgress? biggest = segments.Where(s => s.ChangeSeconds > MeaningfulSeconds).MaxBy(s => s.ChangeSeconds);
            // MaxBy returns null when no segment gained more than the threshold, so a history with
            // no real gains adds no biggest-gain line.
            if (biggest is not null)
            {
                notes.Add($"Biggest gain is S{biggest.Number}: {biggest.ChangeSeconds:F2}s quicker than your first session here.");
            }

            // Only the lowest-numbered segment within ±0.05s is named, even when several are flat.
            SegmentProgress? stuck = segments
                .Where(s => MathF.Abs(s.ChangeSeconds) <= MeaningfulSeconds)
                .OrderBy(s => s.Number)
                .FirstOrDefault();
            if (stuck is not null)
            {
                notes.Add($"S{stuck.Number} hasn't moved - same time now as when you started. Worth a session focused on it.");
            }
        }

        return new ProgressReport(headline, notes, segments);
    }

    /// <summary>
    /// Per-segment comparison across sessions that share the same gate spacing.
    /// </summary>
    private static List<SegmentProgress> BuildSegments(IReadOnlyList<SessionSummary> sessions)
    {
        // The latest session's fingerprint sets the reference gate spacing; sessions recorded with
        // other spacing, or with no segment data, drop out.
        string fingerprint = sessions[^1].BoundaryFingerprint;
        List<SessionSummary> comparable = sessions
            .Where(s => s.BoundaryFingerprint == fingerprint && s.Segments.Count > 0)
            .ToList();

        // Need at least two to compare; a single session has nothing to compare *against*.
        if (comparable.Count < 2)
        {
            return new List<SegmentProgress>();
        }

        // These are the first and latest comparable sessions. They can differ from the history's
        // first and latest, so segment changes may be measured from a later starting point than
        // the headline uses.
        SessionSummary first = comparable[0];
        SessionSummary latest = comparable[^1];
        List<SegmentProgress> result = new();

        // Rows follow the latest session's segment numbers in ascending order; a segment that the
        // first comparable session lacks is skipped rather than compared against nothing.
        foreach (SegmentSummary latestSegment in latest.Segments.OrderBy(s => s.Number))
        {
            SegmentSummary? firstSegment = first.Segments.FirstOrDefault(s => s.Number == latestSegment.Number);
            if (firstSegment is null)
            {
                continue;
            }

            // This set always contains the latest session's own segment, so Min never sees an
            // empty sequence.
            float fastestEver = comparable
                .SelectMany(s => s.Segments.Where(x => x.Number == latestSegment.Number))
                .Min(s => s.BestSeconds);

            // ChangeSeconds is positive when quicker: S3 at 14.20s first and 13.95s latest gives
            // 0.25. MinSpeedChangeKmh subtracts the other way round, so a positive value means a
            // higher minimum speed now.
            result.Add(new SegmentProgress(
                Number: latestSegment.Number,
                FirstBestSeconds: firstSegment.BestSeconds,
                LatestBestSeconds: latestSegment.BestSeconds,
                BestEverSeconds: fastestEver,
                ChangeSeconds: firstSegment.BestSeconds - latestSegment.BestSeconds,
                MinSpeedChangeKmh: latestSegment.BestMinSpeedKmh - firstSegment.BestMinSpeedKmh));
        }

        return result;
    }
}
