/*
 * Turns one session's SetupSnapshot, the parsed setup key/value pairs and the lap's corner
 * segments into a flat list of headed findings for display. Build runs four independent passes in
 * a fixed order (tread temperatures, pressures, ABS, ride heights), each appending to the same
 * list, so the output follows that order. Setup values are found by substring on the key and cut
 * down to their leading number. A missing or unparseable value drops the "set at" or "started at"
 * text from a finding but keeps the finding.
 */
using System.Globalization;

namespace LordeRa.Core.Analysis;

/// <summary>One finding: what was set, what was measured, and what it says.</summary>
public sealed record SetupFinding(string Heading, string Measurement, string? Reading);

/// <summary>
/// A reading of the tyres and setup the driver has asked for, beside the way the car actually
/// ran - change the setup, drive, read whether the car had more grip and at what cost.
/// </summary>
public static class SetupDiagnostics
{
    // Degrees C either side of even that are worth saying anything about.
    const float MeaningfulSpreadC = 5f;
    // Past this the tyre is clearly working hard rather than sitting politely to one side.
    const float LargeSpreadC = 12f;
    // Share of a corner's braking time with ABS active above which it is worth mentioning.
    const float NotableAbsShare = 0.25f;

    /// <summary>Everything a driver would want to put beside the means, once per finding.</summary>
public static IReadOnlyList<SetupFinding> Build(
        SetupSnapshot snapshot,
        IReadOnlyDictionary<string, string> setup,
        IReadOnlyList<CornerSegment> segments)
    {
        var findings = new List<SetupFinding>();
        // A null snapshot gives an empty list rather than an exception.
        if (snapshot == null)
            return findings;
        AddTreadFindings(findings, snapshot);
        AddPressureFindings(findings, snapshot, setup);
        AddAbsFindings(findings, snapshot, segments);
        AddRideHeightFindings(findings, snapshot, setup, segments);
        return findings;
    }

    /// <summary>
    /// How evenly each tyre heated across its tread, and what that says about camber and pressure.
    /// </summary>
    static void AddTreadFindings(List<SetupFinding> findings, SetupSnapshot snapshot)
    {
        // Outer minus inner - positive means the outer edge is hotter.
        foreach (var tyre in snapshot.Tyres)
        {
            var spread = tyre.OuterMinusInnerC;
            // Under 1 C either way is described as even; otherwise the hotter edge is named with
            // the absolute gap, so -6.4 reads "inner edge 6 C hotter".
            var means = $"outer {tyre.OuterC:F0} C, middle {tyre.MiddleC:F0} C, inner {tyre.InnerC:F0} C "
                        + (Math.Abs(spread) < 1f
                               ? "(even across the tread)"
                               : $"({(spread > 0f ? "outer" : "inner")} edge {Math.Abs(spread):F0} C hotter)");
            // The thresholds are strict: a spread of exactly 5 C falls through to the even
            // reading, 8 C gives the mild outer reading, 15 C the hot outer shoulder and -7 C the
            // mild inner one.
            var reading = spread switch
            {
                > LargeSpreadC =>
                    "A hot outer shoulder like that means the tyre is rolling onto its edge - the "
                    + "pattern you get with not enough negative camber, or with pressure too low.",
                > MeaningfulSpreadC =>
                    "A little hotter on the outside. Not a problem on its own, but it is the "
                    + "direction that wants watching if it grows.",
                < -LargeSpreadC =>
                    "A hot inner shoulder means the tyre is leaning in further than it needs to - "
                    + "the pattern you get with more negative camber than the corner speeds are using.",
                < -MeaningfulSpreadC =>
                    "A little hotter on the inside, which is what plenty of negative camber looks "
                    + "like when it is roughly right.",
                _ => "Even across the tread, which is what you want - the whole tyre is working.",
            };
            findings.Add(new SetupFinding(Name(tyre.Corner) + " tyre", means, reading));
        }
    }

    /// <summary>
    /// What pressure each tyre ran at, set against what it was set to, and which side of the car
    /// ran hottest.
    /// </summary>
    static void AddPressureFindings(List<SetupFinding> findings, SetupSnapshot snapshot,
        IReadOnlyDictionary<string, string> setup)
    {
        foreach (var tyre in snapshot.Tyres)
        {
            // Null when the setup has no matching StartingPressure key or its value does not
            // parse, which switches to the shorter text.
            var starting = StartingPressure(setup, tyre.Corner);
            // Example: started at 150, averaged 172 and peaked at 178 reads "a rise of 22 kPa",
            // because the rise is measured against the average rather than the peak.
            var means = starting is { } s
                ? $"started at {s:F0} kPa, ran at {tyre.PressureKpa:F0} kPa on average, "
                  + $"peaked at {tyre.PeakPressureKpa:F0} kPa "
                  + $"- a rise of {tyre.PressureKpa - s:F0} kPa"
                : $"ran at {tyre.PressureKpa:F0} kPa on average, peaked at {tyre.PeakPressureKpa:F0} kPa";
            // Pressure findings carry no reading, only the numbers.
            findings.Add(new SetupFinding(Name(tyre.Corner) + " pressure", means, null));
        }
        // Left against right - a circuit is rarely symmetric, so a skew here
        // is something to look at rather than a fault.
        var left = snapshot.Tyres.Where(t => t.Corner is Corner.LeftFront or Corner.LeftRear).ToList();
        var right = snapshot.Tyres.Where(t => t.Corner is Corner.RightFront or Corner.RightRear).ToList();
        // Needs at least one tyre on each side; each side's mean is taken over peak temperatures.
        if (left.Count > 0 && right.Count > 0)
        {
            var leftMean = left.Average(t => t.PeakC);
            var rightMean = right.Average(t => t.PeakC);
            var skew = rightMean - leftMean;
            // Example: left peaks of 90 and 92 average 91 and right peaks of 98 and 100 average
            // 99; the skew of 8 is over 5, so the right side is named and the reading points to
            // mostly left-hand corners.
            if (Math.Abs(skew) > MeaningfulSpreadC)
            {
                var side = skew > 0 ? "right" : "left";
                findings.Add(new SetupFinding("Which side works hardest",
                    $"{side}-hand tyres peak about {Math.Abs(skew):F0} C hotter than the other side",
                    $"Expected at a circuit with mostly {(side == "right" ? "left" : "right")}-hand "
                    + "corners - the outside tyres carry the load. Only a concern if it is far bigger "
                    + "than the track shape explains."));
            }
        }
    }

    /// <summary>
    /// Where the ABS cut in, corner by corner.
    /// </summary>
    static void AddAbsFindings(List<SetupFinding> findings, SetupSnapshot snapshot,
        IReadOnlyList<CornerSegment> segments)
    {
        var affected = new List<string>();
        foreach (var segment in segments)
        {
            // Segments with no ABS reading are skipped, and so are those with ABS active for under
            // a quarter of their braking time.
            var share = snapshot.AbsShare(segment.StartPct, segment.EndPct);
            if (share is not { } s || s < NotableAbsShare)
                continue;
            // A share of 0.4 in segment 3 becomes "S3 (40% of braking time)".
            affected.Add($"S{segment.Number} ({s * 100f:F0}% of braking time)");
        }

        // One ABS finding is always added; this one is used when no segment passed, which includes
        // the case of no segments at all.
        if (affected.Count == 0)
        {
            findings.Add(new SetupFinding("ABS", "barely triggered anywhere on the lap",
                "The braking is inside what the tyres can take."));
            return;
        }

        findings.Add(new SetupFinding("ABS",
            "cutting in through " + string.Join(", ", affected),
            "ABS working that hard usually means braking harder than the grip available, rather "
            + "than anything about the setup - though low pressure or a forward brake bias "
            + "can add to it."));
    }

    /// <summary>
    /// Static ride height against the ground, and what the lowest point of it looked like over
    /// the lap. The corner that came closest to the ground is reported first, with where on the
    /// lap it happened.
    /// </summary>
    static void AddRideHeightFindings(List<SetupFinding> findings, SetupSnapshot snapshot,
        IReadOnlyDictionary<string, string> setup, IReadOnlyList<CornerSegment> segments)
    {
        var heights = snapshot.RideHeights;
        if (heights == null || heights.Count <= 0)
            return;

        // MinBy keeps the first corner on a tie; only the lowest corner's finding carries a
        // reading.
        var lowest = heights.MinBy(h => h.MinMm);
        var staticAtLowest = StaticRideHeight(setup, lowest.Corner);
        // Segment ranges are half-open, so a minimum exactly on a boundary belongs to the next
        // segment; with no match the segment is left out of the text.
        var corner = segments.FirstOrDefault(seg =>
            lowest.MinAtPct >= seg.StartPct && lowest.MinAtPct < seg.EndPct);
        var means = (staticAtLowest != null ? $"set at {staticAtLowest.Value:F1} mm, " : "")
                    + $"ran at {lowest.MeanMm:F1} mm on average, lowest {lowest.MinMm:F1} mm"
                    + (corner == null ? "" : $" in S{corner.Number}");
        findings.Add(new SetupFinding(Name(lowest.Corner) + " ride height", means,
            staticAtLowest is { } s && lowest.MinMm < s * NotableAbsShare
                ? "That corner is using nearly all of its travel - the closest the car comes to the ground all lap."
                : "Comfortably clear of the ground through the lap."));

        // The remaining corners follow in Corner enum order, with numbers only.
        foreach (var h in heights.Where(h => h.Corner != lowest.Corner).OrderBy(h => h.Corner))
        {
            var stat = StaticRideHeight(setup, h.Corner);
            findings.Add(new SetupFinding(Name(h.Corner) + " ride height",
                (stat != null ? $"set at {stat.Value:F1} mm, " : "")
                + $"ran at {h.MeanMm:F1} mm on average, lowest {h.MinMm:F1} mm", null));
        }
    }

    /// <summary>Static ride height for one corner, from the parsed setup tree.</summary>
    static float? StaticRideHeight(IReadOnlyDictionary<string, string> setup, Corner corner)
    {
        var section = corner switch
        {
            Corner.LeftFront => "LeftFront",
            Corner.RightFront => "RightFront",
            Corner.LeftRear => "LeftRear",
            _ => "RightRear",
        };
        // Takes the first key, in dictionary order, that contains both the corner name and
        // RideHeight, ignoring case; no match gives a default pair whose Value is null.
        var kvp = setup.FirstOrDefault(kv =>
            kv.Key.Contains(section, StringComparison.OrdinalIgnoreCase)
            && kv.Key.Contains("RideHeight", StringComparison.OrdinalIgnoreCase));
        if (kvp.Value == null)
            return null;
        // The setup file's own formatting follows no single convention - plain digits, digits with
        // a unit suffix, digits with a leading sign - and the useful part is the number, so keep
        // the run of number-shaped characters and nothing else.
        var text = new string(kvp.Value.TakeWhile(c => char.IsDigit(c) || c is '.' or '-').ToArray());
        // The run "35.5" kept from "35.5 mm" parses to 35.5; an empty or malformed run such as "-"
        // fails to parse and gives null.
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : null;
    }

    /// <summary>
    /// The same lookup and number extraction as StaticRideHeight, applied to keys containing
    /// StartingPressure.
    /// </summary>
    static float? StartingPressure(IReadOnlyDictionary<string, string> setup, Corner corner)
    {
        var section = corner switch
        {
            Corner.LeftFront => "LeftFront",
            Corner.RightFront => "RightFront",
            Corner.LeftRear => "LeftRear",
            _ => "RightRear",
        };
        var kvp = setup.FirstOrDefault(kv =>
            kv.Key.Contains(section, StringComparison.OrdinalIgnoreCase)
            && kv.Key.Contains("StartingPressure", StringComparison.OrdinalIgnoreCase));
        if (kvp.Value == null)
            return null;
        // The setup file's own formatting follows no single convention - plain digits, digits with
        // a unit suffix, digits with a leading sign - and the useful part is the number, so keep
        // the run of number-shaped characters and nothing else.
        var text = new string(kvp.Value.TakeWhile(c => char.IsDigit(c) || c is '.' or '-').ToArray());
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// Any Corner value other than the first three reads as right rear.
    /// </summary>
    static string Name(Corner corner) => corner switch
    {
        Corner.LeftFront => "Left front",
        Corner.RightFront => "Right front",
        Corner.LeftRear => "Left rear",
        _ => "Right rear",
    };
}
