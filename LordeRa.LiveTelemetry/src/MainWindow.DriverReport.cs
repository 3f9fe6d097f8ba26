/*
 * Writes a driver report for the run open in the main window, and loads the home screen's day
 * list. GenerateClaudeReportAsync checks the run, a busy flag and the access code. It then gathers
 * the laps up to the chosen one, the history, the earlier drill's result and the setup findings
 * into one summary, streams the server's text into the report window, and saves the report and any
 * drill the text asks for. _reportBusy is the shared state that keeps one report in flight at a
 * time. LoadHomeAsync picks an arena if none is set, then fills the day picker from a background
 * load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;

namespace LordeRa.LiveTelemetry
{
    public partial class MainWindow : Window
    {
        private async Task GenerateClaudeReportAsync(TextReportWindow window, string reportFile)
        {
            // A report belongs to the run that is open in the main window; anything else is refused before any work
            // is done.
            if (!string.Equals(_sessionFileName, reportFile, StringComparison.OrdinalIgnoreCase))
            {
                window.SetStatus($"This report is for {reportFile} - open that run in the main window to write it again.");
                return;
            }

            // No await lies between this check and the flag being set below, so on the UI thread
            // two clicks cannot both get past it.
            if (_reportBusy)
            {
                window.SetStatus("Another report is still being written - try again once it has finished.");
                return;
            }

            // The run and lap are copied into locals before any await, so opening another run
            // while the report is written does not change what it is built from.
            LapTrace? targetLap = TargetSessionLap();
            LoadedSession? targetSession = _loadedSession;

            if (targetSession is null || targetLap is null)
            {
                window.SetStatus("Pick a lap to look at in the main window first.");
                return;
            }

            // The prose is written on the server, so all this machine needs is an access code.
            if (!ClaudeReportService.IsConfigured)
            {
                window.SetBody("No access code on this machine yet.\n\nThe driver report reads this session and writes back in plain language - where the time went, what to work on, and a drill for next time. It is written for you on the LordeRa server, so all this machine needs is your access code.\n\nPress \"Report access...\" at the top of this window and paste it in.\n\nEverything else in the app - the charts, the track map, Progress and Setup - works without one.");
                return;
            }

            _reportBusy = true;
            window.SetBody("Reading your session and working out where the time went...\n\nA report takes about a minute to write. It appears here a line at a time as the coach writes it, so you can start reading before it has finished.");
            window.BeginBusy("Sending your session to the coach");

            try
            {
                // Only laps up to and including the chosen one are used: with lap 7 picked, the
                // visible laps 1 to 7 are summarised and later laps are left out.
                var laps = VisibleSessionLaps()
                    .Where(l => l.LapNumber <= targetLap.LapNumber)
                    .ToList();

                string sessionFile = _sessionFilePath;
                LoadedSession? comparison = _comparisonSession;
                string comparisonHeading = _comparisonFileName + _comparisonNote;

                window.SetBusyMessage("Looking back at your other sessions here");
                IReadOnlyList<SessionSummary> history = await ProgressHistory.ForSessionAsync(
                    targetSession,
                    sessionFile,
                    new Progress<string>(window.SetBusyMessage));

                // Now on this machine too, so the trend holds on the next launch.
                ProgressHistory.Remember(targetSession, sessionFile);

                // What the driver has been asked to do about this track, measured against this session's own trace rather
                // than whatever it already says about itself. The report has to meet the driver where they left off.
                string trackKey = TrackSegments.KeyFor(targetSession.Stats.TrackName, targetSession.Stats.CarName);
                IReadOnlyList<CornerSegment> reportCorners = TrackSegments.SegmentsFor(targetSession.Stats.TrackName, targetLap);
                double? reportLapMetres = TrackGeometry.LapLengthMetres(targetLap.Samples);

                // The drill saved earlier under this track and car key is scored on these laps;
                // with none saved, drill stays null.
                Drill? writtenFor = Drills.Load(trackKey);
                DrillResult? drill = writtenFor is null ? null : Drills.Evaluate(writtenFor, laps, reportCorners);

                IReadOnlyList<SetupFinding> setupFindings = SetupDiagnostics.Build(
                    targetSession.Setup,
                    CarSetupValues.Parse(targetSession.CarSetupYaml),
                    reportCorners);

                // Everything the server is told about the session comes from this one summary
                // string.
                string summary = SessionReportBuilder.BuildSummary(
                    targetSession,
                    targetLap,
                    laps,
                    comparison,
                    comparisonHeading,
                    history,
                    drill,
                    reportLapMetres,
                    setupFindings);

                // The writing itself. Shown as it arrives but saved as one finished document.
                var streamed = new StringBuilder();
                // MinValue makes the first chunk render at once; after that the body is repainted
                // at most once every quarter second.
                DateTime lastRender = DateTime.MinValue;
                // A Progress created on the UI thread posts its callbacks back to that thread, so
                // streamed, lastRender and the window are only touched there.
                var progress = new Progress<ReportProgress>(p =>
                {
                    // Layout is a pass over everything rendered so far, not over what just arrived, so repainting per
                    // small chunk grows quadratically however small the chunks are; throttling keeps it proportional
                    // to the time.
                    if (p.Status is not null)
                    {
                        // A status update is shown on its own and adds nothing to the streamed
                        // text.
                        window.SetStatus(p.Status);
                        return;
                    }

                    streamed.Append(p.TextDelta);

                    if ((DateTime.UtcNow - lastRender).TotalSeconds >= 0.25)
                    {
                        lastRender = DateTime.UtcNow;
                        window.SetBody(streamed.ToString());
                    }
                });

                // Text that arrives in the last quarter second may not have been repainted yet;
                // the finished body is passed to the window through ShowSavedReport below.
                string body = await ClaudeReportService.GenerateAsync(summary, progress);

                // Kept alongside the others, so an older report is still there to read.
                var saved = new SavedReport(
                    reportFile,
                    DateTime.UtcNow,
                    targetLap.LapNumber,
                    [.. laps.Select(l => l.LapNumber)],
                    body, null, null, null);

                // The report is saved before the drill is parsed, so a failure in parsing still
                // leaves the report on disk.
                ReportStore.Save(saved);
                if (Drills.Parse(body, reportCorners, reportLapMetres, reportFile) is { } askedFor)
                {
                    // The baseline is measured on the laps the report was written from.
                    var baseline = Drills.Evaluate(askedFor, laps, reportCorners);
                    // The record copy keeps the new drill and adds how many of these laps already
                    // met it.
                    var frozen = askedFor with { BaselineMet = baseline.LapsMet, BaselineTotal = baseline.LapsTotal };

                    // Reached, if most of what was looked at managed it - one late apex on a long complex is not a lost
                    // drill, so this is a majority rather than every lap.
                    frozen = frozen with { Achieved = drill is not null && drill.LapsTotal > 0
                        && drill.LapsMet * 2 >= drill.LapsTotal };
                    // Worked numbers: 3 of 5 laps met gives 6 >= 5, so reached; 2 of 5 gives 4 >=
                    // 5, so not; no drill or zero laps leaves it false.
                    Drills.Save(trackKey, frozen);
                }
                ShowSavedReport(window, saved, true);
            }
            catch (Exception ex)
            {
                // Any failure in gathering, writing or saving lands here; the message replaces the
                // streamed text and the full exception is written out.
                window.SetBody($"Report generation failed:\n\n{ex.Message}");
                window.SetStatus("");
                WriteReportOutFile($"ERROR: {ex}");
            }
            finally
            {
                // This runs on success and on failure, so a failed report does not block the next
                // one; the early returns above never set the flag.
                window.EndBusy();
                _reportBusy = false;
            }
        }

        private async Task LoadHomeAsync()
        {
            // Settings are loaded once and captured by both background loads.
            AppSettings settings = AppSettings.Load();

            try
            {
                // With no arena chosen yet, the one of the latest day is taken.
                if (!_arena.HasValue)
                {
                    // This first load, with no arena, only finds the latest day; with no sessions
                    // at all the arena falls back to Sim.
                    HomeSummary first = await Task.Run(() => HomeSummaryBuilder.Build(settings.LastSeenUtc));
                    ApplyArena(first.Latest?.Kind.Arena ?? Arena.Simulator, false);
                }

                // Copied to a local so the pool thread gets the value as it is now rather than
                // reading the field.
                Arena? arena = _arena;
                HomeSummary summary = await Task.Run(() => HomeSummaryBuilder.Build(settings.LastSeenUtc, null, arena));

                _homeLatest = summary.Latest;
                // A null day list becomes empty, so FillDayPicker always gets a collection.
                _days = summary.Days ?? Array.Empty<HomeDay>();
                FillDayPicker();

                // The time is stamped and saved only after a successful load; a failure in either
                // load leaves it, _homeLatest and _days as they were.
                settings.LastSeenUtc = DateTime.UtcNow;
                settings.Save();
            }
            catch (Exception)
            {
            }
        }

        private enum ShellView
        {
            Sessions,
            Session,
            Charts,
            Day,
            SetupBook,
            Progress,
            Reports
        }

        private enum ReferenceMode
        {
            None,
            SessionBest
        }
    }
}
