/*
 * Shows a modal list of recordings, one row each, where the driver names a session and opens its
 * trackside notes before a report is written. The constructor builds the rows through BuildRow,
 * which fills _names and _summaries in session order, so index i means the same session in all
 * three lists. Refresh re-reads every session's notes from disk to rewrite the summaries and the
 * status count; it runs once after the rows exist and again after each notes dialog. Write and
 * Cancel both pass every row through SaveName before closing, so typed names are stored either way
 * and only the dialog result differs; Write stays open when a name could not be saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;

namespace LordeRa.LiveTelemetry.Dialogs;

/// <summary>
/// One row per recording before a debrief: a name for the session and a summary of its notes, with a button to open them.
/// In team mode the rows are every driver's recording of the same run and the name field is hidden.
/// </summary>
public partial class DebriefSessionsDialog : Window
{
    private readonly IReadOnlyList<LoadedSession> _sessions;
    private readonly bool _team;
    /// <summary>
    /// Filled by BuildRow in the same order as _sessions; Refresh and SaveName use one index across
    /// all three lists, so rows must be built in order and never removed.
    /// </summary>
    private readonly List<TextBox> _names = new();
    private readonly List<TextBlock> _summaries = new();
    private bool _saveFailed;

    private DebriefSessionsDialog(IReadOnlyList<LoadedSession> sessions, bool team)
    {
        InitializeComponent();

        _sessions = sessions;
        _team = team;

        // Team mode changes only the headline texts here; BuildRow hides each name field and
        // Refresh switches the empty-summary wording.
        if (team)
        {
            TitleText.Text   = "Team session";
            CaptionText.Text = "Every driver's recording of this run. Open each one's notes to fill in their setup sheet - pressures, gearing, anything that differs between karts - and how it felt. The coach keeps the kart apart from the driver, and the setup sheets are how it knows what each kart ran.";
            WriteButton.Content = "Write the team report";
        }

        // Every row has to exist before Refresh runs, because Refresh writes _summaries[i] for
        // each session.
        for (var i = 0; i < sessions.Count; i++)
            Rows.Children.Add(BuildRow(i));

        Refresh();
    }

    /// <summary>
    /// Gives true only after Write; Cancel or closing the window by its frame gives false, and the
    /// frame route skips SaveName, so names typed then are not stored.
    /// </summary>
    public static bool Show(Window owner, IReadOnlyList<LoadedSession> sessions, bool team = false) =>
        new DebriefSessionsDialog(sessions, team) { Owner = owner }.ShowDialog() == true;

    /// <summary>
    /// The notes are loaded here only to prefill the name box; the summary starts empty and is
    /// filled by Refresh.
    /// </summary>
    private UIElement BuildRow(int index)
    {
        var session = _sessions[index];
        var notes = TracksideNotes.Load(session.FileName);

        var row = new Grid { Margin = new Thickness(6, 6, 6, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Example: in an English culture a start on a Saturday at 14:05 shows "Sat 14:05"; no
        // start time gives "?" and no best lap gives "--".
        var started = session.StartedAt?.ToString("ddd HH:mm") ?? "?";
        var best = session.Stats.BestLapSeconds is { } b ? LapTimeFormatter.Format(b) : "--";

        var stamp = new TextBlock
        {
            Text       = $"{started}\nbest {best}" + (session.Driver is { Length: > 0 } who ? $"\n{who}" : ""),
            FontFamily = (FontFamily)FindResource("MonoFont"),
            FontSize   = 11.5,
            Foreground = (Brush)FindResource("TextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(stamp);

        var name = new TextBox
        {
            Text              = notes?.SessionName ?? string.Empty,
            Padding           = new Thickness(10, 7, 10, 7),
            Margin            = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip           = "What the session was - Practice 1, Qualifying, Race 1..."
        };
        // A watermark laid over the name box; it ignores hit tests so clicks reach the box
        // beneath, and it shows only while the box is empty.
        var hint = new TextBlock
        {
            Text              = "Name, e.g. Race 1",
            IsHitTestVisible  = false,
            FontSize          = 12.5,
            Foreground        = (Brush)FindResource("TextMutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(12, 0, 0, 0),
            Visibility        = name.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed
        };
        name.TextChanged += (_, _) =>
            hint.Visibility = name.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var field = new Grid();
        field.Children.Add(name);
        field.Children.Add(hint);
        Grid.SetColumn(field, 1);
        // In team mode the field is hidden but its box is still added to _names, keeping the
        // indexes aligned; it holds the stored name, so SaveName normally has nothing to write for
        // it.
        field.Visibility = _team ? Visibility.Collapsed : Visibility.Visible;
        row.Children.Add(field);
        _names.Add(name);

        var summary = new TextBlock
        {
            TextWrapping        = TextWrapping.Wrap,
            FontSize            = 12.5,
            VerticalAlignment   = VerticalAlignment.Center,
            Margin              = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(summary, 2);
        row.Children.Add(summary);
        _summaries.Add(summary);

        var edit = new Button { Content = "Notes...", MinWidth = 90, VerticalAlignment = VerticalAlignment.Center };
        edit.Click += (_, _) =>
        {
            // The name is written first so the notes dialog loads a note that already carries it,
            // and Refresh afterwards re-reads the file to show any change made there.
            SaveName(index);
            TracksideNotesDialog.Show(this, session.FileName, session, session.StartedAt);
            Refresh();
        };
        Grid.SetColumn(edit, 3);
        row.Children.Add(edit);

        return row;
    }

    /// <summary>
    /// Reads from disk each time instead of caching, so the rows show whatever SaveName or the
    /// notes dialog last wrote.
    /// </summary>
    private void Refresh()
    {
        var without = 0;
        for (var i = 0; i < _sessions.Count; i++)
        {
            var notes = TracksideNotes.Load(_sessions[i].FileName);

            if (notes is null || notes.IsEmpty)
            {
                without++;
                _summaries[i].Text       = _team ? "No setup sheet or notes yet" : "No notes - nothing to judge for this session";
                _summaries[i].Foreground = (Brush)FindResource("TextMutedBrush");
                continue;
            }

            // Setup entries first, then the written lines - the first three are enough to tell sessions apart without crowding the row.
            var lines = (notes.Setup ?? new Dictionary<string, string>()).Where(kv => !string.IsNullOrWhiteSpace(kv.Value)).Select(kv => $"{kv.Key} {kv.Value}")
                .Concat((notes.Changes + "\n" + notes.Feel).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(l => !l.StartsWith("From LordeRa", StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Example: setup Front 11.5 and a blank Rear, changes "Softer rear" and feel "Loose on
            // entry\nGood on exit" give four lines, since the blank value is dropped; the row
            // shows "Front 11.5  -  Softer rear  -  Loose on entry  ...". If every line is
            // filtered out, "Notes written" is shown.
            _summaries[i].Text       = lines.Count == 0 ? "Notes written" : string.Join("  -  ", lines.Take(3)) + (lines.Count > 3 ? "  ..." : "");
            _summaries[i].Foreground = (Brush)FindResource("TextBrush");
        }

        StatusText.Text = without == 0
            ? $"{_sessions.Count} sessions, all with notes."
            : $"{_sessions.Count} sessions, {without} without notes.";
    }

    /// <summary>
    /// Saves only the session name, and only when it differs from the one already stored; every other field of the notes
    /// stays as it was.
    /// </summary>
    private void SaveName(int index)
    {
        var session = _sessions[index];
        // Trimming before the comparison means a name that differs only by surrounding spaces is
        // not rewritten.
        var name    = _names[index].Text.Trim();
        var current = TracksideNotes.Load(session.FileName);

        // Missing notes count as an empty name, so an untouched empty box writes nothing and
        // creates no file.
        if ((current?.SessionName ?? string.Empty) == name)
            return;

        try
        {
            // Existing notes are copied with only the name and timestamp replaced; with none on
            // disk a new note is built from the session's car, track, start time and driver plus
            // the typed name, with the other fields empty or null.
            TracksideNotes.Save(session.FileName, current is not null
                ? current with { SessionName = name, UpdatedUtc = DateTime.UtcNow }
                : new TracksideNote(string.Empty, string.Empty, DateTime.UtcNow, session.Stats.CarName,
                                    session.Stats.TrackName, session.StartedAt, name, null, session.Driver));
        }
        catch (Exception ex)
        {
            // The failure is caught rather than thrown, so the loops in Write and Cancel go on to
            // the remaining rows.
            StatusText.Text = "Couldn't save the name: " + ex.Message;
            _saveFailed = true;
        }
    }

    private void OnWriteClick(object sender, RoutedEventArgs e)
    {
        _saveFailed = false;
        for (var i = 0; i < _sessions.Count; i++)
            SaveName(i);
        if (_saveFailed)
            return;

        // Setting DialogResult closes the modal window and makes Show return true.
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // A name typed and then cancelled is still a name typed - nothing else on the dialog was applied.
        for (var i = 0; i < _sessions.Count; i++)
            SaveName(i);

        DialogResult = false;
    }
}
