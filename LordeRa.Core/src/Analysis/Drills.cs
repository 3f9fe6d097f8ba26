/*
 * Turns a coaching report's "DRILL:" line into a `Drill` that holds its target, checks it against
 * later sessions, and stores it as one JSON file per track-and-vehicle key. `Parse` reads the
 * first matching line and checks the segment number against the known segments. For brake and
 * throttle points it converts metres into a fraction of the lap, so the target no longer depends
 * on the lap length. `Evaluate` turns each timed lap into one value for the drill's metric and
 * counts the laps that pass `IsMetBy`. `Headline` and `Describe` rebuild text straight from the
 * line's raw captures. `Save` and `Load` share the folder given by `Directory`; `Load` can also
 * try alias-based keys.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// What "DRILL: S4 min_speed >= 112" carries once stored: a target, what the driver's baseline was
/// when it was set and of how many laps, and whether it has been achieved.
/// </summary>
public sealed record Drill(
    int               SegmentNumber,
    DrillMetric       Metric,
    bool              AtLeast,
    float             Target,
    DateTime          SetAtUtc,
    string            SetFromSession,
    int               BaselineMet,
    int               BaselineTotal,
    bool              Achieved = false,
    double?           LapLengthMetres = null)
{
    /// <summary>
    /// The whole sentence — "hold 112 km/h through S4", "get S4 under 8.10s", "brake by 180m in S4".
    /// </summary>
    public string AsInstruction(double? lapLengthMetres) => Metric switch
    {
        DrillMetric.MinSpeed      => $"hold {Target:F1} km/h or {(AtLeast ? "better" : "less")} through S{SegmentNumber}",
        DrillMetric.SegmentTime   => $"get S{SegmentNumber} {(AtLeast ? "above" : "under")} {Target:F2}s",
        DrillMetric.BrakePoint    => $"brake {(AtLeast ? "no earlier than" : "by")} {Display(lapLengthMetres)} in S{SegmentNumber}",
        DrillMetric.ThrottlePoint => $"be back to full throttle {(AtLeast ? "no earlier than" : "by")} {Display(lapLengthMetres)} in S{SegmentNumber}",
        _ => $"S{SegmentNumber}",
    };

    /// <summary>
    /// Turns a stored lap fraction back into a position. For example, a target of 0.045 on a 4000 m
    /// lap reads "180m", and with no lap length it reads "4.5% of the lap".
    /// </summary>
    private string Display(double? lapLengthMetres) => lapLengthMetres is { } length
        ? $"{Target * length:F0}m"
        : $"{Target * 100f:F1}% of the lap";

    /// <summary>
    /// Whether a single lap's value meets the target, with a small tolerance: 0.05 km/h for speed,
    /// 5 ms for segment time and 0.0002 of a lap for the lap-fraction metrics.
    /// </summary>
    public bool IsMetBy(float value)
    {
        // The default arm covers the brake and throttle fractions. On a 4000 m lap, 0.0002 of the
        // lap is about 0.8 m.
        var tolerance = Metric switch
        {
            DrillMetric.MinSpeed    => 0.05f,
            DrillMetric.SegmentTime => 0.005f,
            _                       => 0.0002f,
        };
        // The tolerance widens the target on the side that passes. For example, with at-least 112
        // km/h, a lap at 111.96 passes because the limit is 111.95.
        return AtLeast ? value >= Target - tolerance : value <= Target + tolerance;
    }
}

/// <summary>
/// A later session's read of a standing drill: how many of its timed laps met the target, out of how
/// many, and the best value reached.
/// </summary>
public sealed record DrillResult(Drill Drill, int LapsMet, int LapsTotal, float? BestValue)
{
    /// <summary>
    /// Whether a larger fraction of timed laps met the drill than in the baseline it was set from,
    /// with at least one timed lap in each.
    /// </summary>
    public bool Improved => LapsTotal > 0 && Drill.BaselineTotal > 0
        && (double)LapsMet / LapsTotal > (double)Drill.BaselineMet / Drill.BaselineTotal;
}

/// <summary>
/// Parses a "DRILL:" line out of a report, evaluates a stored drill against a session's timed laps,
/// and stores drills per track key as JSON files.
/// </summary>
public static class Drills
{
    // Two spellings of greater-or-equal and less-or-equal so the mathematical sign and the entity one
    // both land on the same drill.
    private static readonly Regex Line = new(
        @"^DRILL:\s*S(?<segment>\d+)\s+(?<metric>min_speed|segment_time|brake_point|throttle_point)\s*(?<op>&gt;=|&lt;=|>=|<=)\s*(?<value>-?\d+(\.\d+)?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// This property hides `System.IO.Directory` inside the class, which is why `Save` names that
    /// type in full.
    /// </summary>
    private static string Directory => Path.Combine(LordeRaStorage.Root, "drills");

    /// <summary>
    /// A `Drill` out of the report text, or <c>null</c> — no `DRILL:` line, an unknown segment number,
    /// an unrecognised metric, or a metre-based metric without a usable lap length.
    /// </summary>
    public static Drill? Parse(string? reportText, IReadOnlyList<CornerSegment> segments, double? lapLengthMetres, string sessionFileName)
    {
        // With Multiline, ^ and $ match at each line, so the DRILL line can sit anywhere in the
        // report. Only the first match is used.
        var match = Line.Match(reportText ?? string.Empty);
        if (!match.Success) return null;

        var segment = int.Parse(match.Groups["segment"].Value, CultureInfo.InvariantCulture);
        // A segment number that no `CornerSegment` carries gives no drill, so `Evaluate` later
        // always has a segment to look up for drills made here.
        if (segments.All(s => s.Number != segment)) return null;

        DrillMetric? metric = match.Groups["metric"].Value.ToLowerInvariant() switch
        {
            "min_speed"      => DrillMetric.MinSpeed,
            "segment_time"   => DrillMetric.SegmentTime,
            "brake_point"    => DrillMetric.BrakePoint,
            "throttle_point" => DrillMetric.ThrottlePoint,
            _                => null,
        };
        if (metric is null) return null;

        // The pattern only allows '.' as the decimal mark, so parsing with the invariant culture
        // matches it whatever the machine's locale is.
        var target = float.Parse(match.Groups["value"].Value, CultureInfo.InvariantCulture);
        var atLeast = match.Groups["op"].Value.Contains('>');

        // Brake and throttle points are given in metres and stored as a fraction of the lap.
        if (metric is DrillMetric.BrakePoint or DrillMetric.ThrottlePoint)
        {
            // Without a positive lap length, metres cannot be turned into a fraction, so the drill
            // is dropped.
            if (lapLengthMetres is null || lapLengthMetres.Value <= 0) return null;
            // For example, 180 m on a 4000 m lap is stored as 0.045.
            target = (float)(target / lapLengthMetres.Value);
            // Negative metres, which the pattern allows, or a point past the end of the lap fall
            // outside 0–1 and are rejected.
            if (target is < 0 or > 1) return null;
        }

        // The baseline starts at 0 of 0. While `BaselineTotal` is zero, `DrillResult.Improved` is
        // false.
        return new Drill(segment, metric.Value, atLeast, target, DateTime.UtcNow, sessionFileName, 0, 0, LapLengthMetres: lapLengthMetres);
    }

    /// <summary>
    /// Reads a drill against a session's timed laps on the drill's segment.
    /// </summary>
    public static DrillResult Evaluate(Drill drill, IReadOnlyList<LapTrace> timedLaps, IReadOnlyList<CornerSegment> segments)
    {
        var segment = segments.FirstOrDefault(s => s.Number == drill.SegmentNumber);
        // If the segment is missing from this layout, the result has zero laps, which also keeps
        // `Improved` false.
        if (segment is null) return new DrillResult(drill, 0, 0, null);

        var met = 0;
        var total = 0;
        float? best = null;
        foreach (var lap in timedLaps)
        {
            // A lap for which no metrics come back is skipped and does not count toward the total.
            var metrics = CornerMetricsCalculator.Compute(lap, segment);
            if (metrics is null) continue;

            var value = drill.Metric switch
            {
                DrillMetric.MinSpeed      => metrics.MinSpeedKmh,
                DrillMetric.SegmentTime   => metrics.SegmentSeconds,
                DrillMetric.BrakePoint    => metrics.BrakingPointPct,
                DrillMetric.ThrottlePoint => metrics.ThrottleCommitPct,
                _                         => null,
            };
            // A lap whose chosen metric has no value is also left out of both counts.
            if (value is not { } v) continue;

            total++;
            if (drill.IsMetBy(v)) met++;
            // The best value is the highest one for at-least drills and the lowest one for at-most
            // drills. The tolerance plays no part here.
            best = best is null ? v : (drill.AtLeast ? Math.Max(best.Value, v) : Math.Min(best.Value, v));
        }
        // The counts feed `Improved`. For example, 3 of 5 laps (0.6) against a baseline of 2 of 5
        // (0.4) counts as improved.
        return new DrillResult(drill, met, total, best);
    }

    /// <summary>
    /// A short form of a `DRILL:` line, such as "S4 · 112 km/h or more", or <c>null</c>.
    /// </summary>
    public static string? Headline(string? line)
    {
        var match = Line.Match(line ?? string.Empty);
        if (!match.Success) return null;

        // The captures are echoed as written. Brake and throttle values therefore stay in the
        // report's metres, and no lap length is needed.
        var segment = match.Groups["segment"].Value;
        var value = match.Groups["value"].Value;
        var atLeast = match.Groups["op"].Value.Contains('>');
        return match.Groups["metric"].Value.ToLowerInvariant() switch
        {
            "min_speed"      => $"S{segment} · {value} km/h {(atLeast ? "or more" : "or less")}",
            "segment_time"   => $"S{segment} · {(atLeast ? "over" : "under")} {value}s",
            "brake_point"    => $"S{segment} · brake {(atLeast ? "after" : "by")} {value}m",
            "throttle_point" => $"S{segment} · flat {(atLeast ? "after" : "by")} {value}m",
            _                => null,
        };
    }

    /// <summary>
    /// The full "Your drill for next time: …" sentence for a `DRILL:` line, or <c>null</c>.
    /// </summary>
    public static string? Describe(string? line)
    {
        var match = Line.Match(line ?? string.Empty);
        if (!match.Success) return null;

        // Like `Headline`, this works only from the line's text and does not depend on a parsed or
        // stored `Drill`.
        var segment = match.Groups["segment"].Value;
        var value = match.Groups["value"].Value;
        var atLeast = match.Groups["op"].Value.Contains('>');
        return match.Groups["metric"].Value.ToLowerInvariant() switch
        {
            "min_speed"      => $"Your drill for next time: hold {value} km/h or {(atLeast ? "better" : "less")} through S{segment}.",
            "segment_time"   => $"Your drill for next time: get S{segment} {(atLeast ? "above" : "under")} {value} seconds.",
            "brake_point"    => $"Your drill for next time: brake {(atLeast ? "no earlier than" : "by")} {value}m in S{segment}.",
            "throttle_point" => $"Your drill for next time: be back to full throttle {(atLeast ? "no earlier than" : "by")} {value}m in S{segment}.",
            _                => null,
        };
    }

    /// <summary>
    /// The stored drill for a "track__vehicle" key, or null — falling back to keys built from the
    /// track and vehicle aliases that resolve to the same canonical names.
    /// </summary>
    public static Drill? Load(string trackKey)
    {
        var found = Read(trackKey);
        if (found is not null) return found;

        // The split is at the first "__". A key without one gets only the direct read.
        var separator = trackKey.IndexOf("__", StringComparison.Ordinal);
        if (separator < 0) return null;
        var trackSlug = trackKey[..separator];
        var vehicleSlug = trackKey[(separator + 2)..];

        // This tries alias spellings of the track that resolve to the same slug as the key's
        // track, keeping the key's vehicle part.
        foreach (var alias in TrackAliases.All().Keys)
        {
            if (TrackSegments.SlugOf(TrackAliases.CanonicalName(alias) ?? alias) != trackSlug) continue;
            var fromAlias = Read(TrackSegments.SlugOf(alias) + "__" + vehicleSlug);
            if (fromAlias is not null) return fromAlias;
        }
        // This tries vehicle aliases with the key's original track part. Each fallback swaps only
        // one side of the key, never both together.
        foreach (var alias in VehicleAliases.All().Keys)
        {
            if (TrackSegments.SlugOf(VehicleAliases.CanonicalName(alias) ?? alias) != vehicleSlug) continue;
            var fromAlias = Read(trackSlug + "__" + TrackSegments.SlugOf(alias));
            if (fromAlias is not null) return fromAlias;
        }
        return null;
    }

    private static Drill? Read(string trackKey)
    {
        // The key is used as the file name as it stands, so `Save` and `Load` must be given the
        // same key text.
        var path = Path.Combine(Directory, trackKey + ".json");
        try
        {
            // A missing file gives null. Unreadable or malformed JSON is caught below and also
            // gives null.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Drill>(File.ReadAllText(path))
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes one file per key and replaces any drill already stored under that key.
    /// </summary>
    public static void Save(string trackKey, Drill drill)
    {
        try
        {
            // The full type name is needed here, because `Directory` inside this class refers to
            // the folder-path property.
            System.IO.Directory.CreateDirectory(Directory);
            // Any failure to create the folder or write the file is caught and ignored, so the
            // caller gets no exception.
            File.WriteAllText(Path.Combine(Directory, trackKey + ".json"),
                JsonSerializer.Serialize(drill, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
