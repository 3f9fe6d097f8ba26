/*
 * Builds a plain-text verdict for one run from an already computed session overview, a comparison
 * with the previous run and an optional driver note, and separately saves and loads a SavedVerdict
 * as indented JSON keyed by session file name. Describe only reads its arguments and touches no
 * files; Load and Save share the same folder and file-name rule through PathFor. Save creates the
 * folder before writing, so Load needs no setup and simply returns null until something has been
 * saved.
 */
using System.Text;
using System.Text.Json;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// The things the driver most often wants to know about the run in front of him - what
/// place this track is taking, where the last rounds went, whether something done to the
/// kart has been done again - written down, saved, and read back later.
/// </summary>
public static class QuickVerdict
{
    /// <summary>
    /// Named Directory, so it hides System.IO.Directory inside this class; that is why Save spells
    /// the framework type out in full. The folder is looked up again on every access.
    /// </summary>
    private static string Directory => LordeRaStorage.Folder("verdicts");

    public static string Describe(LoadedSession session, SessionOverview overview, SessionDelta delta, TracksideNote? note)
    {
        var text = new StringBuilder();
        // The vehicle kind drives both the MyChron header and whether the engine section is
        // written further down.
        var vehicle = VehicleBook.KindFor(session.Stats.CarName, session.Source);

        if (session.Source == SessionSource.MyChron)
        {
            var what = VehicleBook.Describe(vehicle);
            text.AppendLine($"{what.ToUpperInvariant()} SESSION - MyChron logger on a real {what.ToLowerInvariant()}. GPS speed and position,");
            text.AppendLine("engine revs and water temperature only: no brake, throttle, steering, gear, tyre or tyre pressure sensor.");
            text.AppendLine();
        }

        text.AppendLine($"TRACK: {session.Stats.TrackName ?? "unknown"}   CAR: {session.Stats.CarName ?? "unknown"}");
        text.AppendLine($"THIS RUN: {overview.Pace.TimedLaps} timed laps, best {LapTimeFormatter.Format(overview.Pace.BestSeconds)}, " +
                        $"typical {LapTimeFormatter.Format(overview.Pace.TypicalSeconds)}");
        // Printed only when the overview could build it.
        if (overview.Pace.TimeOnTheTable is { } otf)
        {
            text.AppendLine($"  time on the table (his own best of every segment strung together): {otf:0.00}s");
        }
        text.AppendLine();

        // Since is optional; when present, 95.4 minutes prints as "95 minutes earlier".
        text.AppendLine($"AGAINST THE RUN BEFORE ({delta.PreviousFileName}" +
                        (delta.Since is { } since ? $", {since.TotalMinutes:0} minutes earlier" : "") + "):");
        var pace = delta.Pace;
        // Three outcomes: too few laps, a clear difference, or one inside the scatter. Headline is
        // printed as a magnitude and Quicker supplies the direction, so -0.25 with Quicker prints
        // "0.25s quicker".
        text.AppendLine(pace.EnoughLaps
            ? pace.Clear
                ? $"  {Math.Abs(pace.Headline):0.00}s {(pace.Quicker ? "quicker" : "slower")} on the best three laps. " +
                  $"The two runs vary by {pace.ScatterSeconds:0.00}s themselves, so this difference is bigger than the noise."
                : $"  {Math.Abs(pace.Headline):0.00}s {(pace.Quicker ? "quicker" : "slower")} on the best three laps, " +
                  $"but the two runs vary by {pace.ScatterSeconds:0.00}s themselves - so nothing has been shown either way."
            : $"  Too few flying laps at one end or the other to compare pace at all.");
        text.AppendLine();

        text.AppendLine("CHANGED BETWEEN THE TWO:");
        if (delta.ChangeNote is { } changeNote)
        {
            text.AppendLine($"  note from the crew: {changeNote}");
        }
        // The "nothing recorded" line appears only when there is neither a change list nor a crew
        // note; a note with no changes prints just the note. At most 12 changes are listed, and a
        // missing Before value shows as "unknown".
        if (delta.Changes.Count == 0 && delta.ChangeNote is null)
        {
            text.AppendLine("  nothing recorded. Nobody wrote down what was done to the kart between these runs.");
        }
        else
        {
            foreach (var change in delta.Changes.Take(12))
            {
                text.AppendLine($"  {change.Path}: {change.Before ?? "unknown"} -> {change.After}");
            }
        }
        text.AppendLine();

        text.AppendLine("CORNERS, THIS RUN AGAINST THE LAST (best through each segment, same pinned boundaries):");
        // Segments moving by less than 0.04s either way are skipped, and the first five that
        // remain are taken in the order delta supplies them. The format forces a sign: 0.1234
        // prints "+0.123", -0.05 prints "-0.050".
        foreach (var segment in delta.Segments.Where(s => Math.Abs(s.Delta) >= 0.04f).Take(5))
        {
            text.AppendLine($"  S{segment.Number}: {segment.Delta:+0.000;-0.000}s, " +
                            $"slowest point {segment.SpeedDelta:+0.0;-0.0} km/h " +
                            $"({segment.PreviousMinSpeedKmh:0.0} -> {segment.CurrentMinSpeedKmh:0.0} km/h)");
        }
        text.AppendLine();

        text.AppendLine("WHERE THIS RUN'S BEST LAP LOST TIME TO HIS OWN BEST THROUGH EACH SEGMENT:");
        // Only gaps above a millisecond count, and only the first three in the overview's order
        // are shown.
        foreach (var cost in overview.Segments.Where(s => s.GapSeconds > 0.001f).Take(3))
        {
            text.AppendLine($"  S{cost.Number}: {cost.GapSeconds:0.000}s off his best through there (lap {cost.SessionBestLapNumber}), " +
                            $"{cost.BestLapMinSpeedKmh:0.0} km/h at the slowest point against {cost.SessionBestMinSpeedKmh:0.0}");
        }

        if (overview.Trend is { } trend)
        {
            text.AppendLine();
            // A negative Delta means the late laps were quicker, so -0.31 prints "0.31s quicker".
            text.AppendLine($"THROUGH THIS RUN: last {trend.LateLaps} flying laps {Math.Abs(trend.Delta):0.00}s " +
                            $"{(trend.Delta < 0 ? "quicker" : "slower")} than the first {trend.EarlyLaps}" +
                            (trend.Clear ? " - bigger than this run's own lap-to-lap scatter." : $" - inside this run's own scatter of {trend.ScatterSeconds:0.00}s, so the pace held."));
        }

        // Written only for karts whose comparison carries engine figures; the peak-revs part is
        // dropped when that delta is absent.
        if (vehicle.IsKart && delta.Engine is { } engine)
        {
            text.AppendLine();
            text.AppendLine($"ENGINE: top speed {engine.TopSpeedDelta:+0.0;-0.0} km/h against the last run" +
                            (engine.PeakRpmDelta is { } rDelta ? $", peak revs {rDelta:+0;-0}" : "") + ".");
            text.AppendLine("  Revs per km/h is not reliable enough to tell you the gearing changed: on this kart it");
            text.AppendLine("  drifts about 2% across a day with no sprocket change, and one tooth is about 1.25%.");
        }

        if (!string.IsNullOrWhiteSpace(note?.Feel))
        {
            text.AppendLine();
            text.AppendLine("WHAT THE DRIVER SAID ABOUT THIS RUN:");
            // Each newline in the note is followed by two spaces, so every line of a multi-line
            // note stays indented under its heading.
            text.AppendLine($"  {note.Feel.Trim().Replace("\n", "\n  ")}");
        }

        // Removes the blank line left by the last AppendLine.
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns null when no verdict file exists, and also on any read or JSON error, so callers
    /// cannot tell a missing verdict from a broken one.
    /// </summary>
    public static SavedVerdict? Load(string sessionFileName)
    {
        try
        {
            var path = PathFor(sessionFileName);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<SavedVerdict>(File.ReadAllText(path))
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites any earlier verdict for the same session file; any exception is swallowed.
    /// </summary>
    public static void Save(SavedVerdict verdict)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            File.WriteAllText(PathFor(verdict.SessionFile), JsonSerializer.Serialize(verdict, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception)
        {
            // Failing to save a tidied-up view of a file we already hold loses no data.
        }
    }

    /// <summary>
    /// For example "run3.csv" maps to "run3.csv.verdict.json" inside the verdicts folder.
    /// </summary>
    private static string PathFor(string sessionFileName) =>
        Path.Combine(Directory, sessionFileName + ".verdict.json");
}
