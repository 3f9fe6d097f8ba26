/*
 * Stores each report as an indented JSON file under the reports folder of the storage root, named
 * from its session file. Load and All swallow read failures, giving null or skipping the file,
 * while Save lets write errors surface; All returns whatever parsed, newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Role is compared with user, ignoring case, when counting the questions asked.
/// </summary>
public sealed record ChatMessage(string Role, string Text);

/// <summary>
/// Reads and writes the on-disk report archive (one JSON file per session).
/// </summary>
public static class ReportStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string DefaultDirectory => Path.Combine(LordeRaStorage.Root, "reports");

    /// <summary>Loads the saved report for a session, or null if none exists.</summary>
    public static SavedReport? Load(string sessionFileName)
    {
        try
        {
            var path = PathFor(sessionFileName);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<SavedReport>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Every saved report on disk, newest first.</summary>
    public static IReadOnlyList<SavedReport> All()
    {
        var reports = new List<SavedReport>();
        try
        {
            if (!Directory.Exists(DefaultDirectory)) return reports;

            // Only files with the .report.json suffix count; a file that fails to parse, or parses
            // to null, is left out.
            foreach (var file in Directory.EnumerateFiles(DefaultDirectory, "*.report.json"))
            {
                try
                {
                    var report = JsonSerializer.Deserialize<SavedReport>(File.ReadAllText(file));
                    if (report is not null) reports.Add(report);
                }
                catch (Exception)
                {
                    // Skip corrupt files.
                }
            }
        }
        catch (Exception)
        {
        }

        return reports.OrderByDescending(r => r.GeneratedAtUtc).ToList();
    }

    public static void Save(SavedReport report)
    {
        Directory.CreateDirectory(DefaultDirectory);
        // Writes replace any earlier report for the same session, since the path depends only on
        // SessionFile.
        File.WriteAllText(PathFor(report.SessionFile), JsonSerializer.Serialize(report, Options));
    }

    private static string PathFor(string sessionFileName)
    {
        // Each invalid file name character becomes an underscore, so session names that differ
        // only in those characters share one file.
        var stem = string.Join("_", sessionFileName.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(DefaultDirectory, stem + ".report.json");
    }
}
