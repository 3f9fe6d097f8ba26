/*
 * Finds a day's session files for one track and car, then assembles the loaded sessions into an
 * ordered day. FilesOfDay scans the anchor's folder and the configured folders, keeps files
 * started on the anchor's date whose track and car key matches, and returns them with start times.
 * Build sorts the DaySession records by start time, sets each one's setup-file switch flag and
 * recorded setup diff against earlier runs, and keeps only the corners every session measured.
 * DayReview then derives lap and corner bests from that list.
 */
namespace LordeRa.Core.Analysis;

/// <summary>
/// One session of a day: its file, when it was run, its summary, the trackside
/// note and the setup values recorded for it.
/// </summary>
public sealed record DaySession(
    string FilePath,
    string FileName,
    DateTime When,
    SessionSummary Summary,
    TracksideNote? Note,
    IReadOnlyDictionary<string, string>? RecordedSetup = null,
    /// <summary>
    /// The setup file the run was on, or null when none is known.
    /// </summary>
    SetupFile? SetupFile = null)
{
    /// <summary>The change said at the time, tidied — or null to leave it unsaid.</summary>
    public string? Changes =>
        string.IsNullOrWhiteSpace(Note?.Changes) ? null : Note!.Changes!.Trim();

    /// <summary>The differences the recorded setups show between this run and the one
    /// before.</summary>
    public IReadOnlyList<SetupChange>? RecordedChanges { get; init; }

    /// <summary>Whether this run is on a different setup file from the one before it.</summary>
    public bool SwitchedSetupFile { get; init; }

    /// <summary>Whether a change to talk about is on offer at all — said in words or
    /// recorded in the file.</summary>
    public bool SaysWhatChanged => Changes != null || RecordedSetup != null;

    /// <summary>How it felt — a tyre, or the whole lap.</summary>
    public string? Feel =>
        string.IsNullOrWhiteSpace(Note?.Feel) ? null : Note!.Feel!.Trim();

    /// <summary>
    /// One named condition as the note says it — the value as the engineer wrote it —
    /// or null when the note answers nothing for that name.
    /// </summary>
    public string? Condition(string name)
    {
        // A missing setup block, a missing name and a blank answer all give the same null.
        if (Note?.Setup is not { } block ||
            !block.TryGetValue(name, out var answer) ||
            string.IsNullOrWhiteSpace(answer))
            return null;
        // Surrounding whitespace is dropped, so " 26 psi " comes back as "26 psi".
        return answer.Trim();
    }
}

/// <summary>
/// Every session on one track and car from one day, in the order they were run,
/// with the corners all of them measured.
/// </summary>
public sealed record DayReview(
    DateTime Date,
    string Track,
    string Car,
    string? Driver,
    IReadOnlyList<DaySession> Sessions,
    IReadOnlyList<int> Segments)
{
    /// <summary>The best lap of the day across all sessions.</summary>
    public float BestOfDay => Sessions.Min(s => s.Summary.BestLapSeconds);

    /// <summary>The slowest session's best lap.</summary>
    public float SlowestBestOfDay => Sessions.Max(s => s.Summary.BestLapSeconds);

    /// <summary>Any one run's best through a measured corner — null when no run covered it.</summary>
    public float? BestThrough(int segment) =>
        Sessions.Select(s => s.Summary.Segments.FirstOrDefault(x => x.Number == segment))
            .Where(x => x != null)
            .Select(x => x!.BestSeconds)
            .DefaultIfEmpty(float.NaN).Min() is var b && !float.IsNaN(b) ? b : null;
}

/// <summary>
/// FilesOfDay only finds paths with start times; Build expects sessions that are already loaded and
/// can take them in any order.
/// </summary>
public static class DayReviewBuilder
{
    /// <summary>
    /// Every session file in the anchor's folder and the configured folders that was
    /// started on the anchor's calendar day with the anchor's track and car, each with
    /// the moment it was started. Track and car come from the index cache when a file
    /// was seen before.
    /// </summary>
    public static IReadOnlyList<(string Path, DateTime When)> FilesOfDay(
        string anchorPath, string track, string car, DateTime anchorDate)
    {
        // The anchor's own folder is searched first, then the configured ones. A folder can appear
        // twice, and the duplicates are removed at the end.
        var folders = new List<string>();
        var anchorDir = Path.GetDirectoryName(anchorPath);
        if (!string.IsNullOrEmpty(anchorDir)) folders.Add(anchorDir);
        folders.AddRange(Telemetry.AppSettings.Load().FoldersOrDefault);

        var key = TrackSegments.KeyFor(track, car);
        var found = new List<(string, DateTime)>();
        foreach (var file in Telemetry.SessionFiles.Counting(folders))
        {
            // When no start time can be read from the file, its last write time stands in, so a
            // file copied later can fall on a different day.
            var when = Telemetry.SessionFiles.StartedAt(file.FullName) ?? file.LastWriteTime;
            if (when.Date != anchorDate.Date) continue;
            string fileTrack, fileCar;
            // Entries are looked up by path and length, so a file whose size has changed is read
            // again.
            var cached = Telemetry.SessionIndexCache.Get(file.FullName, file.Length);
            if (cached is { } hit)
            {
                (fileTrack, fileCar) = hit;
            }
            else
            {
                (fileCar, fileTrack) = Telemetry.SessionFiles.ReadCarAndTrack(file.FullName);
                Telemetry.SessionIndexCache.Put(file.FullName, file.Length, fileTrack, fileCar);
            }
            // Comparing keys lets TrackSegments.KeyFor decide how names are matched, rather than
            // comparing the raw strings.
            if (TrackSegments.KeyFor(fileTrack, fileCar) == key)
                found.Add((file.FullName, when));
        }
        // The cache is saved once, after the scan, so every new entry goes to disk together.
        Telemetry.SessionIndexCache.Save();
        // DistinctBy keeps the first entry for each path regardless of case, which drops a file
        // reached through two listed folders.
        return found.DistinctBy(f => f.Item1, StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f.Item2).ToList(); // Old to new — the order the day ran in.
    }

    /// <summary>
    /// The day as the engineer kept it — the sessions in order, the recorded
    /// setup changes between one and the next, and setup file switches. Null
    /// when there are no sessions.
    /// </summary>
    public static DayReview? Build(IReadOnlyList<DaySession> sessions)
    {
        if (sessions.Count == 0) return null;
        // The later steps depend on run order. Each run is compared with the earliest run before
        // it that had a setup file or recorded values.
        var ordered = sessions.OrderBy(s => s.When).ToList();

        // What each run's recorded setup changed since the last run that recorded
        // one, and whether the run is on a different setup file from the last one.
        IReadOnlyDictionary<string, string>? priorDry = null;
        SetupFile? priorFile = null;
        for (int i = 0; i < ordered.Count; i++)
        {
            var s = ordered[i];
            var file = s.SetupFile;
            if (file != null)
            {
                // A run with no setup file neither switches nor resets the comparison. With files
                // x, none and y, the third run is marked as switched.
                if (priorFile != null &&
                    !string.Equals(priorFile.Path, file.Path, StringComparison.OrdinalIgnoreCase))
                    ordered[i] = ordered[i] with { SwitchedSetupFile = true };
                priorFile = file;
            }

            if (s.RecordedSetup is { } values)
            {
                // The first run with recorded values has no earlier run to compare with, so its
                // RecordedChanges stays null.
                if (priorDry != null)
                    ordered[i] = ordered[i] with { RecordedChanges = CarSetupValues.Diff(priorDry, values) };
                priorDry = values;
            }
        }

        var first = ordered[0];
        // Only corners that every session has survive. For example, {1,2,3} and {2,3,4} give
        // [2,3]. The first set is reused as the accumulator.
        var segments = ordered.Select(s => s.Summary.Segments.Select(x => x.Number).ToHashSet())
            .Aggregate((a, b) => { a.IntersectWith(b); return a; })
            .OrderBy(n => n)
            .ToList();
        // The date, track, car and driver all come from the earliest run.
        return new DayReview(first.When.Date, first.Summary.TrackName, first.Summary.CarName,
            first.Note?.Driver, ordered, segments);
    }
}
