/*
 * Turns the shared set of saved report cards into rows with a short preview, binds them to the
 * list, and sets the header subtitle and status text from the row count. Selecting a row enables
 * Read. Double-click, Enter and the Read button all go through Read, which opens the selected row
 * in its own window. That window's text and its PDF and print actions all use Compose, which
 * appends any follow-up conversation to the stored report. ShowReports has to run first, because
 * it is the only place the list gets its items.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LordeRa.Core.Analysis;
using LordeRa.LiveTelemetry.Analysis;

namespace LordeRa.LiveTelemetry;

/// <summary>
/// The Reports page: every written report in one place, newest first, each a coach line you can
/// open and read whole. Everything it lists is already written; the page only gathers and opens it.
/// </summary>
public partial class ReportsPage : UserControl
{
    /// <summary>One row: the card, the human labels for it, and the opening line to preview.</summary>
    public sealed record ReportRow(ReportCard Card, string Kindly, string Title, string Detail, string Opening);

    /// <summary>Fires when the list is shown, with the title ("Reports") and a subtitle for the page header.</summary>
    public event EventHandler<(string Title, string Subtitle)>? TitleChanged;

    /// <summary>The reports page.</summary>
    public ReportsPage()
    {
        InitializeComponent();
    }

    /// <summary>Shows every saved report, newest first, from the one list every report shares.</summary>
    public void ShowReports()
    {
        var rows = ReportCards.All().Select(card => new ReportRow(
            card,
            card.Kindly,
            card.Title,
            card.Detail,
            Opening(card.Report.ReportText))).ToList();

        ReportList.ItemsSource = rows;
        // Read stays off until a row is picked again, and OnSelectionChanged turns it back on.
        ReadButton.IsEnabled = false;
        // With 5 rows, for example, the count falls to the default arm and the subtitle is "5
        // reports, newest first".
        TitleChanged?.Invoke(this, ("Reports", rows.Count switch
        {
            0 => "Nothing written yet",
            1 => "One report, kept",
            _ => $"{rows.Count} reports, newest first"
        }));
        StatusLine.Text = rows.Count == 0
            ? "The coach has not written anything yet. Open a session and press Driver report, or ctrl-click a day's runs for a debrief."
            : "Double-click one to read it.";
    }

    /// <summary>
    /// The first sentence-ish line of a report worth showing, for the row's preview. Skips blank
    /// lines and lines without a lower-case letter, such as heading rules and all-caps headings.
    /// </summary>
    private static string Opening(string text)
    {
        // A null text gives an empty preview. For example, "=====\nLAP REVIEW\n\nBraking was
        // late." skips the rule, the all-caps heading and the blank line, and returns "Braking was
        // late."
        var line = (text ?? string.Empty).Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && l.Any(char.IsLower))
            .FirstOrDefault() ?? string.Empty;

        // A 250-character line keeps its first 200 characters, trims trailing spaces, and adds
        // "...", so a preview is at most 203 characters.
        return line.Length > 200 ? line[..200].TrimEnd() + "..." : line;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection gives null, which is not a ReportRow, so the button is disabled.
        ReadButton.IsEnabled = ReportList.SelectedItem is ReportRow;
    }

    private void OnReportDoubleClick(object sender, MouseButtonEventArgs e) => Read();

    private void OnReportKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter opens the report, and every other key is left to the list.
        if (e.Key == Key.Enter)
        {
            Read();
        }
    }

    private void OnReadClick(object sender, RoutedEventArgs e) => Read();

    /// <summary>Opens the whole report in its own window, printable, which also puts back anything asked after it.</summary>
    private void Read()
    {
        // All three triggers land here, so with nothing selected no window opens.
        if (ReportList.SelectedItem is not ReportRow row)
        {
            return;
        }

        var report = row.Card.Report;
        var window = new TextReportWindow(row.Title, row.Title,
            Compose(report)) { Owner = Window.GetWindow(this) };
        var printed = Compose(report);
        // The document builder is handed over as a delegate, so it is not built while the window
        // is being set up.
        window.AddAction("Save as PDF...", () =>
            ReportPrinting.SaveAsPdf(() => ReportDocumentBuilder.Build(printed), row.Title));
        window.AddAction("Print...", () =>
            ReportPrinting.Print(() => ReportDocumentBuilder.Build(printed), row.Title));
        window.SetStatus(row.Detail);
        window.Show();
    }

    /// <summary>
    /// The report, plus anything the coach was asked afterwards. A follow-up chat is kept as the
    /// report's record and never rewrites what was logged at the time, so it has to be put back
    /// here or reading it again would come back as if the conversation never happened.
    /// </summary>
    private static string Compose(SavedReport report)
    {
        var followUp = report.Conversation;
        // With no follow-up, the stored text is returned exactly as it was written.
        if (followUp is null || followUp.Count == 0)
        {
            return report.ReportText;
        }

        // The trimmed end plus the two line breaks leave exactly one blank line before the
        // heading.
        var text = new System.Text.StringBuilder(report.ReportText.TrimEnd());
        text.AppendLine();
        text.AppendLine();
        text.AppendLine("WHAT WAS ASKED AFTERWARDS");

        foreach (var message in followUp)
        {
            text.AppendLine();
            // The role check ignores case, so "User" also gets the "Asked: " prefix. Any other
            // role is shown as plain text, each message after a blank line.
            text.AppendLine(string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase)
                ? "Asked: " + message.Text.Trim()
                : message.Text.Trim());
        }

        return text.ToString();
    }
}
