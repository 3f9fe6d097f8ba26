/*
 * Finds loggers whose clocks sit a steady amount apart by comparing each driver's sorted session
 * start times. Detect groups usable sessions per driver and picks one reference driver. For each
 * other driver it asks Best for the offset that pairs the most runs: Best tries rounded
 * reference-minus-other gaps and scores each one with Fit's in-order greedy pairing. The resulting
 * ClockFinding can be shown to the coach through Describe and passed to Apply, which adds each
 * shift to that driver's start times and re-sorts. Fit and Best rely on both time lists being
 * sorted ascending, which Detect ensures.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>One driver reading the same clock a steady amount off another.</summary>
/// <param name="Driver">The driver whose clock runs off.</param>
/// <param name="Offset">
/// How far this driver's times have to move to line up with the reference clock - so a positive
/// offset means that driver's times are that far <i>early</i>, and are brought
/// back into line by adding it.
/// </param>
/// <param name="MatchedRuns">
/// How many of this driver's runs line up with one of the reference driver's runs.
/// The larger that is, the more nearly certain the reading of this offset is.
/// </param>
/// <param name="WorstMinutes">How far out the worst matched pair still is after correcting.</param>
public sealed record ClockShift(string Driver, TimeSpan Offset, int MatchedRuns, double WorstMinutes);

/// <summary>What <see cref="ClockOffsets.Detect"/> found - and what to do about it.</summary>
/// <param name="ReferenceDriver">The driver whose clock everything else is read against.</param>
/// <param name="ReferenceFromGps">
/// Whether all of that driver's times were taken off the GPS satellites rather than off whatever
/// the logger had been left showing. When they were, the reference clock is the <i>correct</i> one,
/// and the finding is that the OTHER clocks are out.
/// </param>
/// <param name="Shifts">Every driver whose clock runs off, with how far - possibly more than one of them at once.</param>
public sealed record ClockFinding(string ReferenceDriver, IReadOnlyList<ClockShift> Shifts, bool ReferenceFromGps = false)
{
    /// <summary>
    /// What the finding says - and what the times will be after
    /// <see cref="ClockOffsets.Apply"/>. A coach who trusts a shifted progression will plan
    /// the wrong session, so this is worth showing rather than burying.
    /// </summary>
    ///
    /// <remarks>
    /// The conclusion here is not certain, and this method does not pretend otherwise: runs that
    /// line up under a steady offset look exactly the same whether the clocks were set differently
    /// and the drivers were out together, or the clocks were fine and the drivers were alternating
    /// runs that far apart. So both readings are put to the user.
    /// </remarks>
    public string Describe()
    {
        // The direction is spelled out, since an offset on its own does not say which way
        // the two clocks disagree.
        static string DirectionOf(TimeSpan offset) => offset > TimeSpan.Zero ? "before" : "after";
        // Duration drops the sign, so DirectionOf supplies the direction instead. The h\:mm format
        // shows only the hours component, which is enough because Detect never reports more than
        // 18 hours. DirectionOf would say "after" for zero, but Detect never yields an offset
        // under one hour.
        static string What(ClockShift s, string reference) =>
            $"{s.Driver}'s runs all sit {s.Offset.Duration():h\\:mm} {DirectionOf(s.Offset)} {reference}'s " +
            $"- {s.MatchedRuns} of them, the worst only {s.WorstMinutes:0} min off.";

        // One line per shifted driver, so two shifted drivers give two sentences ahead of the
        // shared explanation.
        var shifts = string.Join(Environment.NewLine, Shifts.Select(s => What(s, ReferenceDriver)));
        // Drivers "A" and "B" come out as "A and B", used in both the GPS lead and the closing
        // advice.
        var drivers = string.Join(" and ", Shifts.Select(s => s.Driver));

        // When the reference's times came off the GPS satellites, those are the real times of
        // day - and then it is the shifted loggers that are out, not merely set differently.
        var lead = ReferenceFromGps
            ? $"{ReferenceDriver}'s times came off the GPS satellites, so those are the real times of day - " +
              $"it is {drivers}'s logger that has no satellite time to check against." + Environment.NewLine + Environment.NewLine
            : "";

        // Order is the shift lines, a blank line, the GPS lead when there is one, then the two
        // possible readings and what lining up would change.
        return shifts + Environment.NewLine + Environment.NewLine + lead +
            "That happens for two quite different reasons, and the recordings cannot tell them apart:" + Environment.NewLine + Environment.NewLine +
            $"  - the clocks are set differently and you were out together, run for run; or" + Environment.NewLine +
            $"  - the clocks are fine and you were alternating runs that far apart." + Environment.NewLine + Environment.NewLine +
            "You were there, so you will know which. " +
            $"Line them up and {drivers} will be read as sharing {ReferenceDriver}'s runs, on {ReferenceDriver}'s clock - " +
            $"which makes the comparison between drivers a fair one, same track and same conditions. " +
            $"Leave them and each driver's day is read on its own, as now.";
    }
}

/// <summary>
/// Works out whether the clocks of two or more drivers' loggers are set a steady amount
/// apart, by lining up the start times of their runs against one reference driver's.
/// </summary>
public static class ClockOffsets
{
    // How close a shifted run has to land to a reference run to count as the same run.
    private const double PairToleranceMinutes = 2;

    // Fewer runs than this say nothing about a clock.
    private const int MinMatchedRuns = 3;

    // Candidate offsets are rounded to this step before they are tried.
    private static readonly TimeSpan Granularity = TimeSpan.FromMinutes(15);

    // Only offsets between these two are taken to be a clock that is out; anything
    // smaller is ordinary run-to-run spacing, anything larger is not the same day.
    private static readonly TimeSpan LeastAClockIsOut = TimeSpan.FromHours(1);
    private static readonly TimeSpan MostAClockIsOut = TimeSpan.FromHours(18);

    /// <summary>
    /// Finds every driver whose clock reads a steady amount off another's.
    /// </summary>
    ///
    /// <remarks>
    /// <para>
    /// Takes <i>every</i> driver, not two, so that "which driver's times are wrong" does not
    /// have to be known beforehand.
    /// </para>
    ///
    /// <para>
    /// The reference is the driver whose times all came off GPS, then the one with the most
    /// runs, then the one whose day starts latest. Every other driver is matched against it,
    /// and is only reported as shifted when some offset lines up more of their runs than
    /// leaving the clocks alone does.
    /// </para>
    /// </remarks>
    public static ClockFinding? Detect(IReadOnlyList<LoadedSession> sessions)
    {
        // One entry per driver, with names trimmed and compared case-insensitively, built only
        // from sessions that have a start time and laps. FromGps
        // needs every one of that driver's sessions to be GPS-timed, and a driver with fewer than
        // three runs is dropped.
        var days = sessions
            .Where(s => s.StartedAt is not null && s.Laps.Count > 0)
            .GroupBy(s => s.Driver.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (Driver: g.Key, Times: g.Select(s => s.StartedAt!.Value).OrderBy(t => t).ToList(),
                          FromGps: g.All(s => s.StartedAtFromGps)))
            .Where(g => g.Times.Count >= MinMatchedRuns)
            .ToList();
        // With fewer than two drivers there is nothing to line up against.
        if (days.Count < 2)
        {
            return null;
        }

        // Keys apply in turn: GPS-timed first, then most runs, then the latest first run. Any
        // remaining tie goes to the driver seen first, since OrderBy is stable.
        var reference = days.OrderByDescending(d => d.FromGps ? 1 : 0).ThenByDescending(d => d.Times.Count).ThenByDescending(d => d.Times[0]).First();

        var others = days.Where(d => d.Driver != reference.Driver).ToList();
        // A driver for whom Best finds no convincing offset is left out rather than reported with
        // a zero shift.
        var shifts = others.Select(o => Best(reference.Times, o.Times) is { } e ? new ClockShift(o.Driver, e.Offset, e.Matched, e.WorstMinutes) : null)
            .OfType<ClockShift>().ToList();
        if (shifts.Count == 0)
        {
            return null;
        }
        return new ClockFinding(reference.Driver, shifts, reference.FromGps);
    }

    /// <summary>
    /// Returns every session with <see cref="ClockShift.Offset"/> added to its driver's
    /// times - so the whole of a shifted driver's day is re-aligned - in start-time order.
    /// </summary>
    public static List<LoadedSession> Apply(IReadOnlyList<LoadedSession> sessions, ClockFinding finding)
    {
        // Keyed case-insensitively to match Detect's grouping; a finding holding the same name
        // twice would make ToDictionary throw.
        var offsets = finding.Shifts.ToDictionary(s => s.Driver, s => s.Offset, StringComparer.OrdinalIgnoreCase);
        // Sessions without a start time sort after all others because they are ordered as
        // DateTime.MaxValue.
        return sessions
            .Select(s =>
            {
                // A session with no driver name, no start time or no matching shift passes through
                // unchanged. The name is trimmed so it matches the key Detect grouped on.
                if (s.Driver is { Length: > 0 } driver && s.StartedAt is { } startedAt &&
                    offsets.TryGetValue(driver.Trim(), out var shift))
                {
                    return s with { StartedAt = startedAt + shift };
                }
                return s;
            })
            .OrderBy(s => s.StartedAt ?? DateTime.MaxValue)
            .ToList();
    }

    /// <returns>null if there is no offset under which more of the other driver's runs land within
    /// <see cref="PairToleranceMinutes"/> of the reference's than without one, and all of them
    /// (or all but one, from five runs up) do.</returns>
    private static (TimeSpan Offset, int Matched, double WorstMinutes)? Best(List<DateTime> reference, List<DateTime> other)
    {
        // A shift is only believed if it matches more runs than leaving the clocks alone does.
        var other0 = Fit(reference, other, TimeSpan.Zero);
        // A null fit at zero means fewer than three runs already line up, so the bar becomes 0.
        var bestMatched = other0?.Matched ?? 0;

        // Every gap between a reference run and another driver's run, rounded, is a candidate.
        var candidates = reference
            .SelectMany(r => other.Select(o => Round(r - o)))
            .Where(d => d.Duration() >= LeastAClockIsOut && d.Duration() <= MostAClockIsOut)
            .Distinct()
            .ToList();

        // A shifted clock moves every run, so nearly all of them have to line up.
        var minimum = other.Count >= 5 ? other.Count - 1 : other.Count;

        (TimeSpan Offset, int Matched, double WorstMinutes)? best = null;
        // With six runs the minimum is five; with four runs it is all four. bestMatched stays the
        // zero-offset count throughout, so every candidate is measured against leaving the clocks
        // alone. best keeps the highest match count seen, with ties going to the smaller worst gap
        // and then to the earlier candidate.
        foreach (var offset in candidates)
        {
            if (Fit(reference, other, offset) is not { } fit)
            {
                continue;
            }
            var matched = fit.Matched;
            var worst = fit.WorstMinutes;
            // For example, take reference runs 14:00, 14:30 and 15:00, and other runs 12:01, 12:31
            // and 13:01. The gap 1:59 rounds to +2:00, and each shifted run lands 1 min off. That
            // gives 3 matched with worst 1, which beats the zero offset's 0.
            if ((matched > bestMatched && matched >= minimum) &&
                (best is not { } b || matched > b.Matched || (matched == b.Matched && worst < b.WorstMinutes)))
            {
                best = (offset, matched, worst);
            }
        }
        return best;
    }

    /// <summary>
    /// Pairs each of the other driver's runs, moved by <paramref name="offset"/>, with the nearest
    /// reference run after the last one paired, and counts those within the tolerance.
    /// </summary>
    /// <returns>null if fewer than <see cref="MinMatchedRuns"/> runs pair up.</returns>
    private static (int Matched, double WorstMinutes)? Fit(List<DateTime> reference, List<DateTime> other, TimeSpan offset)
    {
        // Because both lists are sorted and last only moves forward, each reference run pairs at
        // most once and the pairs keep their order. A run that finds nothing within two minutes
        // leaves last where it was, so later runs can still pair with those reference runs.
        var matched = 0;
        var worst = 0d;
        var last = -1;
        foreach (var time in other)
        {
            var shifted = time + offset;
            var nearest = -1;
            var nearestMinutes = double.MaxValue;
            // Scans every reference run after the last paired one; when none remain, nearest stays
            // -1 and the run goes unmatched.
            for (var i = last + 1; i < reference.Count; i++)
            {
                var minutes = Math.Abs((reference[i] - shifted).TotalMinutes);
                if (minutes < nearestMinutes)
                {
                    nearestMinutes = minutes;
                    nearest = i;
                }
            }
            if (nearest >= 0 && nearestMinutes <= PairToleranceMinutes)
            {
                matched++;
                worst = Math.Max(worst, nearestMinutes);
                last = nearest;
            }
        }
        // Fewer than three pairs counts as no fit at all, and Best skips it.
        if (matched < MinMatchedRuns)
        {
            return null;
        }
        return (matched, worst);
    }

    /// <summary>
    /// Rounds to the nearest 15 minutes. Math.Round's default sends an exact half step to the even
    /// multiple, so 97.5 min (6.5 steps) becomes 90 and 112.5 min (7.5 steps) becomes 120. Negative
    /// gaps keep their sign.
    /// </summary>
    private static TimeSpan Round(TimeSpan span) =>
        TimeSpan.FromTicks((long)Math.Round(span.Ticks / (double)Granularity.Ticks) * Granularity.Ticks);
}
