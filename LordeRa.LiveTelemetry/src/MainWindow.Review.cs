/*
 * Drives the main window's session review: it renders saved coaching reports into a report window
 * and opens the printable, setup, damper and corner-detail windows. It also restyles the chart
 * rows, delta row, track map and status text from the Laps list. The Laps list rows are the shared
 * state. VisibleSessionLaps and TargetSessionLap read them, and RefreshSessionView derives the
 * fastest lap, optimal lap, styling, map and status from them, caching the optimal result in
 * _optimal for the show-optimal tick. A saved report is matched to the loaded session by file
 * name, and it is flagged stale when the ticked laps or target differ from those saved. Cursor and
 * selection overlays register with their charts when loaded, and a window-message hook hides the
 * chart hosts during an interactive resize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using IrsdkSharper.Enums;
using LiveChartsCore.SkiaSharpView.WPF;
using LordeRa.Core;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Charting;
using LordeRa.LiveTelemetry.Dialogs;
using SkiaSharp;

namespace LordeRa.LiveTelemetry
{
    public partial class MainWindow
    {
        // What the main view is showing.
        private enum ViewMode
        {
            Live,
            /// <summary>
            /// Only this mode lets pointer moves drive the chart cursor, lets the optimal tick
            /// redraw and lets corner detail windows open in the handlers below.
            /// </summary>
            SessionReview,
            SetupDoctor,
        }

        // ── Report window ────────────────────────────────────────────────────

        // Lays the saved report out into an already-open window: the report, its
        // conversation plus any still pending, and the headline tiles.
        private void RenderReport(TextReportWindow window, SavedReport saved, string pending = null)
        {
            // Use the loaded session's laps only when it is the report's own session;
            // that also enables the jump-to-corner links.
            bool sameSession = string.Equals(_sessionFileName, saved.SessionFile, StringComparison.OrdinalIgnoreCase)
                               && _loadedSession != null;
            // Only timed laps named in the saved report count; with another session loaded the
            // list is empty and every lap-based part below drops out.
            List<LapTrace> chosenLaps = sameSession
                ? _loadedSession.Laps.Where(l => l.LapTimeSeconds.HasValue && saved.LapNumbers.Contains(l.LapNumber)).ToList()
                : new List<LapTrace>();
            // The saved target wins if it is among the chosen laps, otherwise the fastest stands
            // in; with no chosen laps MinBy yields null, so styleSummary stays null.
            LapTrace target = chosenLaps.FirstOrDefault(l => l.LapNumber == saved.TargetLapNumber)
                              ?? chosenLaps.MinBy(l => l.LapTimeSeconds!.Value);
            string track = _loadedSession?.Stats.TrackName;
            StyleSummary styleSummary = target == null
                ? null
                : DrivingStyle.Summarise(target, chosenLaps, track);
            // Pending text follows a blank line, but with no saved conversation it stands alone,
            // so the result never starts with separators.
            string conversation = ConversationText(saved);
            if (!string.IsNullOrEmpty(pending))
            {
                conversation = conversation.Length == 0 ? pending : conversation + "\n\n" + pending;
            }
            // The corner-link callback is passed only for the report's own session, since
            // OpenSegmentDetail works from the loaded session's target lap.
            var (document, sections) = Analysis.ReportDocumentBuilder.BuildDriverReport(
                saved.ReportText, conversation, styleSummary,
                sameSession ? OpenSegmentDetail : null);

            var headlines = new List<TextReportWindow.Headline>();
            if (chosenLaps.Count > 0)
            {
                var bestCompared = chosenLaps.MinBy(l => l.LapTimeSeconds!.Value);
                headlines.Add(new TextReportWindow.Headline("Best lap",
                    LapTimeFormatter.Format(bestCompared.LapTimeSeconds!.Value), null));
                // This optimal lap is built around the fastest chosen lap, not the target, so the
                // tile reads against the best time: best 92.481 s and optimal 91.950 s give
                // "0.531s".
                var bestOptimal = OptimalLapBuilder.Build(bestCompared, chosenLaps, track);
                if (bestOptimal != null)
                {
                    headlines.Add(new TextReportWindow.Headline("Still on the table",
                        $"{bestCompared.LapTimeSeconds!.Value - bestOptimal.Seconds:0.000}s",
                        (System.Windows.Media.Brush)FindResource("OptimalBrush")));
                }
                headlines.Add(new TextReportWindow.Headline("Laps compared",
                    $"{chosenLaps.Count}", null));
            }
            // The one thing to do between sessions - pulled out so it reads as the takeaway.
            CoachReport coachReport = CoachReport.Parse(saved.ReportText);
            // The drill depends only on the report text, so this tile can appear even when the
            // report's session is not loaded; a null headline adds nothing.
            string drillHeadline = Drills.Headline(coachReport.DrillLine);
            if (drillHeadline != null)
            {
                headlines.Add(new TextReportWindow.Headline("Drill for next time", drillHeadline,
                    (System.Windows.Media.Brush)FindResource("AccentBrush")));
            }

            // At most four of the report's questions are passed on.
            window.SetReport(document, sections, headlines,
                coachReport.Questions.Take(4).ToList());
        }

        // Shows a saved report, plus a status line about how fresh it is.
        private void ShowSavedReport(TextReportWindow window, SavedReport saved, bool generatedJustNow)
        {
            // No pending text is given here, so only the saved conversation is shown.
            RenderReport(window, saved);
            var chosen = VisibleSessionLaps().Where(l => l.LapTimeSeconds.HasValue).Select(l => l.LapNumber).ToList();
            // SequenceEqual is order-sensitive and VisibleSessionLaps is sorted by lap number;
            // saved laps 3, 5 against ticked 3, 5, 7 is stale, and having no target at all also
            // counts as changed.
            bool stale = !chosen.SequenceEqual(saved.LapNumbers) ||
                         TargetSessionLap()?.LapNumber != saved.TargetLapNumber;
            string when = generatedJustNow
                ? "just now"
                : saved.GeneratedAtUtc.ToLocalTime().ToString("d MMM HH:mm");
            string status = $"Generated {when} from laps " +
                            string.Join(", ", saved.LapNumbers.Select(LapLabels.Format));
            // A report generated just now is never flagged, even if the comparison above differs.
            if (stale && !generatedJustNow)
            {
                status += "  -  selected laps have changed, press Regenerate to update";
            }
            window.SetStatus(status);
            // Runs on every display, so the --report-out file holds the last report shown.
            WriteReportOutFile(saved.ReportText);

            // --open-printable: spot-check the printable page against a real session
            // without clicking through the UI.
            if (Environment.GetCommandLineArgs().Contains("--open-printable"))
            {
                OpenPrintableReport();
            }
        }

        // The printable page of the current report: the same chosen laps, corners,
        // channels and target as the on-screen view, laid out by its own builder.
        private void OpenPrintableReport()
        {
            LapTrace target = TargetSessionLap();
            // The report is read from the store for this session; with no session file name
            // nothing is loaded, and a null result is treated as no report.
            SavedReport saved = _sessionFileName == null
                ? null : ReportStore.Load(_sessionFileName);
            if (_loadedSession == null || target == null || saved == null)
            {
                AppDialog.Show(this, "Printable report", "Generate a driver report first - the printable page is built from it.");
                return;
            }
            // The builder delegate captures these locals rather than the fields, so it keeps this
            // session and selection even if they change before it runs.
            var session = _loadedSession;
            // These are the currently ticked timed laps, not the lap list stored with the report.
            var laps = VisibleSessionLaps().Where(l => l.LapTimeSeconds.HasValue).ToList();
            var corners = TrackSegments.SegmentsFor(_loadedSession?.Stats.TrackName, target);
            // Channels whose sample type is irChar are left out, the same filter OpenSegmentDetail
            // applies.
            var channels = ChannelToggles
                .Where(c => c.Info.SampleType != IrSdkVariableType.irChar)
                .Select(c => c.Info).ToList();
            // The window receives a builder delegate instead of a finished document, so the layout
            // is built whenever the window invokes it.
            var window = new PrintableReportWindow(() => Analysis.PrintableReportBuilder.Build(
                session, target, corners, laps, channels, saved.ReportText, saved.GeneratedAtUtc.ToLocalTime(), saved.Conversation));
            window.Owner = this;
            window.Show();
        }

        // --report-out <path> writes the report text out so a scripted test can
        // verify content, not just window state.
        private static void WriteReportOutFile(string text)
        {
            string[] args = Environment.GetCommandLineArgs();
            // Only the first occurrence of the flag counts; if it is the last argument nothing is
            // written, and an existing file at the path is overwritten.
            int index = Array.IndexOf(args, "--report-out");
            if (index >= 0 && index + 1 < args.Length)
            {
                File.WriteAllText(args[index + 1], text);
            }
        }

        private void OnSetupClick(object sender, RoutedEventArgs e)
        {
            LapTrace lap = TargetSessionLap();
            // Without a loaded session or a target lap the click does nothing and shows no
            // message.
            if (_loadedSession == null || lap == null)
            {
                return;
            }
            var segments = TrackSegments.SegmentsFor(_loadedSession.Stats.TrackName, lap);
            // The setup window gets the full file path, whereas the corner detail window gets only
            // the file name.
            var window = new SetupWindow(_loadedSession, segments, _sessionFilePath);
            window.Owner = this;
            window.Show();
        }

        // The damper histograms, built from the laps the Laps list has ticked for
        // driving (comparison laps excluded).
        private void OnDampersClick(object sender, RoutedEventArgs e)
        {
            if (_loadedSession == null)
            {
                return;
            }
            // Untimed and comparison laps are dropped, so ticking only comparison laps leads to
            // the message below.
            var laps = VisibleSessionLaps().Where(l => l.LapTimeSeconds.HasValue && !LapLabels.IsComparison(l.LapNumber)).ToList();
            if (laps.Count == 0)
            {
                AppDialog.Show(this, "Dampers", "Tick at least one timed lap under Laps - the histograms are built from the laps shown.");
                return;
            }
            var histograms = DamperHistogram.Build(laps);
            // A null result from the builder is read as the laps carrying no damper data.
            if (histograms == null)
            {
                AppDialog.Show(this, "Dampers", "These laps carry no damper data.");
                return;
            }
            // A window of its own, beside the telemetry window.
            var window = new DamperWindow(_loadedSession, laps, histograms);
            window.Owner = this;
            window.Show();
        }

        // The map side panel's segment list: the clicked corner gets its detail window.
        private void OnMapSegmentButtonClick(object sender, RoutedEventArgs e)
        {
            // Clicks from anything other than a button bound to a SegmentEntry are ignored.
            if ((sender as Button)?.DataContext is SegmentEntry entry)
            {
                OpenSegmentDetail(entry.Number);
            }
        }

        // Opens one corner's detail window, from the map's corner list or a report
        // link. Only in session review with a target lap.
        private void OpenSegmentDetail(int segmentNumber)
        {
            LapTrace target = TargetSessionLap();
            if (_viewMode != ViewMode.SessionReview || target == null)
            {
                return;
            }
            // Corners are recomputed from the current target lap, so a number not in that list
            // opens nothing.
            var segment = TrackSegments.SegmentsFor(_loadedSession?.Stats.TrackName, target)
                .FirstOrDefault(s => s.Number == segmentNumber);
            if (segment == null)
            {
                return;
            }
            // Unlike the damper view, comparison laps stay in, as long as they are timed.
            var laps = VisibleSessionLaps().Where(l => l.LapTimeSeconds.HasValue).ToList();
            var channels = ChannelToggles
                .Where(c => c.Info.SampleType != IrSdkVariableType.irChar)
                .Select(c => c.Info).ToList();
            var window = new SegmentDetailWindow(segment, target, laps, channels, _sessionFileName, null);
            window.Owner = this;
            window.Show();
        }

        // ── Session review helpers ──────────────────────────────────────────

        // The session laps the Laps list has ticked for driving.
        private List<LapTrace> VisibleSessionLaps()
        {
            // Sorting by lap number gives callers a stable order, which the sequence comparison in
            // ShowSavedReport relies on.
            return SessionLaps.Where(l => l.IsVisible).Select(l => l.Lap).OrderBy(l => l.LapNumber).ToList();
        }

        // The lap the channels and map focus on: the Laps list's gold one.
        private LapTrace TargetSessionLap()
        {
            // The first target-flagged row wins; with none the result is null.
            return SessionLaps.FirstOrDefault(l => l.IsTarget)?.Lap;
        }

        // The Laps list is the single source of what the charts overlay, so a
        // change just redraws.
        private void RefreshSessionView()
        {
            // While _holdRefresh is set nothing is recomputed, so a later call is needed to bring
            // the view up to date.
            if (_holdRefresh)
            {
                return;
            }

            var visible = VisibleSessionLaps();
            LapTrace target = TargetSessionLap();
            // The fastest among ticked timed laps, comparison laps included; null when none is
            // timed.
            LapTrace bestLap = visible.Where(l => l.LapTimeSeconds.HasValue).MinBy(l => l.LapTimeSeconds!.Value);
            OptimalLapResult optimal = target == null ? null
                : OptimalLapBuilder.Build(target, visible, _loadedSession?.Stats.TrackName);
            // Cached so the show-optimal tick can redraw without rebuilding the optimal lap.
            _optimal = optimal;
            foreach (var row in VisibleRows)
            {
                ApplySessionStyling(row, visible, target, bestLap, optimal);
            }
            DeltaRow.ShowSessionDeltas(visible, target, NoteColourFor);
            // The map falls back from the target to the fastest lap to the first ticked lap, and
            // is cleared when nothing is ticked.
            UpdateSessionMap(target ?? bestLap ?? visible.FirstOrDefault());

            TileOptimal.Text = optimal == null ? "--" : LapTimeFormatter.Format(optimal.Seconds);
            // Each comparison adds its label after " vs ", so two comparisons give one " vs "
            // followed by two comma-separated labels.
            string vs = _comparisons.Count == 0 ? ""
                : "   vs   " + string.Join(",  ", _comparisons.Select(c => c.Label));
            ReferenceStatus.Text = target == null
                ? "No target lap selected" + vs
                : "Target: " + DescribeLap(target) + vs;
        }

        // Overlays applied to every chart row: the fastest lap in green, comparison
        // laps in their own colours, the optimal lap when ticked, and the target as
        // the reference unless it is the fastest lap.
        private void ApplySessionStyling(ChannelChartRow row, IReadOnlyList<LapTrace> visible, LapTrace target, LapTrace bestLap, OptimalLapResult optimal)
        {
            // Three laps or fewer draw bolder: a plain lap gets alpha 220 and width 2.2 instead of
            // 80 and 1.6, and a comparison lap alpha 240 instead of 170.
            bool few = visible.Count <= 3;
            // No lap is being driven in review, so the row's current-lap trace is cleared.
            row.RefreshCurrentLap(-1, Array.Empty<LapSample>());
            // Show the chosen laps only.
            row.RebuildHistory(
                visible,
                lap =>
                {
                    if (!LapLabels.IsComparison(lap.LapNumber))
                    {
                        // Only the fastest ticked lap gets the green trace, whatever the row's own
                        // channel colour.
                        return lap.LapNumber == bestLap?.LapNumber
                            ? new ChannelChartRow.HistoryStyle(BestLapGreen, 2.4f)
                            : new ChannelChartRow.HistoryStyle(row.Info.Color.WithAlpha(few ? (byte)220 : (byte)80), few ? 2.2f : 1.6f);
                    }
                    // Comparison laps read in their own strong colours.
                    SKColor color = ComparisonColor(lap.LapNumber);
                    // A comparison lap that is also the fastest keeps its own colour but is drawn
                    // widest, at 2.6.
                    return new ChannelChartRow.HistoryStyle(
                        color.WithAlpha(few ? (byte)240 : (byte)170),
                        lap.LapNumber == bestLap?.LapNumber ? 2.6f : (few ? 2.2f : 1.8f));
                });
            // The optimal trace shows only while the tick is set, and a null result clears it.
            row.SetOptimalLap(ShowOptimalCheck.IsChecked == true ? optimal?.Trace : null);
            // When the target is itself the fastest it is already drawn green, so no separate
            // reference line is set.
            row.SetReferenceLap(target != null && target.LapNumber != bestLap?.LapNumber ? target : null);
        }

        // Tick: the optimal lap on or off across the charts.
        private void OnShowOptimalChanged(object sender, RoutedEventArgs e)
        {
            if (_viewMode != ViewMode.SessionReview)
            {
                return;
            }
            // Uses the optimal lap cached by the last refresh; if none was built, the trace is
            // cleared whether ticked or not.
            LapTrace optimal = ShowOptimalCheck.IsChecked == true ? _optimal?.Trace : null;
            foreach (var row in VisibleRows)
            {
                row.SetOptimalLap(optimal);
            }
        }

        // Each comparison lap keeps its own colour across the channel history, via
        // its comparison slot; an unknown number falls back to one fixed colour.
        private SKColor ComparisonColor(int lapNumber)
        {
            // The lap number maps to a comparison slot, and the slot maps to the colour of the
            // comparison in _comparisons holding it.
            int slot = LapLabels.ComparisonSlot(lapNumber);
            return _comparisons.FirstOrDefault(c => c.Slot == slot)?.Color ?? ComparisonBlue;
        }

        // The map and the corner list: the target lap's own line and segments.
        private void UpdateSessionMap(LapTrace lap)
        {
            // A null lap empties both the corner list and the map.
            if (lap == null)
            {
                SegmentEntries.Clear();
                MainTrackMap.SetLap(Array.Empty<LapSample>(), Array.Empty<CornerSegment>(), true);
                return;
            }
            var segments = TrackSegments.SegmentsFor(_loadedSession?.Stats.TrackName, lap);
            SegmentEntries.Clear();
            foreach (var s in segments)
            {
                SegmentEntries.Add(SegmentEntry.For(s.Number));
            }
            MainTrackMap.SetLap(lap.Samples, segments, true);
        }

        // Pointer moves over a chart: an active drag follows the chart it started on
        // and ends once the button is up; otherwise the cursor tracks the pointer
        // while it is within the lap.
        private void OnChartPointerMoved(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_viewMode != ViewMode.SessionReview)
            {
                return;
            }
            if (_dragChart != null)
            {
                // The drag keeps measuring against the chart it started on, even for events from
                // another chart; a move seen with the button up is what ends it.
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    UpdateDrag(PctAt(_dragChart, e.GetPosition(_dragChart).X));
                }
                else
                {
                    EndDrag();
                }
                return;
            }
            var chart = (CartesianChart)sender;
            float? pct = PctAt(chart, e.GetPosition(chart).X);
            // A null result or a position outside the lap, such as 1.04 or -0.1, clears the cursor
            // instead of clamping it.
            SetGlobalCursor(pct is >= 0f and <= 1f ? pct : null);
        }

        private void OnChartPointerLeft(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Clears the cursor in any view mode.
            SetGlobalCursor(null);
        }

        // The cursor line overlay registers itself with its chart once it is in the
        // visual tree.
        private void OnCursorOverlayLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var line = (System.Windows.Shapes.Rectangle)sender;
            // The overlay must sit in a Grid whose first child is the chart; the duplicate check
            // stops a repeated Loaded event registering the same rectangle twice.
            if (line.Parent is System.Windows.Controls.Grid grid
                && grid.Children.Count > 0
                && grid.Children[0] is CartesianChart chart
                && !_cursorOverlays.Any(o => o.Item2 == line))
            {
                _cursorOverlays.Add((chart, line));
            }
        }

        private void OnCursorOverlayUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var line = (System.Windows.Shapes.Rectangle)sender;
            // Dropping the pairing here lets a later Loaded register the rectangle again.
            _cursorOverlays.RemoveAll(o => o.Item2 == line);
        }

        // WM_ENTERSIZEMOVE / WM_EXITSIZEMOVE bracket the resize itself (and only it -
        // it does not fire for a plain maximise), so the charts are hidden for just
        // that bracket.
        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists only from this point on, so the hook can be attached no
            // earlier.
            if (PresentationSource.FromVisual(this) is HwndSource source)
            {
                source.AddHook(ResizeHook);
            }
        }

        private nint ResizeHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            switch (msg)
            {
                case 0x0231: // WM_ENTERSIZEMOVE: the border drag begins
                    SuspendCharts(true);
                    break;
                case 0x0232: // WM_EXITSIZEMOVE: the drag has ended, pointer or keyboard
                    SuspendCharts(false);
                    break;
            }
            // handled stays false and zero is returned, so both messages still get their normal
            // processing.
            return IntPtr.Zero;
        }

        private void SuspendCharts(bool suspend)
        {
            // A repeated call with the same state is ignored, so visibility changes only on a real
            // switch.
            if (_resizing == suspend)
            {
                return;
            }
            _resizing = suspend;
            // Collapsed rather than Hidden, so the chart hosts take no part in layout while the
            // border is dragged.
            var state = suspend ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            DeltaChartHost.Visibility = state;
            ChannelChartHost.Visibility = state;
        }

        // The selection band registers itself with its chart once it is in the
        // visual tree.
        private void OnSelectionBandLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var band = (System.Windows.Shapes.Rectangle)sender;
            // Same registration rule as the cursor overlay: inside a Grid whose first child is the
            // chart, and registered once.
            if (band.Parent is System.Windows.Controls.Grid grid
                && grid.Children.Count > 0
                && grid.Children[0] is CartesianChart chart
                && !_bandOverlays.Any(o => o.Item2 == band))
            {
                _bandOverlays.Add((chart, band));
            }
        }

        private void OnSelectionBandUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var band = (System.Windows.Shapes.Rectangle)sender;
            // Unregisters the band so a later Loaded can add it back.
            _bandOverlays.RemoveAll(o => o.Item2 == band);
        }
    }
}
