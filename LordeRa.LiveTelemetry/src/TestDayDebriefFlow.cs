/*
 * Turns a set of recorded session files into one coach-written debrief in a report window, with
 * follow-up chat, printing and PDF export. RunAsync loads the sessions and stops with a message if
 * fewer than two remain. It may line up their clocks, and it hands days with two or more named
 * drivers to TeamDayFlow. Otherwise it wires the window's actions and chat, then either shows the
 * debrief already saved for the same file set or asks for names and notes before generating one.
 * Generation and chat both rebuild the session summary from the current notes, stream text into
 * the window and save under the key from Key, so Print, Show and ChatAsync all read back the same
 * SavedReport.
 */
using System.IO;
using System.Text;
using System.Windows;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Analysis;
using LordeRa.LiveTelemetry.Dialogs;

namespace LordeRa.LiveTelemetry;

/// <summary>
/// Several sessions from one event, read back as a single debrief: what worked, what the driver was doing
/// differently each time, what that cost, and one thing to chase at the next test.
/// </summary>
public static class TestDayDebriefFlow
{
    /// <summary>
    /// How often the debrief on screen is redrawn while it streams, so that it is not redrawn on every
    /// piece of text that arrives.
    /// </summary>
    private static readonly TimeSpan RenderInterval = TimeSpan.FromMilliseconds(150);

    public static async Task RunAsync(Window owner, IReadOnlyList<string> paths)
    {
        // The window is shown before loading starts so that the progress messages from LoadAsync
        // have somewhere to appear.
        var window = new TextReportWindow("Test day debrief", $"Test day debrief - {paths.Count} sessions", "") { Owner = owner };
        window.Show();
        window.SetBody($"Reading {paths.Count} sessions...");

        window.BeginBusy("Reading the sessions");
        SessionSet.Result set;
        try
        {
            set = await SessionSet.LoadAsync(paths, message => window.SetBusyMessage(message));
        }
        finally
        {
            // EndBusy sits in finally so a load that throws still clears the busy state; the
            // exception itself then leaves RunAsync.
            window.EndBusy();
        }

        var sessions = set.Sessions;
        // With too few sessions the left-out files go into the body rather than a dialog. For
        // example, three paths with two left out leave one session and a body ending in those two
        // names.
        if (sessions.Count < 2)
        {
            window.SetBody("A debrief needs at least two sessions with timed laps - there is nothing to "
                + "compare otherwise." + (set.LeftOut.Count > 0 ? "\n\nLeft out:\n" + string.Join("\n", set.LeftOut) : ""));
            return;
        }

        if (set.LeftOut.Count > 0)
            AppDialog.Show(window, "Some sessions were left out", string.Join("\n", set.LeftOut));

        var clockFinding = set.Clock;
        // Offsets are applied only when the load produced a clock finding and the user confirms.
        // Everything after this, including the key and the team hand-off, uses the returned list.
        if (clockFinding is not null
            && AppDialog.Confirm(window, "Were they out together?", clockFinding.Describe(),
                "Line up the clocks", "Leave them as they are"))
            sessions = ClockOffsets.Apply(sessions, clockFinding);

        // Only sessions with the same driver belong in one debrief - a day with two or more drivers goes
        // to the team view instead.
        var drivers = sessions.Select(s => s.Driver?.Trim()).Where(d => !string.IsNullOrEmpty(d))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Blank or missing driver names are dropped and names compare ignoring case, so "A" and "a
        // " count as one driver, and one named driver plus unnamed sessions stays in this flow.
        if (drivers.Count >= 2)
        {
            window.Close();
            // Paths are grouped by bare file name, so two files with the same name in different
            // folders map to the first path only.
            var byName = paths.GroupBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            TeamDayFlow.Run(owner, sessions, byName);
            return;
        }

        var key = Key(sessions);

        // Shared by the closures below: it stops a second generation from starting while one is
        // still streaming.
        var busy = false;
        // Print reads the store when clicked, so these do nothing until a debrief has been saved.
        window.AddAction("Save as PDF...", () => Print(key, false));
        window.AddAction("Print...", () => Print(key, true));
        window.AddAction("Regenerate", async () =>
        {
            if (DebriefSessionsDialog.Show(window, sessions, team: false))
                await GenerateAsync();
        });
        window.AddAction("Sessions & notes...", async () =>
        {
            // Renaming sessions or writing notes changes what the debrief says about each one, so once
            // there is a debrief this offers to write it again.
            if (DebriefSessionsDialog.Show(window, sessions, team: false) && ReportStore.Load(key) is not null
                && AppDialog.Confirm(window, "Write it again?",
                    "Write the debrief again, with the names and notes as they are now?", "Write it again", "Not now"))
                await GenerateAsync();
        });
        // Chat is enabled straight away; ChatAsync itself refuses until a debrief exists for this
        // key.
        window.EnableChat(message => ChatAsync(window, sessions, key, message));

        // A debrief already stored for this file set is shown as it is, without contacting the
        // coach.
        var saved = ReportStore.Load(key);
        if (saved is not null)
        {
            Show(window, saved, sessions, justNow: false);
            return;
        }

        window.SetBody("Name the sessions and write down what changed, then the coach writes the debrief.");
        if (DebriefSessionsDialog.Show(window, sessions, team: false))
            await GenerateAsync();
        else
            window.SetBody("Press Regenerate when the sessions and notes are ready.");

        async Task GenerateAsync()
        {
            // CoachInterview is given a way to build the summary and the callback that receives
            // the finished interview messages.
            await CoachInterview.StartAsync(window, "Write the debrief",
                () => TestDayDebriefBuilder.Build(Debrief(sessions)),
                interview => StartAsync(interview));
        }

        async Task StartAsync(IReadOnlyList<ChatMessage> interview)
        {
            // A repeated request while busy is dropped silently.
            if (busy) return;

            if (!ClaudeReportService.IsConfigured)
            {
                window.SetBody("No access code on this machine yet.\n\nThe debrief is written on the "
                    + "LordeRa server, so all this machine needs is your access code - press "
                    + "\"Report access...\" in a driver report window and paste it in.");
                return;
            }

            busy = true;
            window.SetBody("Going through the sessions and the changes between them...\n\nA debrief covers "
                + "the whole day, so it takes a minute or two. It appears here a line at a time as the "
                + "coach writes it.");
            window.BeginBusy("Sending the day to the coach");

            try
            {
                // The summary is rebuilt here rather than reused from the interview, so notes
                // saved since then are included.
                var summary = ClaudeReportService.WithInterview(TestDayDebriefBuilder.Build(Debrief(sessions)), interview);

                var streamed = new StringBuilder();
                var lastRender = DateTime.MinValue;
                var streamProgress = new Progress<ReportProgress>(update =>
                {
                    if (update.Phase == ReportPhase.Thinking)
                    {
                        window.SetBusyMessage("The coach is going through the day");
                        return;
                    }
                    if (update.Phase != ReportPhase.Writing) return;

                    window.SetBusyMessage("Writing the debrief");
                    streamed.Append(update.TextDelta);
                    // Text is always appended, but the body is redrawn at most once per
                    // RenderInterval. For example, deltas at 0, 100 and 200 ms redraw at 0
                    // (lastRender starts at MinValue), skip 100 and redraw at 200. Anything
                    // skipped at the end is covered when Show replaces the body with the full
                    // text.
                    if (update.TextDelta.Length == 0 || DateTime.UtcNow - lastRender < RenderInterval) return;

                    lastRender = DateTime.UtcNow;
                    window.SetBody(streamed.ToString());
                    window.ScrollToEnd();
                });

                var response = await ClaudeReportService.GenerateDebriefAsync(summary, streamProgress);

                // The interview is copied with ToList and stored with the session file names.
                var report = new SavedReport(key, DateTime.UtcNow, 0, new List<int>(), response, null,
                    interview.ToList(), sessions.Select(s => s.FileName).ToList());
                ReportStore.Save(report);
                Show(window, report, sessions, justNow: true);
                window.EnableChat(message => ChatAsync(window, sessions, key, message));

                // Each session is paired with the name the builder gives it at its index in the
                // same Debrief list.
                var briefSessions = Debrief(sessions)
                    .Select((s, i) => (TestDayDebriefBuilder.Name(s, i), s.Session)).ToList();
                await CoachInterview.OfferToSaveAnswersAsync(window, summary, interview, briefSessions);
            }
            catch (Exception ex)
            {
                // On failure the status is cleared, and the finally below resets busy so
                // Regenerate can be tried again.
                window.SetBody("The debrief could not be written:\n\n" + ex.Message);
                window.SetStatus("");
            }
            finally
            {
                window.EndBusy();
                busy = false;
            }
        }
    }

    /// <summary>
    /// Notes are reloaded from TracksideNotes on every call, so each summary reflects the notes as
    /// they are saved at that moment.
    /// </summary>
    private static List<DebriefSession> Debrief(IEnumerable<LoadedSession> sessions)
        => sessions.Select(s => new DebriefSession(s, TracksideNotes.Load(s.FileName))).ToList();

    private static void Show(TextReportWindow window, SavedReport saved, IReadOnlyList<LoadedSession> sessions, bool justNow)
    {
        window.SetBody(Compose(saved));
        // A debrief loaded from the store shows its generation time in local time, such as "3 Mar
        // 14:05".
        var when = justNow ? "just now" : saved.GeneratedAtUtc.ToLocalTime().ToString("d MMM HH:mm");
        window.SetStatus($"Written {when} from {sessions.Count} sessions"
            + " - Regenerate after changing notes to update it");
    }

    private static void Print(string key, bool forPaper)
    {
        // The conversation is saved along with the debrief, so the paper carries it as well as the screen.
        var saved = ReportStore.Load(key);
        // Without a saved debrief no print dialog or PDF prompt appears.
        if (saved is null) return;

        var text = Compose(saved);
        var title = "LordeRa test day debrief";

        if (forPaper)
            ReportPrinting.Print(() => ReportDocumentBuilder.Build(text), title);
        else
            ReportPrinting.SaveAsPdf(() => ReportDocumentBuilder.Build(text), title);
    }

    /// <summary>
    /// The debrief with the conversation about it appended, turn by turn.
    /// </summary>
    private static string Compose(SavedReport saved)
    {
        var text = new StringBuilder(saved.ReportText);
        // A null conversation counts as empty. Only the role "user" is labelled as you; any other
        // role prints as the coach.
        foreach (var turn in saved.Conversation ?? new())
        {
            text.Append("\n\n").Append(turn.Role == "user" ? "--- You ---" : "--- Coach ---");
            text.Append('\n').Append(turn.Text);
        }
        return text.ToString();
    }

    private static async Task ChatAsync(TextReportWindow window, IReadOnlyList<LoadedSession> sessions,
        string key, string message)
    {
        var saved = ReportStore.Load(key);
        if (saved is null)
        {
            window.SetStatus("Write the debrief first - then we can talk about it.");
            return;
        }
        if (!ClaudeReportService.IsConfigured)
        {
            window.SetStatus("No access code on this machine - the conversation needs one too.");
            return;
        }

        // Shown at once, then the reply arrives a few sentences at a time under it.
        var soFar = Compose(saved) + "\n\n--- You ---\n" + message + "\n\n--- Coach ---\n";
        window.SetBody(soFar);
        window.ScrollToEnd();
        window.BeginBusy("The coach is thinking about your question");

        try
        {
            var summary = ClaudeReportService.WithInterview(TestDayDebriefBuilder.Build(Debrief(sessions)), saved.Interview);
            // When a conversation exists, history is that same list, and the new turns are added
            // only after the answer has arrived, so a failed reply stores nothing.
            var history = saved.Conversation ?? new List<ChatMessage>();

            var streamed = new StringBuilder(soFar);
            var progress = new Progress<ReportProgress>(update =>
            {
                // Unlike the debrief, every chat delta redraws the body with no throttling.
                if (update.Phase != ReportPhase.Writing || update.TextDelta.Length == 0) return;
                streamed.Append(update.TextDelta);
                window.SetBody(streamed.ToString());
                window.ScrollToEnd();
            });

            var answer = await ClaudeReportService.ContinueChatAsync(summary, saved.ReportText, history,
                message, progress);

            history.Add(new ChatMessage("user", message));
            history.Add(new ChatMessage("assistant", answer));
            // The with expression copies the saved record with the longer conversation, and the
            // copy is what gets stored and shown.
            var updated = saved with { Conversation = history };
            ReportStore.Save(updated);
            window.SetBody(Compose(updated));
            window.ScrollToEnd();
        }
        catch (Exception ex)
        {
            // On failure the body keeps the question followed by the error, and the stored
            // conversation is left unchanged.
            window.SetBody(soFar + "(The coach could not answer: " + ex.Message + ")");
        }
        finally
        {
            window.EndBusy();
        }
    }

    /// <summary>
    /// The same files give the same debrief, whatever order they come in.
    ///
    /// SHA256 rather than string.GetHashCode, which is randomised per process on .NET Core and so would
    /// give the same files a different key on every launch.
    /// </summary>
    internal static string Key(IEnumerable<LoadedSession> sessions)
    {
        // File names are sorted ignoring case and joined with "|". For example, "b.csv" and
        // "A.csv" become "A.csv|b.csv" in either input order. Only the first 12 hex characters (48
        // bits) of the hash are kept, in lower case.
        var names = string.Join("|", sessions.Select(s => s.FileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(names)))[..12].ToLowerInvariant();
        return "debrief-" + hash;
    }
}
