/*
 * Drives the main window's comparison overlays, page navigation, arena switch, Day picker and
 * new-run banner. A comparison load reads the file, may reload it timed from the open session's
 * line, then inserts relabelled laps into SessionLaps and redraws once. Team-mate runs are found
 * in the background and listed in a menu that calls the same loader. Go picks the one visible
 * page, brings the arena round to the open run and restyles the nav through MarkPlace. The shared
 * _syncing flag is raised whenever this code sets DayBox or DayRunsList itself, so their selection
 * handlers load nothing and only a user's pick opens a session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Charting;
using LordeRa.LiveTelemetry.Dialogs;
using LordeRa.LiveTelemetry.Telemetry;
using SkiaSharp;

namespace LordeRa.LiveTelemetry
{
    public partial class MainWindow : Window
    {
        // -- charts area ------------------------------------------------------

        /// <summary>
        /// Loads a session on top of the charts as something to compare against - the same lap
        /// and corner numbers, drawn in another colour, so it reads as "that run last time".
        ///
        /// When its timing line sits close to this session's line but not at the same spot or
        /// heading, the run is loaded again with THIS session's timing line, so both runs resolve
        /// their corners against one geometry and can be overlaid. A note says so.
        /// </summary>
        internal async Task LoadComparisonSessionAsync(string path, bool confirmTrackMismatch)
        {
            var fileName = Path.GetFileName(path);
            // Paths are compared case-insensitively, so the same file reached with different
            // letter case counts as already loaded and the call returns without a message.
            if (_comparisons.Any(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                return; // already on the cards - don't stack the same run twice
            }

            // Four is also the number of slots the index pick below chooses from and the range
            // ComparisonColors is indexed over, so this check keeps a free slot for the pick
            // below.
            if (_comparisons.Count >= 4)
            {
                AppDialog.Show(this, "Compare", $"Up to {4} sessions can be compared at once - past that the charts are only lines. " +
                                                "Clear the comparisons from More first.");
                return;
            }

            ReferenceStatus.Text = "Comparison: loading " + fileName + "...";
            LoadedSession session;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which every later line needs
                // because it touches ReferenceStatus, SessionLaps and dialogs.
                session = await SessionFiles.LoadAsync(path).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ReferenceStatus.Text = $"Comparison: failed to load {fileName} ({ex.Message})";
                return;
            }

            // A null session, as opposed to an exception, is reported as a file with no complete
            // lap.
            if (session == null)
            {
                ReferenceStatus.Text = "Comparison: " + fileName + " has no complete lap";
                return;
            }

            string retimedNote = null;
            // sameGround stays false when either session has no timing line, which leaves the
            // track-name check below as the only guard in that case.
            var sameGround = false;
            var currentLine = _loadedSession?.TimingLine;
            if (currentLine != null && session.TimingLine != null)
            {
                var apart = currentLine.DistanceTo(session.TimingLine);
                sameGround = apart < 1000d;
                if (sameGround && (apart > 5d || currentLine.AngleTo(session.TimingLine) > 45d))
                {
                    // Close enough to be the same bit of tarmac, so re-timing the run from the
                    // open line can only help its laps line up.
                    try
                    {
                        // The second load passes the open session's line, so corners resolve
                        // against one geometry. If it returns null the first load is kept and no
                        // note is set.
                        var retimed = await SessionFiles.LoadAsync(path, currentLine).ConfigureAwait(true);
                        if (retimed != null)
                        {
                            session = retimed;
                            retimedNote = $" - its laps re-timed from this session's line, which is {apart:0} m from its own";
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed re-time still loads the run as first read; only the note
                        // changes, and it later shows beside the comparison.
                        retimedNote = $" - could not re-time it from this session's line ({ex.Message}), so corners may not line up";
                    }
                }
            }

            // A different TRACK doesn't overlay corner by corner - ask before loading one.
            if (confirmTrackMismatch && !sameGround && session.Stats.TrackName != null)
            {
                var trackName = session.Stats.TrackName;
                var currentTrack = _loadedSession?.Stats.TrackName;
                if (currentTrack != null && !string.Equals(trackName, currentTrack, StringComparison.OrdinalIgnoreCase) &&
                    !AppDialog.Confirm(this, "Different track",
                        $"That session is at {trackName}, but the one you have open is at {currentTrack}. Comparing two different tracks corner by corner " +
                        "doesn't tell you anything useful.\n\nLoad it anyway?",
                        "Load it anyway", "Cancel"))
                {
                    // Cancelling still refreshes the view so the loading text in ReferenceStatus
                    // gets replaced.
                    RefreshSessionView();
                    return;
                }
            }

            // Takes the lowest slot no current comparison holds, so after a clear the numbering
            // starts again at slot 0.
            var index = Enumerable.Range(0, 4).First(i => !_comparisons.Any(c => c.Slot == i));
            var driver = SessionFiles.DriverName(session);
            var sameDriver = _loadedSession != null && string.Equals(driver, SessionFiles.DriverName(_loadedSession), StringComparison.OrdinalIgnoreCase);
            // A run by the open session's own driver is labelled with a slot letter; anyone else's
            // uses the first word of their name, so a two-word name shows only its first word.
            var letter = sameDriver ? LapLabels.ComparisonLetter(index).ToString() : driver.Split(' ')[0];
            // The driver name is stored only for someone else's run; for the same driver it is
            // null.
            var comparison = new Comparison(session, fileName, path, retimedNote, index, sameDriver ? null : driver, letter, ComparisonColors[index]);

            // Read before the Add so it reflects whether any comparison existed beforehand, which
            // decides the visibility pass below.
            var first = _comparisons.Count == 0;
            _comparisons.Add(comparison);
            if (_comparisonSession == null)
            {
                // These fields mirror the first comparison only.
                _comparisonSession = session;
                _comparisonFileName = fileName;
                _comparisonFilePath = path;
                _comparisonNote = retimedNote;
            }

            // The WPF brush is built from the comparison's Skia colour channels; Freeze makes it
            // read-only so it can be shared by all of this run's entries.
            var colour = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(
                comparison.Color.Red, comparison.Color.Green, comparison.Color.Blue));
            colour.Freeze();
            // Inserts at the count of the session's own laps, so with those listed first the new
            // run's laps go straight after them, ahead of earlier comparisons; the increment at
            // the insert keeps them in source order.
            var insertAt = SessionLaps.Count(e => !LapLabels.IsComparison(e.Lap.LapNumber));
            // Raised for the whole batch of inserts and visibility changes and dropped in finally
            // even if one throws, with a single RefreshSessionView after it.
            _holdRefresh = true;
            try
            {
                LapSelectionEntry fastestEntry = null;
                // Only complete laps with a time are carried over; a run with none adds no entries
                // but still takes a comparison slot.
                foreach (var source in session.Laps.Where(l => l.IsComplete && l.LapTimeSeconds.HasValue))
                {
                    // The lap number is rewritten through ComparisonNumber with the slot index,
                    // which is what IsComparison keys on when counting, hiding and removing these
                    // laps.
                    var lap = new LapTrace(LapLabels.ComparisonNumber(index, source.LapNumber))
                    {
                        // The source lap's own flags are carried across as they are.
                        IsComplete = source.IsComplete,
                        LapTimeSeconds = source.LapTimeSeconds,
                        PedalsMeasured = source.PedalsMeasured,
                        MetresLength = source.MetresLength,
                    };
                    lap.Samples.AddRange(source.Samples);

                    // The label reads as letter, the run's own lap number and its formatted time.
                    var entry = new LapSelectionEntry(lap, $"{letter} {source.LapNumber} - {LapTimeFormatter.Format(source.LapTimeSeconds.Value)}", colour);
                    entry.VisibilityChanged += OnSessionLapVisibilityChanged;
                    entry.TargetChanged += OnSessionLapTargetChanged;
                    SessionLaps.Insert(insertAt++, entry);
                    // Strict less-than means that on a tie the earlier lap in source order stays
                    // the fastest.
                    if (fastestEntry is null || lap.LapTimeSeconds.Value < fastestEntry.Lap.LapTimeSeconds.Value)
                    {
                        fastestEntry = entry;
                    }
                }

                // On later comparisons the session's own laps keep whatever visibility they have.
                if (first)
                {
                    // On the first comparison only this session's target lap stays drawn.
                    var target = TargetSessionLap();
                    if (target != null)
                    {
                        foreach (var entry in SessionLaps.Where(e => !LapLabels.IsComparison(e.Lap.LapNumber) &&
                                                                     e.Lap.LapNumber != target.LapNumber)
                                                         .ToList())
                        {
                            entry.IsVisible = false;
                        }
                    }
                }

                if (fastestEntry != null)
                {
                    // Only the comparison's fastest lap is switched on; its other laps keep the
                    // visibility LapSelectionEntry gives them.
                    fastestEntry.IsVisible = true;
                }
            }
            finally
            {
                _holdRefresh = false;
            }

            RefreshSessionView();
        }

        private async Task FindTeamMateRunsAsync(LoadedSession session, string path)
        {
            // Cleared before the search so the menu shows no runs while the read is running or if
            // it fails.
            _teamMateRuns = Array.Empty<TeamMateRun>();
            try
            {
                // The folder read runs on a worker thread; 12 is passed through to Find as given.
                var runs = await System.Threading.Tasks.Task.Run(() => TeamMateRuns.Find(session, path, 12)).ConfigureAwait(true);
                // A different session may have been opened while the folder was being read.
                if (_loadedSession != session) return;
                _teamMateRuns = runs;
            }
            catch (Exception)
            {
                // A best guess read across a network share - say nothing if it isn't there.
            }
        }

        private void FillTeamMateMenu()
        {
            TeamMateMenu.Items.Clear();
            // Clear is offered only while at least one comparison is loaded.
            ClearComparisonsItem.IsEnabled = _comparisons.Count > 0;

            // The menu is rebuilt from scratch on each call, so an empty result always shows the
            // single disabled hint item.
            if (_teamMateRuns.Count == 0)
            {
                TeamMateMenu.Items.Add(new MenuItem
                {
                    Header = "No team mates' runs here yet - add their shared folder under Settings > Folders",
                    IsEnabled = false,
                });
                return;
            }

            foreach (var run in _teamMateRuns)
            {
                // A run already overlaid stays listed but disabled, tagged "on the charts".
                var alreadyHere = _comparisons.Any(c => string.Equals(c.Path, run.Path, StringComparison.OrdinalIgnoreCase));
                // The car is appended only when it is named and differs, ignoring case, from the
                // open session's car.
                var car = run.Car != null && !string.Equals(run.Car, _loadedSession?.Stats.CarName, StringComparison.OrdinalIgnoreCase)
                    ? " - " + run.Car
                    : string.Empty;
                var item = new MenuItem
                {
                    Header = $"{run.Driver}  {run.When:ddd d MMM, HH:mm}{car}",
                    IsCheckable = false,
                    IsEnabled = !alreadyHere,
                    InputGestureText = alreadyHere ? "on the charts" : string.Empty,
                };
                // Copied to a local so each item's click loads its own run.
                var path = run.Path;
                // Team-mate runs skip the different-track prompt by passing false.
                item.Click += async (_, _) => await LoadComparisonSessionAsync(path, false).ConfigureAwait(true);
                TeamMateMenu.Items.Add(item);
            }
        }

        private void OnClearComparisonsClick(object sender, RoutedEventArgs e)
        {
            RemoveComparisonEntries();
            RefreshSessionView();
        }

        // Every comparison lap goes, and the first comparison's session, file and note with it.
        // The session's own laps are untouched.
        private void RemoveComparisonEntries()
        {
            // The matching entries are gathered into a list first, so removing them doesn't change
            // the sequence being enumerated.
            foreach (var entry in SessionLaps.Where(e => LapLabels.IsComparison(e.Lap.LapNumber)).ToList())
            {
                SessionLaps.Remove(entry);
            }
            _comparisons.Clear();
            _comparisonSession = null;
            _comparisonFileName = null;
            _comparisonFilePath = null;
            _comparisonNote = null;
        }

        // -- places in the shell ----------------------------------------------

        private void Go(ShellView view)
        {
            // Exactly one of the seven page views is made visible; any view value outside them
            // collapses all seven.
            _shellView = view;
            SessionsPageView.Visibility = view == ShellView.Sessions ? Visibility.Visible : Visibility.Collapsed;
            SessionPageView.Visibility = view == ShellView.Session ? Visibility.Visible : Visibility.Collapsed;
            ChartsView.Visibility = view == ShellView.Charts ? Visibility.Visible : Visibility.Collapsed;
            DayPageView.Visibility = view == ShellView.Day ? Visibility.Visible : Visibility.Collapsed;
            SetupBookPageView.Visibility = view == ShellView.SetupBook ? Visibility.Visible : Visibility.Collapsed;
            ProgressPageView.Visibility = view == ShellView.Progress ? Visibility.Visible : Visibility.Collapsed;
            ReportsPageView.Visibility = view == ShellView.Reports ? Visibility.Visible : Visibility.Collapsed;

            if (view == ShellView.Session || view == ShellView.Charts)
            {
                // Looking at a run brings the arena switch round to that run's own arena.
                var loaded = LoadedArena;
                // Only when a session is open and its arena differs from the current one; the
                // switch is also saved to settings.
                if (loaded.HasValue && loaded != _arena)
                {
                    ApplyArena(loaded.Value, remember: true);
                }
            }

            MarkPlace(view);
            ShowTitleFor(view);
            ShowActionsFor(view);
        }

        private void MarkPlace(ShellView view)
        {
            // Day, Session and Charts all highlight the Sessions top button, so the sub-nav stays
            // up across them.
            var inSessions = view == ShellView.Sessions || view == ShellView.Session ||
                             view == ShellView.Charts || view == ShellView.Day;
            var inHistory = view == ShellView.Progress || view == ShellView.Reports;
            NavSessions.Style = TopStyle(inSessions);
            NavHistory.Style = TopStyle(inHistory);
            NavSetups.Style = TopStyle(view == ShellView.SetupBook);
            // The Setup book page hides the whole sub-nav.
            SubNav.Visibility = inSessions || inHistory ? Visibility.Visible : Visibility.Collapsed;
            SessionsBar.Visibility = inSessions ? Visibility.Visible : Visibility.Collapsed;
            HistoryBar.Visibility = inHistory ? Visibility.Visible : Visibility.Collapsed;
            SubSession.Style = TabStyle(view == ShellView.Session);
            SubCharts.Style = TabStyle(view == ShellView.Charts);
            SubDay.Style = TabStyle(view == ShellView.Day);
            SubProgress.Style = TabStyle(view == ShellView.Progress);
            SubReports.Style = TabStyle(view == ShellView.Reports);

            // The run's own tabs only mean something once a run is open.
            var hasSession = _loadedSession != null;
            SubSession.IsEnabled = hasSession;
            SubCharts.IsEnabled = hasSession;
            SubDay.IsEnabled = hasSession;
            // The day's runs pane appears only on the Session page and only when the list has
            // rows.
            DayRunsPane.Visibility = view == ShellView.Session && DayRunsList.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private Style TopStyle(bool current) => (Style)FindResource(current ? "TopNavButtonCurrent" : "TopNavButton");

        private Style TabStyle(bool current) => (Style)FindResource(current ? "SubTabButtonCurrent" : "SubTabButton");

        // -- the two arenas ---------------------------------------------------

        private Arena? LoadedArena
        {
            get
            {
                var session = _loadedSession;
                // Null when nothing is open; otherwise the arena VehicleBook assigns to the
                // session's car and source.
                return session == null ? null : VehicleBook.KindFor(session.Stats.CarName, session.Source).Arena;
            }
        }

        private void ApplyArena(Arena arena, bool remember)
        {
            _arena = arena;
            var sim = arena == Arena.Simulator;
            ArenaSim.Style = (Style)FindResource(sim ? "SegmentButtonCurrent" : "SegmentButton");
            ArenaTrack.Style = (Style)FindResource(sim ? "SegmentButton" : "SegmentButtonCurrent");
            // The same button is relabelled per arena and points at a different kind of setup
            // record.
            NavSetups.Content = sim ? "Setups" : "Setup book";
            NavSetups.ToolTip = sim
                ? "Every setting the recordings carry, run by run, with the pace each produced"
                : "Every setting written down for that vehicle, run by run, with the pace it produced";
            SessionsPageView.Arena = arena;
            ProgressPageView.Arena = arena;
            SetupBookPageView.Arena = arena;
            if (remember)
            {
                // Remembering reloads the settings, sets the arena and saves them on every call.
                var settings = AppSettings.Load();
                settings.Arena = arena;
                settings.Save();
            }
        }

        private void OnArenaSimClick(object sender, RoutedEventArgs e) => SwitchArena(Arena.Simulator);

        private void OnArenaTrackClick(object sender, RoutedEventArgs e) => SwitchArena(Arena.Real);

        // Switches which arena you're looking at. On the sessions list the list is refreshed in
        // place; anywhere else you're taken to that arena's latest session.
        private async void SwitchArena(Arena arena)
        {
            // Choosing the arena already shown does nothing, not even a refresh.
            if (arena == _arena) return;
            ApplyArena(arena, remember: true);
            if (_shellView == ShellView.Sessions)
            {
                // On the sessions list the days are rebuilt but no session is opened.
                SessionsPageView.Refresh();
                await LoadHomeAsync();
                return;
            }

            // Wherever you WERE belongs to the other arena alone, so leaving it up would put
            // two arenas' worth of the same thing on screen at once.
            await LoadHomeAsync();
            await OpenSessionsAsync(followLatest: true);
        }

        /// <summary>
        /// Sessions is "the session" - the run you were just on plus every way of getting back
        /// to it.
        /// </summary>
        private void OnNavSessionsClick(object sender, RoutedEventArgs e)
        {
            // The task is discarded, so the click handler returns at once.
            _ = OpenSessionsAsync(followLatest: false);
        }

        /// <summary>
        /// <paramref name="followLatest"/> is for the arena switch: the open session was
        /// specific to an arena, and browsing to the other one and back shouldn't restore it.
        /// For a plain menu click it restores whatever was open.
        /// </summary>
        private async Task OpenSessionsAsync(bool followLatest)
        {
            // With a session open in the current arena and no followLatest, that session is simply
            // shown again.
            if (!followLatest && _loadedSession != null && LoadedArena == _arena)
            {
                ShowSessionPage();
                return;
            }

            // Otherwise the newest known day's latest run is opened, or the browser when no day is
            // known.
            var newestDay = _homeLatest;
            if (newestDay != null)
            {
                await LoadSessionFromFileAsync(newestDay.LatestPath);
            }
            else
            {
                OpenSessionBrowser();
            }
        }

        // -- the Day view ------------------------------------------------------

        private void FillDayPicker()
        {
            // Setting ItemsSource and SelectedItem raises OnDayChosen; the flag makes it return
            // without loading a session.
            _syncing = true;
            try
            {
                var choices = _days.Select(d => new DayChoice(d)).ToList();
                DayBox.ItemsSource = choices;
                DayBox.SelectedItem = CurrentDayChoice(choices);
                UpdateDayStepping();
            }
            finally
            {
                _syncing = false;
            }
        }

        // The day the open session falls on, whether or not that's one of the saved ones.
        private DayChoice CurrentDayChoice(IEnumerable<DayChoice> choices)
        {
            var session = _loadedSession;
            if (session == null)
            {
                return null;
            }

            // An unknown recording time falls back to today, so such a run matches only a day
            // dated today.
            var started = RecordedAt(session) ?? System.DateTime.Now;
            var day = started.Date;
            // A day matches only on the same date with the same track and vehicle by alias; no
            // match returns null and DayBox selects nothing.
            return choices.FirstOrDefault(c => c.Day.Date == day &&
                                               TrackAliases.SameTrack(c.Day.Track, session.Stats.TrackName) &&
                                               VehicleAliases.SameVehicle(c.Day.Vehicle, session.Stats.CarName));
        }

        private void UpdateDayStepping()
        {
            // DayBox lists newest first, so "previous" is the one below this one.
            var index = DayBox.SelectedIndex;
            // With three days listed: index 0 enables Prev only, index 2 enables Next only, and
            // index -1 (nothing selected) disables both.
            DayPrevButton.IsEnabled = index >= 0 && index < DayBox.Items.Count - 1;
            DayNextButton.IsEnabled = index > 0;
        }

        /// <summary>
        /// Plus one moves down the newest-first list, to an older day.
        /// </summary>
        private void OnDayPrevClick(object sender, RoutedEventArgs e) => StepDay(+1);

        private void OnDayNextClick(object sender, RoutedEventArgs e) => StepDay(-1);

        private void StepDay(int by)
        {
            var next = DayBox.SelectedIndex + by;
            // Out-of-range steps are ignored; a valid one sets SelectedIndex, which raises
            // OnDayChosen and loads that day.
            if (next >= 0 && next < DayBox.Items.Count)
            {
                DayBox.SelectedIndex = next;
            }
        }

        // Picking a day opens that day's latest run.
        private async void OnDayChosen(object sender, SelectionChangedEventArgs e)
        {
            // Runs before the guard so the buttons track the selection even during a sync.
            UpdateDayStepping();
            if (_syncing || !(DayBox.SelectedItem is DayChoice choice))
            {
                return;
            }

            // Right where you already are, though: a different day shouldn't take you off the
            // Day page.
            var stayOnDay = _shellView == ShellView.Day;
            // stayOnDay is read before this load and acted on after it, so the Day page is
            // re-entered if that was where the user was.
            await LoadSessionFromFileAsync(choice.Day.LatestPath);
            if (stayOnDay)
            {
                Go(ShellView.Day);
            }
        }

        /// <summary>
        /// Picking a run in the Day sub-nav opens it without leaving Day - choosing a run
        /// changes what the page is about rather than taking you somewhere.
        /// </summary>
        private async void OnDayRunChosen(object sender, SelectionChangedEventArgs e)
        {
            // Picking the run already open is ignored, comparing file paths case-insensitively.
            if (_syncing || !(DayRunsList.SelectedItem is DayPage.RunRow row) ||
                string.Equals(row.FilePath, _sessionFilePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var stayOnDay = _shellView == ShellView.Day;
            await LoadSessionFromFileAsync(row.FilePath);
            if (stayOnDay)
            {
                Go(ShellView.Day);
            }
        }

        /// <summary>
        /// Figures out which day has the session you're looking at, and tells Day to show it
        /// if you've come there. Changing which day you're on loads nothing - the session is
        /// already right here.
        /// </summary>
        private async void SyncDayToRun()
        {
            // Both the session and its path are read once up front and must be set.
            var session = _loadedSession;
            var path = _sessionFilePath;
            if (session == null || path == null)
            {
                return;
            }

            // Same fallback to now as CurrentDayChoice, so both match a run without a recorded
            // time against today.
            var started = RecordedAt(session) ?? System.DateTime.Now;
            if (!DayPageView.Shows(session.Stats.TrackName, session.Stats.CarName, started))
            {
                await DayPageView.ShowDay(this, path, session.Stats.TrackName, session.Stats.CarName, started);
            }
            else
            {
                // The day is already showing - only the selected row needs to follow the run.
                SelectDayRun();
            }

            // The picker selection is set with the flag raised so OnDayChosen doesn't reload the
            // run just shown.
            _syncing = true;
            try
            {
                if (DayBox.ItemsSource is IEnumerable<DayChoice> choices)
                {
                    DayBox.SelectedItem = CurrentDayChoice(choices);
                }
                UpdateDayStepping();
            }
            finally
            {
                _syncing = false;
            }
        }

        private void OnDayRunsShown(object sender, DayPage.DayShown shown)
        {
            _syncing = true;
            try
            {
                // Replacing ItemsSource can change the selection; the flag keeps OnDayRunChosen
                // from loading anything.
                DayRunsList.ItemsSource = shown.Rows;
                DayStatus.Text = $"best {shown.Best}";
            }
            finally
            {
                _syncing = false;
            }

            // The rebuilt list knows nothing about which of its rows is current.
            SelectDayRun();

            // Called again because the row count decides whether DayRunsPane is visible.
            MarkPlace(_shellView);
        }

        /// <summary>
        /// Selects the row matching the session on screen, without raising the list's own
        /// change event (see _syncing).
        /// </summary>
        private void SelectDayRun()
        {
            _syncing = true;
            try
            {
                // No matching row sets the selection to null, clearing any earlier one.
                DayRunsList.SelectedItem = DayRunsList.Items.OfType<DayPage.RunRow>()
                    .FirstOrDefault(r => string.Equals(r.FilePath, _sessionFilePath, StringComparison.OrdinalIgnoreCase));
                if (DayRunsList.SelectedItem != null)
                {
                    DayRunsList.ScrollIntoView(DayRunsList.SelectedItem);
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        // -- the newest session watcher ----------------------------------------

        /// <summary>
        /// Only for a just-finished run, which says so and lets you open it.
        /// </summary>
        private void OnSessionArrived(object sender, string path)
        {
            // Only the car is used from what is read; the source is MyChron or live depending on
            // the file.
            var car = SessionFiles.ReadCarAndTrack(path).Item1;
            var source = SessionFiles.IsMyChron(path) ? SessionSource.MyChron : SessionSource.IRacing;
            var arena = _arena;
            // With no arena chosen yet, every arriving run is announced.
            if (arena != null && VehicleBook.KindFor(car, source).Arena != arena)
            {
                // A run from the other arena isn't announced while this one is switched on.
                return;
            }

            // Only one pending path is held, so a later arrival replaces an earlier unopened one.
            _newRunPath = path;
            // The file's last write time stands in when no start time can be read.
            var when = SessionFiles.StartedAt(path) ?? File.GetLastWriteTime(path);
            // The car is left out of the text when it is null or empty.
            NewRunText.Text = $"A new run just landed - {when:HH:mm}" + (!string.IsNullOrEmpty(car) ? $", {car}" : string.Empty) + ".";
            NewRunBanner.Visibility = Visibility.Visible;

            // A new run can be on a new day or on an existing one - either way the list is
            // out of date. A background rebuild, so nothing waits on it.
            _ = LoadHomeAsync();
        }

        private async void OnNewRunOpenClick(object sender, RoutedEventArgs e)
        {
            NewRunBanner.Visibility = Visibility.Collapsed;
            var path = _newRunPath;
            if (path != null)
            {
                // The pending path is cleared before loading, so the banner can't open the same
                // run twice.
                _newRunPath = null;
                await LoadSessionFromFileAsync(path);
            }
        }

        private void OnNewRunDismissClick(object sender, RoutedEventArgs e)
        {
            NewRunBanner.Visibility = Visibility.Collapsed;
            _newRunPath = null;
        }

        /// <summary>
        /// The shell owns one title block for every page.
        /// </summary>
        private void SetTitle(string title, string subtitle)
        {
            // Both title lines are overwritten on each call.
            ViewTitle.Text = title;
            ViewSubtitle.Text = subtitle;
        }
    }
}
