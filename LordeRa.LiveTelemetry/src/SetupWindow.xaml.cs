/*
 * Fills a window with three parts for one loaded session: the parsed setup sheet as sorted
 * label/value rows, the findings built from that sheet and the corner segments, and, when the
 * session came from a file, a card listing setting differences against the newest earlier
 * recording of the same car and track. That earlier recording is found by scanning the .ibt files
 * in each existing watched folder, matching on TrackSegments.KeyFor and ranking by a timestamp
 * read from the file name. The change card stays collapsed unless such a recording is found and
 * the scan does not throw.
 */
using System.Windows;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using AppSettings = LordeRa.Core.Telemetry.AppSettings;
using LordeRa.LiveTelemetry.Telemetry;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace LordeRa.LiveTelemetry;

/// <summary>The setup notebook for a loaded session: the diagnosis over the full recorded sheet,
/// and what changed since the last session on this car and track.</summary>
public partial class SetupWindow : Window
{
    /// <summary>
    /// One display row; both the setup list and the change list bind to Label and Value.
    /// </summary>
    public sealed record ValueRow(string Label, string Value);

    public SetupWindow(LoadedSession session, IReadOnlyList<CornerSegment> segments, string? sessionFilePath)
    {
        InitializeComponent();
        SubtitleText.Text = $"{session.Stats.TrackName} - {session.Stats.CarName} - {session.FileName}";

        // Parsed once and reused for the listed rows, the diagnostics and the later diff.
        var values = CarSetupValues.Parse(session.CarSetupYaml);
        // Keys containing "UpdateCount" are hidden from the listing only, since the diagnostics
        // and the diff still receive the full dictionary; sorting uses the full key, before
        // shortening.
        SetupRows.ItemsSource = values
            .Where(kv => !kv.Key.Contains("UpdateCount", StringComparison.OrdinalIgnoreCase))
            .OrderBy(kv => kv.Key)
            .Select(kv => new ValueRow(Shorten(kv.Key), kv.Value))
            .ToList();

        FindingRows.ItemsSource = SetupDiagnostics.Build(session.Setup, values, segments);

        ShowChangesSince(session, values, sessionFilePath);
    }

    /// <summary>Difference from the most recent earlier session on this same car and track.</summary>
    private void ShowChangesSince(LoadedSession session, IReadOnlyDictionary<string, string> setup, string? currentPath)
    {
        // With no file path there is no date to compare against, so the card stays collapsed.
        if (currentPath == null)
        {
            return;
        }

        var key = TrackSegments.KeyFor(session.Stats.TrackName, session.Stats.CarName);
        // Dated by the same rule as the candidates so the two timestamps compare consistently.
        var currentDate = DateFromName(new FileInfo(currentPath));

        // Newest earlier session on the same car and track, across every watched folder.
        (string Path, DateTime When)? previous = null;
        try
        {
            foreach (var directory in AppSettings.Load().FoldersOrDefault.Where(Directory.Exists))
            {
                foreach (var file in new DirectoryInfo(directory).GetFiles("*.ibt"))
                {
                    // The session itself is in the scanned folder; paths are compared
                    // case-insensitively.
                    if (string.Equals(file.FullName, currentPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Uses cached metadata keyed by path and length, and reads car and track from
                    // the file only on a cache miss.
                    var meta = SessionIndexCache.Get(file.FullName, file.Length);
                    var (car, track) = meta is { } m
                        ? (m.Car, m.Track)
                        : IbtLapLoader.ReadCarAndTrack(file.FullName);
                    if (TrackSegments.KeyFor(track, car) != key)
                    {
                        continue;
                    }

                    var when = DateFromName(file);
                    // Strictly earlier only, so a file with the same timestamp is skipped; among
                    // equal candidates the first found is kept.
                    if (when < currentDate && (previous == null || when > previous.Value.When))
                    {
                        previous = (file.FullName, when);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure during the scan abandons the comparison rather than showing a partial
            // result.
            Debug.WriteLine(ex.Message);
            return;
        }

        if (previous == null)
        {
            return;
        }

        // Only the single chosen file has its setup read, after the scan finishes.
        IReadOnlyDictionary<string, string> earlier;
        try
        {
            earlier = CarSetupValues.Parse(IbtLapLoader.ReadSetupYaml(previous.Value.Path));
        }
        catch (Exception ex)
        {
            // An unreadable earlier recording leaves the card collapsed.
            Debug.WriteLine(ex.Message);
            return;
        }
        var changes = CarSetupValues.Diff(earlier, setup);

        ChangesCard.Visibility = Visibility.Visible;
        ChangesHeading.Text = changes.Count == 0
            ? $"Nothing changed since {previous.Value.When:d MMM HH:mm}"
            : $"Changed since {previous.Value.When:d MMM HH:mm}";
        // A null side shows as "-", meaning the setting exists in only one of the two sheets.
        ChangeRows.ItemsSource = changes
            .Select(c => new ValueRow(Shorten(c.Path), $"{c.Before ?? "-"}  ->  {c.After ?? "-"}"))
            .ToList();
    }

    // The sheet paths are long; the section heading already says CarSetup, so trim leading groups.
    private static string Shorten(string path)
    {
        // Removes these group names wherever they appear, for example "CarSetup / Chassis / Front
        // / ToeIn" becomes "Front / ToeIn".
        var parts = path.Split(" / ", StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.Equals("CarSetup", StringComparison.OrdinalIgnoreCase)
                && !p.Equals("Chassis", StringComparison.OrdinalIgnoreCase)
                && !p.Equals("Tires", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // If every part was removed, the original path is kept so the label is never empty.
        return parts.Count == 0 ? path : string.Join(" / ", parts);
    }

    private static DateTime DateFromName(FileInfo file)
    {
        // Expects a "yyyy-MM-dd HH-mm-ss" stamp anywhere in the name; names without one fall back
        // to the last write time.
        var match = Regex.Match(file.Name, @"(\d{4})-(\d{2})-(\d{2}) (\d{2})-(\d{2})-(\d{2})");
        if (!match.Success)
        {
            return file.LastWriteTime;
        }
        // Skip(1) drops the whole-match group, leaving the six captures; they are all digits, so
        // parsing cannot fail.
        var n = match.Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
        try
        {
            // Digits that form no real date, such as month 13, throw here and fall back to the
            // last write time.
            return new DateTime(n[0], n[1], n[2], n[3], n[4], n[5]);
        }
        catch (ArgumentOutOfRangeException)
        {
            return file.LastWriteTime;
        }
    }
}
