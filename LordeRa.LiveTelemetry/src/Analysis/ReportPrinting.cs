/*
 * Renders a report into a print job from a caller-supplied FlowDocument builder. SaveAsPdf looks
 * for a local or connected queue whose name contains "Print to PDF" and sizes the document from
 * that queue's default ticket. It then writes the document through an XPS document writer. If
 * there is no such queue, or the lookup throws, it hands off to Print, which asks the user through
 * the print dialog and sizes from the printable area. Both paths pass the builder through ForPaper
 * just before writing, so each job gets a newly built document.
 */
using System;
using System.Linq;
using System.Printing;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

namespace LordeRa.LiveTelemetry.Analysis;

/// <summary>
/// Sends a report to the printer — or writes it to a PDF — rendering a flow document through a
/// WPF print job.
/// </summary>
/// <remarks>
/// A WPF <see cref="FlowDocument"/> has to be paginated before it is printed. Both paths below hand
/// its <c>DocumentPaginator</c> to the print job.
/// </remarks>
public static class ReportPrinting
{
    /// <summary>
    /// Prints the report to the machine's "Print to PDF" queue. When the machine has no such queue,
    /// the print dialog is shown instead.
    /// </summary>
    public static void SaveAsPdf(Func<FlowDocument> buildDocument, string jobName)
    {
        // The queue first, and the page size taken from its default ticket. A queue whose ticket does
        // not give a page size falls back to 794×1123.
        PrintQueue? pdf = null;
        LocalPrintServer? server = null;
        PrintQueueCollection? queues = null;
        // Any exception while listing queues is swallowed, and the search then counts as finding
        // no PDF queue.
        try
        {
            server = new LocalPrintServer();
            queues = server
                .GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
            pdf = queues
                .FirstOrDefault(q => q.Name.Contains("Print to PDF", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // fall back to the plain print path below
        }

        if (pdf is null)
        {
            Release(queues, server);
            Print(buildDocument, jobName);
            return;
        }

        try
        {
            PrintTicket ticket = pdf.DefaultPrintTicket!;
            double width = ticket?.PageMediaSize?.Width ?? 794d;
            double height = ticket?.PageMediaSize?.Height ?? 1123d;
            // The builder runs inside this try, so an exception it throws is swallowed here too,
            // unlike in Print.
            FlowDocument laidOut = ForPaper(buildDocument, width, height);

            var xps = PrintQueue.CreateXpsDocumentWriter(pdf);
            xps.Write(((IDocumentPaginatorSource)laidOut).DocumentPaginator, ticket);
        }
        catch
        {
            // The save is best-effort; an unwritable printer must not crash the popout.
        }
        finally
        {
            Release(queues, server);
        }
    }

    private static void Release(PrintQueueCollection? queues, LocalPrintServer? server)
    {
        if (queues is not null)
        {
            foreach (PrintQueue queue in queues)
            {
                queue.Dispose();
            }
            queues.Dispose();
        }
        server?.Dispose();
    }

    public static void Print(Func<FlowDocument> buildDocument, string jobName)
    {
        var dialog = new PrintDialog();
        // ShowDialog returns a nullable bool, so both false and null (dialog closed) leave before
        // the builder is ever called.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The size comes from the printable area of the printer the user chose.
        FlowDocument laidOut = ForPaper(buildDocument, dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        dialog.PrintDocument(((IDocumentPaginatorSource)laidOut).DocumentPaginator, jobName);
    }

    /// <summary>
    /// Builds a fresh laid-out document sized for paper: the builder gives an unpaginated flow document,
    /// which is then given a page size, margins, and an unbroken column so the paginator has pages to cut.
    /// </summary>
    public static FlowDocument ForPaper(Func<FlowDocument> buildDocument, double pageWidth, double pageHeight)
    {
        FlowDocument flow = buildDocument();
        flow.PageWidth = pageWidth;
        flow.PageHeight = pageHeight;
        // The padding is 42 on every side, so a page 794 wide leaves 794 − 84 = 710 for content.
        flow.PagePadding = new System.Windows.Thickness(42);
        // An infinite column width keeps the content in one column across the full content area
        // instead of splitting it into several columns.
        flow.ColumnWidth = double.PositiveInfinity;
        return flow;
    }
}
