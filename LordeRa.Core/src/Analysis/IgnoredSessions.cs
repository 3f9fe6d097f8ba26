/*
 * Keeps a set of session filenames, read lazily from a JSON list on first use and written back
 * only when a toggle actually changes it. Every public member takes the same lock and loads the
 * set before using it, so all callers share one cached set. Names are trimmed and compared
 * ignoring case, so "Lap1.csv " and "lap1.csv" are one entry.
 */
using System.Text.Json;

namespace LordeRa.Core.Analysis;

/// <summary>
/// The sessions you've told LordeRa to leave out when working out the track record. Taking one off or
/// putting it back only changes this list; nothing is deleted.
///
/// It is a plain list kept in the app's storage folder.
/// </summary>
public static class IgnoredSessions
{
    private static readonly object Gate = new();
    /// <summary>
    /// Null means not loaded yet; Forget puts it back to null.
    /// </summary>
    private static HashSet<string>? _ignored;
    /// <summary>True when the file was there but could not be read, so saving must not overwrite it.</summary>
    private static bool _readFailed;

    private static string BookPath => LordeRaStorage.File("ignored.json");

    /// <summary>Whether that session should be left out of the track record.</summary>
    public static bool IsIgnored(string sessionFileName)
    {
        if (string.IsNullOrWhiteSpace(sessionFileName)) return false;
        // Trimmed the same way Set stores names, so lookups match.
        lock (Gate) { LoadIfNeeded(); return _ignored!.Contains(sessionFileName.Trim()); }
    }

    /// <summary>Tick a session off one way or the other: onto the list, or back off it.</summary>
    public static void Set(string sessionFileName, bool ignored)
    {
        if (string.IsNullOrWhiteSpace(sessionFileName)) return;
        var name = sessionFileName.Trim();
        lock (Gate)
        {
            LoadIfNeeded();
            // Add and Remove return false when nothing changes, such as adding a name already
            // listed, so no write happens.
            var changed = ignored ? _ignored!.Add(name) : _ignored!.Remove(name);
            if (changed) Save();
        }
    }

    /// <summary>How many sessions are being left out.</summary>
    public static int Count { get { lock (Gate) { LoadIfNeeded(); return _ignored!.Count; } } }

    /// <summary>Every session you've ticked off, by filename.</summary>
    public static IReadOnlyCollection<string> All()
    {
        // Hands back a new list, so callers never hold the live set.
        lock (Gate) { LoadIfNeeded(); return _ignored!.ToList(); }
    }

    private static void LoadIfNeeded()
    {
        if (_ignored is not null) return;
        _readFailed = false;
        try
        {
            _ignored = !File.Exists(BookPath)
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(BookPath))
                                      ?? new List<string>(),
                                      StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The file could not be read; use an empty list for this run but leave the file alone.
            _readFailed = true;
            _ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // Bad JSON ends here with an empty list instead of an exception.
            _ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private static void Save()
    {
        if (_readFailed) return;
        try
        {
            // The folder may not exist yet on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(BookPath)!);
            // Sorted ignoring case, so the file's order stays stable between saves.
            File.WriteAllText(BookPath,
                JsonSerializer.Serialize(_ignored!.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
                                         new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* a failed save keeps the change in memory for this run only */ }
    }

    /// <summary>Test hook: forget the loaded list so the next look reads the file again.</summary>
    internal static void Forget()
    {
        lock (Gate) _ignored = null;
    }
}
