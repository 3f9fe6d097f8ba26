/*
 * Sorts loaded sessions into runs in two passes and returns them oldest first. The first pass
 * gathers every session whose trackside note carries a session identifier into one group per
 * identifier, whatever its time or driver. The second pass places each remaining session, earliest
 * first, into the group whose earliest start is nearest and within SameRunWithin, provided no
 * session already in that group has the same driver. Otherwise the session starts a new group.
 * Grouping is the mutable accumulator both passes share until each group is handed to RunOf.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>Ties loaded sessions into the runs that produced them.</summary>
public static partial class RunGrouping
{
    /// <summary>
    /// The longest gap two sessions can have between them and still be one outing. The limit is
    /// generous on purpose.
    /// </summary>
    public static readonly TimeSpan SameRunWithin = TimeSpan.FromMinutes(6);

    /// <summary>
    /// Sorts sessions into the drives that produced them. Nothing is written to the files:
    /// sessions already filed under a session identifier stay together, and the rest join the
    /// nearest run in time.
    /// </summary>
    public static IReadOnlyList<TrackRun> Group(
        IReadOnlyList<LoadedSession> sessions,
        Func<string, TracksideNote>? readNote = null)
    {
        readNote ??= TracksideNotes.Load;
        var groups = new List<Grouping>();
        // Sessions with no start time sort last, so the time pass meets them after every timed
        // one.
        var ordered = sessions.OrderBy(s => s.StartedAt ?? DateTime.MaxValue).ToList();
        // Each note is read once here and reused by both passes. A note may be null, which both
        // passes treat like a note without an identifier. Equal sessions would be duplicate keys,
        // and ToDictionary throws on those.
        var notes = ordered.ToDictionary(s => s, s => readNote(s.FileName));

        // First the sessions already filed under an identifier: each group's time range is known
        // from the start, so one well placed session cannot stretch a window until an unrelated
        // drive falls into it.
        foreach (var session in ordered)
        {
            var id = notes[session]?.LordeRaSessionId;
            if (id is not { } key) continue;
            // Identifier groups are matched by a linear search, so the number of groups stays
            // equal to the number of distinct identifiers.
            var placed = groups.FirstOrDefault(g => g.LordeRaId == key);
            if (placed is not null) placed.Sessions.Add(session);
            else groups.Add(new Grouping { LordeRaId = key, Sessions = { session } });
        }

        // Then the rest, which need the gap: the nearest group in time that is close enough and
        // does not already hold a session of the same driver takes it.
        foreach (var session in ordered.Where(s => notes[s]?.LordeRaSessionId is null))
        {
            // A session without a start time cannot be measured against anything, so it always
            // sits alone in its own group.
            if (session.StartedAt is not { } start)
            {
                groups.Add(new Grouping { Sessions = { session } });
                continue;
            }

            // The gap is taken from the group's earliest start, not its latest session, and in
            // either direction. For example, with an anchor at 10:00, a session at 10:05 joins,
            // but one at 10:10 is ten minutes out and opens a new group, although it is only five
            // minutes after 10:05. Groups with no start are never hosts. On a tie, the stable
            // ordering keeps the group created first.
            var host = groups
                .Where(g => !g.Holds(session) && g.StartedAt is { } anchor && (anchor - start).Duration() <= SameRunWithin)
                .OrderBy(g => (g.StartedAt!.Value - start).Duration())
                .FirstOrDefault();

            if (host is not null) host.Sessions.Add(session);
            else groups.Add(new Grouping { Sessions = { session } });
        }

        // Groups with no start come last.
        return groups
            .OrderBy(g => g.StartedAt ?? DateTime.MaxValue)
            .Select(RunOf)
            .ToList();

        // Numbers the runs from 1 in the order they are handed over. A run is named and kinded by
        // the first of its sessions' notes that says so.
        TrackRun RunOf(Grouping group, int index)
        {
            var runNotes = group.Sessions.Select(s => notes[s]).Where(n => n is not null).ToList();
            return new(index + 1, group.Sessions, group.StartedAt,
                runNotes.Select(n => n.SessionName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "",
                FromLordeRa: group.LordeRaId is not null,
                Kind: runNotes.Select(n => SessionSetup.KindOf(n.Setup)).FirstOrDefault(k => k is not null));
        }
    }

    private sealed class Grouping
    {
        /// <summary>
        /// Null for groups formed by time alone.
        /// </summary>
        public Guid? LordeRaId { get; init; }
        /// <summary>
        /// The collection initialisers above add to this list, which is why it has only a getter.
        /// </summary>
        public List<LoadedSession> Sessions { get; } = [];

        /// <summary>The earliest session placed so far. The anchor the rest are weighed against.</summary>
        public DateTime? StartedAt => Sessions.Select(s => s.StartedAt).Where(t => t.HasValue).Min();

        /// <summary>
        /// Drivers are compared trimmed and case-insensitively, so a missing or blank driver
        /// matches any other missing or blank driver and keeps such sessions apart.
        /// </summary>
        public bool Holds(LoadedSession session) =>
            Sessions.Any(s => string.Equals(s.Driver?.Trim() ?? "", session.Driver?.Trim() ?? "", StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// How much quicker one set of laps is than another, set against how much they wander.
///
/// Whether the lead clears the typical scatter decides whether it counts as a clear difference
/// or as no opinion.
/// </summary>
public sealed record PaceDelta(
    float BestDelta,
    float? BestThreeDelta,
    float TypicalDelta,
    float ScatterSeconds,
    bool EnoughLaps)
{
    /// <summary>
    /// The lead as it is worth saying. Three laps each when both drivers did three, and the
    /// fastest single lap from each when one of them did fewer, always over the same number of
    /// laps on each side.
    /// </summary>
    public float Headline => BestThreeDelta ?? BestDelta;

    /// <summary>Whether the second run was the faster of the two.</summary>
    public bool Quicker => Headline < 0;

    /// <summary>
    /// Whether that difference is more than the two runs wander anyway. Without it the honest
    /// answer is that neither is faster.
    /// </summary>
    public bool Clear => EnoughLaps && Math.Abs(Headline) > ScatterSeconds;
}

/// <summary>One corner's time on the line, and how that compared.</summary>
public sealed record SegmentDelta(
    int Number,
    float PreviousSeconds,
    float CurrentSeconds,
    float PreviousMinSpeedKmh,
    float CurrentMinSpeedKmh)
{
    /// <summary>Positive when this run took longer through the corner.</summary>
    public float Delta => CurrentSeconds - PreviousSeconds;

    /// <summary>Positive when the car carried more speed through its slowest point.</summary>
    public float SpeedDelta => CurrentMinSpeedKmh - PreviousMinSpeedKmh;
}

/// <summary>This run's take on the engine set against the previous one.</summary>
public sealed record EngineDelta(EngineSignature Previous, EngineSignature Current)
{
    /// <summary>How much further the top end is being reached.</summary>
    public double TopSpeedDelta => Current.TopSpeedKmh - Previous.TopSpeedKmh;

    /// <summary>How much higher the engine is taken to. Positive takes it harder.</summary>
    public double? PeakRpmDelta => Previous.PeakRpm is { } before && Current.PeakRpm is { } now ? now - before : null;

    /// <summary>How many more revs per km/h than before. Nothing when either side is unknown.</summary>
    public double? RevsPerKmhDelta => Previous.RevsPerKmh is { } before && Current.RevsPerKmh is { } now
        ? now - before
        : null;

    /// <summary>
    /// Final drive against before, in percent. Positive is a longer set, which revs lower at the
    /// same road speed; negative a shorter one.
    /// </summary>
    public double? RevsPerKmhPercent => Previous.RevsPerKmh is { } before && Current.RevsPerKmh is { } now && before > 0
        ? (now - before) / before * 100
        : null;

    /// <summary>
    /// Whether the final drive moved by more than 2.5 percent. Nothing on either side says
    /// nothing.
    /// </summary>
    public bool BeyondWander => RevsPerKmhPercent is { } percent && Math.Abs(percent) > 2.5;
}
