/*
 * Models a car's run journal in which each run answers setting lookups from its captured values
 * first, then its note, and, for a captured run only, the summary's temperatures. The history
 * compares each run with the one before it through that lookup, so it relies on Runs being in
 * journal order. It also picks the lowest best lap among runs that have a summary.
 */
using System.Globalization;

namespace LordeRa.Core.Analysis;

/// <summary>
/// One run in a car's journal: when, where, the conditions, what you changed on the car, and what the
/// timer recorded — all in one row.
/// </summary>
/// <remarks>
/// Two halves. <see cref="Note"/> is what you wrote down: the track, the conditions and the setup values.
/// <see cref="Recorded"/> is what the timer captured. Rows without a capture have no
/// <see cref="Recorded"/> at all — <see cref="SetupHistory.FromRecordings"/> tells you which is which.
/// </remarks>
public sealed record SetupRun(
    string SessionFileName,
    DateTime When,
    string Track,
    TracksideNote? Note,
    SessionSummary? Summary,
    IReadOnlyDictionary<string, string>? Recorded = null,
    SetupFile? File = null)
{
    /// <summary>
    /// The recorded value of one setting on this run, whichever half it lives in: what the timer
    /// captured if it captured it, otherwise what the note says. A setting in neither is null, except
    /// the air and track temperatures of a captured run, which come from the summary.
    /// </summary>
    public string? Value(string setting)
    {
        // A blank or whitespace-only captured value falls through to the note instead of hiding
        // it.
        if (Recorded is not null && Recorded.TryGetValue(setting, out string? captured) && !string.IsNullOrWhiteSpace(captured))
            return captured.Trim();

        // The null-conditional chain yields bool?, so comparing with true treats a missing note or
        // setup as not found.
        if (Note?.Setup?.TryGetValue(setting, out string? noted) == true && !string.IsNullOrWhiteSpace(noted))
            return noted.Trim();

        // A captured run falls back to the summary for the temperatures.
        float? temp = setting switch
        {
            _ when Recorded is null => null,
            _ when setting.Equals("Air temp", StringComparison.OrdinalIgnoreCase) => Summary?.AirTempC,
            _ when setting.Equals("Track temp", StringComparison.OrdinalIgnoreCase) => Summary?.TrackTempC,
            _ => null,
        };
        // For example, an AirTempC of 21.46 becomes "21.5 C". The invariant culture keeps a dot as
        // the decimal separator, so the text compared in Changed does not vary by locale.
        return temp is { } t ? t.ToString("0.0", CultureInfo.InvariantCulture) + " C" : null;
    }
}

/// <summary>
/// A car's journal: every run, in order, with what stayed the same and what moved between them.
/// </summary>
/// <param name="Unchanged">
/// Settings dropped from <see cref="Settings"/> because they never moved. Said out loud in the
/// report, since otherwise the table reads as though nothing was ever touched.
/// </param>
public sealed record SetupHistory(
    string Car,
    IReadOnlyList<SetupRun> Runs,
    IReadOnlyList<string> Conditions,
    IReadOnlyList<string> Settings,
    int Unchanged = 0)
{
    /// <summary>Whether the runs carry real captured setups, or are all notes from before that.</summary>
    public bool FromRecordings => Runs.Any(r => r.Recorded is not null);

    /// <summary>The quickest lap across the whole journal, the yardstick the runs are measured against.</summary>
    public float? BestOfAll
    {
        get
        {
            // DefaultIfEmpty supplies NaN so Min does not throw when no run has a summary.
            float best = Runs.Where(r => r.Summary is not null).Select(r => r.Summary!.BestLapSeconds).DefaultIfEmpty(float.NaN).Min();
            return float.IsNaN(best) ? null : best;
        }
    }

    /// <summary>The run at <paramref name="runIndex"/> changed this setting against the one before it.</summary>
    public bool Changed(int runIndex, string setting)
    {
        // The first run has no predecessor, so it never counts as changed.
        if (runIndex <= 0)
            return false;

        string? now = Runs[runIndex].Value(setting);
        string? prev = Runs[runIndex - 1].Value(setting);
        // The comparison ignores case, so "Soft" after "soft" is no change. A setting that goes
        // missing is not flagged, but one that newly appears is.
        return now is not null && !string.Equals(now, prev, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>One car you have run the timer with — an entry in the switcher.</summary>
public sealed record SetupVehicle(string Name, int Runs, DateTime LastUsed);
