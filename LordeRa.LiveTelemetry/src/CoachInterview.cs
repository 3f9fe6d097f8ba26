/*
 * Runs a conversation with the coach inside a report window before the report is written.
 * `StartAsync` adds two action buttons and a chat box, then asks the first question. Each answer
 * is added to the shared turn list and triggers another `AskAsync`, which streams the coach's
 * reply into the body. A busy flag blocks answering and finishing while a question is being
 * fetched. Either button hides both and hands the turns, or an empty list, to the write callback.
 * `OfferToSaveAnswersAsync` works separately: it pulls setup values out of the finished interview
 * and, if the driver confirms, merges them into each session's trackside note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Dialogs;

namespace LordeRa.LiveTelemetry;

/// <summary>
/// The few things the data cannot say - what it felt like, what you changed before this
/// run, what upgrades the car has - worked out in conversation before the report is
/// written, so the report sits on what you said instead of nagging at you.
/// </summary>
public sealed class CoachInterview
{
    private readonly TextReportWindow _window;
    private readonly Func<string> _summary;
    private readonly Func<IReadOnlyList<ChatMessage>, Task> _write;
    /// <summary>
    /// Alternating "assistant" and "user" turns, sent in full with every question and rendered by
    /// `Transcript`.
    /// </summary>
    private readonly List<ChatMessage> _turns = [];
    /// <summary>
    /// Index 0 is the write-with-questions button; its label is quoted back in the status line.
    /// </summary>
    private readonly List<Button> _buttons = [];
    private bool _busy;

    /// <param name="write">Writes the report, with the interview so far - an empty list if you chose to skip it.</param>
    private CoachInterview(TextReportWindow window, Func<string> summary, Func<IReadOnlyList<ChatMessage>, Task> write)
    {
        _window = window;
        _summary = summary;
        _write = write;
    }

    public static async Task StartAsync(TextReportWindow window, string writeLabel, Func<string> summary, Func<IReadOnlyList<ChatMessage>, Task> write)
    {
        var interview = new CoachInterview(window, summary, write);
        // Two ways forward: write it now, or ask first. The text box is for answering.
        interview._buttons.Add(window.AddAction(writeLabel, async () => await interview.FinishAsync(ask: true)));
        // The first button passes the turns to the writer, and this one passes an empty list.
        interview._buttons.Add(window.AddAction("Write without questions", async () => await interview.FinishAsync(ask: false)));
        window.EnableChat(interview.AnswerAsync);
        await interview.AskAsync();
    }

    /// <summary>
    /// The setup values the coach was told, put on the sessions they belong to - asked
    /// once, afterwards, and only for the ones that look like a setup. Offering to save
    /// them into the sheet means the next run starts from what you said instead of asking.
    /// </summary>
    public static async Task OfferToSaveAnswersAsync(Window owner, string summaryWithInterview, IReadOnlyList<ChatMessage> turns, IReadOnlyList<(string FileName, LoadedSession Session)> sessions)
    {
        // If the driver never answered, there is nothing to extract, so the service is not called.
        if (!turns.Any(t => t.Role == "user")) return;
        IReadOnlyList<ClaudeReportService.StatedValue> stated;
        // Any failure to extract values means nothing is offered.
        try { stated = await ClaudeReportService.ExtractSheetValuesAsync(summaryWithInterview); }
        catch { return; }
        // Each stated value is matched to a session by file name, ignoring case; a value naming an
        // unknown session gets a null session and is dropped.
        var resolved = stated.Select(v => (Value: v, Session: sessions.FirstOrDefault(s => string.Equals(s.FileName, v.Session, StringComparison.OrdinalIgnoreCase)).Session))
                             .Where(x => x.Session != null).ToList()!;
        if (resolved.Count == 0) return;
        string summary = string.Join("\n", resolved.Select(x => $"{x.Value.Session}: {x.Value.Setting} = {x.Value.Value}"));
        if (!AppDialog.Confirm(owner, "Save your answers to the setup sheets?",
            $"You told the coach these setup values:\n\n{summary}\n\nPut them on those sessions' setup sheets, so the next session starts from them?",
            "Save them", "Not now"))
            return;
        // Grouping by file means each note is loaded and saved once.
        foreach (var group in resolved.GroupBy(x => x.Session!.FileName))
        {
            var session = group.First().Session!;
            var note = TracksideNotes.Load(session.FileName) ?? new TracksideNote("", "", DateTime.UtcNow, session.Stats.CarName, session.Stats.TrackName, session.StartedAt, null, null, session.Driver);
            // Existing sheet entries are kept, and stated values overwrite the same setting
            // regardless of case; for example, a stored "Rear wing"=5 plus a stated "rear wing"=7
            // leaves the key "Rear wing" with the value 7.
            var setup = (note.Setup ?? []).GroupBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);
            foreach (var (value, _) in group)
            {
                setup[value.Setting] = value.Value;
            }
            TracksideNotes.Save(session.FileName, note with { Setup = setup, UpdatedUtc = DateTime.UtcNow });
        }
    }

    private async Task AskAsync()
    {
        // Returning here leaves the turn list empty, so `AnswerAsync` ignores anything typed.
        if (!ClaudeReportService.IsConfigured)
        {
            _window.SetBody("No access code on this machine yet - press \"Report access...\" in a driver report window and paste it in.");
            return;
        }
        _busy = true;
        string soFar = Transcript();
        var streamed = new StringBuilder(soFar.Length == 0 ? "" : soFar + "\n\n--- Coach ---\n");
        _window.SetBody(soFar.Length == 0 ? "The coach is reading everything first, and will ask what it needs to know before it writes..." : streamed.ToString());
        _window.BeginBusy("The coach is reading the data");
        try
        {
            var progress = new Progress<ReportProgress>(update =>
            {
                // Only text arriving in the writing phase is shown.
                if (update.Phase != ReportPhase.Writing || update.TextDelta.Length == 0) return;
                if (streamed.Length == 0) streamed.Append("--- Coach ---\n");
                streamed.Append(update.TextDelta);
                _window.SetBusyMessage("The coach is asking");
                _window.SetBody(streamed.ToString());
                _window.ScrollToEnd();
            });
            // The summary is rebuilt on every question, and the reply is added to the turns, so
            // the next question carries it.
            string asking = await ClaudeReportService.InterviewAsync(_summary(), _turns, progress);
            _turns.Add(new ChatMessage("assistant", asking));
            _window.SetBody(Transcript());
            _window.SetStatus($"Answer in the box below - or press \"{(_buttons[0].Content as string)}\" when you have said enough.");
            _window.ScrollToEnd();
        }
        catch (Exception ex)
        {
            // On failure the turn list is left unchanged, and the earlier transcript is shown
            // again with the error.
            _window.SetBody(soFar + $"\n\n(The coach could not ask: {ex.Message} - you can still write the report.)");
        }
        finally
        {
            _window.EndBusy();
            _busy = false;
        }
    }

    private async Task AnswerAsync(string answer)
    {
        // Answers are dropped while a question is in flight, and before the coach has asked
        // anything.
        if (_busy || _turns.Count == 0) return;
        _turns.Add(new ChatMessage("user", answer));
        await AskAsync();
    }

    private async Task FinishAsync(bool ask)
    {
        if (_busy) return;
        // The collapsed buttons cannot start a second write.
        foreach (var button in _buttons) button.Visibility = Visibility.Collapsed;
        await _write(ask ? _turns : []);
    }

    private string Transcript()
    {
        var text = new StringBuilder();
        foreach (var turn in _turns)
        {
            if (text.Length > 0) text.Append("\n\n");
            text.Append(turn.Role == "user" ? "--- You ---\n" : "--- Coach ---\n").Append(turn.Text);
        }
        return text.ToString();
    }
}
