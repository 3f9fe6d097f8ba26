/*
 * Turns setup change paths and values into short lines a driver reads. Describe sends each change
 * whose path has a corner segment above its last segment into a group, keyed by the path with
 * corner segments removed. Every other change becomes a line at once. DescribeCorners then folds
 * each group into one all-four line, into front and rear axle lines, or into one line per corner.
 * Every line carries the index of the change it came from, so sorting restores input order, and a
 * merged line sits where its group's first change was. Split, Qualify and Words build the names;
 * Line builds the "before to after" text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LordeRa.Core.Analysis;

/// <summary>Setup names and values, said plainly: a value's trailing unit abbreviation in
/// brackets goes, and a path becomes the component a race engineer would name.</summary>
public static class SetupNames
{
    /// The corner a path names, said the way the wheel label says it.
    private static readonly Dictionary<string, string> Corners = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LeftFront"] = "Left front",
        ["RightFront"] = "Right front",
        ["LeftRear"] = "Left rear",
        ["RightRear"] = "Right rear",
    };

    /// The axle a component belongs to. FrontArb reads as the front anti-roll bar:
    /// the axle is what says how the chassis feels in the corner.
    private static readonly Dictionary<string, string> Axles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Front"] = "Front",
        ["FrontDampers"] = "Front",
        ["FrontBrakes"] = "Front",
        ["FrontArb"] = "Front",
        ["Rear"] = "Rear",
        ["RearDampers"] = "Rear",
        ["RearArb"] = "Rear",
    };

    /// The names a driver reads, where they are not the literal words.
    private static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AbsSetting"] = "ABS",
        ["TcSetting"] = "Traction control",
        ["FWtdist"] = "Front weight distribution",
        ["CrossWeight"] = "Cross weight",
        ["BrakePressureBias"] = "Brake bias",
        ["ArbBlades"] = "Anti-roll bar",
        ["ArbSetting"] = "Anti-roll bar",
        ["ArbSize"] = "Anti-roll bar size",
        ["ToeIn"] = "Toe",
        ["TotalToeIn"] = "Toe",
        ["StartingPressure"] = "Cold pressure",
        ["ColdPressure"] = "Cold pressure",
        ["LowSpeedCompressionDamping"] = "Low-speed bump",
        ["HighSpeedCompressionDamping"] = "High-speed bump",
        ["LowSpeedReboundDamping"] = "Low-speed rebound",
        ["HighSpeedReboundDamping"] = "High-speed rebound",
        ["CompressionDamping"] = "Bump",
        ["ReboundDamping"] = "Rebound",
        ["WingAngle"] = "Rear wing",
        ["DiffPreload"] = "Diff preload",
        ["FrictionFaces"] = "Diff friction faces",
        ["FrontMasterCyl"] = "Front master cylinder",
        ["RearMasterCyl"] = "Rear master cylinder",
        ["CenterFrontSplitterHeight"] = "Splitter height",
        ["TireType"] = "Tyre compound",
    };

    /// The value's words: the unit abbreviation goes. Absent is absent.
    public static string? Value(string? value) =>
        value is null ? null : Regex.Replace(value.Trim(), @"\s*\([A-Z]{2,4}\)$", string.Empty);

    /// The component a path means, the way a race engineer says it: FrontArb is the
    /// front anti-roll bar, WheelOffset beside LeftFront is the left front's wheel
    /// offset, and a path nothing qualifies - the brake bias - is said as it stands.
    public static string Plain(string path)
    {
        // Split finds the name and the nearest corner or axle above it. For example,
        // "Chassis/FrontArb/ArbBlades" gives the qualifier "Front" and the Known name "Anti-roll
        // bar", which Qualify turns into "Front anti-roll bar".
        var (qualifier, name) = Split(path);
        return qualifier is null ? name : Qualify(qualifier, name);
    }

    /// The setup's changes said the way a mechanic reads them, left to right.
    /// The same change on both corners of an axle is said once; the same change
    /// on all four corners is said once, not four times.
    public static IReadOnlyList<string> Describe(IReadOnlyList<SetupChange> changes)
    {
        // Each line keeps its change's index so the final sort can put it back in input order.
        var lines = new List<(int Order, string Text)>();
        // Keys ignore case, so the same path in different casing on different corners still falls
        // into one group.
        var corners = new Dictionary<string, List<(int Order, string Corner, SetupChange Change)>>(StringComparer.OrdinalIgnoreCase);
        for (var order = 0; order < changes.Count; order++)
        {
            var change = changes[order];
            var corner = CornerOf(change.Path);
            if (corner is not null)
            {
                // "Chassis/LeftFront/Camber" and "Chassis/RightFront/Camber" both give the key
                // "Chassis / Camber" and so share a group.
                var rest = WithoutCorner(change.Path);
                if (!corners.TryGetValue(rest, out var group))
                    corners[rest] = group = [];
                group.Add((order, corner, change));
            }
            else
            {
                lines.Add((order, Line(Plain(change.Path), change.Before, change.After)));
            }
        }

        foreach (var (_, group) in corners)
            lines.AddRange(DescribeCorners(group));

        // OrderBy is stable, so front and rear axle lines that share a group's first index keep
        // their front-then-rear order.
        return lines.OrderBy(l => l.Order).Select(l => l.Text).ToList();
    }

    private static IEnumerable<(int Order, string Text)> DescribeCorners(
        List<(int Order, string Corner, SetupChange Change)> group)
    {
        // Only the bare name is taken here, because each branch below adds its own axle, corner or
        // all-four wording.
        var name = Split(group[0].Change.Path).Name;
        var first = group.Min(g => g.Order);
        var lfLr = SameDelta("LeftFront", "RightFront");
        var lrRr = SameDelta("LeftRear", "RightRear");

        // A count of four with both pairs present means exactly one change per corner.
        if (group.Count == 4 && lfLr is not null && lrRr is not null)
        {
            if (Same(lfLr.Value.Left.Before, lrRr.Value.Left.Before) &&
                Same(lfLr.Value.Left.After, lrRr.Value.Left.After))
            {
                yield return (first, Line(name + ", all four", lfLr.Value.Left.Before, lfLr.Value.Left.After));
                yield break;
            }

            // This fallback covers both axles moving by the same amount from different values.
            // Front "10" to "12" and rear "8" to "10" both give "+2", so the result is one line,
            // "name, all four: +2".
            var was = Delta(lfLr.Value.Left);
            if (was is not null && was == Delta(lrRr.Value.Left))
            {
                yield return (first, name + ", all four: " + was);
                yield break;
            }
        }

        // Corner names here are the dictionary's own spellings, as returned by CornerOf, so the
        // case-sensitive set matches g.Corner.
        var said = new HashSet<string>();
        if (lfLr is not null)
        {
            // Axle lines take the group's first index, not the index of their own pair.
            yield return (first, Line(Qualify("Front", name), lfLr.Value.Left.Before, lfLr.Value.Left.After));
            said.Add("LeftFront");
            said.Add("RightFront");
        }

        if (lrRr is not null)
        {
            yield return (first, Line(Qualify("Rear", name), lrRr.Value.Left.Before, lrRr.Value.Left.After));
            said.Add("LeftRear");
            said.Add("RightRear");
        }

        // Corners not covered by an axle line keep their own index. Corners[corner] gives "Left
        // front", so Qualify produces, for example, "Left front wheel offset".
        foreach (var (order, corner, change) in group.Where(g => !said.Contains(g.Corner)))
            yield return (order, Line(Qualify(Corners[corner], name), change.Before, change.After));

        /// Both changes when the two corners moved from the same value to the same value.
        (SetupChange Left, SetupChange Right)? SameDelta(string left, string right)
        {
            // A missing corner yields the default tuple, whose Change is null. If a corner appears
            // twice, its first change is used.
            var l = group.FirstOrDefault(g => g.Corner == left).Change;
            var r = group.FirstOrDefault(g => g.Corner == right).Change;
            // Same treats two nulls as equal, so two changes that both lack a Before value still
            // count as a match.
            return l is not null && r is not null && Same(l.Before, r.Before) && Same(l.After, r.After)
                ? (l, r)
                : null;
        }
    }

    /// How much a change moved something, said the way it was set: '0.2 in' is what
    /// the slider moved. Absent when a value is not a number or the units differ.
    private static string? Delta(SetupChange change)
    {
        // Units are compared ordinally, so the same unit in different cases stops a delta from
        // being given.
        if (Number(change.Before) is not { } before ||
            Number(change.After) is not { } after ||
            before.Unit != after.Unit)
            return null;

        // For example, "1.5 in" to "1.75 in" gives 2 decimals, a delta of 0.25, the format
        // "+0.00;-0.00", and so "+0.25 in".
        var decimals = Math.Max(before.Decimals, after.Decimals);
        var delta = Math.Round(after.Value - before.Value, decimals);
        var format = decimals == 0 ? "0" : "0." + new string('0', decimals);
        // The first format section also covers zero, so an unchanged number reads "+0".
        var number = delta.ToString("+" + format + ";-" + format, CultureInfo.InvariantCulture);
        return after.Unit.Length > 0 ? number + " " + after.Unit : number;
    }

    /// The number a value carries and the unit it is set in, when it is a number.
    private static (decimal Value, int Decimals, string Unit)? Number(string? text)
    {
        // The number of fraction digits becomes Decimals, and whatever follows the number,
        // trimmed, becomes the unit: "12" gives (12, 0, ""). Null input, or text that does not
        // start with a number, yields null.
        var match = Regex.Match(text?.Trim() ?? string.Empty, @"^(?<n>[+-]?\d+(?:\.(?<f>\d+))?)\s*(?<unit>.*)$");
        return match.Success && decimal.TryParse(match.Groups["n"].Value, NumberStyles.Float,
                   CultureInfo.InvariantCulture, out var value)
            ? (value, match.Groups["f"].Value.Length, match.Groups["unit"].Value.Trim())
            : null;
    }

    /// <summary>
    /// Compares trimmed values without regard to case; two nulls are equal.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string[] Parts(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Skip(1) leaves out the last segment, the field itself. The match is returned in the
    /// dictionary's own spelling so later ordinal comparisons agree.
    /// </summary>
    private static string? CornerOf(string path) =>
        Parts(path).Reverse().Skip(1).FirstOrDefault(Corners.ContainsKey)
            is { } corner
            ? Corners.Keys.First(k => k.Equals(corner, StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>
    /// Removes corner segments wherever they appear and joins the rest with " / ".
    /// </summary>
    private static string WithoutCorner(string path) =>
        string.Join(" / ", Parts(path).Where(p => !Corners.ContainsKey(p)));

    /// What a path names, and which component qualifies it. 'FrontArb' is the front
    /// anti-roll bar; 'WheelOffset' inside LeftFront is the left front's wheel offset.
    private static (string? Qualifier, string Name) Split(string path)
    {
        var parts = Parts(path);
        // A single-segment path is returned as it stands, with no Known lookup and no word
        // splitting.
        if (parts.Length <= 1)
            return (null, path.Trim());

        var field = parts[^1];
        var name = Known.TryGetValue(field, out var known) ? known : Words(field);
        var ancestors = parts[..^1];

        // A corner reached on the way up the path qualifies first; otherwise an axle does.
        if (ancestors.Reverse().FirstOrDefault(Corners.ContainsKey) is { } corner)
            return (Corners[corner], name);

        // An axle counts only when no corner sits above the field; among axles, the nearest
        // ancestor wins.
        return ancestors.Reverse().FirstOrDefault(Axles.ContainsKey) is { } axle
            ? (Axles[axle], name)
            : (null, name);
    }

    /// <summary>
    /// Names that already start with Front or Rear are kept alone, which avoids "Front front master
    /// cylinder". Otherwise the first letter is lowered, unless the second letter is also upper
    /// case, so "ABS" stays as it is.
    /// </summary>
    private static string Qualify(string qualifier, string name) =>
        name.StartsWith("Front", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("Rear", StringComparison.OrdinalIgnoreCase)
            ? name
            : qualifier + " " + (name.Length > 1 && char.IsUpper(name[1]) ? name : char.ToLowerInvariant(name[0]) + name[1..]);

    private static string Words(string key)
    {
        // A space goes before each capital that follows a lower-case letter or a digit, and
        // everything after the first character is lowered: "WheelOffset" becomes "Wheel offset".
        var words = Regex.Replace(key, @"(?<=[a-z0-9])(?=[A-Z])", " ");
        return words.Length == 0 ? key : words[0] + words[1..].ToLowerInvariant();
    }

    private static string Line(string name, string? before, string? after)
    {
        var was = Value(before);
        var now = Value(after);
        // Both values give "to" wording, only the new value gives just that value, only the old
        // one gives ", now gone", and neither gives the bare name.
        return was is { Length: > 0 } && now is { Length: > 0 } ? $"{name}: {was} to {now}" :
            now is { Length: > 0 } ? $"{name}: {now}" :
            was is { Length: > 0 } ? $"{name}: {was}, now gone" : name;
    }
}
