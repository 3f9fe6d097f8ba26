/*
 * Plans how each run in a batch links to a logged session. Plan first sets aside runs that are
 * already linked or carry typed notes. For each other run it asks LordeRaMatch for candidates,
 * leaving out sessions already filed on any run in the batch. A likely top candidate becomes a
 * fill, and when several runs pick the same session the nearest one in time keeps it. FillByOrder
 * then treats filled and linked runs as anchors and fills the Unsure runs between them in time
 * order. NoteFor builds the filed note by laying the log's setup over the run's own setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Some trackside software only exports your <i>best</i> lap per session, so
/// two back-to-back sessions look identical and clock- or lap-based matching
/// can never tell them apart. When that happens, ask <i>which</i> runs those
/// are: racer runs of one car at one track in one day come back in the same
/// exported order, and LordeRa reports are day logs that start in that
/// same order. This lines the two sequences up—the day counterpart to
/// <see cref="LordeRaMatch"/>.
/// </summary>
public static class LordeRaDayFill
{
    /// <summary>Plan the whole batch: single-run matches first, then sequence.</summary>
    public static IReadOnlyList<DayFillResult> Plan(
        LordeRaSnapshot data, IReadOnlyList<DayFillRun> runs)
    {
        // One slot per input run, kept at the run's index; every path below writes the slot, so
        // the output stays parallel to the input.
        var results = new DayFillResult[runs.Count];

        // A LordeRa session already filed on any run is taken; the
        // sequence match must never hand it out a second time.
        var taken = new HashSet<Guid>(
            runs.Select(r => r.Existing?.LordeRaSessionId)
                .Where(id => id.HasValue)
                .Select(id => id!.Value));

        // Pass 1 — ordinary matching, where the evidence is clear.
        var pass1 = new List<(int Run, LordeRaCandidate Best, double AtGap)>();
        // Each run's candidates are kept by index so later steps can reuse them; runs that are
        // linked or have their own notes keep an empty list.
        var candidatesOf = new IReadOnlyList<LordeRaCandidate>[runs.Count];
        for (var i = 0; i < runs.Count; i++)
        {
            var run = runs[i];
            candidatesOf[i] = [];

            // This is checked before the notes check, so a run that has both a session id and
            // typed notes counts as AlreadyLinked.
            if (run.Existing?.LordeRaSessionId is not null)
            {
                results[i] = new DayFillResult(
                    run, DayFillOutcome.AlreadyLinked, null, [], false);
                continue;
            }

            if (HasTypedNotes(run.Existing))
            {
                results[i] = new DayFillResult(
                    run, DayFillOutcome.OwnNotes, null, [], false);
                continue;
            }

            // The taken set is not updated during this loop, so two runs can still pick the same
            // session here; the grouping step below settles that.
            var candidates = LordeRaMatch
                .Candidates(data, run.RecordedAt, run.Track, run.Car, run.BestLapSeconds)
                .Where(c => !taken.Contains(c.Session.SyncId))
                .ToList();

            candidatesOf[i] = candidates;

            if (candidates.Count == 0)
            {
                results[i] = new DayFillResult(
                    run, DayFillOutcome.NoMatch, null, candidates, false);
            }
            else if (candidates[0].Likely)
            {
                // The gap is in minutes; a run or session with no time gets double.MaxValue and so
                // loses to any timed rival.
                pass1.Add((i, candidates[0], MinutesApart(candidates[0], run.RecordedAt)));
            }
            else
            {
                results[i] = new DayFillResult(
                    run, DayFillOutcome.Unsure, null, candidates, false);
            }
        }

        // Two runs cannot own one LordeRa session. Where two land on the
        // same one, the nearer in time keeps it; the other falls through to
        // the manual chooser.
        foreach (var group in pass1.GroupBy(c => c.Best.Session.SyncId))
        {
            // OrderBy is stable, so on equal gaps the earlier run index wins. For example, runs 2
            // and 5 both pick session S at 3 and 10 minutes: run 2 fills and run 5 is demoted.
            var ranked = group.OrderBy(c => c.AtGap).ToList();
            var winner = ranked[0];
            results[winner.Run] = new DayFillResult(
                runs[winner.Run], DayFillOutcome.Fill,
                winner.Best, candidatesOf[winner.Run], false);

            foreach (var lost in ranked.Skip(1))
            {
                // The loser keeps its other candidates with Likely cleared, so none of them looks
                // confident in the chooser; if none are left it becomes NoMatch.
                var fewer = candidatesOf[lost.Run]
                    .Where(c => c.Session.SyncId != winner.Best.Session.SyncId)
                    .Select(c => c with { Likely = false })
                    .ToList();

                results[lost.Run] = new DayFillResult(
                    runs[lost.Run],
                    fewer.Count == 0 ? DayFillOutcome.NoMatch : DayFillOutcome.Unsure,
                    null, fewer, false);
            }
        }

        FillByOrder(data, runs, results, candidatesOf);

        return results.Select(r => r).ToList()!;
    }

    /// <summary>
    /// Match the Unsure runs sitting between two pass-1 fills to the log
    /// entries sitting between those same two LordeRa sessions, in order,
    /// when the counts agree. Only on the same event: two meetings brackets
    /// can overlap inside one day, and a log entry between today's anchors
    /// may be last year's run.
    /// </summary>
    private static void FillByOrder(
        LordeRaSnapshot data,
        IReadOnlyList<DayFillRun> runs,
        DayFillResult[] results,
        IReadOnlyList<LordeRaCandidate>[] candidatesOf)
    {
        // Runs with no recorded time sort after every timed run.
        static DateTime At(DayFillRun run) => run.RecordedAt ?? DateTime.MaxValue;

        var order = Enumerable.Range(0, runs.Count)
            .OrderBy(i => At(runs[i]))
            .ToList();

        // LordeRa sessions already owned by a run.
        var claimed = new HashSet<Guid>(
            Enumerable.Range(0, runs.Count)
                .Select(SessionOf)
                .Where(s => s is not null)
                .Select(s => s!.SyncId));

        // With no anchor there is nothing to line up against.
        if (!order.Any(i => SessionOf(i) is not null))
            return;

        // Each gap holds the anchor run before it, the anchor after it (null at either end) and
        // the Unsure runs in between; NoMatch runs never join a gap.
        var gaps = new List<(int? Low, int? High, List<int> Middle)>();
        var middle = new List<int>();
        int? lastAnchor = null;
        foreach (var i in order)
        {
            if (SessionOf(i) is not null)
            {
                if (middle.Count > 0)
                {
                    // Example: in the order A, u1, u2, B, u3 this yields (A, B, [u1, u2]) and
                    // later (B, null, [u3]); two anchors next to each other add no gap.
                    gaps.Add((lastAnchor, i, middle));
                    middle = [];
                }
                lastAnchor = i;
            }
            else if (results[i]?.Outcome == DayFillOutcome.Unsure)
            {
                middle.Add(i);
            }
        }
        if (middle.Count > 0)
            gaps.Add((lastAnchor, null, middle));

        foreach (var (lowRun, highRun, waiting) in gaps)
        {
            var low = lowRun is null ? null : SessionOf(lowRun.Value);
            var high = highRun is null ? null : SessionOf(highRun.Value);
            // The event comes from whichever anchor exists; a gap at either end is bounded on one
            // side only.
            var eventId = (low ?? high)?.EventSyncId;
            if (eventId is null)
                continue;
            if (low is not null && high is not null && low.EventSyncId != high.EventSyncId)
                continue;

            // These are the event's sessions strictly between the two anchor sessions, ordered by
            // date and then session number.
            var between = data.Sessions.Values
                .Where(s => s.EventSyncId == eventId)
                .Where(s => !claimed.Contains(s.SyncId))
                .Where(s => low is null || SessionTime(s).CompareTo(SessionTime(low)) > 0)
                .Where(s => high is null || SessionTime(s).CompareTo(SessionTime(high)) < 0)
                .OrderBy(SessionTime)
                .ToList();

            // The counts must match exactly; any mismatch leaves the whole gap Unsure.
            if (between.Count != waiting.Count)
                continue;

            // The k-th waiting run takes the k-th session, but only if that session is in that
            // run's own candidate list; one miss abandons the gap.
            var matches = waiting.Select((run, k) =>
                    candidatesOf[run].FirstOrDefault(c => c.Session.SyncId == between[k].SyncId))
                .ToList();

            if (matches.Any(m => m is null))
                continue;

            for (var k = 0; k < waiting.Count; k++)
            {
                results[waiting[k]] = new DayFillResult(
                    runs[waiting[k]], DayFillOutcome.Fill, matches[k]!,
                    candidatesOf[waiting[k]], true);
                claimed.Add(between[k].SyncId);
            }
        }

        // An anchor's session is the matched session for a Fill, or the snapshot session for an
        // AlreadyLinked run whose id is found; otherwise it is null.
        RsSession? SessionOf(int i)
        {
            var r = results[i];
            return r?.Outcome switch
            {
                DayFillOutcome.Fill when r.Match is { } m => m.Session,
                DayFillOutcome.AlreadyLinked
                    when runs[i].Existing?.LordeRaSessionId is { } id
                         && data.Sessions.TryGetValue(id, out var s) => s,
                _ => null
            };
        }

        // A session with no date sorts as DateTime.MinValue, and the session number breaks ties
        // between sessions at the same time.
        static (DateTime, int) SessionTime(RsSession s) =>
            (s.SessionDateTime ?? DateTime.MinValue, s.SessionNumber);
    }

    /// <summary>
    /// The note a filled run should carry: LordeRa's setup and feedback,
    /// laid over the racer's own setup so keys LordeRa does not hold still
    /// survive the link.
    /// </summary>
    public static TracksideNote NoteFor(
        LordeRaSnapshot data, DayFillRun run, LordeRaCandidate match,
        IReadOnlyDictionary<string, string> carried, DateTime nowUtc)
    {
        var fromSystem = LordeRaMatch.ToNote(data, match);

        // Where the log and the racer both used a key, the log's reading of
        // that day is the one to keep.
        //
        // Per-session keys never carry: they belong to the racer's own
        // session and nobody else's.
        var pit = run.Existing?.Setup
                  ?? carried.Where(kv => !SessionSetup.IsPerSession(kv.Key))
                      .ToDictionary(kv => kv.Key, kv => kv.Value);
        // The base is the run's existing setup taken whole, or the carried setup without
        // per-session keys only when no existing setup exists. Keys compare without case, so a log
        // key differing only in case replaces the racer's key.
        var merged = pit.GroupBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);
        // A log note with no setup leaves the racer's keys unchanged.
        foreach (var (key, value) in fromSystem.Setup ?? [])
            merged[key] = value;

        // Changes and feel come only from the log, while the session name is kept from the
        // existing note; both timestamps take the same nowUtc.
        return new TracksideNote(
            fromSystem.Changes,
            fromSystem.Feel,
            UpdatedUtc: nowUtc,
            run.Car,
            run.Track,
            run.RecordedAt,
            SessionName: run.Existing?.SessionName,
            Setup: merged,
            Driver: run.Driver,
            LordeRaSessionId: match.Session.SyncId,
            LordeRaEventId: match.Event?.SyncId,
            LinkedAtUtc: nowUtc);
    }

    /// <summary>
    /// A null note, or one whose Changes and Feel are both blank or whitespace, counts as having no
    /// typed notes.
    /// </summary>
    private static bool HasTypedNotes(TracksideNote? note) =>
        note is not null && (!string.IsNullOrWhiteSpace(note.Changes)
                             || !string.IsNullOrWhiteSpace(note.Feel));

    /// <summary>
    /// The session time falls back to the event date. Example: a session at 14:10 and a run
    /// recorded at 14:02 are 8 minutes apart.
    /// </summary>
    private static double MinutesApart(LordeRaCandidate candidate, DateTime? recordedAt)
    {
        var when = candidate.Session.SessionDateTime ?? candidate.Event?.EventDate;
        return when is null || recordedAt is null
            ? double.MaxValue
            : Math.Abs((when.Value - recordedAt.Value).TotalMinutes);
    }
}
