/*
 * Builds a per-track-and-car progress view from recorded session files. ScanFolderAsync reads the
 * configured folders off the UI thread into TrackGroup entries (BuildGroups), fills the left list
 * and selects the first entry, which runs ShowGroupAsync for that group. ShowGroupAsync first pins
 * the track's segments if none exist (PinBoundariesIfNeededAsync). It then gets one SessionSummary
 * per file, from the summary cache or by loading the session in the background, and hands them to
 * Render for the headline, notes, drill card, trend and segment rows. The scan and the group load
 * share the single _work token source, so starting either one cancels whichever is in flight, as
 * does unloading the page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Charting;
using SkiaSharp;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace LordeRa.LiveTelemetry;

/// <summary>
/// Progress: every session folded into one picture per track-and-car, so a
/// driver can see at a glance whether they are getting faster on the number
/// that matters - optimal lap. Quiet in the same way the comparison report
/// is quiet: one headline sentence, what changed in plain words, then the
/// chart. Nothing is printed that the maths did not earn.
/// </summary>
public partial class ProgressPage : UserControl
{
    /// <summary>
    /// The XAML chart reads these through DataContext = this; TrendSeries is emptied at the start
    /// of each group load.
    /// </summary>
    public Axis[] TrendXAxes { get; }
    public Axis[] TrendYAxes { get; }
    public ObservableCollection<ISeries> TrendSeries { get; } = new();

    /// <summary>
    /// Backing list for GroupList, refilled by each scan and left empty while a scan runs or after
    /// one fails.
    /// </summary>
    private readonly List<TrackGroup> _groups = new();

    public ProgressPage()
    {
        InitializeComponent();
        // Lets the XAML bindings for TrendSeries, TrendXAxes and TrendYAxes find these properties
        // on the page itself.
        DataContext = this;

        TrendXAxes = [ChartTheme.BuildAxis("Session")];
        TrendYAxes = [ChartTheme.BuildAxis("lap time", position: LiveChartsCore.Measure.AxisPosition.End)];
        // The Y values are lap times in seconds, so the ticks go through LapTimeFormatter instead
        // of showing raw seconds.
        TrendYAxes[0].Labeler = seconds => LapTimeFormatter.Format((float)seconds);

        // Leaving the page cancels any scan or group load still running, so background loops stop
        // at their next token check.
        Unloaded += (_, _) => _work?.Cancel();
    }

    /// <summary>When set, only sessions in cars of this arena are shown.</summary>
    public Arena? Arena { get; set; }

    /// <summary>
    /// Called by the parent window when the tab appears - by then the user
    /// may have settled their folder in Settings.
    /// </summary>
    public async Task ShowProgress()
    {
        // Always re-read the folder when the tab is opened: the session
        // index makes the scan cheap, and a cached page would hide the
        // file that is being written while this code is thinking.
        await ScanFolderAsync();
    }

    /// <summary>
    /// Freeze immutable solid brushes once at type init so every consumer can
    /// read them from any thread.
    /// </summary>
    private static WpfBrush Freeze(WpfColor color)
    {
        var brush = new WpfSolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static readonly WpfBrush BetterBrush = Freeze(WpfColor.FromRgb(0x3C, 0xD0, 0x7E));
    private static readonly WpfBrush WorseBrush = Freeze(WpfColor.FromRgb(0xFF, 0x5C, 0x5C));
    private static readonly WpfBrush FlatBrush = Freeze(WpfColor.FromRgb(0x6B, 0x74, 0x84));

    /// <summary>
    /// One token source serves both the scan and the group load. Each replaces it after cancelling
    /// the previous one, so older work stops at its next cancellation check.
    /// </summary>
    private CancellationTokenSource? _work;

    /// <summary>
    /// Rescan runs the same full scan as opening the tab, and so it also cancels a group load in
    /// progress.
    /// </summary>
    private async void OnRescanClick(object sender, RoutedEventArgs e)
        => await ScanFolderAsync();

    private async Task ScanFolderAsync()
    {
        _work?.Cancel();
        var cts = _work = new CancellationTokenSource();

        IReadOnlyList<string> directories = AppSettings.Load().FoldersOrDefault;
        // With one folder its path is shown; otherwise only the count appears, e.g. three folders
        // read "Reading 3 folders...".
        StatusText.Text = directories.Count == 1
            ? $"Reading {directories[0]}..."
            : $"Reading {directories.Count} folders...";
        // Any SelectionChanged raised by clearing the list carries no TrackGroup, so
        // OnGroupSelected ignores it.
        GroupList.ItemsSource = null;
        _groups.Clear();

        // Having no configured folders at all also lands here, since Any over an empty list is
        // false.
        if (!directories.Any(Directory.Exists))
        {
            StatusText.Text = "None of the telemetry folders could be found - check them under Folders...";
            return;
        }

        List<TrackGroup> groupsFound;
        try
        {
            // Arena is read on the UI thread and passed in, so the background build uses the value
            // from the moment the scan started.
            Arena? arena = Arena;
            groupsFound = await Task.Run(() => BuildGroups(directories, arena, cts.Token), cts.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not read the folder ({ex.Message})";
            return;
        }

        // The await resumes on the UI thread, so the list and the status text can be set directly.
        _groups.AddRange(groupsFound);
        GroupList.ItemsSource = _groups;
        // The index grew while the search ran - keep it, whether or not
        // anything got painted on screen in the meantime.
        SessionIndexCache.Save();
        StatusText.Text = _groups.Count == 0
            ? "No sessions found in the telemetry folders."
            : $"{_groups.Sum(g => g.Files.Count)} sessions across {_groups.Count} track/car combinations. Pick one.";
        // Selecting the first entry, which is the busiest group, raises OnGroupSelected and loads
        // that group straight away.
        if (_groups.Count > 0) GroupList.SelectedIndex = 0;
    }

    // Reads the folders into groups of sessions keyed by track and car,
    // taking the names from the session index where it already knows a file
    // and recording them there where it does not.
    private static List<TrackGroup> BuildGroups(
        IReadOnlyList<string> directories, Arena? arena, CancellationToken token)
    {
        // Groups are keyed by TrackSegments.KeyFor, so files whose track and car give the same key
        // share one entry.
        var byKey = new Dictionary<string, TrackGroup>();
        foreach (FileInfo info in SessionFiles.Counting(directories))
        {
            token.ThrowIfCancellationRequested();
            string? track;
            string? car;
            // The index is looked up by both path and current byte length, not by path alone.
            if (SessionIndexCache.Get(info.FullName, info.Length) is { } known)
            {
                (track, car) = known;
            }
            else
            {
                (car, track) = SessionFiles.ReadCarAndTrack(info.FullName);
                // ReadCarAndTrack yields the car first, while the index is read and written track
                // first. The deconstruction above and the argument order here keep the two names
                // from being swapped.
                SessionIndexCache.Put(info.FullName, info.Length, track, car);
            }

            // When the page is tied to an arena, only cars of that arena count.
            SessionSource source = SessionFiles.IsMyChron(info.FullName) ? SessionSource.MyChron : SessionSource.IRacing;
            // A car that the vehicle book places in another arena skips the file before it can
            // create or join a group.
            if (arena.HasValue)
            {
                if (VehicleBook.KindFor(car, source).Arena != arena.Value) continue;
            }

            string key = TrackSegments.KeyFor(track, car);
            if (!byKey.TryGetValue(key, out TrackGroup? g))
                byKey[key] = g = new TrackGroup(track ?? "Unknown track", car ?? "Unknown car", key, new List<(string, DateTime, long)>());
            // The session's recorded start time is preferred, and the file's last write time
            // stands in when none can be read.
            g.Files.Add((info.FullName, SessionFiles.StartedAt(info.FullName) ?? info.LastWriteTime, info.Length));
        }

        // Oldest first within each group; ShowGroupAsync and PinBoundariesIfNeededAsync walk the
        // files in this order.
        foreach (TrackGroup g in byKey.Values)
            g.Files.Sort((a, b) => a.When.CompareTo(b.When));

        // Busiest combination comes first, with ties broken by track name: groups of 8, 5 and 5
        // files give the 8 first, then the two fives alphabetically.
        return byKey.Values.OrderByDescending(g => g.Files.Count).ThenBy(g => g.TrackName).ToList();
    }

    private async void OnGroupSelected(object sender, SelectionChangedEventArgs e)
    {
        if (GroupList.SelectedItem is TrackGroup g) await ShowGroupAsync(g);
    }

    private async Task ShowGroupAsync(TrackGroup group)
    {
        // Cancels an earlier group load or scan still running, so clicking quickly through the
        // list leaves only the latest selection loading.
        _work?.Cancel();
        var cts = _work = new CancellationTokenSource();

        HeadlineText.Text = string.Empty;
        NotesList.ItemsSource = null;
        SegmentRows.ItemsSource = null;
        TrendSeries.Clear();

        var summaries = new List<SessionSummary>();
        try
        {
            // Optimal lap is a property of the track, not of a session, so the
            // segments are laid down before any session is read - sixty runs
            // do not each get to put their own boundaries on the track.
            await PinBoundariesIfNeededAsync(group, cts.Token);

            foreach ((string path, DateTime date, long length) in group.Files)
            {
                cts.Token.ThrowIfCancellationRequested();
                // The fingerprint of the track's current segments is part of the cache key, so
                // summaries built against older boundaries miss and are rebuilt. The fingerprint
                // is empty when no segments are loaded.
                string boundsFingerprint = TrackSegments.LoadFor(group.TrackName)?.Fingerprint ?? string.Empty;
                SessionSummary? summary = SessionSummaryCache.Get(path, length, boundsFingerprint);
                if (summary is not null)
                {
                    summaries.Add(summary);
                    continue;
                }

                StatusText.Text = $"Reading {Path.GetFileName(path)} ({summaries.Count + 1} of {group.Files.Count})...";

                // Background thread: a large session read on the UI thread
                // froze the app. Everything the summary needs is pure data,
                // so nothing here touches the dispatcher.
                SessionSummary? loaded = await Task.Run(async () =>
                {
                    LoadedSession? session = await SessionFiles.LoadAsync(path, cts.Token);
                    // A file that loads as no session yields null; it adds no summary and is not
                    // cached.
                    return session is null ? null : SessionSummaryBuilder.Build(session, path, date);
                }, cts.Token);
                if (loaded is not null)
                {
                    // Only fresh summaries are put into the cache here; the cache is written to
                    // disk once, after the loop.
                    SessionSummaryCache.Put(loaded);
                    summaries.Add(loaded);
                }
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not read a session ({ex.Message})";
            return;
        }

        // Reached only when the loop finishes. A cancel or an error returns earlier, so nothing is
        // saved or rendered for a partly read group.
        SessionSummaryCache.Save();
        Render(group, summaries);
    }

    /// <summary>
    /// The first time a track that has no segments yet is shown: every
    /// session is read, and the segments are laid down against the fastest
    /// lap among them. Once the track is pinned, this does nothing at all.
    /// </summary>
    private async Task PinBoundariesIfNeededAsync(TrackGroup group, CancellationToken token)
    {
        if (TrackSegments.IsPinned(group.TrackName)) return;

        LapTrace? fastest = null;
        string fastestFile = string.Empty;
        // Files run oldest first and the comparison below is strict, so a tie keeps the earlier
        // session's lap. Two sessions both best at 62.400 s leave the first one as the fastest.
        for (int i = 0; i < group.Files.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            (string path, DateTime _, long _) = group.Files[i];
            StatusText.Text = $"First look at {group.TrackName}: working out the segments ({i + 1} of {group.Files.Count})...";

            // Off the UI thread, and only one lap is kept of each session: a
            // finished session can weigh hundreds of megabytes and there may
            // be dozens of them, none of which are worth holding once one of
            // their laps has won.
            LapTrace? candidate = await Task.Run(async () =>
            {
                LoadedSession? loaded = await SessionFiles.LoadAsync(path, token);
                // Within each session only valid laps with a recorded time compete; a session with
                // none yields null and cannot win.
                return loaded is null
                    ? null
                    : loaded.Laps.Where(l => l.IsComplete && l.LapTimeSeconds.HasValue)
                                 .MinBy(l => l.LapTimeSeconds!.Value);
            }, token);
            if (candidate is not null && (fastest is null || candidate.LapTimeSeconds!.Value < fastest.LapTimeSeconds!.Value))
            {
                fastest = candidate;
                fastestFile = Path.GetFileName(path);
            }
        }

        // If no session had a valid timed lap, nothing is pinned, and the whole search runs again
        // the next time the track is shown.
        if (fastest is not null)
            TrackSegments.GetOrPin(group.TrackName, group.CarName, fastestFile, fastest);
    }

    private void Render(TrackGroup group, IReadOnlyList<SessionSummary> summaries)
    {
        if (summaries.Count == 0)
        {
            StatusText.Text = $"{group.TrackName} - no timed laps in these files yet.";
            HeadlineText.Text = "Nothing to compare here yet.";
            return;
        }

        StatusText.Text = $"{group.TrackName} - {group.CarName} - {summaries.Count} session(s) with timed laps";
        // The drill card is refreshed only for groups with summaries; the empty case above returns
        // before reaching it.
        ShowDrill(group);

        ProgressReport report = ProgressSummaryBuilder.Build(summaries);
        HeadlineText.Text = report.Headline;
        NotesList.ItemsSource = report.Notes;

        BuildTrend(summaries);

        // Numbers rather than bars: the deltas are what matter.
        SegmentRows.ItemsSource = report.Segments.Select(segment => new SegmentRow(
            Label: $"S{segment.Number}",
            LabelBrush: TrackMapControl.BrushForSegment(segment.Number),
            FirstText: $"{segment.FirstBestSeconds:F3}s",
            LatestText: $"{segment.LatestBestSeconds:F3}s",
            ChangeText: Signed(segment.ChangeSeconds, "s"),
            ChangeBrush: BrushFor(segment.ChangeSeconds, 0.05f),
            SpeedText: Signed(segment.MinSpeedChangeKmh, " km/h"),
            SpeedBrush: FlatBrush)).ToList();
    }

    private void ShowDrill(TrackGroup group)
    {
        // Drills are looked up by the group's track-and-car key, and the card is hidden when that
        // key has none.
        Drill? drill = Drills.Load(group.Key);
        if (drill is null)
        {
            DrillCard.Visibility = Visibility.Collapsed;
            return;
        }

        DrillCard.Visibility = Visibility.Visible;
        // AsInstruction is given the drill's own lap length. The result then gets a capital first
        // letter and a full stop, which assumes the text is not empty.
        string instruction = drill.AsInstruction(drill.LapLengthMetres);
        DrillText.Text = char.ToUpperInvariant(instruction[0]) + instruction[1..] + ".";
        // The baseline sentence appears only when laps were counted when the drill was set. Dates
        // show as day and short month in local time, e.g. "3 Mar".
        DrillSubText.Text = drill.BaselineTotal > 0
            ? $"Set on {drill.SetAtUtc.ToLocalTime():d MMM} from {drill.SetFromSession}. You were managing it on {drill.BaselineMet} of {drill.BaselineTotal} laps then."
            : $"Set on {drill.SetAtUtc.ToLocalTime():d MMM} from {drill.SetFromSession}.";
    }

    /// <summary>
    /// Positive values get an explicit plus sign. Tiny values still format to two places, so 0.004
    /// reads "+0.00s" while exactly 0 reads "0.00s".
    /// </summary>
    private static string Signed(float better, string unit)
        => better > 0 ? $"+{better:F2}{unit}" : better < 0 ? $"{better:F2}{unit}" : $"0.00{unit}";

    /// <summary>
    /// Changes within the threshold count as flat: with 0.05, a change of +0.12 gets BetterBrush,
    /// -0.03 gets FlatBrush and -0.08 gets WorseBrush.
    /// </summary>
    private static WpfBrush BrushFor(float better, float threshold)
        => better > threshold ? BetterBrush : better < -threshold ? WorseBrush : FlatBrush;

    /// <summary>
    /// One point per session, numbered from 1 in the order given: the typical lap, the optimal lap
    /// where one was built, and the best lap drawn last so it sits on top.
    /// </summary>
    private void BuildTrend(IReadOnlyList<SessionSummary> summaries)
    {
        TrendSeries.Clear();
        var typical = TrendLine(summaries.Select((s, i) => new ObservablePoint(i + 1, s.TypicalLapSeconds)), TypicalColor, 1.5f);
        typical.Name = "Typical lap";
        var optimal = TrendLine(summaries.Select((s, i) => new ObservablePoint(i + 1, s.OptimalLapSeconds)), OptimalColor, 1.5f);
        optimal.Name = "Optimal lap";
        var best = TrendLine(summaries.Select((s, i) => new ObservablePoint(i + 1, s.BestLapSeconds)), BestColor, 2.5f);
        best.Name = "Best lap";
        TrendSeries.Add(typical);
        TrendSeries.Add(optimal);
        TrendSeries.Add(best);
    }

    /// <summary>
    /// Draws straight segments between points with no area fill beneath. Each marker is size 7,
    /// stroked like the line and filled with a dark colour.
    /// </summary>
    private static LineSeries<ObservablePoint> TrendLine(IEnumerable<ObservablePoint> points, SKColor color, float thickness)
        => new()
        {
            Values = points.ToArray(),
            Stroke = new SolidColorPaint(color, thickness),
            Fill = null,
            GeometrySize = 7,
            GeometryStroke = new SolidColorPaint(color, thickness),
            GeometryFill = new SolidColorPaint(new SKColor(0x0E, 0x12, 0x1A)),
            LineSmoothness = 0,
        };

    /// <summary>
    /// BestColor has the same RGB as BetterBrush, so best-lap lines match the colour of improved
    /// segment changes.
    /// </summary>
    private static readonly SKColor BestColor = new(0x3C, 0xD0, 0x7E);
    private static readonly SKColor OptimalColor = new(0xC8, 0x6A, 0xE0);
    private static readonly SKColor TypicalColor = new(0x98, 0xA1, 0xB3);

    /// <summary>One track and car, as the left hand list shows it.</summary>
    public sealed record TrackGroup(string TrackName, string CarName, string Key, List<(string Path, DateTime When, long Length)> Files)
    {
        /// <summary>
        /// Feeds the third line of each left-hand list entry, in the singular for exactly one
        /// session.
        /// </summary>
        public string SessionCountText => Files.Count == 1 ? "1 session" : $"{Files.Count} sessions";
    }

    /// <summary>One segment's numbers as the report shows them.</summary>
    public sealed record SegmentRow(
        string Label,
        WpfBrush LabelBrush,
        string FirstText,
        string LatestText,
        string ChangeText,
        WpfBrush ChangeBrush,
        string SpeedText,
        WpfBrush SpeedBrush);
}
