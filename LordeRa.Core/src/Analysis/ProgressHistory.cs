/*
 * Collects summaries of earlier sessions that share the current session's track-and-car key, so
 * progress can be compared. FindMatchingFiles scans session files and reads car and track from
 * SessionIndexCache, or from the file on a cache miss, filing new entries back. ForSessionAsync
 * keeps the newest matches, reuses cached summaries and parses the rest on the thread pool, then
 * saves the cache. PreviousFiles is a synchronous lookup that also searches the current file's
 * folder and keeps only sessions dated before a given time. Remember adds an already loaded
 * session to the summary cache.
 */
using System.IO;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Collects SessionSummary objects for the progress-over-time view: finds saved sessions
/// on the same track with the same car, and parses each one (cached after the first pass).
/// </summary>
public static class ProgressHistory
{
    /// <summary>
    /// With ten matching files, only the six newest are summarised.
    /// </summary>
    const int MaxSessions = 6;

    // Finds the session files that match this track and car and takes the most recent
    // handful. Each file is parsed at most once, thanks to SessionSummaryCache - the only
    // expensive step.
    public static async Task<IReadOnlyList<SessionSummary>> ForSessionAsync(
        LoadedSession current,
        string? currentFilePath,
        IProgress<string>? status = null,
        CancellationToken cancellationToken = default)
    {
        var directories = AppSettings.Load().FoldersOrDefault;

        // Without a track name no key can be formed, so no history is given.
        if (current.Stats.TrackName is null) return Array.Empty<SessionSummary>();

        string wantedKey = TrackSegments.KeyFor(current.Stats.TrackName, current.Stats.CarName);

        List<(string FilePath, DateTime Date, long Bytes)> matching;
        try
        {
            // Any failure during the scan, including cancellation of the token, is caught and
            // gives an empty history rather than an exception.
            matching = await Task.Run(() => FindMatchingFiles(directories, wantedKey, currentFilePath), cancellationToken);
        }
        catch (Exception) { return Array.Empty<SessionSummary>(); }

        if (matching.Count == 0) return Array.Empty<SessionSummary>();

        // The most recent few, oldest first, for display.
        var recentFirst = matching.OrderByDescending(c => c.Date).Take(MaxSessions).ToList();
        // The newest six are picked first and then re-sorted oldest to newest for display.
        var recent = recentFirst.OrderBy(c => c.Date).ToList();  // oldest to newest

        // The track's segment fingerprint is passed to the cache lookup along with path and size.
        string fingerprint = TrackSegments.LoadFor(current.Stats.TrackName)?.Fingerprint ?? string.Empty;
        var summaries = new List<SessionSummary>();

        foreach (var (path, date, bytes) in recent)
        {
            // Unlike during the scan, cancellation here is thrown out to the caller.
            cancellationToken.ThrowIfCancellationRequested();

            // A cache hit avoids loading the file at all.
            var cached = SessionSummaryCache.Get(path, bytes, fingerprint);
            if (cached is not null)
            {
                summaries.Add(cached);
            }
            else
            {
                // Status is reported only for files that really need parsing.
                status?.Report($"Looking back at {Path.GetFileName(path)}...");
                try
                {
                    var summary = await Task.Run(async () =>
                    {
                        var loaded = await SessionFiles.LoadAsync(path, cancellationToken);
                        // A file that fails to load gives a null summary, which is then neither
                        // cached nor returned.
                        return loaded is null ? null : SessionSummaryBuilder.Build(loaded, path, date);
                    }, cancellationToken);

                    if (summary is not null)
                    {
                        SessionSummaryCache.Put(summary);
                        summaries.Add(summary);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { /* unreadable file: skip it */ }
            }
        }

        // The cache is written once after the loop, even if every file was a cache hit.
        SessionSummaryCache.Save();
        return summaries;
    }

    // The matching files from before the current session, most recent first, searched in
    // the current session's own folder as well as the configured folders.
    public static IReadOnlyList<(string FilePath, DateTime Date)> PreviousFiles(
        LoadedSession current,
        string? currentFilePath,
        DateTime currentDate,
        int most = 5)
    {
        if (current.Stats.TrackName is null) return Array.Empty<(string, DateTime)>();

        var folders = new List<string>();
        // GetDirectoryName can give null or an empty string; the pattern below keeps only a real
        // folder.
        string? currentFolder = currentFilePath is null ? null : Path.GetDirectoryName(currentFilePath);
        if (currentFolder is { Length: > 0 }) folders.Add(currentFolder);
        // The current folder may also be among the configured ones; the DistinctBy below removes
        // paths found twice, ignoring case.
        folders.AddRange(AppSettings.Load().FoldersOrDefault);

        string wantedKey = TrackSegments.KeyFor(current.Stats.TrackName, current.Stats.CarName);
        // The date comparison is strict, so a session stamped at exactly currentDate is left out;
        // at most `most` files are returned, newest first.
        return FindMatchingFiles(folders, wantedKey, currentFilePath)
            .Where(c => c.Date < currentDate)
            .DistinctBy(c => c.FilePath, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(c => c.Date)
            .Take(most)
            .Select(c => (c.FilePath, c.Date))
            .ToList();
    }

    // The session just loaded joins the cached history - its summary is built from what
    // is already in memory.
    public static void Remember(LoadedSession session, string filePath)
    {
        // Without the file on disk nothing is cached, because the fallback date below reads from
        // it.
        if (!File.Exists(filePath)) return;
        try
        {
            // The date falls back from the session's start time, to the start time stored in the
            // file, to the file's last write time.
            var date = session.StartedAt ?? SessionFiles.StartedAt(filePath)
                ?? new FileInfo(filePath).LastWriteTime;
            var summary = SessionSummaryBuilder.Build(session, filePath, date);
            if (summary is null) return;

            SessionSummaryCache.Put(summary);
            SessionSummaryCache.Save();
        }
        catch (Exception) { /* history is nice-to-have */ }
    }

    // Every session file in the folders whose track and car match the wanted key, apart
    // from the current file. Car and track are read once per file and kept in
    // SessionIndexCache, keyed by path and length.
    static List<(string FilePath, DateTime Date, long Bytes)> FindMatchingFiles(
        IEnumerable<string> directories,
        string wantedKey,
        string? currentFilePath)
    {
        var matching = new List<(string FilePath, DateTime Date, long Bytes)>();
        // Files from every folder are checked in turn; only the current file is skipped by path.
        foreach (var fileInfo in SessionFiles.Counting(directories))
        {
            // The path comparison ignores case, so a differently cased path to the current file is
            // still excluded.
            if (currentFilePath is not null &&
                string.Equals(fileInfo.FullName, currentFilePath, StringComparison.OrdinalIgnoreCase))
                continue;

            // The cache key includes the file length, so a file whose size has changed is read
            // again.
            var indexed = SessionIndexCache.Get(fileInfo.FullName, fileInfo.Length);
            // The cached tuple holds track first, so its items are swapped to fit the (car, track)
            // deconstruction.
            var (carName, trackName) = indexed.HasValue
                ? (indexed.Value.Item2, indexed.Value.Item1)
                : SessionFiles.ReadCarAndTrack(fileInfo.FullName);
            // Only newly read files are added; cache hits are not written back.
            if (!indexed.HasValue) SessionIndexCache.Put(fileInfo.FullName, fileInfo.Length, trackName, carName);

            if (TrackSegments.KeyFor(trackName, carName) != wantedKey) continue;

            // A file with no recorded start time falls back to its last write time.
            var date = SessionFiles.StartedAt(fileInfo.FullName) ?? fileInfo.LastWriteTime;
            matching.Add((fileInfo.FullName, date, fileInfo.Length));
        }

        // The index cache is saved once per scan, after every file has been looked at.
        SessionIndexCache.Save();
        return matching;
    }
}
