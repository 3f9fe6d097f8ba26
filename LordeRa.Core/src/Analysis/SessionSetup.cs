/*
 * Turns one session's setup into a sheet of grouped items plus a list of changes, and then into
 * text lines for the coach. For takes one of two paths. When the session has sim YAML, the
 * recorded values lead, hand-entered values only fill gaps, and the changes come from the recorded
 * values alone. Otherwise the entered values lead and the previous sheet fills in behind them.
 * Name-based helpers decide what is per-session and which group each setting belongs to.
 */
namespace LordeRa.Core.Analysis;

/// <summary>The kart-kind key and condition keys: one definition, not copies.</summary>
public static class SessionSetup
{
    /// <summary>The sheet entry that names this session's kart.</summary>
    public const string Kind = "Session";

    /// <summary>Per-session conditions, with the sheet's own names.</summary>
    public const string AirTemp = "Air temp";
    public const string TrackTemp = "Track temp";
    /// <summary>
    /// Tyre set and Engine fail IsCondition, so unlike the temperatures they are carried forward to
    /// later sheets.
    /// </summary>
    public const string TyreSet = "Tyre set";
    public const string Engine = "Engine";

    /// <summary>The cold/hot pressure pair for each corner.</summary>
    public static string ColdPressure(string corner) => "Cold pressure " + corner;
    public static string HotPressure(string corner) => "Hot pressure " + corner;

    /// <summary>The corners, in the order the sheet writes them.</summary>
    public static readonly string[] Corners = ["FL", "FR", "RL", "RR"];

    /// <summary>
    /// This session's setup as it stands: what the sim recorded when it wrote the
    /// file, plus what was carried forward from an earlier sheet (the caller parses
    /// that one - a session whose sim left no YAML has nowhere else to read from).
    /// </summary>
    /// <param name="carried">The previous sheet's values to carry forward; may be null.</param>
    public static SessionSetupSheet For(
        Telemetry.LoadedSession session,
        TracksideNote? note,
        IReadOnlyDictionary<string, string>? carried)
    {
        if (session.CarSetupYaml is not null)
        {
            // Keys containing UpdateCount are dropped first, so they never become items or
            // changes; the map ignores case, which the gap check below relies on.
            var recorded = CarSetupValues.Parse(session.CarSetupYaml)
                .Where(kv => !kv.Key.Contains("UpdateCount", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

            // What was put in by hand only fills in what the sim didn't record.
            var simItems = recorded
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => new SetupItem(SimGroup(kv.Key), kv.Key, kv.Value, SetupSource.Recorded))
                .ToList();
            // An entered path is skipped when the sim recorded it in any casing or its value is
            // blank; kept entries go after the sorted recorded ones and are grouped by KartGroup.
            foreach (var (path, value) in note?.Setup ?? new Dictionary<string, string>())
            {
                if (recorded.ContainsKey(path) || string.IsNullOrWhiteSpace(value)) continue;
                simItems.Add(new SetupItem(KartGroup(path), path, value.Trim(), SetupSource.Entered));
            }

            // The changes are what the sim recorded against the carried sheet.
            IReadOnlyList<SetupChange> simChanges = carried is null ? [] : CarSetupValues.Diff(carried, recorded);
            return new SessionSetupSheet(simItems, simChanges);
        }

        // No file to copy: the sheet is what was entered, next to what it replaced
        var entered = (note?.Setup ?? new Dictionary<string, string>())
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .GroupBy(kv => kv.Key.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().Value.Trim(), StringComparer.OrdinalIgnoreCase);

        var items = new List<SetupItem>();
        foreach (var (path, value) in entered)
            items.Add(new SetupItem(KartGroup(path), path, value, SetupSource.Entered));
        foreach (var (path, value) in carried ?? new Dictionary<string, string>())
        {
            // Carried entries only fill names nothing was entered for, and never per-session ones,
            // so an earlier session's temperatures or kart kind stay out of this sheet.
            if (entered.ContainsKey(path) || IsPerSession(path)) continue;
            items.Add(new SetupItem(KartGroup(path), path, value, SetupSource.CarriedForward));
        }

        // Only entered values that are not per-session can be changes, compared without case:
        // carried 1400 with entered 1390 gives 1400 -> 1390, entered 1400 gives nothing, and a
        // name the carried sheet lacks gives Before null. Carried values not re-entered are kept,
        // not reported.
        var changes = entered
            .Where(kv => !IsPerSession(kv.Key))
            .Select(kv => new
            {
                kv.Key,
                Before = carried is not null && carried.TryGetValue(kv.Key, out var prior) ? prior : null,
                After = kv.Value,
            })
            .Where(x => !string.Equals(x.Before, x.After, StringComparison.OrdinalIgnoreCase))
            .Select(x => new SetupChange(x.Key, x.Before, x.After))
            .OrderBy(c => c.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The kart kind sorts first, then Chassis, Engine and gearing, Tyres and Conditions, with
        // names alphabetical inside each group.
        return new SessionSetupSheet(
            items.OrderBy(i => GroupOrder(i.Group)).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            changes);
    }

    /// <summary>The coach or the sheet folder describes a setup in one shape</summary>
    /// <param name="since">how the last session to carry a change was named; null when none</param>
    /// <param name="includeSheet">whether to list the sheet itself after the changes</param>
    public static IEnumerable<string> Describe(SessionSetupSheet sheet, string? since, bool includeSheet)
    {
        // A sheet with no items yields nothing, even when it has changes.
        if (sheet.Items.Count == 0)
            yield break;

        // Without since there is no change header at all; with it, an empty change list is
        // reported as unchanged.
        if (since is not null && sheet.Changes.Count > 0)
        {
            yield return "Setup changes since " + since + " (from the setup sheets):";
            // Each path loses its CarSetup head; a null Before shows as (not set) and a null After
            // as (removed).
            foreach (var c in sheet.Changes)
                yield return $"  {string.Join(" / ", SimParts(c.Path))}: {c.Before ?? "(not set)"} -> {c.After ?? "(removed)"}";
        }
        else if (since is not null)
            yield return "Setup sheet unchanged since " + since + ".";

        if (!includeSheet)
            yield break;

        yield return "Setup sheet (* = written for this session, others carried forward or read from the file):";
        // GroupBy keeps the order in which groups first appear in Items, so the sheet's sorting
        // decides the order of these lines.
        foreach (var g in sheet.Items.GroupBy(i => i.Group))
            yield return "  " + g.Key + ": " + string.Join(", ", g.Select(i => Short(i.Name) + " " + i.Value + (i.Source == SetupSource.Entered ? "*" : "")));
    }

    /// <summary>What the setup sheet says the kart is, when it says</summary>
    public static string? KindOf(IReadOnlyDictionary<string, string>? sheet) =>
        sheet is not null && sheet.TryGetValue(Kind, out var kind) && !string.IsNullOrWhiteSpace(kind)
            ? kind.Trim()
            : null;

    /// <summary>Conditions and the kart kind belong to one session, never carried forward</summary>
    public static bool IsPerSession(string name) =>
        name.Equals(Kind, StringComparison.OrdinalIgnoreCase) || IsCondition(name);

    /// <summary>Temperatures, weather and hot pressures describe a moment, not the setup</summary>
    public static bool IsCondition(string name) =>
        name.Equals(AirTemp, StringComparison.OrdinalIgnoreCase)
        || name.Equals(TrackTemp, StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("Weather", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("Hot pressure", StringComparison.OrdinalIgnoreCase);

    /// <summary>File an entered or carried name under the sheet's own group names</summary>
    static string KartGroup(string name)
    {
        // The first match wins: Hot pressure FL becomes a condition before the pressure test can
        // claim it, Cold pressure FL goes to Tyres, and a name with both wheel and gear also goes
        // to Tyres.
        var lower = name.ToLowerInvariant();
        if (name.Equals(Kind, StringComparison.OrdinalIgnoreCase)) return Kind;
        if (IsCondition(name)) return "Conditions";
        if (lower.Contains("pressure") || lower.Contains("tyre") || lower.Contains("tire")
            || lower.Contains("rim") || lower.Contains("wheel")) return "Tyres";
        // Gearing, carburettor and exhaust settings file with the engine
        if (lower.Contains("sprocket") || lower.Contains("gear") || lower.Contains("carb")
            || lower.Contains("jet") || lower.Contains("needle") || lower.Contains("engine")
            || lower.Contains("exhaust") || lower.Contains("header")) return "Engine and gearing";
        return "Chassis";
    }

    /// <summary>
    /// Any group not named here sorts after Conditions.
    /// </summary>
    static int GroupOrder(string group) => group switch
    {
        Kind => -1, "Chassis" => 0, "Engine and gearing" => 1, "Tyres" => 2, "Conditions" => 3, _ => 4
    };

    /// <summary>File a sim path under its own top level name</summary>
    static string SimGroup(string path)
    {
        // CarSetup / Chassis / Front / Camber gives the parts Chassis, Front, Camber and the group
        // Chassis / Front; a path with no separator goes under Setup.
        var parts = SimParts(path);
        return parts.Length > 1 ? string.Join(" / ", parts[..^1]) : "Setup";
    }

    static string Short(string name)
    {
        // Only the last segment is kept, so Camber shows under its group; a name with no separator
        // comes back whole.
        var parts = SimParts(name);
        return parts.Length > 0 ? parts[^1] : name;
    }

    /// <summary>A sim path begins with the sim's name for the set-up; nobody reads it</summary>
    static string[] SimParts(string path)
    {
        // The split needs the separator with its spaces, and CarSetup is dropped only when
        // something follows it.
        var parts = path.Split(" / ");
        return parts.Length > 1 && parts[0].Equals("CarSetup", StringComparison.OrdinalIgnoreCase)
            ? parts[1..]
            : parts;
    }
}

/// <summary>One line of a setup sheet</summary>
/// <param name="Group">the group it is listed under</param>
/// <param name="Name">the setting's name</param>
/// <param name="Value">the setting's value</param>
public sealed record SetupItem(string Group, string Name, string Value, SetupSource Source);
