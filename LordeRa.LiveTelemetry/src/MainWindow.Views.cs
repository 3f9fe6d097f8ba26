/*
 * Routes the recorder window between its views and loads recorded session files into its review
 * layout. A load resets the lap list and comparison state, sets the loaded-session fields and then
 * the channel toggles, tiles and review layout, all of which read those fields. The session page
 * builds an overview and then, in the background, a delta against an earlier run. The card, coach
 * verdict and feel taps all build on the session, overview and delta that this path stores in
 * shared fields. The file also carries the title, action bar, menus, rail buttons and update
 * checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Charting;
using LordeRa.LiveTelemetry.Dialogs;
using LordeRa.LiveTelemetry.Telemetry;
using SVappsLAB.iRacingTelemetrySDK.EnumsAndFlags;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LordeRa.LiveTelemetry;

/// <summary>
/// The recorder's window.
///
/// Besides recording, it is where every recorded session is reviewed: the library of
/// sessions, a session's own page, its charts, the day's timeline, the setup book,
/// progress and reports.
///
/// Picking a session switches the window into its review layout - metric tiles, charts
/// and maps.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The words above the content - what the current view is called, and (on Sessions)
    /// roughly where those sessions come from.
    /// </summary>
    private void ShowTitleFor(ShellView view)
    {
        // Views not listed here fall to the default branch, which titles the loaded session; Setup
        // book and Reports are left alone because their pages write the heading themselves.
        switch (view)
        {
            case ShellView.Sessions:
                ViewTitle.Text = "Find a session";
                ViewSubtitle.Text = _arena == Arena.Real
                    ? "Every recording from a real track in the folders being watched"
                    : "Every simulator session in the folders being watched";
                break;
            case ShellView.Progress:
                ViewTitle.Text = "Progress";
                ViewSubtitle.Text = "Session after session, at each track in each vehicle";
                break;
            case ShellView.Day:
                // With no day title stored, the Day view keeps whatever heading was already
                // showing.
                if (_dayTitle is (var track, var car))
                    SetTitle(track, car);
                break;
            case ShellView.SetupBook:
                // Each page of the book sets its own heading.
                break;
            case ShellView.Reports:
                // Reports sets its own heading.
                break;
            default:
                // Missing track or car names fall back to wording rather than an empty half of the
                // title.
                ViewTitle.Text = _loadedSession is { } session
                    ? $"{session.Stats.TrackName ?? "Unknown track"} - {session.Stats.CarName ?? "Unknown vehicle"}"
                    : "No session loaded";

                // The setup the session was recorded under rides the subtitle next to the
                // driver and the date.
                var path = _sessionFilePath;
                var recorded = path is not null ? CarSetupValues.RecordedFile(path) : null;

                // Parts are joined with three spaces and any null or blank part is dropped, so a
                // run with no driver, date or recorded setup shows only what it has. The date is
                // formatted as short weekday, day, short month, year and 24-hour time.
                ViewSubtitle.Text = _loadedSession is not null
                    ? string.Join("   ", new[]
                    {
                        _loadedSession.Driver,
                        RecordedAt(_loadedSession)?.ToString("ddd d MMM yyyy, HH:mm"),
                        recorded is not null ? $"on {recorded.Label}" : null,
                        _sessionFileName,
                    }.Where(part => !string.IsNullOrWhiteSpace(part)))
                    : "Pick one from Runs";
                break;
        }
    }

    /// <summary>Everything in the action bar is about one loaded or freshly recorded run, so
    /// it shows only where there is one - and where it says something about it.</summary>
    private void ShowActionsFor(ShellView view)
    {
        // The pattern binds first: the bar shows only on Session or Charts, and only while a
        // session is loaded.
        var applies = view is ShellView.Session or ShellView.Charts && _loadedSession is not null;
        ActionBar.Visibility = applies ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The less-used actions live here rather than on the bar.
    ///
    /// Shown as a popup under the button that was clicked: handing the ContextMenu a
    /// placement target is what keeps it anchored to the button.
    /// </summary>
    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        if (sender == SettingsButton)
        {
            // The gesture text slot sits at the menu item's right edge, so it serves as a small
            // status: whether the report key is set, and the running version.
            ReportAccessItem.InputGestureText = ClaudeReportService.IsConfigured ? "set" : "not set";
            UpdatesItem.InputGestureText = $"v{AppUpdates.CurrentVersion}";
        }

        if (sender == MoreButton) FillTeamMateMenu();

        // Buttons without a context menu get only the refreshes above and open nothing.
        if (sender is not Button button || button.ContextMenu is not { } menu) return;

        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Custom;

        // Right-aligned to the button it came from, so the menu opens inward rather than
        // running off the window's edge.
        menu.CustomPopupPlacementCallback = (popup, target, _) =>
        [
            new CustomPopupPlacement(new Point(target.Width - popup.Width + 10, target.Height + 2), PopupPrimaryAxis.Horizontal)
        ];

        menu.IsOpen = true;
    }

    private void OnRailSessionsClick(object sender, RoutedEventArgs e) => OpenSessionBrowser();
    private void OnRailSessionClick(object sender, RoutedEventArgs e) => ShowSessionPage();

    // Folders, tracks and vehicles are dictionaries the driver maintains, not sessions - once
    // one of them changes, the library and the days are refreshed.
    private void OnRailFoldersClick(object sender, RoutedEventArgs e)
    {
        // The refreshes run only when the dialog reports a change; the same pattern holds for
        // tracks and vehicles below.
        if (FoldersDialog.Show(this)) { SessionsPageView.Refresh(); LoadHomeAsync(); }
    }

    private void OnRailTracksClick(object sender, RoutedEventArgs e)
    {
        if (TracksDialog.Show(this)) { SessionsPageView.Refresh(); LoadHomeAsync(); }
    }

    private void OnRailVehiclesClick(object sender, RoutedEventArgs e)
    {
        if (VehiclesDialog.Show(this)) { SessionsPageView.Refresh(); LoadHomeAsync(); }
    }
    private void OnRailChartsClick(object sender, RoutedEventArgs e) => ShowCharts();
    private void OnRailDayClick(object sender, RoutedEventArgs e) => OpenDayForLoadedSession();

    private void OnRailSetupBookClick(object sender, RoutedEventArgs e)
    {
        // The loaded session's car when there is one, otherwise the preview's - the
        // book opens on that car already.
        if (_loadedSession is { } session && LoadedArena == _arena)
            OpenSetupBook(session.Stats.CarName);
        else
            OpenSetupBook(_homeLatest?.Vehicle);
    }

    private void OnRailReportsClick(object sender, RoutedEventArgs e)
    {
        Go(ShellView.Reports);
        ReportsPageView.ShowReports();
    }

    private async void OnRailProgressClick(object sender, RoutedEventArgs e)
    {
        Go(ShellView.Progress);
        // Go runs first so the page is visible while its progress loads asynchronously.
        await ProgressPageView.ShowProgress();
    }

    private void OpenSetupBook(string? vehicle)
    {
        Go(ShellView.SetupBook);
        SetupBookPageView.ShowBook(vehicle);
    }

    /// <summary>A run's page, offering to open the whole day.</summary>
    internal async void ShowDayFor(string path, string track, string car, DateTime date) =>
        await OpenWholeDayOf(path);

    private async Task OpenWholeDayOf(string path)
    {
        await LoadSessionFromFileAsync(path);
        // LoadSessionFromFileAsync returns early on a failed or lap-less load without touching
        // _sessionFilePath, so this comparison is what keeps a failed load from switching to the
        // Day view of the previous session.
        if (string.Equals(_sessionFilePath, path, StringComparison.OrdinalIgnoreCase))
            Go(ShellView.Day);
    }

    internal void ShowSetupBookFor(string vehicle) => OpenSetupBook(vehicle);

    /// <summary>Analysis reports against your own Claude account - the key is set here.</summary>
    private void OnReportAccessClick(object sender, RoutedEventArgs e) =>
        ApiKeyDialog.Show(this);

    /// <summary>Where the walkthrough lives: the copy installed beside the app when there is
    /// one, otherwise the online one.</summary>
    private void OnHowToUseClick(object sender, RoutedEventArgs e)
    {
        var local = Path.Combine(AppContext.BaseDirectory, "guide.html");
        // Process.Start needs UseShellExecute for a document or web address to open in its default
        // handler; without it .NET tries to run the target as an executable.
        var target = File.Exists(local) ? local : "https://telemetry-app.example/guide";

        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppDialog.Show(this, "How to use", $"Could not open the guide ({ex.Message}). It is also at telemetry-app.example/guide.");
        }
    }

    /// <summary>
    /// Asks the update feed whether a newer version exists, and if so downloads it and shows
    /// the banner.
    ///
    /// <para>A copy that was never installed cannot update itself, so that is said plainly
    /// rather than the check finding nothing.</para>
    /// </summary>
    private void OnCheckForUpdatesClick(object sender, RoutedEventArgs e) =>
        CheckForUpdatesAsync(askedFor: true);

    /// <summary>
    /// With askedFor false, every outcome except a found update stays silent, including failures
    /// and a copy that was never installed.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool askedFor)
    {
        if (!_updates.IsInstalled)
        {
            if (askedFor)
                AppDialog.Show(this, "Updates",
                    $"This copy (v{AppUpdates.CurrentVersion}) was not installed, so it cannot update itself. "
                    + "Download the installer from telemetry-app.example/telemetry and it will keep itself up to date from then on.");
            return;
        }

        try
        {
            var version = await _updates.CheckAndDownloadAsync();
            // A null version means the feed had nothing newer; the banner only appears once the
            // download has finished.
            if (version is not null)
            {
                UpdateText.Text = $"Version {version} is ready - you have {AppUpdates.CurrentVersion}.";
                UpdateBanner.Visibility = Visibility.Visible;
            }
            else if (askedFor)
            {
                AppDialog.Show(this, "Updates", $"You have the latest version (v{AppUpdates.CurrentVersion}).");
            }
        }
        catch (Exception ex)
        {
            // Said plainly when asked for, because a silent failure here is what makes the
            // button look broken.
            if (askedFor)
                AppDialog.Show(this, "Updates", $"Could not check for updates just now. ({ex.Message})");
        }
    }

    /// <summary>
    /// Applying restarts the app into the downloaded version; Later only hides the banner, so the
    /// download is not discarded here.
    /// </summary>
    private void OnUpdateRestartClick(object sender, RoutedEventArgs e) => _updates.ApplyAndRestart();

    private void OnUpdateLaterClick(object sender, RoutedEventArgs e) =>
        UpdateBanner.Visibility = Visibility.Collapsed;

    /// <summary>Something else wrote into the session folders, and the days should say so
    /// rather than waiting for their next refresh.</summary>
    internal void SessionsChanged() => LoadHomeAsync();

    /// <summary>
    /// The day's timeline of whatever is currently open.
    /// </summary>
    private void OpenDayForLoadedSession()
    {
        if (_loadedSession is null) return;
        // The day view is aligned to the open run before it is shown, so it opens on that run
        // rather than on the last one it displayed.
        SyncDayToRun();
        Go(ShellView.Day);
    }

    /// <summary>
    /// Loads a run and opens the day's timeline for it.
    /// </summary>
    private async void OpenDayFor(string path) => await OpenWholeDayOf(path);

    /// <summary>
    /// The library. <paramref name="onlyKind"/> carries straight through to the list, so it
    /// can open pre-filtered.
    /// </summary>
    private void OpenSessionBrowser(VehicleKind? onlyKind = null)
    {
        Go(ShellView.Sessions);
        // The view switch comes first so the refreshed list fills the page already on screen.
        SessionsPageView.Refresh(onlyKind);
    }

    internal async Task LoadSessionFromFileAsync(string path)
    {
        var fileName = Path.GetFileName(path);
        // Status text is the only feedback for load progress and both failure cases below.
        ReferenceStatus.Text = $"Session: loading {fileName}...";

        LoadedSession? session;
        try
        {
            session = await SessionFiles.LoadAsync(path);
        }
        catch (Exception ex)
        {
            ReferenceStatus.Text = $"Session: failed to load {fileName} ({ex.Message})";
            return;
        }

        // A null session means the file loaded but has no complete lap; the previous session stays
        // loaded and untouched.
        if (session is null)
        {
            ReferenceStatus.Text = $"Session: {fileName} has no complete lap";
            return;
        }

        // State is reset only after a successful load, so a failed load leaves the earlier
        // session, its laps and its comparison fully intact.
        SessionLaps.Clear();
        _comparisons.Clear();
        _comparisonSession = null;
        _comparisonFileName = null;
        _comparisonFilePath = null;
        _comparisonNote = null;
        // Read once per load from the process arguments, not from settings.
        var showAllLaps = Environment.GetCommandLineArgs().Contains("--show-all-laps");

        LapSelectionEntry? fastest = null;
        foreach (var lap in session.Laps)
        {
            var entry = new LapSelectionEntry(lap);
            // Handlers are attached before the entry is added and before any IsVisible or IsTarget
            // changes below, so those changes reach the view through them.
            entry.VisibilityChanged += OnSessionLapVisibilityChanged;
            entry.TargetChanged += OnSessionLapTargetChanged;
            SessionLaps.Add(entry);

            // --show-all-laps is the developer path - it turns every timed lap on.
            if (showAllLaps && lap.LapTimeSeconds is not null) entry.IsVisible = true;

            // The first timed lap becomes fastest because nothing is stored yet; later laps
            // replace it only when strictly quicker. Laps of 92.4, 91.8 and 91.8 s pick the first
            // 91.8, since a tie keeps the earlier lap. Untimed laps are never chosen.
            if (lap.LapTimeSeconds is { } time && (fastest?.Lap.LapTimeSeconds is not { } best || time < best))
                fastest = entry;
        }

        // These fields must be set before the calls below: PopulateTiles and
        // EnterSessionReviewMode read _loadedSession to decide on kart-only and suspension-only
        // controls.
        _sessionFileName = session.FileName;
        _sessionFilePath = path;
        _loadedSession = session;
        FindTeamMateRunsAsync(session, path);

        ApplyChannelAvailability(session);
        PopulateTiles(session.Stats);
        EnterSessionReviewMode();

        // Default to the five fastest laps. The others stay a click away in Laps.
        foreach (var recent in SessionLaps
            .Where(entry => entry.Lap.LapTimeSeconds is not null)
            .OrderBy(entry => entry.Lap.LapTimeSeconds!.Value)
            .Take(5))
        {
            recent.IsVisible = true;
        }

        // OnSessionLapTargetChanged, subscribed above, ends in RefreshSessionView; with no timed
        // lap there is no target to set, so the refresh is called directly to draw the view.
        if (fastest is not null)
        {
            fastest.IsTarget = true;
        }
        else
        {
            RefreshSessionView();
        }

        ShowSessionPage();
    }

    /// <summary>
    /// The overview of whatever is loaded. Nothing happens while no session file is loaded.
    /// </summary>
    private void ShowSessionPage()
    {
        // Both the session and its path are required because the overview, notes and delta all key
        // off the file.
        if (_loadedSession is not { } session || _sessionFilePath is null) return;

        SessionOverview? overview = null;
        // When the recording time is unknown, the current time stands in as the session's date. A
        // failed build leaves _overview null, which makes the driver card and the verdict request
        // return without doing anything.
        try { overview = SessionOverviewBuilder.Build(session, _sessionFilePath, RecordedAt(session) ?? DateTime.Now); }
        catch (Exception) { /* the page still shows without an overview */ }
        _overview = overview;

        SessionPageView.ShowSession(
            session,
            _sessionFileName ?? session.FileName,
            RecordedAt(session),
            overview,
            TracksideNotes.Load(_sessionFileName ?? session.FileName),
            ReportStore.Load(_sessionFileName ?? session.FileName));

        Go(ShellView.Session);
        // The view switch happens before the delta starts, so the page shows at once with the
        // delta marked pending.
        SyncDayToRun();

        // The session page is where the driver reads what changed since the last run.
        ShowSinceLastRun(session, _sessionFilePath);
    }

    /// <summary>
    /// The session's answer: what changed this outing, head to head with an earlier one.
    ///
    /// Walks up to five earlier runs and compares against the first one a delta can be
    /// built for.
    /// </summary>
    private async void ShowSinceLastRun(LoadedSession session, string filePath)
    {
        // A finished delta for the same file is reused, which keeps a flip between Charts and
        // Session from reloading earlier runs.
        if (_delta is { } ready && string.Equals(_deltaFor, filePath, StringComparison.OrdinalIgnoreCase))
        {
            SessionPageView.ShowDelta(ready);
            ShowSavedVerdict(ready);
            return;
        }

        // Any search still running for another file is cancelled, and _deltaFor records which file
        // the new search serves.
        _deltaCts?.Cancel();
        var cts = _deltaCts = new CancellationTokenSource();
        _deltaFor = filePath;
        _delta = null;
        SessionPageView.ShowDeltaPending();

        try
        {
            var at = RecordedAt(session) ?? DateTime.Now;
            // The token here only stops the search from starting; once running, PreviousFiles runs
            // to completion. At most five earlier files are returned, each with its date.
            var before = await Task.Run(() => ProgressHistory.PreviousFiles(session, filePath, at, 5), cts.Token);
            var note = TracksideNotes.Load(_sessionFileName ?? session.FileName);

            SessionDelta? delta = null;
            foreach (var (path, date) in before)
            {
                LoadedSession? previous;
                try { previous = await SessionFiles.LoadAsync(path, cts.Token); }
                catch (Exception) when (!cts.Token.IsCancellationRequested) { continue; }
                // Cancellation is checked after each load, so switching sessions stops the walk
                // between files.
                if (cts.Token.IsCancellationRequested) return;
                if (previous is null) continue;

                var previousFile = Path.GetFileName(path);
                delta = SessionDeltaBuilder.Build(
                    session,
                    at,
                    note,
                    previous,
                    previousFile,
                    date,
                    TracksideNotes.Load(previousFile));
                // Files that fail to load or that give no delta are skipped; the first delta built
                // ends the walk. When none of the five gives one, null is shown.
                if (delta is not null) break;
            }

            // A newer request may have started while this one awaited, so the result is dropped
            // unless this file is still the one being asked about.
            if (cts.Token.IsCancellationRequested
                || !string.Equals(_deltaFor, filePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _delta = delta;
            SessionPageView.ShowDelta(delta);
            ShowSavedVerdict(delta);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Any other failure clears the pending state with no delta rather than leaving it
            // pending.
            SessionPageView.ShowDelta(null);
        }
    }

    /// <summary>
    /// The saved verdict, if there is one.
    ///
    /// Shown only when it named the same run this delta is against, because a verdict is a
    /// comparison: one against another previous session belongs to a question the screen
    /// is no longer asking.
    /// </summary>
    private void ShowSavedVerdict(SessionDelta? delta)
    {
        // Without a key or a delta there is nothing to ask, so the verdict area is hidden rather
        // than emptied.
        if (!ClaudeReportService.IsConfigured || delta is null)
        {
            SessionPageView.HideVerdict();
            return;
        }

        var saved = QuickVerdict.Load(_sessionFileName ?? string.Empty);
        // The stored verdict must name the same earlier file as this delta; otherwise the area is
        // shown with no text.
        if (saved is not null
            && string.Equals(saved.AgainstFile, delta.PreviousFileName, StringComparison.OrdinalIgnoreCase))
        {
            SessionPageView.ShowVerdict(saved.Text, saved.GeneratedAtUtc, null);
        }
        else
        {
            SessionPageView.ShowVerdict(null, null, null);
        }
    }

    /// <summary>The driver is who raced, so the name on the top row is theirs - tap it.</summary>
    private void OnDriverCardClick(object sender, RoutedEventArgs e) => OnCardRequested(sender, e);

    private void OnCardRequested(object? sender, EventArgs e)
    {
        // Needs both the session and a built overview; a failed overview build leaves this tap
        // with no effect.
        if (_loadedSession is not { } session || _overview is not { } overview) return;

        var fileName = _sessionFileName ?? session.FileName;

        // The run open in the charts is the subject.
        var target = TargetSessionLap();
        // Drills are keyed by the track and car pair. The lap length comes from the target lap's
        // samples and is null when no lap is the target.
        DriverCardWindow.Show(this, DriverCardBuilder.Build(session, overview,
            RecordedAt(session), Drills.Load(TrackSegments.KeyFor(session.Stats.TrackName, session.Stats.CarName)),
            target is null ? null : TrackGeometry.LapLengthMetres(target.Samples)), fileName);
    }

    private async void OnVerdictRequested(object? sender, EventArgs e)
    {
        // A delta is required because the verdict is a comparison against the earlier run.
        if (_loadedSession is not { } session || _overview is not { } overview
            || _delta is not { } delta) return;

        var fileName = _sessionFileName ?? session.FileName;
        // The third argument is the status line, so the request shows a waiting message until text
        // or an error replaces it.
        SessionPageView.ShowVerdict(null, null, "asking the coach...");
        try
        {
            var note = TracksideNotes.Load(fileName);
            var text = await ClaudeReportService.GenerateQuickVerdictAsync(
                QuickVerdict.Describe(session, overview, delta, note));

            // The saved record names both this file and the compared file, which is what
            // ShowSavedVerdict matches on when the page is next shown.
            var saved = new SavedVerdict(fileName, delta.PreviousFileName, DateTime.UtcNow, text);
            QuickVerdict.Save(saved);
            SessionPageView.ShowVerdict(saved.Text, saved.GeneratedAtUtc, null);
        }
        catch (Exception ex)
        {
            // The exception message goes in the status slot; no verdict is saved on failure.
            SessionPageView.ShowVerdict(null, null, ex.Message);
        }
    }

    /// <summary>FEEL tap: merges the tap into this session's notes and shows the driver
    /// their running take.</summary>
    private void OnFeelTapped(object? sender, (FeltVsLast felt, int? cornerNumber) tap)
    {
        if (_loadedSession is not { } session) return;
        var fileName = _sessionFileName ?? session.FileName;
        if (fileName is null) return;

        var existing = TracksideNotes.Load(fileName);
        var segs = TrackSegments.LoadFor(session.Stats.TrackName);
        // The corner count is the number of segment starts for the track, or zero when the track
        // has no segments.
        var corners = segs?.StartPcts.Count ?? 0;
        var merged = QuickFeel.Merge(existing?.Feel, tap.felt, tap.cornerNumber, corners);

        // Fields other than the feel are copied from the existing note so a tap never wipes the
        // written changes, session name or setup; the timestamp is refreshed to now.
        var updated = new TracksideNote(
            existing?.Changes ?? string.Empty,
            merged,
            DateTime.UtcNow,
            session.Stats.CarName,
            session.Stats.TrackName,
            RecordedAt(session),
            existing?.SessionName,
            existing?.Setup,
            session.Driver);
        try
        {
            TracksideNotes.Save(fileName, updated);
        }
        catch (Exception)
        {
            // A failed save shows nothing, so the page never displays a feel that was not stored.
            return;
        }

        SessionPageView.ShowFeel(updated);
    }

    private void ShowCharts()
    {
        if (_loadedSession is not null) Go(ShellView.Charts);
    }

    /// <summary>The action bar's one toggle: Session and Charts are the same review page,
    /// two moods of it - so the control flips between them wherever it is clicked.</summary>
    private void OnToggleViewClick(object sender, RoutedEventArgs e)
    {
        // Charts goes back through ShowSessionPage, which rebuilds the overview and reuses a
        // finished delta. Any other view goes to Charts, which does nothing without a loaded
        // session.
        if (_shellView == ShellView.Charts) ShowSessionPage();
        else ShowCharts();
    }

    /// <summary>Ticking a lap on or off changes what the charts overlay, so the view redraws.</summary>
    private void OnSessionLapVisibilityChanged(object? sender, bool isVisible) => RefreshSessionView();

    /// <summary>Only one lap is the target at a time, so making a lap the target takes it
    /// away from every other lap.</summary>
    private void OnSessionLapTargetChanged(object? sender, bool isTarget)
    {
        // Clearing another lap's target raises this handler again; the flag makes those nested
        // calls return so the view refreshes once. Example: lap 3 is the target and lap 7 is
        // picked; lap 3 is cleared, its nested call returns early, and one refresh follows.
        if (_retargeting) return;
        if (isTarget)
        {
            var chosen = (LapSelectionEntry)sender!;
            _retargeting = true;
            try
            {
                foreach (var other in SessionLaps)
                    if (!ReferenceEquals(other, chosen) && other.IsTarget) other.IsTarget = false;
            }
            finally
            {
                _retargeting = false;
            }
        }

        // Also reached when a lap is simply un-targeted, which leaves no target at all.
        RefreshSessionView();
    }

    // --- Tiles, populated from the loaded session's headline stats.

    private void PopulateTiles(SessionStats stats)
    {
        TileBestLap.Text = stats.BestLapSeconds is { } time ? LapTimeFormatter.Format(time) : "--";
        TileCar.Text = stats.CarName ?? "--";
        TileTrack.Text = stats.TrackName ?? "--";
        // Both temperatures must be present; with one missing the tile shows a dash. For example,
        // 21.5 and 34 show as 21.5 C / 34.0 C.
        TileAirTrack.Text = stats is { AirTempC: { } airC, TrackTempC: { } trackC }
            ? $"{airC:F1} C / {trackC:F1} C"
            : "--";
        TileLaps.Text = stats.LapCount.ToString();

        // The fuel and brake-bias tiles are hidden for a kart recording.
        TileFuel.Text = stats.AvgFuelPerLapL is { } fuel ? $"{fuel:F2} L/lap" : "--";
        TileBias.Text = stats.BrakeBiasPct is { } bias ? $"{bias:F2}%" : "--";
        // Reads _loadedSession, so the session field must be set before the tiles are populated.
        var isKart = _loadedSession?.Source is SessionSource.MyChron;
        TileFuelCard.Visibility = isKart ? Visibility.Collapsed : Visibility.Visible;
        TileBiasCard.Visibility = isKart ? Visibility.Collapsed : Visibility.Visible;
    }

    // --- Channel toggles, reused for session review.

    /// <summary>
    /// Makes each toggle available only where the loaded session actually recorded that
    /// channel, and deselects the rest.
    ///
    /// The starting selection is reset to the defaults only when the source changes, so
    /// switching between sources starts from a clean slate instead of inheriting the other's
    /// leftover chart selection. Within one source the driver's own selection is respected.
    /// </summary>
    private void ApplyChannelAvailability(LoadedSession session)
    {
        _applyingChannels = true;
        try
        {
            var sourceChanged = _channelsSetFor != session.Source;
            var defaults = session.Source == SessionSource.MyChron
                ? DefaultKartChannels
                : DefaultReviewChannels;

            foreach (var toggle in ChannelToggles)
            {
                // Availability is decided per channel from what the session recorded; an
                // unavailable channel is always deselected, whether or not the source changed.
                toggle.IsAvailable = session.Has(toggle.Info.Channel);
                if (!toggle.IsAvailable)
                    toggle.IsSelected = false;
                else if (sourceChanged)
                    toggle.IsSelected = defaults.Contains(toggle.Info.Channel);
            }

            // Recorded after the loop so the next load can tell whether the source changed.
            _channelsSetFor = session.Source;
        }
        finally
        {
            _applyingChannels = false;
        }
    }

    /// <summary>
    /// Switches the window into review layout for the loaded session.
    /// </summary>
    private void EnterSessionReviewMode()
    {
        // The mode is set first because RebuildRowsForCurrentMode, called last, builds rows for
        // whatever mode is current.
        _viewMode = ViewMode.SessionReview;

        Sidebar.Visibility = Visibility.Visible;
        TilesPanel.Visibility = Visibility.Visible;
        MapPanel.Visibility = Visibility.Visible;
        NotesButton.Visibility = Visibility.Visible;
        CornersButton.Visibility = Visibility.Visible;

        // Logger inputs show only where the recording carries them; a kart recording has no
        // setup, and dampers show only where suspension was recorded.
        LoggerButton.Visibility = _loadedSession?.LoggerChannels is { Count: > 0 }
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Only kart recordings hide the setup button; with no session loaded the button stays
        // visible.
        SetupButton.Visibility = _loadedSession?.Source == SessionSource.MyChron
            ? Visibility.Collapsed
            : Visibility.Visible;
        DampersButton.Visibility = _loadedSession?.HasSuspension == true ? Visibility.Visible : Visibility.Collapsed;
        ReportButton.Visibility = Visibility.Visible;

        BackToLiveButton.Content = "Back to live";

        RebuildRowsForCurrentMode();
    }
}
