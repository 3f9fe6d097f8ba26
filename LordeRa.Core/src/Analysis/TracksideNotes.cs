/*
 * Keeps one indented JSON notes file per session in a notes folder, and reads setup changes back
 * out of them. Save writes a note or deletes its file when nothing is left in it. Load and All
 * read notes back, and turn any unreadable file into a missing note. ParseChanges turns the
 * driver's free-text change lines into setting/value pairs. LastValues scans every notes file for
 * the same vehicle, matched through VehicleAliases, and merges the parsed changes with the stored
 * Setup rows. For each setting it keeps the value from the note with the latest RecordedAt.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Each session's own notes, saved alongside it — driver, felt impression, the setup changes
/// made since last time.
/// </summary>
public static class TracksideNotes
{
    /// <summary>Same file name as the session it belongs to, in a sub-folder.</summary>
    public static string DefaultDirectory =>
        Path.Combine(LordeRaStorage.Root, "notes");

    /// <summary>The notes for one outing, or nothing when it has none.</summary>
    public static TracksideNote? Load(string sessionFileName)
    {
        // A missing file, bad JSON or an IO error all come back as null.
        try
        {
            var path = PathFor(sessionFileName);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<TracksideNote>(File.ReadAllText(path))
                : null;
        }
        catch { return null; }
    }

    /// <summary>Every set of notes, newest first, for a simple list in the app.</summary>
    public static IReadOnlyList<(string FileName, TracksideNote Note)> All()
    {
        var all = new List<(string FileName, TracksideNote Note)>();
        // If enumeration fails partway, the notes gathered so far are still returned and sorted.
        try
        {
            if (!Directory.Exists(DefaultDirectory)) return all;
            foreach (var file in Directory.EnumerateFiles(DefaultDirectory, "*.notes.json"))
            {
                var name = Path.GetFileName(file);
                // Strips the suffix so the key matches what Save was given, e.g.
                // "race1.notes.json" becomes "race1".
                name = name[..^".notes.json".Length];
                var note = Load(name);
                // Files that failed to load or held JSON null are left out of the list.
                if (note is not null) all.Add((name, note));
            }
        }
        catch { }
        // A note without RecordedAt is ordered by its UpdatedUtc instead.
        return all.OrderByDescending(t => t.Note.RecordedAt ?? t.Note.UpdatedUtc).ToList();
    }

    /// <summary>
    /// Saves the driver's notes for a session. With nothing in any of it, the file is removed
    /// again rather than left behind as an empty set.
    /// </summary>
    public static void Save(string sessionFileName, TracksideNote note)
    {
        var path = PathFor(sessionFileName);
        // The file is removed only when IsEmpty holds and SessionName is blank as well, so a note
        // with just a name is still kept.
        if (note.IsEmpty && string.IsNullOrWhiteSpace(note.SessionName))
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        // The folder is created on first write, since reads only check that it exists.
        Directory.CreateDirectory(DefaultDirectory);
        File.WriteAllText(path, JsonSerializer.Serialize(note, Options));
    }

    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    // A line reads "Setting: to" or "Setting: from -> to", optionally followed by a remark
    // in parentheses.
    static readonly Regex ChangeLine = new(
        @"^\s*(?<setting>[^:\r\n]{1,40}):\s*(?:(?<from>[^\r\n]*?)\s*->\s*)?(?<to>[^\r\n(]*?)\s*(?:\([^\r\n]*\))?\s*$");

    /// <summary>
    /// One setup change a driver wrote. <paramref name="From"/> is empty when only the new
    /// value was given — "Compression: firmer".
    /// </summary>
    public sealed record SetupChange(string Setting, string? From, string To);

    /// <summary>
    /// The driver's own setup changes, one item per line in the form
    /// "Ride height: 34 mm -> 32 mm" or "Ride height: 32 mm".
    /// Labels and lines not written that way are skipped rather than guessed at.
    /// </summary>
    public static IReadOnlyList<SetupChange> ParseChanges(string? text)
    {
        var changes = new List<SetupChange>();
        // Null text yields an empty list. Splitting on '\n' leaves a trailing '\r' on Windows
        // lines, which the pattern's closing \s* absorbs. For example, "Ride height: 34 mm -> 32
        // mm (rear)" gives setting "Ride height", from "34 mm" and to "32 mm"; the remark is
        // dropped.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var match = ChangeLine.Match(raw);
            if (!match.Success) continue;
            var setting = match.Groups["setting"].Value.Trim();
            var to      = match.Groups["to"].Value.Trim();
            // Lines with nothing after the colon, such as a "Setup:" heading, are skipped, as are
            // settings that NoteLines.IsLabel marks as labels.
            if (to.Length == 0 || NoteLines.IsLabel(setting)) continue;
            // The from group only succeeds when an arrow is present, and "-> 32 mm" with nothing
            // before the arrow still ends up as a null From.
            var from = match.Groups["from"].Success ? match.Groups["from"].Value.Trim() : null;
            changes.Add(new SetupChange(setting, string.IsNullOrEmpty(from) ? null : from, to));
        }
        return changes;
    }

    /// <summary>
    /// The newest value each setting took for this vehicle, across every earlier saved
    /// outing. Passing a <paramref name="driver"/> leaves out notes kept under another driver.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LastValues(
        string? car,
        DateTime? before,
        string? excludeSessionFile,
        string? driver = null)
    {
        // Keys are case-insensitive, so "Camber" and "camber" in different notes compete for one
        // entry.
        var newest = new Dictionary<string, (string Value, DateTime At)>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(car) || !Directory.Exists(DefaultDirectory)) return new Dictionary<string, string>();
        // The same sanitising as Save is used, so this path equals the enumerated file of the
        // excluded session.
        string? excluding = excludeSessionFile is null ? null : PathFor(excludeSessionFile);
        foreach (var file in Directory.EnumerateFiles(DefaultDirectory, "*.notes.json"))
        {
            if (string.Equals(file, excluding, StringComparison.OrdinalIgnoreCase)) continue;
            TracksideNote? note;
            try { note = JsonSerializer.Deserialize<TracksideNote>(File.ReadAllText(file)); }
            catch { continue; }
            if (note is null) continue;
            var at = note.RecordedAt;
            // Notes without RecordedAt are never used, because the newest-wins rule below needs a
            // time.
            if (at is null || !VehicleAliases.SameVehicle(note.Car, car)) continue;
            // Notes kept under another driver's name are not this driver's "last time".
            if (driver is not null && note.Driver is not null
                && !string.Equals(note.Driver, driver, StringComparison.OrdinalIgnoreCase)) continue;
            // The bound is strict: a note recorded exactly at the given time counts as the current
            // one, not an earlier one.
            if (before is not null && at.Value >= before.Value) continue;

            // Setup rows that belong to one session only are left out.
            var entries = ParseChanges(note.Changes).Select(c => (c.Setting, c.To))
                .Concat((note.Setup ?? new Dictionary<string, string>())
                    .Where(kv => !string.IsNullOrWhiteSpace(kv.Value) && !SessionSetup.IsPerSession(kv.Key))
                    .Select(kv => (kv.Key, kv.Value.Trim())));
            foreach (var (setting, value) in entries)
            {
                // For example, Camber -2.5 at 10:00 and -3.0 at 11:00 give -3.0. Because the test
                // is >=, a later entry with the same time replaces an earlier one. Within one
                // note, Setup rows come after parsed changes, so a Setup row wins for the same
                // setting.
                if (!newest.TryGetValue(setting, out var prior) || at.Value >= prior.At)
                    newest[setting] = (value, at.Value);
            }
        }
        // Drops the timestamps but keeps the case-insensitive lookup for callers.
        return newest.ToDictionary(p => p.Key, p => p.Value.Value, StringComparer.OrdinalIgnoreCase);
    }

    static string PathFor(string sessionFileName)
    {
        // Each invalid file-name character becomes an underscore, e.g. "a/b" becomes "a_b", so any
        // session name gives a usable file name.
        var safe = string.Join("_", sessionFileName.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(DefaultDirectory, safe + ".notes.json");
    }
}
