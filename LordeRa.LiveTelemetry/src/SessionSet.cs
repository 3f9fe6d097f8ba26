/*
 * Loads each recorded session file and sets aside, with a reason, any that fail to load or have no
 * timed lap. The session with the fastest best lap becomes the anchor. Sessions whose timing line
 * lies over a kilometre from the anchor's are dropped as another track. Those more than five
 * metres off are reloaded, timed against the anchor's line, and keep their original start time.
 * The kept sessions are sorted by start time and passed to clock-offset detection.
 */
namespace LordeRa.LiveTelemetry;

using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;

/// <summary>
/// Reading a folder of recorded sessions into drivers on the same circuit.
/// </summary>
public static class SessionSet
{
    /// <summary>Distance between two loggings' timing lines under which they
    /// are taken to be the same line.</summary>
    private const double SameLineMetres = 5;

    /// <summary>Distance between two loggings' timing lines over which they
    /// are taken to be different tracks rather than two runs of one.</summary>
    private const double SameTrackMetres = 1000;

    /// <summary>
    /// Loading each logging, and lining up the ones that found their own
    /// timing line.
    /// </summary>
    public static async Task<Result> LoadAsync(
        IReadOnlyList<string> paths, Action<string> say)
    {
        var loaded = new List<(string file, LoadedSession session)>();
        var left = new List<string>();

        foreach (var path in paths)
        {
            var file = System.IO.Path.GetFileName(path);
            say($"Reading {file}");
            try
            {
                var session = await SessionFiles.LoadAsync(path);
                // A null result and a session with no lap time both go to the left-out list
                // instead of stopping the batch.
                if (session is null || !session.Laps.Any(l => l.LapTimeSeconds is not null))
                {
                    left.Add($"{file}: no timed laps");
                    continue;
                }
                // A missing start time is filled in from the file path.
                loaded.Add((path, session.StartedAt is not null
                    ? session
                    : session with { StartedAt = SessionFiles.StartedAt(path) }));
            }
            catch (Exception ex) { left.Add($"{file}: {ex.Message}"); }
        }

        if (loaded.Count == 0)
            return new Result(new List<LoadedSession>(), left);

        // Line up against the fastest of the found ones - the session that
        // knows the track best.
        var anchor = loaded.MinBy(x => x.session.Stats.BestLapSeconds ?? float.MaxValue).session;
        // A session without a best lap counts as float.MaxValue, so it is chosen only if no
        // session has one; if the anchor has no timing line, nothing is dropped or re-timed.
        var line = anchor.TimingLine;
        if (line is not null)
        {
            // Walking backwards keeps the indices still to be visited valid after RemoveAt.
            for (var i = loaded.Count - 1; i >= 0; i--)
            {
                var (path, session) = loaded[i];
                var own = session.TimingLine;
                // A session without its own timing line is kept as loaded.
                if (own is null) continue;

                var gap = own.DistanceTo(line);
                if (gap > SameTrackMetres)
                {
                    left.Add($"{session.FileName}: recorded {gap / 1000:0.0} km away - a different track");
                    loaded.RemoveAt(i);
                    continue;
                }
                // Gaps of five metres or less need no reload; a NaN gap also skips here, since
                // every comparison with NaN is false.
                if (!(gap > SameLineMetres)) continue;

                say($"Lining up {session.FileName}");
                try
                {
                    // Same loading, with its lap times judged the way the
                    // anchor's were - both sessions cross the same spot, so
                    // their times compare.
                    var aligned = await SessionFiles.LoadAsync(path, line);
                    // A null or failed reload leaves the session as first loaded.
                    if (aligned is not null)
                        loaded[i] = (path, aligned with { StartedAt = session.StartedAt });
                }
                catch { }
            }
        }

        // Sessions without a start time sort last.
        var sessions = loaded
            .Select(x => x.session)
            .OrderBy(s => s.StartedAt ?? DateTime.MaxValue)
            .ToList();

        return new Result(sessions, left, ClockOffsets.Detect(sessions));
    }

    public sealed record Result(
        List<LoadedSession> Sessions, List<string> LeftOut,
        ClockFinding? Clock = null);
}
