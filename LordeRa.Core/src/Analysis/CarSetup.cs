/*
 * Parses indented setup text into section-qualified paths, compares two such maps, and caches the
 * setup recorded beside a drive. Parse feeds both Diff and the cached reader, which drops measured
 * outcomes through IsOutcome before storing. Cache entries are shared process-wide behind one lock
 * and revalidated against file length and write time on each read.
 */
using System.Text.RegularExpressions;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// One difference between two setups, one value per side; a side is null when
/// the key is missing there. <paramref name="Path"/> keeps the sections the
/// value lived in, because a key alone does not say which part of the car it
/// belongs to.
/// </summary>
public sealed record SetupChange(string Path, string Before, string After);

/// <summary>
/// The legible half of two setups: not only whether a value changed, but from
/// what to what.
///
/// The section comes from the <i>leading whitespace</i>, and only the
/// whitespace: a line with a blank value is a header, and it stays the parent
/// of every following line that is indented deeper than it.
///
/// Lines with a blank value record nothing by themselves; only lines that carry
/// a value become entries.
/// </summary>
public static class CarSetupValues
{
    /// A blank value makes the line a header, so `FRONT: WING: AERODYNAMICS: {..}`
    /// records nothing by itself — its `ANGLE OF ATTACK: 0` line records
    /// `FRONT / WING / AERODYNAMICS / ANGLE OF ATTACK`, one path per real setting.
    public static IReadOnlyDictionary<string, string> Parse(string setupYaml)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(setupYaml)) return values;

        // Sorted by indentation, so joined paths list sections from outermost to innermost.
        var stack = new SortedDictionary<int, string>(); // indentation → section name
        foreach (var raw in setupYaml.Replace("\r\n", "\n").Split('\n'))
        {
            if (raw.Trim().Length == 0) continue;
            // Only spaces count as indentation; tabs leave indent at zero.
            var indent = raw.Length - raw.TrimStart(' ').Length;
            // The key stops at the first colon, so a value may itself contain colons; lines
            // without a colon are skipped.
            var m = Regex.Match(raw.Trim(), @"^(?<key>[^:]+):\s*(?<value>.*)$");
            if (!m.Success) continue;

            var key = m.Groups["key"].Value.Trim();
            var value = m.Groups["value"].Value.Trim();
            if (value.Length == 0)
            {
                // A header replaces every header at its own depth or deeper, e.g. "FRONT:" at 0
                // then "  WING:" at 2, then "REAR:" at 0 leaves only REAR.
                foreach (var deeper in stack.Keys.Where(k => k >= indent).ToList())
                    stack.Remove(deeper);
                stack[indent] = key;
            }
            else
            {
                // Only headers shallower than the line apply: "FRONT:" at 0, "  WING:" at 2, "
                // CAMBER: 3" at 4 stores "FRONT / WING / CAMBER" = "3".
                var path = string.Join(" / ", stack.Where(s => s.Key < indent).Select(s => s.Value).Append(key));
                // A repeated path, compared without case, keeps the later value.
                values[path] = value;
            }
        }
        return values;
    }

    /// <summary>Changed parameters, in a stable order, outcomes excluded.</summary>
    public static IReadOnlyList<SetupChange> Diff(
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after)
    {
        var changes = new List<SetupChange>();
        // Union of both key sets, deduplicated without case, sorted so output order does not
        // depend on dictionary order.
        foreach (var path in before.Keys.Concat(after.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p))
        {
            if (IsOutcome(path)) continue;

            before.TryGetValue(path, out var a);
            after.TryGetValue(path, out var b);
            // A key on one side only yields null on the other; values differing only in case are
            // not changes.
            if (!string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
                changes.Add(new SetupChange(path, a, b));
        }
        return changes;
    }

    // Keyed on path, and reused only while the file's length and last write
    // time are unchanged.
    private static readonly object RecordedGate = new();
    private static readonly Dictionary<string, (long Length, DateTime Stamp, IReadOnlyDictionary<string, string> Values, SetupFile File)>
        RecordedByPath = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The setup a drive actually ran with, from the file recorded beside the
    /// telemetry, outcomes excluded. Null when the file is missing or cannot
    /// be inspected.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? Recorded(string path) => ReadRecorded(path)?.Values;

    public static SetupFile? RecordedFile(string path) => ReadRecorded(path)?.File;

    /// <summary>
    /// File metadata is read first; any exception from it is treated as an unreadable file.
    /// </summary>
    private static (IReadOnlyDictionary<string, string> Values, SetupFile File)? ReadRecorded(string path)
    {
        long length;
        DateTime stamp;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            length = info.Length;
            stamp = info.LastWriteTimeUtc;
        }
        catch (Exception)
        {
            return null;
        }

        lock (RecordedGate)
        {
            // A hit needs both length and write time to match, otherwise the file is read again.
            if (RecordedByPath.TryGetValue(path, out var cached)
                && cached.Length == length
                && cached.Stamp == stamp)
                return (cached.Values, cached.File);
        }

        // Reading and parsing run outside the lock, so concurrent callers for one path may each
        // read it.
        var yaml = SessionFiles.ReadSetupYaml(path);
        // When no YAML comes back, Values stays null, so Recorded returns null while RecordedFile
        // can still return the file.
        var values = yaml is null ? null : Parse(yaml).Where(kv => !IsOutcome(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        var file = SessionFiles.ReadSetupFile(path);

        lock (RecordedGate)
        {
            RecordedByPath[path] = (length, stamp, values, file);
        }

        return (values, file);
    }

    /// <summary>
    /// Empties the cache so every path is read again on its next request.
    /// </summary>
    internal static void Forget()
    {
        lock (RecordedGate) RecordedByPath.Clear();
    }

    /// <summary>
    /// Substring match anywhere in the path, ignoring case, so a matching section name excludes
    /// everything beneath it.
    /// </summary>
    private static bool IsOutcome(string path) =>
        path.Contains("AeroBalanceCalc", StringComparison.OrdinalIgnoreCase)
        || path.Contains("LastHotPressure", StringComparison.OrdinalIgnoreCase)
        || path.Contains("LastTemps", StringComparison.OrdinalIgnoreCase)
        || path.Contains("TreadRemaining", StringComparison.OrdinalIgnoreCase)
        || path.Contains("CornerWeight", StringComparison.OrdinalIgnoreCase)
        || path.Contains("UpdateCount", StringComparison.OrdinalIgnoreCase)
        || path.Contains("FuelLevel", StringComparison.OrdinalIgnoreCase);
}
