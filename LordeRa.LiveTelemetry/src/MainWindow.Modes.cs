/*
 * Runs a telemetry window in one of two postures, chosen from the command line: live analysis or
 * saved-session review. In live mode the window is frameless and on top, and every sample from the
 * telemetry source goes into a rolling lap buffer. That buffer's lap-completed and best-lap events
 * are posted to the UI dispatcher to rebuild the chart rows and the reference lap. A 100 ms timer
 * pushes the lap in progress into each visible row and the delta row. In review mode the channel
 * toggles decide which chart rows exist, and each row is backfilled from the session's visible
 * laps, the target lap, the fastest valid lap and an optimal lap. On load, flags such as
 * --debrief, --day, --team or --load-ibt either hand the window to a dedicated flow or load files
 * before the normal library view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LiveChartsCore.SkiaSharpView.WPF;
using Microsoft.Win32;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Charting;
using LordeRa.LiveTelemetry.Telemetry;

namespace LordeRa.LiveTelemetry;

public partial class MainWindow : Window
{
    /// <summary>
    /// Number of completed laps the lap buffer is constructed to hold for the rolling history
    /// overlay.
    /// </summary>
    private const int RollingLapWindow = 5;
    /// <summary>
    /// Period of the live repaint timer; at 100 ms the in-progress lap is redrawn about ten times a
    /// second.
    /// </summary>
    private const int CurrentLapRefreshMs = 100;
    private const int MaxComparisons = 4;
    private const float MinimumDragPct = 0.004f;

    private SessionSource? _channelsSetFor;
    private bool _applyingChannels;
    private ViewMode _viewMode;
    private string? _sessionFileName;
    private string? _sessionFilePath;
    private LoadedSession? _loadedSession;
    private SessionDelta? _delta;
    private string? _deltaFor;
    private CancellationTokenSource? _deltaCts;
    private SessionOverview? _overview;
    private LoadedSession? _comparisonSession;
    private string? _comparisonFileName;
    private string? _comparisonFilePath;
    private string? _comparisonNote;
    /// <summary>
    /// True when --live or --demo was passed; it decides the window posture and whether the
    /// connection and timer are started on load.
    /// </summary>
    private readonly bool _liveEnabled;
    private HomeDay? _homeLatest;
    private (string Title, string Subtitle)? _dayTitle;
    private bool _syncing;
    private string? _newRunPath;
    private bool _retargeting;
    private bool _reportBusy;
    private OptimalLapResult? _optimal;
    private bool _holdRefresh;
    private float? _lastCursorPct;
    private bool _resizing;
    private CartesianChart? _dragChart;
    private float _dragFromPct;
    private float _dragToPct;
    private bool _dragIsWide;

    /// <summary>
    /// Fed by every telemetry sample; its snapshots supply completed laps, the current lap and the
    /// best lap to the live rows.
    /// </summary>
    private readonly LapBuffer _lapBuffer = new(RollingLapWindow);
    /// <summary>
    /// A simulated source under --demo, otherwise the iRacing connection; either way it is disposed
    /// when the window closes.
    /// </summary>
    private readonly ITelemetrySource _connection;
    private readonly DispatcherTimer _currentLapTimer;

    // Reference-lap state. The reference is a COPIED trace, independent of the rolling
    // window, so it survives laps rolling out of the buffer.
    private ReferenceMode _referenceMode = ReferenceMode.SessionBest;

    /// <summary>
    /// Holds one toggle per known channel in TelemetryChannelInfo.All order, and that order is the
    /// canonical row order used when inserting rows.
    /// </summary>
    public ObservableCollection<ChannelToggle> ChannelToggles { get; } = new();
    public ObservableCollection<ChannelChartRow> VisibleRows { get; } = new();

    public DeltaChartRow DeltaRow { get; } = new();
    public ObservableCollection<LapSelectionEntry> SessionLaps { get; } = new();
    public ObservableCollection<SegmentEntry> SegmentEntries { get; } = new();

    // Comparison stack in Review mode.
    private readonly List<Comparison> _comparisons = new();
    private IReadOnlyList<TeamMateRun> _teamMateRuns = Array.Empty<TeamMateRun>();

    private ShellView _shellView = ShellView.Session;
    /// <summary>
    /// Field initialisers run before the constructor body, so the stored arena is read from
    /// settings before any page is wired.
    /// </summary>
    private Arena? _arena = AppSettings.Load().Arena;
    private IReadOnlyList<HomeDay> _days = Array.Empty<HomeDay>();
    private readonly AppUpdates _updates = new();

    private readonly List<(CartesianChart, System.Windows.Shapes.Rectangle)> _cursorOverlays = new();
    private readonly List<(CartesianChart, System.Windows.Shapes.Rectangle)> _bandOverlays = new();

    public MainWindow()
    {
        InitializeComponent();
        // Bindings in the XAML resolve against this window's public collections and rows.
        DataContext = this;

        var args = Environment.GetCommandLineArgs();
        // --demo implies live mode, so "--demo" alone gives a live window fed by simulated data,
        // while "--live" alone uses the real connection.
        var demoMode = args.Contains("--demo");
        _liveEnabled = demoMode || args.Contains("--live");
        _connection = demoMode
            ? new SimulatedTelemetrySource()
            : new IRacingConnection();

        foreach (var channelInfo in TelemetryChannelInfo.All)
        {
            // A toggle starts ticked only when its channel appears in DefaultReviewChannels.
            var toggle = new ChannelToggle(channelInfo, Array.IndexOf(DefaultReviewChannels, channelInfo.Channel) >= 0);
            toggle.SelectionChanged += OnChannelToggled;
            ChannelToggles.Add(toggle);
        }

        // The redesigned session page is mostly display; the few action clicks
        // bubble up from its buttons and reuse the existing handlers.
        SessionPageView.NotesRequested += delegate { EditTracksideNotes(this); };
        SessionPageView.FeelTapped += OnFeelTapped;
        SessionPageView.VerdictRequested += OnVerdictRequested;
        SessionPageView.CardRequested += OnCardRequested;
        SessionPageView.ReportRequested += delegate { OnDriverReportClick(this, new RoutedEventArgs()); };
        SessionPageView.ChartsRequested += delegate { ShowCharts(); };
        SessionPageView.SegmentRequested += (_, number) => OpenSegmentDetail(number);

        // Live posture: without a title bar, the background mouse handler is the only way to move
        // the window.
        if (_liveEnabled)
        {
            // Live mode is its own window posture (frameless, always on
            // top). It shows the connection dot + back-to-live.
            ConnectionStatus.Visibility = Visibility.Visible;
            BackToLiveButton.Visibility = Visibility.Visible;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            Topmost = true;
            MouseLeftButtonDown += OnBackgroundMouseLeftButtonDown;
        }
        else
        {
            // Without live mode, open straight into the saved-session review
            // instead of waiting for iRacing.
            _viewMode = ViewMode.SessionReview;
            // Review mode starts with no session loaded until one is picked or loaded from the
            // command line.
            ReferenceStatus.Text = "No session loaded - pick one from Sessions";
        }

        SessionsPageView.Attach(this);
        DayPageView.TitleChanged += (_, t) =>
        {
            // The day title is cached on every change but applied only while the Day view is
            // showing.
            _dayTitle = t;
            if (_shellView == ShellView.Day) SetTitle(t.Title, t.Subtitle);
        };
        SetupBookPageView.TitleChanged += (_, t) => SetTitle(t.Title, t.Status ?? "");
        ReportsPageView.TitleChanged += (_, t) => SetTitle(t.Title, t.Subtitle);
        DayPageView.RunsShown += OnDayRunsShown;
        SessionsPageView.SessionArrived += OnSessionArrived;
        Closed += delegate { SessionsPageView.Stop(); };
        // Runs after _viewMode is settled, so the first set of rows matches the chosen posture.
        RebuildRowsForCurrentMode();

        _lapBuffer.LapCompleted += OnLapCompleted;
        _lapBuffer.BestLapChanged += OnBestLapChanged;

        // Every sample feeds the rolling lap window, so a reference IS a real
        // lap of overlaid channels.
        _connection.SampleReceived += (_, sample) => _lapBuffer.AddSample(sample);

        // BeginInvoke posts the label change to the window's dispatcher, so it runs on the UI
        // thread whichever thread raises the event.
        _connection.Connected += (_, _) => Dispatcher.BeginInvoke(
            () => ConnectionStatus.Text = demoMode
                ? "Simulated data (--demo)"
                : "Connected to iRacing");
        _connection.Disconnected += (_, _) => Dispatcher.BeginInvoke(
            () => ConnectionStatus.Text = "Waiting for iRacing...");

        // Background priority lets input and rendering run ahead of the repaint ticks.
        _currentLapTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(CurrentLapRefreshMs)
        };
        _currentLapTimer.Tick += delegate
        {
            // Ticks outside live analysis do nothing, so the charts stay still while a saved
            // session is being reviewed.
            if (_viewMode == ViewMode.Live)
                RefreshVisibleRows();
        };

        MainTrackMap.PositionHovered += (_, pct) =>
        {
            // Track-map hover drives the shared chart cursor only in review mode.
            if (_viewMode == ViewMode.SessionReview) SetGlobalCursor(pct);
        };

        MainTrackMap.SegmentClicked += (_, number) => OpenSegmentDetail(number);

        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>
    /// Flags are checked in a fixed order: --debrief, --day, --setups, then --team, and the first
    /// match returns early. For example, "--day X --team a b" opens only the Day page for X.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_liveEnabled)
        {
            _connection.Start();
            _currentLapTimer.Start();
        }

        var args = Environment.GetCommandLineArgs();
        var debriefAt = Array.IndexOf(args, "--debrief");
        if (debriefAt >= 0)
        {
            // Collects the arguments after the flag up to the next "--" token; "--debrief a.ibt
            // b.ibt --live" yields [a.ibt, b.ibt].
            var paths = args.Skip(debriefAt + 1).TakeWhile(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
            await TestDayDebriefFlow.RunAsync(this, paths);
            return;
        }

        var dayAt = Array.IndexOf(args, "--day");
        // --day needs a following argument; with none, startup falls through to the later checks.
        if (dayAt >= 0 && args.Length > dayAt + 1)
        {
            OpenDayFor(args[dayAt + 1]);
            return;
        }

        var setupsAt = Array.IndexOf(args, "--setups");
        if (setupsAt >= 0 && args.Length > setupsAt + 1)
        {
            OpenSetupBook(args[setupsAt + 1]);
            return;
        }

        var teamAt = Array.IndexOf(args, "--team");
        if (teamAt >= 0)
        {
            var paths = args.Skip(teamAt + 1).TakeWhile(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
            await TeamSessionFlow.RunAsync(this, paths);
            return;
        }
        if (_arena is { } arena) ApplyArena(arena, remember: false);
        SessionsPageView.Refresh();
        // Default to the Sessions library; --load-ibt skips it so the named
        // file gets loaded cleanly.
        var loadIbtIndex = Array.IndexOf(args, "--load-ibt");
        await LoadHomeAsync();
        // The Sessions library opens only in review posture and only when no --load-ibt file is
        // named, so a named file is not shown over the library.
        if (loadIbtIndex < 0 && !_liveEnabled) await OpenSessionsAsync(followLatest: true);
        _ = CheckForUpdatesAsync(askedFor: false);
        if (loadIbtIndex >= 0 && loadIbtIndex + 1 < args.Length)
        {
            await LoadSessionFromFileAsync(args[loadIbtIndex + 1]);

            // Visual-verification hooks (no UI): attach comparison sessions,
            // save the loaded session's optimal lap as a target file, load a
            // target file back, open the corner analysis or driver report.
            var compareIndex = Array.IndexOf(args, "--compare-ibt");
            // Each comparison path is loaded in turn, one await at a time, with confirmTrackMismatch set to
            // false.
            if (compareIndex >= 0)
                foreach (var path in args.Skip(compareIndex + 1).TakeWhile(a => !a.StartsWith("--", StringComparison.Ordinal)))
                    await LoadComparisonSessionAsync(path, confirmTrackMismatch: false);

            var saveIndex = Array.IndexOf(args, "--save-target");
            // Requires a loaded session and a target lap; if either is missing, or the optimal-lap
            // build returns null, no file is written.
            if (saveIndex >= 0 && saveIndex + 1 < args.Length && _loadedSession is not null)
            {
                var lap = TargetSessionLap();
                if (lap is not null)
                {
                    var reference = OptimalLapBuilder.Build(
                        lap, VisibleSessionLaps(), _loadedSession.Stats.TrackName);
                    if (reference is not null)
                        TargetLapStore.Save(
                            args[saveIndex + 1],
                            TargetLapStore.FromLap(
                                reference.Trace, "optimal", _loadedSession));
                }
            }

            // The target file is loaded with confirmTrackMismatch set to false.
            var loadIndex_ = Array.IndexOf(args, "--load-target");
            if (loadIndex_ >= 0 && loadIndex_ + 1 < args.Length)
                LoadTargetFromFile(args[loadIndex_ + 1], confirmTrackMismatch: false);

            // These run last, after the session, comparisons and target are in place.
            if (args.Contains("--open-corners"))
                OnCornerAnalysisClick(this, new RoutedEventArgs());
            if (args.Contains("--driver-report"))
                OnDriverReportClick(this, new RoutedEventArgs());
        }
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // The timer is stopped first, then the telemetry source is disposed.
        _currentLapTimer.Stop();
        _connection.Dispose();
    }

    private void OnBackgroundMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Window.DragMove throws unless the left button is down, so the press state is checked
        // first.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// The _applyingChannels guard lets toggles be set in bulk without adding or removing rows one
    /// at a time. In live mode toggles never change rows, because live rows come from LiveChannels.
    /// </summary>
    private void OnChannelToggled(object? sender, bool isSelected)
    {
        // Review mode mirrors toggles into the session-chart band so the
        // loaded session graphs exactly what the driver ticks off.
        if (_viewMode != ViewMode.SessionReview || _applyingChannels) return;

        // The cast holds because the constructor subscribes this handler only to ChannelToggle
        // instances.
        var toggle = (ChannelToggle)sender!;
        if (isSelected)
        {
            var row = new ChannelChartRow(toggle.Info);
            BackfillSessionRow(row);
            // Inserting at the canonical index keeps rows in toggle order whatever order the
            // driver ticks them in.
            VisibleRows.Insert(InsertionIndexFor(toggle.Info.Channel), row);
        }
        else
        {
            var row = VisibleRows.FirstOrDefault(r => r.Channel == toggle.Info.Channel);
            // Unticking a channel that has no row does nothing.
            if (row is not null) VisibleRows.Remove(row);
        }
    }

    private void RebuildRowsForCurrentMode()
    {
        VisibleRows.Clear();

        // Live rows come from the fixed LiveChannels list and ignore the toggles; First throws if
        // a listed channel has no entry in TelemetryChannelInfo.All.
        if (_viewMode == ViewMode.Live)
        {
            foreach (var channel in LiveChannels)
            {
                var info = TelemetryChannelInfo.All.First(i => i.Channel == channel);
                var row = new ChannelChartRow(info);
                // The row gets the completed laps and the current reference right
                // away, before the current lap has any samples.
                row.RebuildHistory(_lapBuffer.CompletedLapsSnapshot());
                row.SetReferenceLap(CurrentReferenceLap());
                VisibleRows.Add(row);
            }
        }
        else
        {
            // Session review mirrors the graph toggles — only the charts the
            // driver selected, with the review overlays.
            foreach (var toggle in ChannelToggles.Where(t => t.IsSelected))
            {
                var row = new ChannelChartRow(toggle.Info);
                BackfillSessionRow(row);
                VisibleRows.Add(row);
            }
        }
    }

    private void BackfillSessionRow(ChannelChartRow row)
    {
        var laps = VisibleSessionLaps();
        var target = TargetSessionLap();
        // The reference is the fastest lap that is complete among the visible laps, so invalid laps
        // can be quicker without becoming the reference.
        var reference = laps.Where(l => l.IsComplete).MinBy(l => l.LapTimeSeconds);
        // No optimal overlay is built when no target lap is chosen.
        var optimal = target is null ? null
            : OptimalLapBuilder.Build(target, laps, _loadedSession?.Stats.TrackName);
        ApplySessionStyling(row, laps, target, reference, optimal);
    }

    /// <summary>
    /// Counts the visible rows whose channel sits earlier in toggle order. With toggles [Speed,
    /// Throttle, Brake, Gear] and rows [Speed, Gear], Brake (index 2) counts only Speed and goes in
    /// at position 1, between them.
    /// </summary>
    private int InsertionIndexFor(TelemetryChannel channel)
    {
        var canonicalOrder = ChannelToggles.Select(t => t.Info.Channel).ToList();
        var canonicalIndex = canonicalOrder.IndexOf(channel);
        return VisibleRows.Count(row => canonicalOrder.IndexOf(row.Channel) < canonicalIndex);
    }

    private void RefreshVisibleRows()
    {
        // One snapshot is taken and shared, so every row and the delta row draw exactly the same
        // samples for this tick.
        var (lapNumber, snapshot) = _lapBuffer.CurrentLapSnapshot();
        foreach (var row in VisibleRows)
            row.RefreshCurrentLap(lapNumber, snapshot);
        DeltaRow.RefreshCurrentLap(lapNumber, snapshot);
    }

    private void OnLapCompleted(object? sender, LapTrace lap)
    {
        // The mode is checked when the posted callback runs, not when the lap ends, so a lap
        // finishing just before a switch to review leaves the review rows alone.
        Dispatcher.BeginInvoke(() =>
        {
            if (_viewMode != ViewMode.Live) return;
            var all = _lapBuffer.CompletedLapsSnapshot();
            foreach (var row in VisibleRows)
                row.RebuildHistory(all);
        });
    }

    private void OnBestLapChanged(object? sender, LapTrace lap)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // A cleared reference (None) is not replaced by later best laps; only the session-best
            // mode follows them.
            if (_viewMode != ViewMode.Live || _referenceMode != ReferenceMode.SessionBest) return;

            // The copied best trace becomes the reference immediately.
            ApplyReferenceLap(lap, DescribeReferenceLap("Session best", lap));
        });
    }

    private void OnBackToLiveClick(object sender, RoutedEventArgs e)
    {
        EnterLiveMode();
        // Returning to live always re-selects session best, even if the reference had been
        // cleared.
        _referenceMode = ReferenceMode.SessionBest;
        var best = _lapBuffer.BestLapSnapshot();
        // With no completed best lap yet, the reference is set to null and the status text says
        // none.
        ApplyReferenceLap(best, best is null ? "Reference: session best - none yet" : DescribeReferenceLap("Session best", best));
    }

    private void OnClearReferenceLapClick(object sender, RoutedEventArgs e)
    {
        // Review mode: the session laps pane owns the single reference, so
        // Clear drops the chosen lap. Live mode drops its reference.
        if (_viewMode == ViewMode.SessionReview)
        {
            var chosen = SessionLaps.FirstOrDefault(l => l.IsTarget);
            if (chosen is not null) chosen.IsTarget = false;
            return;
        }
        // Setting None stops OnBestLapChanged from putting a reference back on the next best lap.
        _referenceMode = ReferenceMode.None;
        ApplyReferenceLap(null, "Reference: none");
    }

    private async void OnCompareSessionClick(object sender, RoutedEventArgs e)
    {
        // Comparisons need a loaded session in review mode; otherwise the click is ignored.
        if (_viewMode != ViewMode.SessionReview || _loadedSession is null) return;

        var picker = new OpenFileDialog
        {
            Title = "Compare with session",
            Filter = "Telemetry (*.ibt, *.xrk)|*.ibt;*.xrk|iRacing telemetry (*.ibt)|*.ibt|MyChron (*.xrk)|*.xrk|All files (*.*)|*.*",
        };
        // Starts in the first configured folder that exists on disk, if any.
        var folder = AppSettings.Load().FoldersOrDefault.FirstOrDefault(Directory.Exists);
        if (folder is not null) picker.InitialDirectory = folder;
        picker.Multiselect = true;
        if (picker.ShowDialog(this) != true) return;
        // Each selected file is loaded in turn with confirmTrackMismatch set to true, unlike the
        // command-line path, which passes false.
        foreach (var path in picker.FileNames)
            await LoadComparisonSessionAsync(path, confirmTrackMismatch: true);
    }
}
