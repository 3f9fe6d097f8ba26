/*
 * Finds the recordings that belong to one track, car and date, and turns them into a DayReview
 * that fills a list of runs and a grid of sectors. For each recording it reads a summary, or
 * reuses a cached one. ShowDay stores the day's keys and calls LoadAsync, which first cancels any
 * load still running through the shared token source. Show then builds the RunRow records, the
 * sector grid and the status line, and raises RunsShown with a copy of the rows. Selecting one run
 * enables opening it, and selecting two or more enables a debrief. The fill button works only once
 * a day has been shown: it plans notes from the logbook, saves them, and reloads the day so the
 * rows show them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Dialogs;

namespace LordeRa.LiveTelemetry;

/// <summary>
/// One day's runs side by side, with how each of them went through the track's sectors.
/// </summary>
public partial class DayPage : UserControl
{
    /// <summary>
    /// Used to open a run and passed to the debrief flow; null until ShowDay has been called.
    /// </summary>
    private MainWindow? _main;
    /// <summary>
    /// Null until ShowDay: while it is null, Shows answers false and LoadAsync returns at once.
    /// </summary>
    private string? _anchorPath;
    private string? _track, _car;
    private DateTime _date;
    /// <summary>
    /// Token source of the load in progress; replaced by every LoadAsync and cancelled when the
    /// page unloads.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The same list instance is cleared and refilled by each Show, and bound to RunsList.
    /// </summary>
    private readonly List<RunRow> _rows = new();
    /// <summary>
    /// The last day shown; the fill works from it, and the fill button is re-enabled only while it
    /// is set.
    /// </summary>
    private DayReview? _day;

    /// <summary>Whether this tab is already showing the given day.</summary>
    public bool Shows(string track, string car, DateTime date)
        => _anchorPath is not null && _date.Date == date.Date &&
           TrackAliases.SameTrack(_track, track) && VehicleAliases.SameVehicle(_car, car);

    /// <summary>What the window should be called while this page is showing.</summary>
    public event EventHandler<(string Title, string Subtitle)>? TitleChanged;

    /// <summary>
    /// The day was loaded: the runs, in the order they appear here, and the day's best.
    /// </summary>
    public event EventHandler<DayShown>? RunsShown;
    /// <summary>
    /// Rows is a copy taken from _rows when raised, so a later Show refilling _rows does not change
    /// it; Best is the formatted best lap of the day.
    /// </summary>
    public sealed record DayShown(IReadOnlyList<RunRow> Rows, string Best);

    /// <summary>
    /// Text fields are already formatted for display. BarWidth comes out between 22 and 84 from the
    /// sum in Show.
    /// </summary>
    public sealed record RunRow(
        string FilePath, string Time, string Laps, string Best, string Typical, string Delta, string Notes,
        double BarWidth, Brush BarBrush, Brush DeltaBrush);

    public DayPage()
    {
        InitializeComponent();
        // Stops a load still reading files once the page is no longer shown.
        Unloaded += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// Opens the day a session belongs to. The anchor is the path it was loaded from;
    /// the day's other runs are looked for from there.
    /// </summary>
    public async Task ShowDay(MainWindow main, string anchorPath, string track, string car, DateTime date)
    {
        _main = main;
        _anchorPath = anchorPath;
        _track = track;
        _car = car;
        _date = date;

        // A first title goes up before the load, without a driver, who is only known once the day
        // is built; Show replaces it.
        Title(date.ToString("dddd d MMMM yyyy"), Describe(track, car, null));

        await LoadAsync();
    }

    private void Title(string title, string subtitle) => TitleChanged?.Invoke(this, (title, subtitle));

    /// <summary>
    /// Joins only the non-blank parts with three spaces, so a missing car leaves no gap: track "A",
    /// car null, driver "B" gives "A   B".
    /// </summary>
    private static string Describe(string? track, string? car, string? driver)
        => string.Join("   ", new[] { track, car, driver }.Where(p => !string.IsNullOrWhiteSpace(p)));

    private async Task LoadAsync()
    {
        // The earlier load is cancelled before a new source is made. The local copy keeps this
        // load's token even after a later call replaces _cts.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        var anchor = _anchorPath;
        if (anchor is null) return;

        StatusLine.Text = "Finding the day's runs...";
        // Yields a path and recording time per run; an empty result ends the load with a message
        // and leaves the page otherwise unchanged.
        var files = await Task.Run(() => DayReviewBuilder.FilesOfDay(anchor, _track, _car, _date), cts.Token);
        if (files.Count == 0)
        {
            StatusLine.Text = "No other recordings found from this day.";
            return;
        }

        // The track's segment fingerprint is passed to the cache lookup along with the file's
        // length.
        var fingerprint = TrackSegments.LoadFor(_track)?.Fingerprint ?? string.Empty;

        var sessions = new List<DaySession>();
        foreach (var (path, when) in files)
        {
            // Checked between files, so a cancelled load stops before reading the next run.
            if (cts.Token.IsCancellationRequested) return;
            var name = Path.GetFileName(path);

            // One run broken doesn't break the page - it is just left out.
            var length = new FileInfo(path).Length;
            // A cached summary skips reading the file at all.
            var summary = SessionSummaryCache.Get(path, length, fingerprint);
            if (summary is null)
            {
                StatusLine.Text = $"Reading {name}...";
                try
                {
                    // Loading and building run off the UI thread. A null load gives no summary.
                    // Cancellation ends the whole load, and any other failure skips just this run.
                    summary = await Task.Run(async () =>
                    {
                        var loaded = await SessionFiles.LoadAsync(path, cts.Token);
                        return loaded is null ? null : SessionSummaryBuilder.Build(loaded, path, when);
                    }, cts.Token);
                }
                catch (OperationCanceledException) { return; }
                catch { continue; }

                // Only newly built summaries are put in the cache, which is written out once after
                // both loops.
                if (summary is not null) SessionSummaryCache.Put(summary);
            }

            if (summary is not null)
            {
                try
                {
                    // The recorded setup is read from disk, so off the UI thread.
                    var setup = await Task.Run(() => (CarSetupValues.Recorded(path),
                        CarSetupValues.RecordedFile(path)), cts.Token);

                    // Notes are looked up by file name, not full path.
                    sessions.Add(new(path, name, when, summary, TracksideNotes.Load(name), setup.Item1, setup.Item2));
                }
                catch (OperationCanceledException) { return; }
            }
        }

        // With the track's corners pinned, a run whose summary was cut on other corners
        // is read again against them. A run that can't be read again stays as it was.
        var pinned = TrackSegments.LoadFor(_track)?.Fingerprint;
        // The re-read pass runs only when the track has a non-empty pinned fingerprint.
        if (pinned is { Length: > 0 })
        {
            for (int i = 0; i < sessions.Count; i++)
            {
                var run = sessions[i];
                // A run already cut on the pinned corners is kept as it is.
                if (run.Summary.BoundaryFingerprint == pinned || cts.Token.IsCancellationRequested) continue;

                StatusLine.Text = $"Re-reading {run.FileName} against the track's corners...";
                try
                {
                    var reread = await Task.Run(async () =>
                    {
                        var loaded = await SessionFiles.LoadAsync(run.FilePath, cts.Token);
                        return loaded is null ? null : SessionSummaryBuilder.Build(loaded, run.FilePath, run.When);
                    }, cts.Token);

                    if (reread is not null)
                    {
                        SessionSummaryCache.Put(reread);
                        // The with-expression swaps only the summary, keeping the run's notes and
                        // setup.
                        sessions[i] = run with { Summary = reread };
                    }
                }
                catch (OperationCanceledException) { return; }
                catch { }
            }
        }

        if (cts.Token.IsCancellationRequested) return;
        SessionSummaryCache.Save();    // flushes the summaries put above

        // Build receives every run that produced a summary, in the order the files were listed.
        var day = DayReviewBuilder.Build(sessions);
        // A day can come out null - every run broken, or no timed laps - and the page
        // then just says so.
        if (day is null) { StatusLine.Text = "Nothing on this day had a timed lap."; return; }
        Show(day);
    }

    private void Show(DayReview day)
    {
        _day = day;
        FillDayButton.IsEnabled = true;
        Title(day.Date.ToString("dddd d MMMM yyyy"), Describe(day.Track, day.Car, day.Driver));

        _rows.Clear();
        // The bar is where each run's best falls between the day's best and its slowest best -
        // never a share of the total, which would smear tenths into nothing.
        var span = Math.Max(0.001f, day.SlowestBestOfDay - day.BestOfDay);

        for (int i = 0; i < day.Sessions.Count; i++)
        {
            var s = day.Sessions[i];
            var best = s.Summary.BestLapSeconds;
            var share = 1f - (best - day.BestOfDay) / span;

            // Gap to the row above, not to the day's best. Example: 90.4 after 90.6 is -0.2, shown
            // "-0.200s" in BestBrush, and a slower run shows in WarnBrush. The first row has no
            // run above and reads "first run".
            float? onTop = i == 0 ? null : best - day.Sessions[i - 1].Summary.BestLapSeconds;

            // The 0.0005 s tolerance lets a float best that equals the day's best still get
            // BestBrush. A gap of exactly zero formats as "0.000s" through the third format
            // section.
            _rows.Add(new(
                s.FilePath,
                s.When.ToString("HH:mm"),
                s.Summary.TimedLapCount.ToString(),
                LapTimeFormatter.Format(best),
                LapTimeFormatter.Format(s.Summary.TypicalLapSeconds),
                onTop is { } d ? $"{d:+0.000;-0.000;0.000}s" : "first run",
                Describe(s),
                22 + share * 62,    // never zero-width, so every run still reads
                Brush(best <= day.BestOfDay + 0.0005f ? "BestBrush" : "BorderStrongBrush"),
                Brush(onTop is { } x ? (x < 0 ? "BestBrush" : "WarnBrush") : "TextMutedBrush")));
        }

        // Clearing ItemsSource first makes the ListBox re-read the same List instance, which
        // raises no change notifications of its own.
        RunsList.ItemsSource = null;
        RunsList.ItemsSource = _rows;

        BuildSegmentGrid(day);
        RunsShown?.Invoke(this, new DayShown(_rows.ToList(), LapTimeFormatter.Format(day.BestOfDay)));

        // How many runs say what changed picks one of three status sentences: all, none or some.
        var said = day.Sessions.Count(s => s.SaysWhatChanged);
        StatusLine.Text =
            $"{day.Sessions.Count} runs, best of the day {LapTimeFormatter.Format(day.BestOfDay)}. " +
            (said == day.Sessions.Count ? "Every run says what was changed."
             : said == 0 ? "No run says what was changed - so a difference in the times has nothing to point at."
             : $"Only {said} of {day.Sessions.Count} runs say what was changed - the rest have nothing to point at.") +
            " Double-click a run to open it, or tick several for a debrief.";
    }

    /// <summary>
    /// One line per run: what was changed, the conditions and how it felt.
    ///
    /// Missing pieces are left out rather than written as a hyphen: a run with no
    /// setup on it isn't "no change", and identical dashes would tell the eye
    /// nothing about the runs that do have something written down.
    /// </summary>
    private static string Describe(DaySession run)
    {
        // Parts go in a fixed order: typed changes, else the recorded setup; then air and track
        // temperature; then how it felt.
        var p = new List<string>();

        // Typed changes take precedence over anything read from the recorded setup; their line
        // breaks become "; ".
        if (run.Changes is not null) p.Add(run.Changes.Replace("\n", "; "));
        else if (run.RecordedSetup is not null)
        {
            var change = run.RecordedChanges;
            // Only the first three named changes are listed. Five names give three plus "and 2
            // more".
            IReadOnlyList<string> named = change is null ? Array.Empty<string>() : SetupNames.Describe(change);
            // Switching setup files isn't an adjustment of the car, so it is said on its own.
            var switched = run.SetupFile is not { } file ? null :
                           run.RecordedChanges is null ? $"on {file.Label}" :
                           run.SwitchedSetupFile ? $"switched to {file.Label}" : null;

            var bits = new List<string>();
            if (switched is not null) bits.Add(switched);
            bits.AddRange(named.Take(3));
            if (named.Count > 3) bits.Add($"and {named.Count - 3} more");
            // When nothing else is said, no recorded changes reads "starting setup"; changes that
            // named nothing read "same setup".
            p.Add(bits.Count > 0 ? string.Join("; ", bits) :
                  run.RecordedChanges is null ? "starting setup" : "same setup");
        }

        if (run.Condition("Air temp") is { } air) p.Add("air " + air);
        if (run.Condition("Track temp") is { } track) p.Add("track " + track);
        if (run.Feel is { } feel) p.Add(feel.Replace("\n", " "));

        // Parts are joined by a spaced hyphen; a run with none of them reads "nothing written
        // down".
        return p.Count > 0 ? string.Join("  -  ", p) : "nothing written down";
    }

    /// <summary>
    /// One row per run and one column per sector, each cell the run's best through that
    /// sector against the day's best through it.
    /// </summary>
    private void BuildSegmentGrid(DayReview day)
    {
        // All three collections are cleared so a reload does not stack new rows and columns onto
        // the old ones.
        SegmentGrid.Children.Clear();
        SegmentGrid.ColumnDefinitions.Clear();
        SegmentGrid.RowDefinitions.Clear();

        // With no sectors in the day, the whole card is hidden rather than showing an empty grid.
        if (day.Segments.Count == 0) { SegmentCard.Visibility = Visibility.Collapsed; return; }
        SegmentCard.Visibility = Visibility.Visible;

        // A fixed 62-unit first column holds the run times, and each sector shares the rest
        // equally.
        SegmentGrid.ColumnDefinitions.Add(new() { Width = new GridLength(62) });
        foreach (var _ in day.Segments) SegmentGrid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        // A header row comes first, so each run's row index is offset by one, as each sector's
        // column index is.
        SegmentGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        for (int i = 0; i < day.Sessions.Count; i++) SegmentGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });

        for (int c = 0; c < day.Segments.Count; c++)
        {
            Add(new TextBlock
            {
                Text = $"S{day.Segments[c]}", FontWeight = FontWeights.Bold, FontSize = 12,
                Margin = new Thickness(0, 0, 0, 4), Foreground = Brush("TextSecondaryBrush")
            }, 0, c + 1);
        }

        for (int r = 0; r < day.Sessions.Count; r++)
        {
            var s = day.Sessions[r];

            Add(new TextBlock
            {
                Text = s.When.ToString("HH:mm"), FontFamily = (FontFamily)FindResource("MonoFont"),
                FontSize = 11.5, Margin = new Thickness(0, 2, 8, 2), Foreground = Brush("TextMutedBrush")
            }, r + 1, 0);

            for (int c = 0; c < day.Segments.Count; c++)
            {
                var number = day.Segments[c];
                // Sectors are matched by number, not position, so a run lacking a sector shows
                // "--" in that column.
                var through = s.Summary.Segments.FirstOrDefault(x => x.Number == number);
                var best = day.BestThrough(number);

                string text;
                Brush brush;
                if (through is null || best is null) { text = "--"; brush = Brush("TextMutedBrush"); }
                else
                {
                    // Example: 0.08 s slower than the day's best reads "+0.08" in
                    // TextSecondaryBrush. Within 0.0005 reads "best", under 0.05 uses TextBrush,
                    // and 0.15 or more uses WarnBrush.
                    var d = through.BestSeconds - (float)best;
                    text = d <= 0.0005f ? "best" : $"+{d:0.00}";
                    brush = d <= 0.0005f ? Brush("BestBrush")
                          : d < 0.05f ? Brush("TextBrush")
                          : d < 0.15f ? Brush("TextSecondaryBrush")
                          : Brush("WarnBrush");
                }

                Add(new TextBlock
                {
                    Text = text, FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 11.5,
                    Margin = new Thickness(0, 2, 8, 2), Foreground = brush
                }, r + 1, c + 1);
            }
        }
    }

    /// <summary>
    /// Places an element in the sector grid at the given row and column.
    /// </summary>
    private void Add(UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        SegmentGrid.Children.Add(element);
    }

    /// <summary>
    /// Resolves a brush by resource key; FindResource throws if the key is not found.
    /// </summary>
    private Brush Brush(string key) => (Brush)FindResource(key);

    /// <summary>Open needs one run; the debrief needs two or more. One selection drives both.</summary>
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // One selection count decides both buttons and the debrief label.
        var n = RunsList.SelectedItems.Count;
        OpenButton.IsEnabled = n == 1;
        DebriefButton.IsEnabled = n >= 2;
        DebriefButton.Content = n >= 2 ? $"Debrief these {n}..." : "Debrief the day...";
    }

    private async void OnOpenClick(object sender, RoutedEventArgs e) => await OpenSelected();

    private async void OnRunDoubleClick(object sender, MouseButtonEventArgs e) => await OpenSelected();

    /// <summary>
    /// Does nothing unless a run is selected and ShowDay has supplied the window.
    /// </summary>
    private async Task OpenSelected()
    {
        if (RunsList.SelectedItem is RunRow run && _main is not null)
            await _main.LoadSessionFromFileAsync(run.FilePath);
    }

    /// <summary>
    /// Fills this day's runs with what was logged for them in LordeRa. Runs already
    /// linked, or carrying notes the user wrote, are left alone.
    /// </summary>
    private async void OnFillDayClick(object sender, RoutedEventArgs e)
    {
        // The day is captured once, so a reload during the awaits below does not change which day
        // is planned and saved.
        var day = _day;
        if (day is null) return;
        var owner = Window.GetWindow(this);
        if (owner is null) return;

        // The button stays disabled for the whole fill, so it cannot be started twice at once.
        FillDayButton.IsEnabled = false;
        // The previous status line is kept and restored when the logbook comes back null or
        // reading it fails.
        var status = StatusLine.Text;
        StatusLine.Text = "Reading your LordeRa sessions...";

        try
        {
            // A null logbook returns quietly with the old status and no dialog.
            var logbook = await LordeRaLink.LordeRaData.LoadAsync(owner, default);
            if (logbook is null) { StatusLine.Text = status; return; }

            // Runs go to the planner in time order. Track and car fall back to the day's, a best
            // lap that isn't positive becomes null, and the driver comes from the run's note, else
            // the day's.
            var runs = day.Sessions
                .OrderBy(s => s.When)
                .Select(s => new DayFillRun(
                    s.FileName, s.When,
                    s.Summary.TrackName ?? day.Track, s.Summary.CarName ?? day.Car,
                    s.Summary.BestLapSeconds > 0 ? s.Summary.BestLapSeconds : null,
                    s.Note?.Driver ?? day.Driver, s.Note))
                .ToList();

            // The plan holds one result per run with its outcome; only results marked Filled are
            // saved below.
            var plan = LordeRaDayFill.Plan(logbook, runs);

            int filled = 0;
            // Each filled run's note also carries what was last noted for the same car.
            foreach (var p in plan.Where(p => p.Outcome == DayFillOutcome.Fill))
            {
                var run = p.Run;
                // LastValues gives what was last noted for the same car, which goes into the new
                // note.
                var trail = TracksideNotes.LastValues(run.Car, run.RecordedAt, run.FileName, run.Driver);
                // Match is read without a null check, for results marked Filled only.
                TracksideNotes.Save(run.FileName, LordeRaDayFill.NoteFor(logbook, run, p.Match!, trail, DateTime.UtcNow));
                filled++;
            }

            AppDialog.Show(owner, "Filled from LordeRa", DescribeFill(plan, filled));
            // Reloading rebuilds the rows so the saved notes appear in them.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusLine.Text = status;
            // An InvalidOperationException's message is shown as it stands; other failures get a
            // leading explanation.
            AppDialog.Show(owner, "Fill from LordeRa",
                ex is InvalidOperationException ? ex.Message : "Couldn't read LordeRa: " + ex.Message);
        }
        finally
        {
            // Re-enabled only when a day is shown, whether the fill succeeded or not.
            FillDayButton.IsEnabled = _day is not null;
        }
    }

    /// <summary>
    /// The first line gives the filled count. Each outcome that occurred adds its own paragraph,
    /// and paragraphs are separated by a blank line.
    /// </summary>
    private static string DescribeFill(IReadOnlyList<DayFillResult> plan, int filled)
    {
        var lines = new List<string>
        {
            filled == 0 ? "No run needed filling." : $"{filled} {(filled == 1 ? "run" : "runs")} now carry the changes and feedback you logged in LordeRa.",
        };

        // Lists runs by recording time, or by file name when a run has no time.
        static string times(IEnumerable<DayFillResult> part)
            => string.Join(", ", part.Select(p => p.Run.RecordedAt is { } t ? t.ToString("HH:mm") : p.Run.FileName));

        // Runs matched by their position in the day are listed with the session each was paired
        // to, for checking.
        var by_order = plan.Where(p => p.ByOrder).ToList();
        if (by_order.Count > 0)
            lines.Add("Matched by where they fall in the day rather than by the clock, because the times in LordeRa were some way off - worth a quick look: " +
                      string.Join(", ", by_order.Select(p => $"{p.Run.RecordedAt:HH:mm} = {p.Match!.Session.SessionName}")) + ".");

        if (plan.Count(p => p.Outcome == DayFillOutcome.AlreadyLinked) is var set && set > 0)
            lines.Add($"Already linked, left as they were: {times(plan.Where(p => p.Outcome == DayFillOutcome.AlreadyLinked))}.");
        if (plan.Count(p => p.Outcome == DayFillOutcome.OwnNotes) is var written && written > 0)
            lines.Add($"Have notes you wrote, so not touched: {times(plan.Where(p => p.Outcome == DayFillOutcome.OwnNotes))}. Open one and use Notes > Fill from LordeRa if you want LordeRa's instead.");
        if (plan.Count(p => p.Outcome == DayFillOutcome.Unsure) is var amb && amb > 0)
            lines.Add($"Not sure which session these were: {times(plan.Where(p => p.Outcome == DayFillOutcome.Unsure))}. Open each and pick it under Notes > Fill from LordeRa - the likely ones are listed first.");
        if (plan.Count(p => p.Outcome == DayFillOutcome.NoMatch) is var none && none > 0)
            lines.Add($"Nothing in LordeRa near these: {times(plan.Where(p => p.Outcome == DayFillOutcome.NoMatch))}. If they were logged, check the session times in the app; Notes > Show every session lets you pick by hand.");

        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    private async void OnDebriefClick(object sender, RoutedEventArgs e)
    {
        // Only the selected rows' paths go to the debrief, and only when at least two are
        // selected.
        var files = RunsList.SelectedItems.OfType<RunRow>().Select(r => r.FilePath).ToList();
        if (files.Count >= 2) await TestDayDebriefFlow.RunAsync(_main, files);
    }
}
