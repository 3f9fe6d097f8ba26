/*
 * Builds usage histories for the parts fitted to a car by going through every trackside note. A
 * note is kept when its session is not ignored, it is on the asked-for vehicle, it names a part
 * under the given setting, and it has a cached session summary. Each kept session becomes a
 * PartRun, grouped by its trimmed part name with case ignored. Sessions with no positive distance
 * are only tallied as uncounted. PartLife then works out totals, first and last use, best lap and
 * pace drift from its runs.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// One part's run through its life. A "part" is whatever the tracksider wrote into
/// a setting (a tyre set, an engine) and they are the same string day to day.
///
/// Counted out of the tracksider's own notes: every session on a car carries its settings,
/// so every session with a tyre-set or an engine in it is a run on that set or that engine.
/// </summary>
public sealed record PartLife(string Name, IReadOnlyList<PartRun> Runs)
{
    /// <summary>
    /// ForCar only creates a run list when it adds a run, so a PartLife it builds always has at
    /// least one run for these sums and Min/Max.
    /// </summary>
    public float DistanceKm => Runs.Sum(r => r.DistanceKm);
    public TimeSpan Running => TimeSpan.FromSeconds(Runs.Sum(r => r.RunningSeconds));
    public DateTime FirstUsed => Runs.Min(r => r.When);
    public DateTime LastUsed => Runs.Max(r => r.When);

    /// <summary>The best lap turned on the part in any of its runs; null while no run
    /// on it has a lap time.</summary>
    public float? BestEver => Runs.Where(r => r.BestLapSeconds is not null).Min(r => r.BestLapSeconds);

    /// <summary>How the pace on the part has shifted from its first runs to its last: the
    /// average best lap of the most recent <paramref name="perEnd"/> runs minus that of the first.
    /// Negative = faster, positive = slower; null while there are
    /// too few runs on it to give a fair reading.</summary>
    public float? PaceDrift(int perEnd = 2)
    {
        // Untimed runs are dropped before the count check, so five runs with only three lap times
        // and perEnd 2 give null.
        var ordered = Runs.Where(r => r.BestLapSeconds is not null).OrderBy(r => r.When).ToList();
        // At least 2×perEnd timed runs are needed, so the first and last groups never share a run.
        if (ordered.Count < perEnd * 2) return null;
        // Example with perEnd 2 and laps 90.0, 89.5, 89.0, 88.6, 88.4 in date order: first is
        // (90.0+89.5)/2 = 89.75.
        float first = ordered.Take(perEnd).Average(r => r.BestLapSeconds!.Value);
        // Skip(Count - perEnd) keeps the last perEnd runs, giving (88.6+88.4)/2 = 88.5 and a drift
        // of 88.5 - 89.75 = -1.25 s, which means faster.
        float last = ordered.Skip(ordered.Count - perEnd).Average(r => r.BestLapSeconds!.Value);
        return last - first;
    }
}

/// <summary>
/// The parts a car ran on, most recently used first, with the number of sessions that
/// named a part but had no distance and so were left out of the counting.
/// </summary>
public sealed record PartsLifeResult(IReadOnlyList<PartLife> Parts, int Uncounted);

public static class PartsLife
{
    /// <summary>
    /// The parts a car has been run over, ordered by when each last turned a wheel.
    /// <paramref name="car"/> is matched as the same vehicle under any of its spellings;
    /// blank gives every car's parts. Ignored sessions are left out; sessions without
    /// distance are counted beside the answer.
    /// </summary>
    public static PartsLifeResult ForCar(string car, string setting)
    {
        // Case-insensitive keys, plus the Trim below, merge "Set A" and " set a " into one part.
        var runsByPart = new Dictionary<string, List<PartRun>>(StringComparer.OrdinalIgnoreCase);
        int uncounted = 0;

        foreach (var (file, note) in TracksideNotes.All())
        {
            // Ignored sessions count neither as runs nor as uncounted.
            if (IgnoredSessions.IsIgnored(file)) continue;

            // Same vehicle, not the same spelling.
            if (!string.IsNullOrWhiteSpace(car) && !VehicleAliases.SameVehicle(note.Car, car)) continue;

            // A note with no setup, without this setting, or with a blank value is skipped and is
            // not counted as uncounted.
            if (note.Setup is null || !note.Setup.TryGetValue(setting, out string? part) || string.IsNullOrWhiteSpace(part)) continue;

            // A session with no cached summary cannot be counted.
            var summary = SessionSummaryCache.ByFileName(file);
            // A missing summary is also skipped silently; only a zero or negative distance
            // increases uncounted.
            if (summary is null) continue;

            // A run the file could not be read for (distance stuck at zero) is counted
            // as uncounted, not as a run of 0 km.
            if (summary.DistanceMetres <= 0f) { uncounted++; continue; }

            // The part name is trimmed before both lookup and insert, so the key stays the same
            // either way.
            if (!runsByPart.TryGetValue(part.Trim(), out var runs))
            {
                // The new list is stored in the dictionary and then appended to below, in the same
                // step.
                runs = [];
                runsByPart[part.Trim()] = runs;
            }
            // RecordedAt is the date the tracksider put on the run; the session's own
            // date stands in where there is none.
            runs.Add(new PartRun(note.RecordedAt ?? summary.SessionDate, file, summary.DistanceKm, summary.RunningSeconds,
                summary.BestLapSeconds));
        }

        // Runs inside a part are sorted oldest first, and parts are sorted by their latest run,
        // newest first.
        var parts = runsByPart.Select(pair => new PartLife(pair.Key,
            pair.Value.OrderBy(r => r.When).ToList())).OrderByDescending(p => p.LastUsed).ToList();
        return new PartsLifeResult(parts, uncounted);
    }

    /// <summary>
    /// The tyre sets a car has gone out on, ordered, as
    /// <see cref="ForCar"/> lists them, by when each last turned a wheel.
    /// </summary>
    public static PartsLifeResult Tyres(string car) => ForCar(car, "Tyre set");

    /// <summary>
    /// The engines a car has been run with, ordered - like the tyre sets, most recently
    /// driven first - by when each last turned a wheel.
    /// </summary>
    public static PartsLifeResult Engines(string car) => ForCar(car, "Engine");

    /// <summary>
    /// True if the part's name matches the word asked for, ignoring case and surrounding
    /// spaces; a blank word matches every part.
    /// </summary>
    private static bool Matches(string? a, string? b)
    {
        // A blank or null second argument matches any name, including a null one.
        if (string.IsNullOrWhiteSpace(b)) return true;
        // A null name against a non-blank word compares null with a string and returns false.
        return string.Equals(a?.Trim(), b.Trim(), System.StringComparison.OrdinalIgnoreCase);
    }
}
