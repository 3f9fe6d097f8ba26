/*
 * Gathers setup runs for one car from two sources: trackside notes that carry entered setup
 * values, and cached non-MyChron session summaries whose files hold recorded setup values. Build
 * merges both sources, drops ignored sessions, keeps one run per session file and only the newest
 * runs, then splits value names into session conditions and setup rows. Vehicles and Tracks count
 * distinct session files per canonical name from the same two sources, using Summarised to exclude
 * MyChron summaries.
 */
namespace LordeRa.Core.Analysis;

/// <summary>
/// Groups recorded setup sheets and session summaries into runs.
/// </summary>
public static class SetupHistoryBuilder
{
    /// <summary>
    /// Returns null when no run survives; most limits both the summaries scanned and the final run
    /// count.
    /// </summary>
    public static SetupHistory? Build(string car, string? track = null, int most = 10)
    {
        // A blank car matches every vehicle and a null track matches every track, but an empty
        // track string still goes through SameTrack.
        bool matches(string? runCar, string? runTrack)
            => (string.IsNullOrWhiteSpace(car) || VehicleAliases.SameVehicle(runCar, car))
            && (track is null || TrackAliases.SameTrack(runTrack, track));

        // A note's time is RecordedAt, or UpdatedUtc when that is null, and the cached summary for
        // the same file is attached.
        IEnumerable<SetupRun> noted = TracksideNotes.All()
            .Where(n => !IgnoredSessions.IsIgnored(n.FileName))
            .Where(n => matches(n.Note.Car, n.Note.Track))
            .Where(n => n.Note.Setup is { Count: > 0 })
            .Select(n => new SetupRun(n.FileName, n.Note.RecordedAt ?? n.Note.UpdatedUtc,
                n.Note.Track, n.Note, SessionSummaryCache.ByFileName(n.FileName)));

        // A blank car reads no summaries, so only notes contribute. Take(most) runs before
        // summaries without recorded values are dropped, so fewer than most summary runs can
        // remain.
        IEnumerable<SetupRun> measured = (string.IsNullOrWhiteSpace(car) ? Enumerable.Empty<SessionSummary>() : Summarised())
            .Where(s => matches(s.CarName, s.TrackName))
            .Where(s => !IgnoredSessions.IsIgnored(s.FileName))
            .OrderByDescending(s => s.SessionDate)
            .Take(most)
            .Select(s => new { s, recorded = CarSetupValues.Recorded(s.FilePath) })
            .Where(x => x.recorded is not null)
            .Select(x => new SetupRun(x.s.FileName, x.s.SessionDate, x.s.TrackName,
                TracksideNotes.Load(x.s.FileName), x.s,
                x.recorded, CarSetupValues.RecordedFile(x.s.FilePath)));

        // Summary runs come first, so DistinctBy keeps them over a note with the same file name,
        // compared case-insensitively. With 15 runs and most = 10, the 10 newest are kept and then
        // ordered oldest first.
        List<SetupRun> runs = measured.Concat(noted)
            .DistinctBy(r => r.SessionFileName, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(r => r.When)
            .Take(most)
            .OrderBy(r => r.When)
            .ToList();

        if (runs.Count == 0)
            return null;

        // A value that names a session condition is an input wherever it
        // appears, never a setup row.
        IEnumerable<string> entered = runs.SelectMany(r =>
            (r.Note?.Setup ?? new()).Where(kv => !string.IsNullOrWhiteSpace(kv.Value)).Select(kv => kv.Key));

        // Only recorded keys are compared here; names entered in notes are handled separately.
        List<string> names = runs.SelectMany(r => r.Recorded?.Keys ?? Enumerable.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A value with one reading across the runs has nothing to compare against.
        List<string> varying = names.Where(n =>
            runs.Select(r => r.Value(n)).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            .ToList();

        // Air temp and Track temp are offered only when some run has recorded values, and a
        // condition name stays only if at least one run has a value for it.
        List<string> condition = entered
            .Concat(runs.Any(r => r.Recorded is not null) ? new[] { "Air temp", "Track temp" }
                    : Array.Empty<string>())
            .Where(SessionSetup.IsCondition)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(n => runs.Any(r => r.Value(n) is not null))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Setup rows are the entered names that are not conditions plus the varying recorded
        // names, sorted case-insensitively. The last argument counts recorded names that have one
        // reading across all runs.
        return new SetupHistory(car, runs, condition, entered
            .Where(n => !SessionSetup.IsCondition(n))
            .Concat(varying)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList(), names.Count - varying.Count);
    }

    /// <summary>
    /// The vehicles of one arena that have a setup history, grouped by
    /// their canonical name so aliases of one vehicle are one entry, most
    /// recently used first.
    /// </summary>
    public static IReadOnlyList<SetupVehicle> Vehicles(Arena arena)
    {
        // Every summary is attributed to iRacing as its source.
        var fromSessions = Summarised()
            .Where(s => s.CarName is { Length: > 0 } && !IgnoredSessions.IsIgnored(s.FileName))
            .Select(s => (car: s.CarName!, file: s.FileName, when: s.SessionDate,
                          source: LordeRa.Core.Telemetry.SessionSource.IRacing));

        // A note is attributed to MyChron when its file name is a MyChron file, otherwise to
        // iRacing.
        var fromNotes = TracksideNotes.All()
            .Where(n => n.Note.Car is { Length: > 0 } && n.Note.Setup is { Count: > 0 })
            .Where(n => !IgnoredSessions.IsIgnored(n.FileName))
            .Select(n => (car: n.Note.Car!, file: n.FileName, when: n.Note.RecordedAt ?? n.Note.UpdatedUtc,
                          source: LordeRa.Core.Telemetry.SessionFiles.IsMyChron(n.FileName)
                              ? LordeRa.Core.Telemetry.SessionSource.MyChron
                              : LordeRa.Core.Telemetry.SessionSource.IRacing));

        // Aliases fall back to the raw car name. Counting distinct file names means a session with
        // both a summary and a note counts once.
        return fromSessions.Concat(fromNotes)
            .Where(r => VehicleBook.KindFor(r.car, r.source).Arena == arena)
            .GroupBy(r => VehicleAliases.CanonicalName(r.car) ?? r.car, StringComparer.OrdinalIgnoreCase)
            .Select(g => new SetupVehicle(g.Key,
                                          g.Select(r => r.file).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                                          g.Max(r => r.when)))
            .OrderByDescending(v => v.LastUsed)
            .ToList();
    }

    /// <summary>
    /// Every track one vehicle has run on, with how many distinct sessions
    /// it has there, most-used first.
    /// </summary>
    public static IReadOnlyList<(string Track, int Runs)> Tracks(string vehicle)
    {
        // Unlike notes, summaries are not required to carry setup values.
        var fromSessions = Summarised()
            .Where(s => VehicleAliases.SameVehicle(s.CarName, vehicle) && !IgnoredSessions.IsIgnored(s.FileName))
            .Select(s => (track: s.TrackName, file: s.FileName));

        var fromNotes = TracksideNotes.All()
            .Where(n => VehicleAliases.SameVehicle(n.Note.Car, vehicle)
                        && n.Note.Setup is { Count: > 0 } && !IgnoredSessions.IsIgnored(n.FileName))
            .Select(n => (track: n.Note.Track, file: n.FileName));

        // Blank tracks are dropped. The first tuple element holds the canonical track name, or the
        // raw name, and each distinct file counts once.
        return fromSessions.Concat(fromNotes)
            .Where(r => r.track is { Length: > 0 })
            .GroupBy(r => TrackAliases.CanonicalName(r.track) ?? r.track!, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Track: g.Key,
                          Runs: g.Select(r => r.file).Distinct(StringComparer.OrdinalIgnoreCase).Count()))
            .OrderByDescending(t => t.Runs)
            .ToList();
    }

    /// <summary>
    /// The cached session summaries that are not MyChron files.
    /// </summary>
    static IEnumerable<SessionSummary> Summarised()
        => SessionSummaryCache.All().Where(s => !LordeRa.Core.Telemetry.SessionFiles.IsMyChron(s.FilePath));
}
