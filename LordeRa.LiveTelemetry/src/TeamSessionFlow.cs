/*
 * Runs the team-session window from start to finish: it loads the chosen recordings, can line up
 * their clocks, and then shows a stored team report or asks for setup and notes before writing
 * one. Each report is stored under a key hashed from the recording file names, so the team report
 * and each driver report are saved and reloaded apart through ReportStore. Writing a report and
 * chatting both rebuild the dataset from the sessions, their trackside notes and an interview.
 * Both stream the coach's text into the window and save the result. Chat refuses to run until a
 * report under the same key has been saved.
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

namespace LordeRa.LiveTelemetry;

/// <summary>The "Team session" flow: pick two or more recordings (several people, or one
/// person across a stint or the whole weekend), let the coach write one report on them, then
/// open a driver-by-driver report for anyone who wants theirs.</summary>
public static class TeamSessionFlow
{
    public static async Task RunAsync(Window owner, IReadOnlyList<string> paths)
    {
        // Shown before the files are read, so the length of the wait is visible and the
        // window has something to say while it happens.
        TextReportWindow window = new("Team session", $"Team session - {paths.Count} recordings", "")
        {
            Owner = owner,
        };
        window.Show();
        window.SetBody($"Reading {paths.Count} recordings...");

        // EndBusy sits in finally so the busy state is cleared even if LoadAsync throws; that
        // exception still leaves RunAsync.
        window.BeginBusy("Reading the recordings");
        SessionSet.Result loaded;
        try
        {
            loaded = await SessionSet.LoadAsync(paths, message => window.SetBusyMessage(message));
        }
        finally
        {
            window.EndBusy();
        }

        List<LoadedSession> sessions = loaded.Sessions;
        // With fewer than two usable sessions the flow stops here, but the window stays open to
        // say why and to list what was left out.
        if (sessions.Count < 2)
        {
            window.SetBody("A team session needs at least two recordings with timed laps." +
                (loaded.LeftOut.Count > 0 ? "\n\nLeft out:\n" + string.Join("\n", loaded.LeftOut) : ""));
            return;
        }

        // When enough recordings loaded, the left-out ones are reported in a dialog instead,
        // because the body is about to be used for the report.
        if (loaded.LeftOut.Count > 0)
            AppDialog.Show(window, "Some recordings were left out", string.Join("\n", loaded.LeftOut));

        // Lining the recordings up by their own clocks is asked rather than assumed.
        ClockFinding? clock = loaded.Clock;
        // Only a confirmed clock finding replaces the list, and everything below, including the
        // closures and the interview, works on that shifted list.
        if (clock is not null && AppDialog.Confirm(window, "Were you out together?",
                clock.Describe(), "Line up the clocks", "Leave them as they are"))
            sessions = ClockOffsets.Apply(sessions, clock);

        // The names are index-aligned with sessions; Entries and the interview pairing rely on
        // names[i] belonging to sessions[i].
        IReadOnlyList<string> names = TeamSessionBuilder.Names(sessions);
        window.SetHeader("Team session - " + string.Join(", ", names));

        // The team key is computed once here and captured by the Regenerate and chat closures, so
        // every action reads and writes the same stored report.
        string key = Key(sessions, null);
        // Regenerating runs the interview only when the setup dialog is confirmed; cancelling
        // leaves the current report on screen.
        window.AddAction("Regenerate", async () =>
        {
            if (DebriefSessionsDialog.Show(window, sessions, team: true))
                await Renew();
        });
        window.AddAction("Setup and notes...", () => DebriefSessionsDialog.Show(window, sessions, team: true));
        window.AddAction("Report for a driver...", async () =>
        {
            string? driver = PickDialog.Show(window, "Report for a driver",
                "Written to that driver, against the team's best in each part of the lap.", names);
            if (driver is not null) await OpenDriverReportAsync(owner, sessions, names, driver);
        });
        // Chat is wired up before any report exists; ChatAsync itself declines until one has been
        // saved under this key.
        window.EnableChat(message => ChatAsync(window, sessions, names, key, null, message));

        // A stored report is shown as it is and the flow ends without reopening the setup dialog;
        // Regenerate is the way to write a new one.
        SavedReport? existing = ReportStore.Load(key);
        if (existing is not null)
        {
            Show(window, existing, justNow: false);
            return;
        }

        // A team report is written for everyone, not one person - and a driver other than the
        // fastest is not the driver written about. So the broad interview supplies what the
        // numbers leave out about each of them, and the per-driver ones go alongside it.
        window.SetBody("Write down each driver's setup and anything worth knowing, then the coach writes the team report.");
        if (DebriefSessionsDialog.Show(window, sessions, team: true))
            await Renew();
        else
            window.SetBody("Press Regenerate when the setup sheets and notes are ready.");

        // Runs the coach interview over the current entries, then writes the report from its turns
        // and offers to save the answers, pairing each name with its session by index.
        async Task Renew()
        {
            await CoachInterview.StartAsync(window, "Write the team report",
                () => TeamSessionBuilder.Build(Entries(sessions, names), null),
                async turns =>
                {
                    await GenerateAsync(window, sessions, names, key, null, turns);
                    window.EnableChat(message => ChatAsync(window, sessions, names, key, null, message));
                    await CoachInterview.OfferToSaveAnswersAsync(window,
                        ClaudeReportService.WithInterview(TeamSessionBuilder.Build(Entries(sessions, names), null), turns),
                        turns,
                        names.Select((n, i) => (n, sessions[i])).ToList());
                });
        }
    }

    /// <summary>A report written for one driver rather than for the team. Kept separate from
    /// the team report: opening it and discarding it changes neither.</summary>
    static async Task OpenDriverReportAsync(Window owner,
        IReadOnlyList<LoadedSession> sessions, IReadOnlyList<string> names, string driver)
    {
        // The driver name goes into the hash and the prefix differs, so this key never collides
        // with the team key for the same files.
        string key = Key(sessions, driver);
        TextReportWindow window = new("Driver report", "Report for " + driver + " - team session", "")
        {
            Owner = owner,
        };
        // No interview is passed, so GenerateAsync falls back to the one stored with the team
        // report for these files.
        window.AddAction("Regenerate", async () => await GenerateAsync(window, sessions, names, key, driver));
        window.EnableChat(message => ChatAsync(window, sessions, names, key, driver, message));
        window.Show();

        SavedReport? existing = ReportStore.Load(key);
        if (existing is not null) Show(window, existing, justNow: false);
        else await GenerateAsync(window, sessions, names, key, driver);
    }

    /// <summary>The interview a team report was written from, if one exists. A driver-by-driver
    /// report is written from the team's picture of each driver, so it should start from the
    /// same account of that driver rather than from an empty one.</summary>
    static IReadOnlyList<ChatMessage>? TeamInterview(IReadOnlyList<LoadedSession> sessions)
        => ReportStore.Load(Key(sessions, null))?.Interview;

    /// <summary>
    /// Trackside notes are loaded by each session's file name on every call, so edits made in the
    /// setup dialog show up in the next dataset.
    /// </summary>
    static List<TeamEntry> Entries(IReadOnlyList<LoadedSession> sessions, IReadOnlyList<string> names)
        => sessions.Select((s, i) => new TeamEntry(s, TracksideNotes.Load(s.FileName), names[i])).ToList();

    /// <summary>
    /// A null interview means the team report's stored interview is used, if there is one.
    /// </summary>
    static async Task GenerateAsync(TextReportWindow window,
        IReadOnlyList<LoadedSession> sessions, IReadOnlyList<string> names,
        string key, string? forDriver, IReadOnlyList<ChatMessage>? interview = null)
    {
        // This check comes before BeginBusy, so returning early leaves no busy state to clear.
        if (!ClaudeReportService.IsConfigured)
        {
            window.SetBody("""
                No access code on this machine yet.

                Reports are written on the LordeRa server, so all this machine needs is your access code - press "Report access..." in a driver report window and paste it in.
                """);
            return;
        }

        window.SetBody(forDriver is null
            ? "Going through every driver's run...\n\n" +
              "A team report covers everyone, so it takes a minute or two. It appears here a " +
              "line at a time."
            : "Going through " + forDriver + "'s run against the team's best...\n\n" +
              "It appears here a line at a time as the coach writes it.");
        window.BeginBusy("Sending the run to the coach");

        try
        {
            // The drivers' own account composed in rather than asked for again: with it the
            // report says what each one found too, without it it is written from the laps
            // alone.
            interview ??= TeamInterview(sessions);
            string dataset = ClaudeReportService.WithInterview(TeamSessionBuilder.Build(Entries(sessions, names), forDriver), interview);
            StringBuilder streamed = new();
            // Starting at MinValue makes the first non-empty piece of text render at once.
            DateTime lastRender = DateTime.MinValue;

            // Progress posts its callbacks to the context it was created on, here the window's
            // thread, so the window can be updated directly.
            Progress<ReportProgress> progress = new(update =>
            {
                if (update.Phase == ReportPhase.Sending)
                {
                    window.SetBusyMessage("The coach is going through the run");
                    return;
                }

                if (update.Phase != ReportPhase.Writing) return;
                window.SetBusyMessage("Writing the report");
                streamed.Append(update.TextDelta);
                // Every piece is appended, but the body is redrawn at most once every 150 ms:
                // pieces arriving at 0, 50, 100 and 160 ms redraw at 0 and 160. Show redraws the
                // full text at the end, so nothing skipped is lost.
                if (update.TextDelta.Length == 0 || DateTime.UtcNow - lastRender < RenderInterval) return;

                lastRender = DateTime.UtcNow;
                window.SetBody(streamed.ToString());
                window.ScrollToEnd();
            });

            string reportText = await ClaudeReportService.GenerateTeamAsync(dataset, forDriver, progress);

            // Conversation starts as null, so writing a new report under this key drops the chat
            // held with the earlier one.
            SavedReport saved = new(
                SessionFile: key,
                GeneratedAtUtc: DateTime.UtcNow,
                TargetLapNumber: 0,
                LapNumbers: [],
                ReportText: reportText,
                Conversation: null,
                Interview: interview?.ToList(),
                Sessions: sessions.Select(s => s.FileName).ToList());

            ReportStore.Save(saved);
            Show(window, saved, justNow: true);
        }
        catch (Exception ex)
        {
            // On failure nothing is saved, so a report stored earlier under this key is still
            // there to load next time.
            window.SetBody("The report could not be written:\n\n" + ex.Message);
            window.SetStatus("");
        }
        finally
        {
            window.EndBusy();
        }
    }

    static void Show(TextReportWindow window, SavedReport saved, bool justNow)
    {
        window.SetBody(Compose(saved));
        // A report loaded from the store shows its local day, short month and 24-hour time.
        string stamp = justNow ? "just now" : saved.GeneratedAtUtc.ToLocalTime().ToString("d MMM HH:mm");
        window.SetStatus("Written " + stamp + " - Regenerate after changing setup sheets or notes to update it");
    }

    /// <summary>
    /// Rebuilds what the window shows: the report followed by each turn under a heading. Role
    /// "user" becomes You and any other role becomes Coach, matching the headings ChatAsync writes.
    /// </summary>
    static string Compose(SavedReport saved)
    {
        StringBuilder text = new(saved.ReportText);
        foreach (ChatMessage message in saved.Conversation ?? [])
        {
            text.Append("\n\n").Append(message.Role == "user" ? "--- You ---" : "--- Coach ---");
            text.Append('\n').Append(message.Text);
        }

        return text.ToString();
    }

    static async Task ChatAsync(TextReportWindow window, IReadOnlyList<LoadedSession> sessions,
        IReadOnlyList<string> names, string key, string? forDriver, string message)
    {
        // The report is reloaded on every question so the history includes every turn saved so
        // far.
        SavedReport? saved = ReportStore.Load(key);
        if (saved is null)
        {
            window.SetStatus("Write the report first - then we can talk about it.");
            return;
        }

        if (!ClaudeReportService.IsConfigured)
        {
            window.SetStatus("No access code on this machine - the conversation needs one too.");
            return;
        }

        // The question and an empty Coach heading are drawn first, so the streamed answer appears
        // under the heading.
        string soFar = Compose(saved) + "\n\n--- You ---\n" + message + "\n\n--- Coach ---\n";
        window.SetBody(soFar);
        window.ScrollToEnd();
        window.BeginBusy("The coach is thinking about your question");

        try
        {
            // The report's own interview is preferred; a report saved without one falls back to
            // the team interview for these files.
            string dataset = ClaudeReportService.WithInterview(
                TeamSessionBuilder.Build(Entries(sessions, names), forDriver),
                saved.Interview ?? TeamInterview(sessions));
            List<ChatMessage> history = saved.Conversation ?? [];
            StringBuilder streamed = new(soFar);
            Progress<ReportProgress> progress = new(update =>
            {
                // Unlike GenerateAsync, each chat piece is drawn as it arrives, with no
                // throttling.
                if (update.Phase != ReportPhase.Writing || update.TextDelta.Length == 0) return;
                streamed.Append(update.TextDelta);
                window.SetBody(streamed.ToString());
                window.ScrollToEnd();
            });

            string answer = await ClaudeReportService.ContinueChatAsync(dataset, saved.ReportText, history, message, progress);

            // Both turns are added only after a full answer, so a question that fails is never
            // stored.
            history.Add(new ChatMessage("user", message));
            history.Add(new ChatMessage("assistant", answer));
            SavedReport updated = saved with { Conversation = history };
            ReportStore.Save(updated);

            window.SetBody(Compose(updated));
            window.ScrollToEnd();
        }
        catch (Exception ex)
        {
            // The error is shown after the question but not saved; the next load shows the
            // conversation without it.
            window.SetBody(soFar + "(The coach could not answer: " + ex.Message + ")");
        }
        finally
        {
            window.EndBusy();
        }
    }

    /// <summary>
    /// Builds the store key from the sorted file names and the driver. For files B.tlm and a.tlm
    /// the team input is "a.tlm|B.tlm|", and for driver X it is "a.tlm|B.tlm|X". The key is the
    /// prefix plus the first 12 hex characters of the SHA-256 hash, lowercased.
    /// </summary>
    static string Key(IEnumerable<LoadedSession> sessions, string? forDriver)
    {
        // Order-independent: the same files opened in a different sequence are still the
        // same session, not a new report each time.
        string fileSet = string.Join("|", sessions.Select(s => s.FileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)) + "|" + forDriver;
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fileSet))).Substring(0, 12).ToLowerInvariant();
        return forDriver is null ? "team-" + hash : "team-driver-" + hash;
    }

    /// <summary>
    /// The shortest gap between redraws while a report streams in.
    /// </summary>
    private static readonly TimeSpan RenderInterval = TimeSpan.FromMilliseconds(150);
}
