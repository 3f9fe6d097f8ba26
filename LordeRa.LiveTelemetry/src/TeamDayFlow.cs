/*
 * Opens a team-day window for a set of loaded sessions, groups them by driver and lets the user
 * run each driver's debrief, then has the coach service stream one team summary built from those
 * debriefs. A key hashed from the session file names ties it together: the summary and its
 * follow-up conversation are saved in ReportStore under it. Each driver's debrief is looked up
 * under TestDayDebriefFlow.Key of that driver's sessions. Run wires the actions and chat, shows
 * the window, then shows either the saved summary or an introduction. Chat answers only once a
 * summary exists under the same key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Dialogs;

namespace LordeRa.LiveTelemetry
{
    /// <summary>
    /// Each driver sits down for one debrief on the day - what they already proved
    /// and what to try tomorrow - and then somebody writes the team's day on the
    /// back of those. The team pass reads each driver's debrief rather than his laps
    /// again; a driver without a debrief yet is passed along without one.
    /// </summary>
    public static class TeamDayFlow
    {
        /// <summary>How often the streamed words repaint - a handful a second is plenty.</summary>
        private static readonly TimeSpan RenderInterval = TimeSpan.FromMilliseconds(150);

        public static void Run(
            Window owner,
            IReadOnlyList<LoadedSession> sessions,
            IReadOnlyDictionary<string, string> pathByFile)
        {
            // Names are trimmed and compared ignoring case, so "Ana" and "ana " share one group
            // whose key keeps the first spelling seen. Null or empty names go under "Unnamed
            // driver". Sessions without a start time sort last through DateTime.MaxValue.
            List<(string Name, List<LoadedSession> Sessions)> drivers = sessions
                .GroupBy(s => string.IsNullOrEmpty(s.Driver) ? "Unnamed driver" : s.Driver.Trim(),
                    StringComparer.OrdinalIgnoreCase)
                .Select(g => (
                    Key: g.Key,
                    Sessions: g.OrderBy(s => s.StartedAt ?? DateTime.MaxValue).ToList()))
                .OrderBy(d => d.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Computed once from every session, so the summary, the chat and the introduction
            // refresh all read and write the same stored entry.
            string key = Key(sessions);

            var window = new TextReportWindow(
                "Team day",
                "Team day - " + string.Join(", ", drivers.Select(d => d.Item1)))
            { Owner = owner };

            window.AddAction("Debrief for a driver...", async () =>
            {
                string? name = PickDialog.Show(window, "Debrief for a driver",
                    "Their sessions of the day, with the coach asking first.",
                    drivers.Select(d => d.Item1).ToList());
                if (name == null)
                    return;

                List<LoadedSession> list = drivers.First(d => d.Item1 == name).Item2;
                // Files missing from pathByFile give null and are dropped by OfType, so the
                // debrief receives only known paths, possibly none.
                List<string> paths = list
                    .Select(s => pathByFile.TryGetValue(s.FileName, out string? p) ? p : null)
                    .OfType<string>()
                    .ToList();

                // The debrief flow is handed the original owner, not the team window.
                await TestDayDebriefFlow.RunAsync(owner, paths);

                // Unless a summary is already showing, refresh the introduction so it
                // shows which drivers have a debrief now.
                if (ReportStore.Load(key) == null)
                    ShowIntroduction(window, key, drivers);
            });

            // Entries is passed as a function and evaluated at generation time, so debriefs
            // finished after the window opened are included.
            window.AddAction("Write the team summary", async () => await GenerateAsync(window, key, () => Entries(drivers)));

            // Chat uses the same deferred Entries, so each question sees the debriefs as they
            // stand at that moment.
            window.EnableChat(message => ChatAsync(window, key, () => Entries(drivers), message));
            window.Show();

            // A summary already written for exactly these sessions is shown as it was.
            SavedReport? existing = ReportStore.Load(key);
            if (existing != null)
            {
                window.SetBody(Compose(existing));
                // The local time is formatted as day, short month and 24-hour clock, for example
                // "Written 3 Mar 14:05".
                window.SetStatus($"Written {existing.GeneratedAtUtc.ToLocalTime():d MMM HH:mm} - \"Write the team summary\" again after more debriefs are done");
            }
            else
            {
                ShowIntroduction(window, key, drivers);
            }
        }

        /// <summary>
        /// Pairs each driver with the text of his saved debrief, or null when nothing is stored
        /// under his own session key.
        /// </summary>
        private static List<TeamDayDriver> Entries(
            IReadOnlyList<(string Name, List<LoadedSession> Sessions)> drivers)
            => drivers.Select(d => new TeamDayDriver(d.Name, d.Sessions,
                   ReportStore.Load(TestDayDebriefFlow.Key(d.Sessions))?.ReportText))
                   .ToList();

        private static void ShowIntroduction(
            TextReportWindow window,
            string key,
            IReadOnlyList<(string Name, List<LoadedSession> Sessions)> drivers)
        {
            var sb = new StringBuilder();
            // For example, seven sessions over three drivers reads "7 sessions from 3 drivers."
            sb.AppendLine($"{drivers.Sum(d => d.Sessions.Count)} sessions from {drivers.Count} drivers.");
            sb.AppendLine();
            sb.AppendLine("Each driver gets their own debrief - what to race and what to work on - and the team gets one summary of the day built on those debriefs.");
            sb.AppendLine();
            foreach (TeamDayDriver d in Entries(drivers))
                sb.AppendLine($"{d.Name}: {d.Sessions.Count} sessions - debrief {(d.Debrief == null ? "not written yet" : "written")}");
            sb.AppendLine();
            sb.AppendLine("Press \"Debrief for a driver...\" for each driver, then \"Write the team summary\". The summary can be written before every debrief is done - it says which are missing.");
            window.SetBody(sb.ToString());
        }

        private static async Task GenerateAsync(
            TextReportWindow window,
            string key,
            System.Func<List<TeamDayDriver>> drivers)
        {
            // Returns before BeginBusy, so no EndBusy is owed on this path.
            if (!ClaudeReportService.IsConfigured)
            {
                window.SetBody("No access code on this machine yet - press \"Report access...\" in a driver report window and paste it in.");
                return;
            }

            window.SetBody("Going through the whole day for the team...\n\nIt appears here a line at a time as the coach writes it.");
            window.BeginBusy("Sending the day to the coach");

            try
            {
                // Built inside the try, so a failure here is reported in the window like a service
                // failure.
                string context = TeamDayBuilder.Build(drivers());

                var streamed = new StringBuilder();
                // MinValue makes the first non-empty delta repaint at once.
                DateTime lastRender = DateTime.MinValue;
                // Progress raises its callback on the context captured here, the UI thread when
                // invoked from a window action, so the window is updated directly.
                var progress = new Progress<ReportProgress>(update =>
                {
                    if (update.Phase == ReportPhase.Sending)
                    {
                        window.SetBusyMessage("The coach is going through the day");
                        return;
                    }
                    if (update.Phase != ReportPhase.Writing)
                        return;

                    window.SetBusyMessage("Writing the team summary");
                    streamed.Append(update.TextDelta);

                    // Every delta is appended, but repaints are throttled to one per 150 ms; text
                    // that arrives after the last repaint appears only when the finished report is
                    // shown below.
                    if (update.TextDelta.Length == 0 || DateTime.UtcNow - lastRender < RenderInterval)
                        return;

                    lastRender = DateTime.UtcNow;
                    window.SetBody(streamed.ToString());
                    window.ScrollToEnd();
                });

                // Nothing is saved until the whole report has come back, so an interrupted stream
                // leaves any earlier summary in the store.
                string report = await ClaudeReportService.GenerateTeamDayAsync(context, progress);

                // Keyed by the exact sessions - a day with another session in it is a
                // different day, so it is a different summary.
                var saved = new SavedReport(key, DateTime.UtcNow, 0, new List<int>(), report,
                    Sessions: drivers().SelectMany(d => d.Sessions).Select(s => s.FileName).ToList());
                ReportStore.Save(saved);

                // Replaces the throttled streamed text with the complete report.
                window.SetBody(Compose(saved));
                window.SetStatus("Written just now - write it again after more debriefs are done");
            }
            catch (Exception ex)
            {
                // A failure shows only the message; whatever is stored under the key is left
                // unchanged.
                window.SetBody("The team summary could not be written:\n\n" + ex.Message);
            }
            finally
            {
                window.EndBusy();
            }
        }

        /// <summary>
        /// Report text followed by each stored turn under a banner; any role other than "user" is
        /// labelled as the coach.
        /// </summary>
        private static string Compose(SavedReport saved)
        {
            var sb = new StringBuilder(saved.ReportText);
            foreach (ChatMessage m in saved.Conversation ?? new List<ChatMessage>())
            {
                sb.Append("\n\n").Append(m.Role == "user" ? "--- You ---" : "--- Coach ---");
                sb.Append('\n').Append(m.Text);
            }
            return sb.ToString();
        }

        private static async Task ChatAsync(
            TextReportWindow window,
            string key,
            System.Func<List<TeamDayDriver>> drivers,
            string message)
        {
            // Reloaded on every question so earlier questions and answers are part of the history.
            SavedReport? saved = ReportStore.Load(key);
            if (saved == null)
            {
                window.SetStatus("Write the team summary first - then we can talk about it.");
                return;
            }

            // The question and an empty coach banner appear before any answer arrives.
            string soFar = Compose(saved) + "\n\n--- You ---\n" + message + "\n\n--- Coach ---\n";
            window.SetBody(soFar);
            window.ScrollToEnd();
            window.BeginBusy("The coach is thinking about your question");

            try
            {
                // The current question is passed to the service separately and added to history
                // only after an answer arrives, so a failed question is never saved.
                List<ChatMessage> history = saved.Conversation ?? new List<ChatMessage>();
                var streamed = new StringBuilder(soFar);

                var progress = new Progress<ReportProgress>(update =>
                {
                    // Unlike the summary stream this repaints on every non-empty delta, without
                    // throttling.
                    if (update.Phase != ReportPhase.Writing || update.TextDelta.Length == 0)
                        return;
                    streamed.Append(update.TextDelta);
                    window.SetBody(streamed.ToString());
                    window.ScrollToEnd();
                });

                string answer = await ClaudeReportService.ContinueChatAsync(
                    TeamDayBuilder.Build(drivers()), saved.ReportText, history, message, progress);

                history.Add(new ChatMessage("user", message));
                history.Add(new ChatMessage("assistant", answer));

                // The with expression copies the record, replacing only Conversation, and that
                // copy is saved over the entry under the same key.
                SavedReport keep = saved with { Conversation = history };
                ReportStore.Save(keep);

                window.SetBody(Compose(keep));
                window.ScrollToEnd();
            }
            catch (Exception ex)
            {
                // The error follows the coach banner on screen; nothing is saved, so the next
                // question starts from the stored conversation.
                window.SetBody(soFar + "(The coach could not answer: " + ex.Message + ")");
            }
            finally
            {
                window.EndBusy();
            }
        }

        /// <summary>
        /// Keyed by exactly which sessions take part, so the same day stays together
        /// and a different day - or adding sessions to it - gets a new summary.
        /// </summary>
        private static string Key(IEnumerable<LoadedSession> sessions)
        {
            // Sorting makes the key independent of session order: "b.csv" and "A.csv" join as
            // "A.csv|b.csv" whichever comes first.
            string joined = string.Join("|", sessions
                .Select(s => s.FileName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            // Keeps the first 12 hex characters (48 bits) of the SHA-256 digest, lowercased
            // because Convert.ToHexString returns uppercase.
            string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined)))[..12].ToLowerInvariant();
            return "team-day-" + digest;
        }
    }
}
