/*
 * Fills a WPF page from one loaded session and its computed overview, and turns the page's clicks
 * into events for the host to act on. ShowSession has to come first: it stores whether the source
 * is a kart and how many segments the overview has, and the delta, engine and quick-feel parts
 * read those fields later. ShowDeltaPending, ShowDelta, ShowVerdict, HideVerdict and ShowFeel each
 * redraw one part of the page and can be called after it. The feel and worst-corner buttons only
 * update state and raise FeelTapped; their styles are redrawn when ShowNote next runs.
 */
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Charting;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LordeRa.LiveTelemetry;

public partial class SessionPage : UserControl
{
    public event EventHandler? NotesRequested;
    public event EventHandler? ReportRequested;
    public event EventHandler? ChartsRequested;
    /// <summary>
    /// Carries the chosen feel together with the worst segment, or null when no corner is picked,
    /// and is raised on every feel tap and every corner toggle.
    /// </summary>
    public event EventHandler<(FeltVsLast Felt, int? WorstSegment)>? FeelTapped;
    public event EventHandler? VerdictRequested;
    public event EventHandler? CardRequested;
    public event EventHandler<int>? SegmentRequested;

    /// <summary>
    /// Set by ShowSession; ShowDeltaEngine reads it, so a delta shown before any session is treated
    /// as not a kart and shows no engine line.
    /// </summary>
    private bool _kart;
    /// <summary>
    /// The current feel and worst corner, reloaded from the note in ShowNote and changed by taps.
    /// </summary>
    private FeltVsLast? _felt;
    private int? _worstSegment;
    /// <summary>
    /// Segment count of the overview, 0 without one; it sets how many worst-corner buttons are
    /// offered and is passed to QuickFeel.Read.
    /// </summary>
    private int _segmentCount;

    public SessionPage()
    {
        InitializeComponent();
        // Map clicks are passed straight on with the segment number the map reports.
        SessionMap.SegmentClicked += (_, number) =>
            SegmentRequested?.Invoke(this, number);
    }

    public void ShowSession(
        LoadedSession session, string fileName, DateTime? recordedAt,
        SessionOverview? overview, TracksideNote? note, SavedReport? report)
    {
        _kart = session.Source == SessionSource.MyChron;

        LapsText.Text = overview is null
            ? "no timed laps"
            : overview.Pace.TimedLaps == 1
                ? "1 timed lap"
                : $"{overview.Pace.TimedLaps} timed laps";

        // Stored before ShowNote below runs, because ShowNote needs the count to read the saved
        // feel and build the corner buttons.
        _segmentCount = overview?.Segments.Count ?? 0;

        ShowPace(overview);
        ShowSegments(session, overview);
        ShowTrend(overview);
        ShowEngine(session, overview);
        ShowNote(note);
        ShowReport(report);
    }

    public void ShowDeltaPending()
    {
        // Shows the card with a waiting line and hides its body until ShowDelta fills it.
        DeltaCard.Visibility = Visibility.Visible;
        DeltaAgainstText.Text = string.Empty;
        DeltaVerdictText.Text = "Looking at the run before this one...";
        DeltaVerdictCaption.Text = string.Empty;
        DeltaBody.Visibility = Visibility.Collapsed;
    }

    public void ShowDelta(SessionDelta? delta)
    {
        // With no previous run the card goes and the page's own changes block comes back; when a
        // card is shown, it carries the changes itself.
        if (delta is null)
        {
            DeltaCard.Visibility = Visibility.Collapsed;
            ChangesBlock.Visibility = Visibility.Visible;
            return;
        }

        DeltaCard.Visibility = Visibility.Visible;
        DeltaBody.Visibility = Visibility.Visible;
        ChangesBlock.Visibility = Visibility.Collapsed;

        // Under a minute, or no time at all, gives no suffix; 42.4 minutes on the same day gives
        // ", 42 minutes earlier", and another day shows the previous run's weekday and date.
        var when = delta.Since is { TotalMinutes: >= 1 } since
            ? delta.SameDay ? $", {since.TotalMinutes:0} minutes earlier" : $", {delta.PreviousWhen:ddd d MMM}"
            : string.Empty;

        DeltaAgainstText.Text = $"against {delta.PreviousFileName}{when}";

        // Whether the second run was quicker, and whether that is more than the runs
        // vary by anyway - "quicker" and "quicker by a clear margin" are kept apart.
        var pace = delta.Pace;
        // The sign of Headline only picks the wording; the figure shown is its size.
        var gap = MathF.Abs(pace.Headline);
        if (!pace.EnoughLaps)
        {
            DeltaVerdictText.Text = "Too few flying laps to compare the two runs.";
            // Each branch sets the colour, because an earlier delta may have left the best or warn
            // brush on this text.
            DeltaVerdictText.Foreground = (Brush)FindResource("TextBrush");
            DeltaVerdictCaption.Text = "Three clean laps at each end is the least this can be judged on.";
        }
        else if (pace.Clear)
        {
            DeltaVerdictText.Text = $"{gap:0.00}s {(pace.Quicker ? "quicker" : "slower")} than the last run.";
            DeltaVerdictText.Foreground = (Brush)FindResource(pace.Quicker ? "BestBrush" : "WarnBrush");
            DeltaVerdictCaption.Text =
                $"Bigger than the {pace.ScatterSeconds:0.00}s these runs vary by anyway, so it is a real difference. " +
                "Best three laps against best three.";
        }
        else
        {
            DeltaVerdictText.Text = "No real difference between the two runs.";
            DeltaVerdictText.Foreground = (Brush)FindResource("TextBrush");
            DeltaVerdictCaption.Text =
                $"{gap:0.00}s on the best three laps, and these runs vary by {pace.ScatterSeconds:0.00}s anyway - " +
                "so nothing has been shown either way.";
        }

        ShowDeltaChanges(delta);
        ShowMovers(delta);
        ShowDeltaEngine(delta);
    }

    private void ShowDeltaChanges(SessionDelta delta)
    {
        // At most six described changes are listed; with nine, six appear and then "...and 3 more
        // on the sheet.". The change note goes above all of them.
        var described = SetupNames.Describe(delta.Changes);
        var lines = described.Take(6).ToList();
        if (described.Count > 6) lines.Add($"...and {described.Count - 6} more on the sheet.");
        if (delta.ChangeNote is { } gap) lines.Insert(0, gap);

        DeltaChangesText.Text = lines.Count > 0
            ? string.Join(Environment.NewLine, lines)
            : "Nothing recorded as changed between the two - so a difference in the times " +
              "has nothing to point at.";
    }

    private void ShowMovers(SessionDelta delta)
    {
        // Keeps segments that moved by at least 0.04 s, taking the first three in the order the
        // delta lists them.
        var movers = delta.Segments.Where(s => MathF.Abs(s.Delta) >= 0.04f).Take(3).ToList();

        if (movers.Count == 0)
        {
            DeltaSegmentsList.ItemsSource = new[]
            {
                new MoverRow(string.Empty, string.Empty,
                    "Every corner within four hundredths of the last run.", (Brush)FindResource("TextSecondaryBrush"))
            };
            return;
        }

        DeltaSegmentsList.ItemsSource = movers.Select(s =>
        {
            // For example, -0.0523 becomes "-0.052s"; a negative change means quicker and takes
            // the best brush.
            var gap = $"{(s.Delta < 0 ? "-" : "+")}{MathF.Abs(s.Delta):0.000}s";
            // Speed changes under 0.5 km/h are reported as none; 1.26 shows as "+1.3 km/h".
            var detail = MathF.Abs(s.SpeedDelta) >= 0.5f
                ? $"slowest point {s.SpeedDelta:+0.0;-0.0} km/h"
                : "same speed at the slowest point";
            return new MoverRow($"S{s.Number}", gap, detail, (Brush)FindResource(s.Delta < 0 ? "BestBrush" : "WarnBrush"));
        }).ToList();
    }

    /// <summary>
    /// Engine down the order - only there for a kart session whose comparison carries
    /// engine figures. The revs per km/h difference is only mentioned when it is more
    /// than the reading drifts by between runs.
    /// </summary>
    private void ShowDeltaEngine(SessionDelta delta)
    {
        var engine = delta.Engine;
        if (engine is null || !_kart)
        {
            DeltaEngineText.Text = string.Empty;
            return;
        }

        // The third format section prints a zero change as 0.0 without a sign. Peak revs only
        // appear when they moved by 50 or more.
        var parts = new List<string> { $"top speed {engine.TopSpeedDelta:+0.0;-0.0;0.0} km/h" };
        if (engine.PeakRpmDelta is { } peak && Math.Abs(peak) >= 50)
            parts.Add($"peak revs {peak:+0;-0}");
        if (engine.BeyondWander && engine.RevsPerKmhPercent is { } percent)
            parts.Add($"revs per km/h {percent:+0.0;-0.0}%, which is more than this reading drifts by - worth checking the gearing was not changed");

        DeltaEngineText.Text = "Engine: " + string.Join(", ", parts) + ".";
    }

    private void ShowPace(SessionOverview? overview)
    {
        if (overview is null)
        {
            // Every figure shows -- when there is no overview.
            BestValue.Text = BestThreeValue.Text = TypicalValue.Text = "--";
            ConsistencyValue.Text = TableValue.Text = "--";
            return;
        }

        var pace = overview.Pace;
        BestValue.Text = LapTimeFormatter.Format(pace.BestSeconds);
        // Best three and time on the table can be missing on their own; they then show -- while
        // the rest are filled.
        BestThreeValue.Text = pace.BestThreeSeconds is { } bestThree ? LapTimeFormatter.Format(bestThree) : "--";
        TypicalValue.Text = LapTimeFormatter.Format(pace.TypicalSeconds);
        ConsistencyValue.Text = $"{pace.TypicalOffBest:0.00}s";
        TableValue.Text = pace.TimeOnTheTable is { } onTheTable ? $"{onTheTable:0.00}s" : "--";
    }

    private void ShowSegments(LoadedSession session, SessionOverview? overview)
    {
        // Only segments that lost more than a millisecond count, at most three, in the overview's
        // order. The map gets the same list for its notes.
        var costly = overview?.Segments.Where(s => s.GapSeconds > 0.001f).Take(3).ToList()
                     ?? new List<SegmentCost>();

        ShowMap(session, costly);

        if (costly.Count == 0)
        {
            SegmentsCaption.Text = "Nothing to pick out - either the best lap was his best everywhere, or there are too few laps to compare.";
            SegmentsList.ItemsSource = null;
            return;
        }

        // The overview cannot be null here, because a non-empty costly list can only come from it.
        SegmentsCaption.Text = overview!.PedalsMeasured
            ? "The best lap against his own best through each segment, in the same session. Every one of these is a time he has already driven."
            : "The best lap against his own best through each segment, in the same session - times he has already driven. A kart logger has no pedals, so the speed at the slowest point is what there is to go on.";

        // Bars scale against the first listed gap. With 0.200 s first, a 0.050 s gap draws 220 ×
        // 0.05 / 0.2 = 55 wide, and anything under 10 is raised to 10.
        var worst = costly[0].GapSeconds;
        SegmentsList.ItemsSource = costly.Select(s => new SegmentRow(
            $"S{s.Number}",
            $"+{s.GapSeconds:0.000}s",
            Detail(s),
            worst > 0 ? MathF.Max(10f, 220f * s.GapSeconds / worst) : 10f,
            TrackMapControl.BrushForSegment(s.Number))).ToList();
    }

    private void ShowMap(LoadedSession session, IReadOnlyList<SegmentCost> costly)
    {
        // The fastest timed lap draws the map; laps without a time are left out.
        var lap = session.Laps
            .Where(l => l.LapTimeSeconds is not null)
            .OrderBy(l => l.LapTimeSeconds)
            .FirstOrDefault();

        // With no such lap, or a lap with no samples, the card hides and the map is handed empty
        // lists in place of the previous lap.
        if (lap is null || lap.Samples.Count == 0)
        {
            MapCard.Visibility = Visibility.Collapsed;
            SessionMap.SetLap(Array.Empty<LapSample>(), Array.Empty<CornerSegment>(), true);
            return;
        }

        var segments = TrackSegments.SegmentsFor(session.Stats.TrackName, lap);
        MapCard.Visibility = Visibility.Visible;
        SessionMap.SetLap(lap.Samples, segments, true);
        // Notes are keyed by segment number, so costly must not repeat a number, because
        // ToDictionary throws on a duplicate key.
        SessionMap.SetSegmentNotes(costly.ToDictionary(s => s.Number, s => $"+{s.GapSeconds:0.000}s"));
    }

    private static string Detail(SegmentCost s)
    {
        // A speed gap under 0.5 km/h counts as a match at the slowest point, so the loss is placed
        // elsewhere in the segment.
        var speed = s.SpeedGapKmh >= 0.5f
            ? $"{s.BestLapMinSpeedKmh:0.0} km/h at the slowest point, against {s.SessionBestMinSpeedKmh:0.0} on lap {s.SessionBestLapNumber}"
            : $"{s.BestLapMinSpeedKmh:0.0} km/h at the slowest point - about the same as lap {s.SessionBestLapNumber}, so the time went somewhere else in the segment";
        return $"{s.BestLapSeconds:0.000}s against {s.SessionBestSeconds:0.000}s. {speed}.";
    }

    private void ShowTrend(SessionOverview? overview)
    {
        var trend = overview?.Trend;
        if (trend is null)
        {
            TrendText.Text = "Not enough flying laps to say whether the session came to him or went away.";
            TrendCaveat.Text = string.Empty;
            return;
        }

        // A negative Delta reads as quicker. For example, Delta -0.31 with 5 late and 5 early laps
        // reads "The last 5 flying laps were 0.31s quicker than the first 5".
        var quicker = trend.Delta < 0;
        var gap = MathF.Abs(trend.Delta);
        TrendText.Text =
            $"The last {trend.LateLaps} flying laps were {gap:0.00}s {(quicker ? "quicker" : "slower")} than the first {trend.EarlyLaps} " +
            $"({LapTimeFormatter.Format(trend.EarlySeconds)} to {LapTimeFormatter.Format(trend.LateSeconds)}).";

        // Clear decides whether the change is called real or put down to scatter; only a clear
        // change gets the grip or tyres-or-driver wording.
        TrendCaveat.Text = trend.Clear
            ? quicker
                ? "Bigger than the session's own lap-to-lap scatter, so it is real - grip coming to him, or him finding it."
                : "Bigger than the session's own lap-to-lap scatter, so it is real - worth asking whether it is the tyres or the driver."
            : $"That is inside the session's own scatter of {trend.ScatterSeconds:0.00}s, so it is not a drift - the pace held.";
    }

    private void ShowEngine(LoadedSession session, SessionOverview? overview)
    {
        var engine = overview?.Engine;
        // The card appears only for kart sessions whose overview has engine figures.
        if (engine is null || session.Source != SessionSource.MyChron)
        {
            EngineCard.Visibility = Visibility.Collapsed;
            return;
        }

        EngineCard.Visibility = Visibility.Visible;

        var parts = new List<string> { $"Top speed {engine.TopSpeedKmh:0.0} km/h" };
        if (engine.PeakRpm is { } peak) parts.Add($"peak {peak:0} rpm");
        if (engine.RevsPerKmh is { } revs) parts.Add($"{revs:0} rpm per km/h (the gearing)");
        // Time on the rev limit of 0.05 s a lap or less is left out.
        if (engine.RevvedOutSeconds is { } revvedOut && revvedOut > 0.05) parts.Add($"revved out for {revvedOut:0.0}s a lap");

        EngineText.Text = string.Join(", ", parts) + ".";
    }

    public void ShowFeel(TracksideNote? note)
    {
        ShowNote(note);
    }

    public void ShowVerdict(string? text, DateTime? asked, string? status = null)
    {
        // A non-null status is shown and disables the ask button; passing null clears the status
        // and enables the button again.
        VerdictStatusText.Text = status ?? string.Empty;
        AskCoachButton.IsEnabled = status is null;

        // Blank or whitespace text hides the verdict panel but leaves the ask row in place.
        if (string.IsNullOrWhiteSpace(text))
        {
            VerdictPanel.Visibility = Visibility.Collapsed;
            AskCoachButton.Visibility = Visibility.Visible;
            return;
        }

        VerdictPanel.Visibility = Visibility.Visible;
        VerdictText.Text = text.Trim();
        // The asked time is converted to local time before it is formatted.
        VerdictWhenText.Text = asked is { } when ? $"asked {when.ToLocalTime():ddd d MMM, HH:mm}" : string.Empty;
        AskCoachButton.Visibility = Visibility.Collapsed;
    }

    public void HideVerdict()
    {
        VerdictBlock.Visibility = Visibility.Collapsed;
    }

    private void OnAskCoachClick(object sender, RoutedEventArgs e) =>
        VerdictRequested?.Invoke(this, EventArgs.Empty);

    private void OnFeltBetterClick(object sender, RoutedEventArgs e) => Tap(FeltVsLast.Better);
    private void OnFeltSameClick(object sender, RoutedEventArgs e) => Tap(FeltVsLast.Same);
    private void OnFeltWorseClick(object sender, RoutedEventArgs e) => Tap(FeltVsLast.Worse);

    private void Tap(FeltVsLast felt)
    {
        // Only the state and the event change here; the buttons restyle when ShowTapped next runs
        // from ShowNote.
        _felt = felt;
        FeelTapped?.Invoke(this, (felt, _worstSegment));
    }

    private void OnWorstCornerClick(object sender, RoutedEventArgs e)
    {
        // Corner picks are ignored until a feel is chosen, and the button's Tag must hold an int
        // segment number.
        if (sender is not Button { Tag: int number } || _felt is not { } felt) return;

        // Clicking the picked corner again clears it, so picking S3 twice leaves no worst corner.
        _worstSegment = _worstSegment == number ? null : number;
        FeelTapped?.Invoke(this, (felt, _worstSegment));
    }

    private void ShowTapped()
    {
        FeltBetterButton.Style = ButtonStyle(_felt == FeltVsLast.Better);
        FeltSameButton.Style = ButtonStyle(_felt == FeltVsLast.Same);
        FeltWorseButton.Style = ButtonStyle(_felt == FeltVsLast.Worse);

        // The corner row needs both a chosen feel and at least one segment. With four segments it
        // offers S1 to S4, and the list is rebuilt on each call.
        var showWorst = _felt.HasValue && _segmentCount > 0;
        WorstLabel.Visibility = showWorst ? Visibility.Visible : Visibility.Collapsed;
        WorstCornerList.Visibility = showWorst ? Visibility.Visible : Visibility.Collapsed;

        if (showWorst)
        {
            WorstCornerList.ItemsSource =
                Enumerable.Range(1, _segmentCount).Select(n => new CornerChoice($"S{n}", n)).ToList();

            // The row is in the tree already, so the picks can be drawn now rather than waiting for a render pass
            WorstCornerList.UpdateLayout();
            MarkChosenCorner();
        }
    }

    /// <summary>
    /// Styles the chosen corner's button directly from the generated containers
    /// rather than through a binding.
    /// </summary>
    private void MarkChosenCorner()
    {
        for (var i = 0; i < WorstCornerList.Items.Count; i++)
        {
            // Items without a generated container yet give null and are skipped.
            if (WorstCornerList.ItemContainerGenerator.ContainerFromIndex(i) is not ContentPresenter presenter) continue;

            // Applying the template makes the button exist as the presenter's first child before
            // it is looked for.
            presenter.ApplyTemplate();
            if (VisualTreeHelper.GetChildrenCount(presenter) == 0) continue;

            if (VisualTreeHelper.GetChild(presenter, 0) is Button button)
                button.Style = ButtonStyle((int)button.Tag == _worstSegment);
        }
    }

    private Style ButtonStyle(bool chosen) =>
        (Style)FindResource(chosen ? "PrimaryButton" : "GhostButton");

    private void ShowNote(TracksideNote? note)
    {
        // Without this, opening a session that already has a note shows a blank panel
        // and looks exactly like a failure to load it.
        var settled = QuickFeel.Read(note?.Feel, _segmentCount);
        // When Read returns null, both fields are cleared and no feel or corner button is shown as
        // chosen.
        _felt = settled?.Feel;
        _worstSegment = settled?.WorstSegment;
        ShowTapped();

        ChangesText.Text = string.IsNullOrWhiteSpace(note?.Changes)
            ? "Nothing recorded for this run. Without it, a change cannot be judged against the times."
            : note!.Changes!.Trim();

        FeelText.Text = string.IsNullOrWhiteSpace(note?.Feel) ? "Nothing recorded yet." : note!.Feel!.Trim();

        // Only setup entries that SessionSetup.IsCondition accepts and that have a value become
        // rows; with no note or no setup this is null.
        var conditions = note?.Setup?
            .Where(pair => SessionSetup.IsCondition(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => new ConditionRow(pair.Key, pair.Value))
            .ToList();

        // Runs before the check below, which reads the Visibility that ShowParts leaves on
        // PartsText.
        ShowParts(note);

        if (conditions is { Count: > 0 } || PartsText.Visibility == Visibility.Visible)
        {
            ConditionsCard.Visibility = Visibility.Visible;
            ConditionsList.ItemsSource = conditions;
        }
        else
        {
            ConditionsCard.Visibility = Visibility.Collapsed;
            ConditionsList.ItemsSource = null;
        }
    }

    /// <summary>
    /// Distance on the tyre set and hours on the engine named in the setup sheet,
    /// as recorded across the runs of this car.
    /// </summary>
    private void ShowParts(TracksideNote? note)
    {
        // Needs a car name and a non-empty setup sheet; a null note fails the first test.
        if (note?.Car is not { Length: > 0 } || note.Setup is not { Count: > 0 } setup)
        {
            PartsText.Visibility = Visibility.Collapsed;
            return;
        }

        var lines = new List<string>();
        Within("Tyre set", PartsLife.Tyres(note.Car),
            p => $"{p.DistanceKm:0.0} km");
        Within("Engine", PartsLife.Engines(note.Car),
            p => $"{p.Running.TotalHours:0.0} hours recorded");

        PartsText.Text = string.Join(Environment.NewLine, lines);
        PartsText.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Looks up the setting's part name in the setup sheet and finds the recorded part by
        // trimmed, case-insensitive name. For example, "Tyre set" set to "b " matches part "B" and
        // adds "Tyre set B: 42.3 km over 3 runs.". Unset settings and names with no match add
        // nothing.
        void Within(string setting, PartsLifeResult life, Func<PartLife, string> measure)
        {
            if (!setup.TryGetValue(setting, out var name) || string.IsNullOrWhiteSpace(name)) return;

            var part = life.Parts.FirstOrDefault(p =>
                string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (part is null) return;

            lines.Add($"{setting} {part.Name}: {measure(part)} over {part.Runs.Count} {(part.Runs.Count == 1 ? "run" : "runs")}.");
        }
    }

    private void ShowReport(SavedReport? report)
    {
        if (report is null)
        {
            ReportText.Text = "No report written for this session yet.";
            OpenReportButton.Content = "Write the report";
        }
        else
        {
            // The report's UTC time is shown in local time.
            ReportText.Text = $"Written {report.GeneratedAtUtc.ToLocalTime():ddd d MMM, HH:mm}, from lap {report.TargetLapNumber}.";
            OpenReportButton.Content = "Read the report";
        }
    }

    private void OnNotesClick(object sender, RoutedEventArgs e) => NotesRequested?.Invoke(this, EventArgs.Empty);

    private void OnCardClick(object sender, RoutedEventArgs e) => CardRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// OnReportClick and OnOpenReportClick raise the same ReportRequested event.
    /// </summary>
    private void OnReportClick(object sender, RoutedEventArgs e) => ReportRequested?.Invoke(this, EventArgs.Empty);
    private void OnOpenReportClick(object sender, RoutedEventArgs e) => ReportRequested?.Invoke(this, EventArgs.Empty);
    private void OnChartsClick(object sender, RoutedEventArgs e) => ChartsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Row shapes bound by the XAML item templates; BarWidth sets the bar length, and Colour fills
    /// both the segment name and the bar.
    /// </summary>
    public sealed record SegmentRow(string Name, string Gap, string Detail, double BarWidth, Brush Colour);

    public sealed record ConditionRow(string Name, string Value);

    public sealed record MoverRow(string Name, string Change, string Detail, Brush Colour);

    /// <summary>
    /// Number goes into the corner button's Tag, which OnWorstCornerClick and MarkChosenCorner read
    /// back.
    /// </summary>
    public sealed record CornerChoice(string Label, int Number);
}
