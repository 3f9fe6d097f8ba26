/*
 * Handles session review inside the main window: leaving review for live reading, saving and
 * loading target laps, segment analysis, trackside notes, the logger channel summary, and the
 * driver report with its coach chat. Most handlers read the same shared state (_loadedSession,
 * _sessionFileName, SessionLaps and the comparison fields) and return early when it is missing.
 * EnterLiveMode clears that state, which quietly disables the others. The report window pins the
 * session file it opened on, and every later regenerate or chat call from it checks against or
 * writes to that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Charting;
using LordeRa.LiveTelemetry.Dialogs;

namespace LordeRa.LiveTelemetry;

/// <summary>
/// Session review: laps, reports, and the notes you write beside them.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Go back to reading the car live, and hide what only session review uses.
    /// </summary>
    private void EnterLiveMode()
    {
        // Returns without changing anything when already live or when live reading is not enabled,
        // so the reviewed session stays on screen.
        if (_viewMode == ViewMode.Live || !_liveEnabled)
        {
            return;
        }

        _viewMode = ViewMode.Live;
        // Many handlers below return early when these are null, so clearing them here is what
        // stops review actions from running in live mode.
        _sessionFileName = null;
        _loadedSession = null;
        SessionLaps.Clear();

        Sidebar.Visibility = Visibility.Collapsed;
        TilesPanel.Visibility = Visibility.Collapsed;
        MapPanel.Visibility = Visibility.Collapsed;
        SetGlobalCursor(null);
        TileOptimal.Text = "--";
        // Comparison state goes too, so EditTracksideNotes will not offer a session B left over
        // from review.
        _comparisons.Clear();
        _comparisonSession = null;
        _comparisonFileName = null;
        _comparisonFilePath = null;
        _comparisonNote = null;

        // Review's icons only work against a played-back run - turn them off now rather than
        // leaving buttons on screen that go nowhere once you are reading your own car.
        NotesButton.Visibility = Visibility.Collapsed;
        CornersButton.Visibility = Visibility.Collapsed;
        SetupButton.Visibility = Visibility.Collapsed;
        DampersButton.Visibility = Visibility.Collapsed;
        LoggerButton.Visibility = Visibility.Collapsed;
        ReportButton.Visibility = Visibility.Collapsed;
        BackToLiveButton.Content = "Use session best";

        // Runs after _viewMode has been set to Live, so the rebuild works from the new mode.
        RebuildRowsForCurrentMode();
        RefreshVisibleRows();
    }

    private void OnSaveTargetClick(object sender, RoutedEventArgs e)
    {
        var chosen = TargetSessionLap();
        // Both a loaded session and a chosen target lap are needed, because the optimal lap and
        // the saved file are built from them.
        if (_loadedSession is null || chosen is null)
        {
            return;
        }

        // Where an optimal lap can be built from the laps on screen, ask whether to keep
        // that or the single lap actually driven.
        var optimal = OptimalLapBuilder.Build(chosen, VisibleSessionLaps(), _loadedSession.Stats.TrackName);
        LapTrace toSave;
        string kind;
        // A null optimal lap means none could be built from the visible laps, so the driven lap is
        // saved without asking.
        if (optimal is null)
        {
            toSave = chosen;
            kind = "lap";
        }
        else
        {
            // The time suffix is left out when the chosen lap has no recorded time.
            string timed = chosen.LapTimeSeconds is { } seconds ? " (" + LapTimeFormatter.Format(seconds) + ")" : "";
            var choice = AppDialog.Ask(this, "Which lap do you want to save?",
                $"The optimal lap ({LapTimeFormatter.Format(optimal.Seconds)}) is your best bits from every " +
                $"lap on screen stitched together - a lap you have already proved you can do.\n\n" +
                $"Lap {chosen.LapNumber}{timed} is the single lap you actually drove.",
                "Optimal lap", $"Lap {chosen.LapNumber}", "Cancel");
            // Cancel stops before the save dialog ever appears.
            if (choice == AppDialogResult.Cancel)
            {
                return;
            }

            (toSave, kind) = choice == AppDialogResult.Primary ? (optimal.Trace, "optimal") : (chosen, "lap");
        }

        // A track of "Spa Francorchamps" becomes "spa-francorchamps", giving
        // "spa-francorchamps-optimal-" plus today's date as yyyy-MM-dd. Only spaces are replaced,
        // and a null track name falls back to "track".
        var track = (_loadedSession.Stats.TrackName ?? "track").Replace(' ', '-').ToLowerInvariant();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save target lap",
            InitialDirectory = TargetLapStore.DefaultDirectory,
            FileName = $"{track}-{kind}-{DateTime.Now:yyyy-MM-dd}.json",
            Filter = "LordeRa target lap (*.json)|*.json",
        };

        // ShowDialog returns bool?, so both a cancel and a null result end here with nothing
        // written.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        TargetLapStore.Save(dialog.FileName, TargetLapStore.FromLap(toSave, kind, _loadedSession));
        // The status line is only updated after Save has returned.
        ReferenceStatus.Text = "Saved target: " + Path.GetFileName(dialog.FileName);
    }

    /// <summary>
    /// Pick a saved target lap and add it to the session's laps, to compare against.
    /// </summary>
    private void OnLoadTargetClick(object sender, RoutedEventArgs e)
    {
        // Only allowed in session review, because the loaded lap joins SessionLaps next to the
        // reviewed session's own laps.
        if (_viewMode != ViewMode.SessionReview)
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Load target lap",
            InitialDirectory = TargetLapStore.DefaultDirectory,
            Filter = "LordeRa target lap (*.json)|*.json|All files (*.*)|*.*",
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The picker path asks about a track mismatch; callers that pass false skip that question.
        LoadTargetFromFile(dialog.FileName, confirmTrackMismatch: true);
    }

    /// <summary>
    /// Load a target lap that does not have to have come through the picker.
    /// </summary>
    private void LoadTargetFromFile(string path, bool confirmTrackMismatch)
    {
        SavedTargetLap saved;
        try
        {
            // Any read or parse exception is shown in the status line instead of propagating. A
            // null result means the file held no usable lap.
            saved = TargetLapStore.Load(path);
        }
        catch (Exception ex)
        {
            ReferenceStatus.Text = "Target load failed: " + ex.Message;
            return;
        }

        if (saved is null)
        {
            ReferenceStatus.Text = "Target load failed: file has no usable lap";
            return;
        }

        // Comparing two tracks corner by corner is not comparing two drives, it is
        // comparing what the track does.
        if (confirmTrackMismatch && saved.TrackName is not null &&
            _loadedSession?.Stats.TrackName is { } current &&
            !string.Equals(saved.TrackName, current, StringComparison.OrdinalIgnoreCase) &&
            !AppDialog.Confirm(this, "Different track",
                $"This target lap was saved at {saved.TrackName}, but the session you " +
                $"have open is at {current}. Comparing two different tracks corner by " +
                $"corner doesn't tell you anything useful.\n\nLoad it anyway?",
                "Load it anyway", "Cancel"))
        {
            return;
        }

        // Out of the way of the session's own lap numbers.
        int number = SessionLaps.Any(l => l.Lap.LapNumber == saved.LapNumber) ? 1000 + saved.LapNumber : saved.LapNumber;
        // Marked complete so that the IsComplete filters used by corner analysis and the chat
        // include it.
        var lap = new LapTrace(number) { IsComplete = true, LapTimeSeconds = saved.LapTimeSeconds };
        lap.Samples.AddRange(saved.Samples);
        string taken = saved.SavedAtUtc.ToLocalTime().ToString("d MMM");
        // The description starts with "* ", then the kind, the lap time when there is one, and the
        // save day with a short month name and no year.
        string description = saved.LapTimeSeconds is { } time ? $"* {saved.Kind} {LapTimeFormatter.Format(time)} ({taken})" : $"* {saved.Kind} ({taken})";
        var entry = new LapSelectionEntry(lap, description);
        // Both handlers are attached before IsVisible is set below, so the refresh is already
        // wired when the entry is ticked on.
        entry.VisibilityChanged += (_, _) => RefreshSessionView();
        // It can be picked as the target the same as the session's own laps.
        entry.TargetChanged += OnSessionLapTargetChanged;
        // Index 0 places the target above the session's own laps.
        SessionLaps.Insert(0, entry);
        // A target lap is almost always the reason someone has loaded it: tick it on.
        entry.IsVisible = true;
    }

    private void OnCornerAnalysisClick(object sender, RoutedEventArgs e)
    {
        var lap = TargetSessionLap();
        if (lap is null)
        {
            return;
        }

        // The table only uses complete visible laps, while the window itself is given every
        // visible lap.
        List<LapTrace> comparisons = VisibleSessionLaps().Where(l => l.IsComplete).ToList();
        var lines = CornerAnalysisBuilder.BuildTableLines(lap, comparisons, _loadedSession?.Stats.TrackName);
        var segments = TrackSegments.SegmentsFor(_loadedSession?.Stats.TrackName, lap);
        var window = new CornerAnalysisWindow("Segment analysis - " + _sessionFileName, lap, segments, lines, VisibleSessionLaps(),
            ChannelToggles.Where(c => c.IsAvailable).Select(c => c.Info).ToList(),
            _sessionFileName) { Owner = this };
        window.Show();

        // `--open-segment <n>` opens the window straight at segment n. Handy for checking
        // the view without opening it by hand.
        var arguments = Environment.GetCommandLineArgs();
        int at = Array.IndexOf(arguments, "--open-segment");
        // The flag must be followed by an integer; a missing or non-numeric value is ignored. The
        // window is already showing when the segment is opened.
        if (at >= 0 && at + 1 < arguments.Length && int.TryParse(arguments[at + 1], out int segmentNumber))
        {
            window.OpenSegment(segmentNumber);
        }
    }

    private bool EditTracksideNotes(Window owner)
    {
        // Returns false when there is nothing to annotate. Otherwise it passes on the dialog's
        // result, which the report's notes action uses to decide whether to offer a rewrite.
        if (_loadedSession is null || _sessionFileName is null)
        {
            return false;
        }

        // In the comparison view either run can be the one the notes belong to - and when
        // the other run is another driver's, the dialog says so.
        if (_comparisonSession is { } other && _comparisonFileName is { } otherFile)
        {
            var which = AppDialog.Ask(owner, "Notes for which session?",
                $"A: {_sessionFileName}\n" +
                $"B: {otherFile}",
                primaryLabel: "Session A", secondaryLabel: "Session B");
            if (which == AppDialogResult.Cancel)
            {
                return false;
            }

            if (which == AppDialogResult.Secondary)
            {
                // Counts as another driver only when both names are non-empty and still differ
                // after trimming, ignoring case. If either name is missing, no footnote is shown.
                bool belongsToAnotherDriver = other.Driver?.Length > 0 &&
                    _loadedSession.Driver?.Length > 0 &&
                    !string.Equals(other.Driver.Trim(), _loadedSession.Driver.Trim(), StringComparison.OrdinalIgnoreCase);

                // The start time comes from the comparison session when it has one, otherwise from
                // its file path, and otherwise stays null.
                return TracksideNotesDialog.Show(owner, otherFile, other, other.StartedAt ?? (_comparisonFilePath is not null ? SessionFiles.StartedAt(_comparisonFilePath) : null),
                    beforeReport: false,
                    lordeRaUnavailable: belongsToAnotherDriver
                        ? $"{other.Driver}'s session - LordeRa only has your own sessions, so write the changes here."
                        : null);
            }
        }

        // Session A is used both when it is chosen and when no comparison is loaded.
        return TracksideNotesDialog.Show(owner, _sessionFileName, _loadedSession, RecordedAt(_loadedSession));
    }

    private void OnNotesClick(object sender, RoutedEventArgs e)
    {
        EditTracksideNotes(this);
    }

    private void OnLoggerClick(object sender, RoutedEventArgs e)
    {
        var channels = _loadedSession?.LoggerChannels;
        // Nothing is shown when the session has no logger channels.
        if (channels is null || channels.Count <= 0)
        {
            return;
        }

        var status = new System.Text.StringBuilder();

        // The three lists split channels on Fitted, then Decoded. A channel that is not fitted
        // lands in notFitted whatever Decoded says.
        var read = channels.Where(c => c.Fitted && c.Decoded).ToList();
        var notReady = channels.Where(c => c.Fitted && !c.Decoded).ToList();
        var notFitted = channels.Where(c => !c.Fitted).ToList();

        status.AppendLine("Read by the app:");
        foreach (var channel in read)
        {
            // Any name containing "Temp", in any case, gets " C"; exactly "RPM" gets " rpm"; all
            // others get no unit. The "0.#" format shows 87.24 as 87.2 and 90 as 90.
            string units = channel.Name.Contains("Temp", StringComparison.OrdinalIgnoreCase)
                ? " C"
                : channel.Name == "RPM" ? " rpm" : "";
            status.AppendLine($"   {channel.Name}   {channel.Min:0.#} to {channel.Max:0.#}{units}");
        }

        if (notReady.Count > 0)
        {
            status.AppendLine();
            status.AppendLine("Recorded, but the app can't read them yet:");
            status.AppendLine("   " + string.Join(", ", notReady.Select(c => c.Name)));
        }

        if (notFitted.Count > 0)
        {
            status.AppendLine();
            status.AppendLine("Set up on the logger with nothing connected:");
            status.AppendLine("   " + string.Join(", ", notFitted.Select(c => c.Name)));
        }

        status.AppendLine();
        status.Append("Fitted a new sensor? Once a session recorded with it is checked, the app can read it too.");

        // The title names the driver, falling back to the session file name.
        AppDialog.Show(this, "What this logger recorded - " + (_loadedSession.Driver ?? _sessionFileName), status.ToString());
    }

    /// <summary>
    /// Same fallback as for session B: the session's own start time, then the time from the file
    /// path, then null.
    /// </summary>
    private DateTime? RecordedAt(LoadedSession session) => session.StartedAt ??
        (_sessionFilePath is not null ? SessionFiles.StartedAt(_sessionFilePath) : null);

    private async void OnDriverReportClick(object sender, RoutedEventArgs e)
    {
        var lap = TargetSessionLap();
        // The report is about the run in front of you.
        if (_loadedSession is null || lap is null || _sessionFileName is null)
        {
            return;
        }

        // The session whose report this window shows. The chart can change session
        // underneath an open report, and regenerating into the window that is open
        // must keep writing to that file, because its title still names it.
        string reportFile = _sessionFileName;

        var window = new TextReportWindow("Driver report", "Driver report - " + reportFile) { Owner = this };
        // Regenerate always targets reportFile, whatever session the main window shows by then.
        window.AddAction("Regenerate", async () => await GenerateClaudeReportAsync(window, reportFile));
        window.AddAction("Trackside notes...", async () =>
        {
            // The notes flow into the prompt, so a report that is already written has
            // nothing about them - offer to rewrite it when the user edits the notes.
            string? sessionFile = _sessionFileName;
            if (!string.Equals(sessionFile, reportFile, StringComparison.OrdinalIgnoreCase))
            {
                window.SetStatus("This report is for " + reportFile + " - open that run in the main window to edit its notes.");
                return;
            }

            if (sessionFile is not null && EditTracksideNotes(window) &&
                ReportStore.Load(sessionFile) is not null &&
                AppDialog.Confirm(window, "Rewrite the report?",
                    "The report was written before these notes. Write it again so the coach can take them into account?",
                    "Rewrite", "Not now"))
            {
                await GenerateClaudeReportAsync(window, reportFile);
            }
        });
        window.AddAction("Printable...", OpenPrintableReport);
        window.AddAction("Driver profile...", OpenDriverProfile);
        // Only added when no access code was configured at open time. After the key dialog, a
        // report is generated only if access now works and nothing was saved yet.
        if (!ClaudeReportService.IsConfigured)
        {
            window.AddAction("Report access...", async () =>
            {
                if (ApiKeyDialog.Show(this) && ClaudeReportService.IsConfigured &&
                    ReportStore.Load(reportFile) is null)
                {
                    await GenerateClaudeReportAsync(window, reportFile);
                }
            });
        }
        // Every chat message is bound to reportFile, so HandleReportChatAsync can refuse once the
        // main window has moved to another run.
        window.EnableChat(message => HandleReportChatAsync(window, reportFile, message));

        // Shown before generating so the window is already up while the report is awaited.
        window.Show();

        // A report that was generated once is shown as saved rather than written again.
        var saved = ReportStore.Load(_sessionFileName);
        // A saved report is displayed as it is, and the coach is not asked again.
        if (saved is not null)
        {
            ShowSavedReport(window, saved, generatedJustNow: false);
        }
        else
        {
            // Ask about the session's conditions before the report is written, so it can
            // take them into account.
            if (ClaudeReportService.IsConfigured)
            {
                TracksideNotesDialog.Show(window, _sessionFileName!, _loadedSession, RecordedAt(_loadedSession),
                    beforeReport: true);
            }

            await GenerateClaudeReportAsync(window, reportFile);
        }

        // A question passed as a command line argument is answered as though it had been typed.
        var cmdArgs = Environment.GetCommandLineArgs();
        // The text after --chat is sent only once the report has been shown or generated.
        int at = Array.IndexOf(cmdArgs, "--chat");
        if (at >= 0 && at + 1 < cmdArgs.Length)
        {
            await HandleReportChatAsync(window, reportFile, cmdArgs[at + 1]);
        }
    }

    private async System.Threading.Tasks.Task HandleReportChatAsync(TextReportWindow window, string reportFile, string message)
    {
        // The chat answers about the run it was opened on.
        if (!string.Equals(_sessionFileName, reportFile, StringComparison.OrdinalIgnoreCase))
        {
            window.SetStatus("This report is for " + reportFile + " - open that run in the main window to talk about it.");
            return;
        }

        var target = TargetSessionLap();
        var saved = ReportStore.Load(reportFile);
        // A saved report is required, because the conversation continues from its text and stored
        // history.
        if (_loadedSession is null || target is null || saved is null)
        {
            window.SetStatus("Generate a report first - then we can talk about it.");
            return;
        }

        if (!ClaudeReportService.IsConfigured)
        {
            window.SetStatus("No access code on this machine - the conversation needs one too.");
            return;
        }

        // The exchange is shown as soon as you send it, so the wait reads as an answer
        // on its way.
        string turn = "--- You ---\n" + message + "\n\n--- Coach ---\n";
        // The saved report is drawn with the pending turn under an empty Coach heading, before any
        // reply arrives.
        RenderReport(window, saved, turn);
        window.ScrollToEnd();
        window.BeginBusy("The coach is thinking about your question");

        try
        {
            var comparisons = VisibleSessionLaps().Where(l => l.IsComplete).ToList();
            var progressHistory = await ProgressHistory.ForSessionAsync(_loadedSession, _sessionFilePath);
            // The context is rebuilt for each message from the laps visible now. A null comparison
            // name or note concatenates as empty.
            string summary = SessionReportBuilder.BuildSummary(_loadedSession, target, comparisons,
                _comparisonSession, _comparisonFileName + _comparisonNote, progressHistory);
            // A report with no conversation yet starts from an empty list. Messages are only added
            // after a reply succeeds.
            var history = saved.Conversation ?? [];

            // The answer comes back in pieces, and each one is painted as it lands, so the
            // first words on screen arrive after a second or two rather than after all of it.
            var streamed = new System.Text.StringBuilder();
            var lastRender = DateTime.MinValue;
            // Progress<T> captures the UI thread's synchronization context when created, so these
            // callbacks can touch the window. A callback with no text is a status update, and text
            // is treated as a chunk to append.
            var progress = new Progress<ReportProgress>(p =>
            {
                if (p.Status is not null)
                {
                    window.BeginBusy(p.Status);
                    return;
                }

                streamed.Append(p.TextDelta);

                // One render per chunk piles up hundreds of full-document rebuilds by the
                // end of an answer, and each one is progressively slower. A tenth of a second
                // is as smooth as reading gets.
                if (DateTime.UtcNow - lastRender < TimeSpan.FromMilliseconds(100))
                {
                    return;
                }

                lastRender = DateTime.UtcNow;
                RenderReport(window, saved, turn + streamed);
                window.ScrollToEnd();
            });

            string answer = await ClaudeReportService.ContinueChatAsync(
                summary, saved.ReportText, history, message, progress);

            // Anything the coach marks as worth remembering becomes a line in the driver
            // profile, not just in this file's chat.
            foreach (System.Text.RegularExpressions.Match remembered in
                System.Text.RegularExpressions.Regex.Matches(answer, @"^REMEMBER:\s*(.+)$",
                    System.Text.RegularExpressions.RegexOptions.Multiline))
            {
                DriverProfile.Append(remembered.Groups[1].Value,
                    VehicleBook.KindFor(_loadedSession.Stats.CarName, _loadedSession.Source));
            }

            // History is only extended after a successful reply, so a failed exchange never
            // reaches the stored report.
            history.Add(new ChatMessage("user", message));
            history.Add(new ChatMessage("assistant", answer));

            // The with expression builds a new record carrying the conversation; it is saved and
            // then redrawn with no pending turn.
            var updated = saved with { Conversation = history };
            ReportStore.Save(updated);
            RenderReport(window, updated, null);
            window.ScrollToEnd();

            // So a later stage reads the report as it ends up, including what you said.
            WriteReportOutFile(ComposeReportBody(updated));
        }
        catch (Exception ex)
        {
            // On failure the question is shown with the error, and nothing is saved.
            RenderReport(window, saved, $"--- You ---\n{message}\n\n(Reply failed: {ex.Message})");
            window.ScrollToEnd();
        }
        finally
        {
            // EndBusy sits in finally so the busy state clears on both success and failure.
            window.EndBusy();
        }
    }

    /// <summary>The driver's working profile, for the kind of car in the loaded session.</summary>
    private void OpenDriverProfile()
    {
        // With no session loaded, the profile opens for VehicleBook's guess for
        // SessionSource.IRacing.
        DriverProfileWindow.Show(this, _loadedSession is { } session ? VehicleBook.KindFor(session.Stats.CarName, session.Source) : VehicleBook.Guess(SessionSource.IRacing));
    }

    /// <summary>
    /// The report as written out: the report, then everything that was said about it
    /// after the fact.
    /// </summary>
    private static string ComposeReportBody(SavedReport saved)
    {
        var conversation = saved.Conversation;
        // Null and empty conversations both return the report text unchanged.
        if (conversation is null || conversation.Count <= 0)
        {
            return saved.ReportText;
        }

        var text = new System.Text.StringBuilder(saved.ReportText);
        foreach (var message in conversation)
        {
            // Any role other than "user" is labelled Coach. A report "R" followed by user "Hi" and
            // assistant "Go" becomes "R\n\n--- You ---\nHi\n\n--- Coach ---\nGo".
            text.Append("\n\n").Append(message.Role == "user" ? "--- You ---" : "--- Coach ---");
            text.Append('\n').Append(message.Text);
        }

        return text.ToString();
    }

    // The whole conversation as text. Empty when there has been no conversation yet.
    private static string ConversationText(SavedReport saved) =>
        saved.Conversation is { Count: > 0 } conversation
            ? string.Join("\n\n", conversation.Select(c => (c.Role == "user" ? "--- You ---" : "--- Coach ---") + "\n" + c.Text))
            : string.Empty;
}
