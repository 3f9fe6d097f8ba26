/*
 * Keeps one summary per session file path in a process-wide dictionary that is loaded from a JSON
 * file under the storage root on first use and written back only when Save is called. Every public
 * method takes the same lock and then loads if needed, so one thread at a time reads or changes
 * the dictionary. Get returns a remembered entry only if its file size, boundary fingerprint,
 * steer-per-yaw readings, distance and car all still hold; otherwise the caller gets null and
 * re-analyses. Put, Get's car confirmation and Forget change memory only, until the next Save.
 */
using System.Text.Json;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Per-boundary summaries for the coaching history, remembered on disk so a re-scan of an
/// unchanged boundary does no work - the same idea as SessionIndexCache one level up.
/// </summary>
public static class SessionSummaryCache
{
    /// <summary>
    /// The one lock for every read and write of _entries, including the lazy load, since
    /// LoadIfNeeded takes no lock of its own.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Keyed by full file path, so each file keeps one summary and a later Put for the same path
    /// replaces it; null means not loaded yet.
    /// </summary>
    static Dictionary<string, SessionSummary>? _entries;
    static string CachePath => Path.Combine(LordeRaStorage.Root, "session-summaries.json");

    /// <summary>The remembered summary for a boundary, if it is for the same file and is still usable.</summary>
public static SessionSummary? Get(string filePath, long size,
        string boundaryFingerprint)
    {
        lock (Gate)
        {
            LoadIfNeeded();
            // A different size is taken to mean the file changed, so the entry is ignored; an
            // empty fingerprint from the caller skips the boundary check below.
            if (!_entries!.TryGetValue(filePath, out var summary)
                || summary.FileSize != size)
                return null;
            // The same file past a different start/finish line is a different
            // boundary - its card belongs to that boundary, not ours.
            if (boundaryFingerprint.Length > 0
                && summary.BoundaryFingerprint != boundaryFingerprint)
                return null;
            // Older summaries carried no steer-per-yaw reading; a card built from
            // one would report corners it never measured, so it is stale.
            if (summary.Segments.Count > 0
                && summary.Segments.All(s => s.SteerPerYaw == null))
                return null;
            // The same for travelled distance: a summary without it cannot be
            // measured from, so the whole card is stale.
            if (summary.DistanceMetres <= 0)
                return null;
            // Summaries written before the car was read from the session itself may carry
            // the wrong car. Check it here, because the summary cache answers first and
            // nothing downstream would ever see it.
            if (SessionIndexCache.CarMayBeWrong(filePath, summary.CarRead))
            {
                // Reads the car from the session file itself; a null car leaves the summary
                // accepted.
                var (car, _) = SessionFiles.ReadCarAndTrack(filePath);
                if (car != null && !string.Equals(car, summary.CarName, StringComparison.Ordinal))
                    return null;
                // Checked and still right - remember that, so the next scan does not
                // re-read the whole file just to answer the same.
                summary = summary with { CarRead = 1 };
                // Held in memory only; it reaches disk with the next Save.
                _entries[filePath] = summary;
            }
            return summary;
        }
    }

    /// <summary>Remembers a boundary's summary, in memory until a save.</summary>
    public static void Put(SessionSummary summary)
    {
        lock (Gate)
        {
            LoadIfNeeded();
            _entries![summary.FilePath] = summary;
        }
    }

    /// <summary>
    /// The newest remembered summary recorded under a file name.
    /// </summary>
    public static SessionSummary? ByFileName(string fileName)
    {
        lock (Gate)
        {
            LoadIfNeeded();
            // The name match ignores case; when several paths share the name, the latest
            // SessionDate wins, and no match gives null.
            return _entries!.Values
                .Where(e => string.Equals(e.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.SessionDate)
                .FirstOrDefault();
        }
    }

    /// <summary>Every remembered summary - the coaching history, across track and car.</summary>
    public static IReadOnlyList<SessionSummary> All()
    {
        lock (Gate)
        {
            LoadIfNeeded();
            // Returns a new list, so callers can enumerate it after the lock is released while Put
            // keeps changing the dictionary.
            return _entries!.Values.ToList();
        }
    }

    /// <summary>
    /// Empties the in-memory cache, so the next read comes from disk rather than
    /// from whatever answer the process remembered last.
    /// </summary>
    internal static void Forget()
    {
        lock (Gate)
        {
            // Anything added with Put since the last Save is dropped here.
            _entries = null;
        }
    }

    /// <summary>
    /// Writes the cache to disk, under the same lock that guards the rest of the cache.
    /// </summary>
    public static void Save()
    {
        lock (Gate)
        {
            // Nothing was ever loaded, so there is nothing to write, and the file on disk is left
            // as it is.
            if (_entries == null)
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllText(CachePath, JsonSerializer.Serialize(_entries));
            }
            catch
            {
                // A cache that cannot be written is simply rebuilt next time.
            }
        }
    }

    static void LoadIfNeeded()
    {
        if (_entries != null)
            return;
        try
        {
            // A missing file, a JSON null, or any read or parse failure starts from an empty
            // cache, which the next Save then overwrites.
            _entries = File.Exists(CachePath)
                ? JsonSerializer.Deserialize<Dictionary<string, SessionSummary>>(
                      File.ReadAllText(CachePath)) ?? new()
                : new();
        }
        catch
        {
            _entries = new();
        }
    }
}
