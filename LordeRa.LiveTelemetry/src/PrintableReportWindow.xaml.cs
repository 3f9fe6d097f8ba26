/*
 * Shows a report document built by a delegate, and hands the same delegate to printing, PDF saving
 * and sharing. Sharing lays the document out on A4 at 96 dpi. It draws each page over white into a
 * 192 dpi bitmap, writes one PNG per page into a temp folder and passes the paths to the system
 * share sheet. A failure in sharing is shown in a dialog that points to Save PDF instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using LordeRa.LiveTelemetry.Analysis;
using LordeRa.LiveTelemetry.Dialogs;

namespace LordeRa.LiveTelemetry;

public partial class PrintableReportWindow : Window
{
    // The document is built once when the window opens; saving, printing and sharing each build their own copy.
    private readonly Func<System.Windows.Documents.FlowDocument?> _buildDocument;

    public PrintableReportWindow(Func<System.Windows.Documents.FlowDocument?> buildDocument)
    {
        InitializeComponent();
        _buildDocument = buildDocument;
        // A FlowDocument can sit in only one viewer or paginator at a time, so the other outputs
        // are given the builder rather than this instance.
        Viewer.Document = buildDocument();
    }

    private void OnSavePdfClick(object sender, RoutedEventArgs e)
    {
        ReportPrinting.SaveAsPdf(_buildDocument, "LordeRa driver report");
    }

    private void OnShareClick(object sender, RoutedEventArgs e)
    {
        // Each page goes out as a PNG in a temp folder and is handed to the system share sheet.
        try
        {
            // CreateDirectory does nothing if the folder already exists; pages from earlier shares
            // stay there, kept apart by the timestamp in each name.
            string sharePath = Path.Combine(System.IO.Path.GetTempPath(), "LordeRa-share");
            Directory.CreateDirectory(sharePath);

            var pagePaths = RenderPageImages(sharePath);
            ShareSheet.ShareFiles(
                this,
                "LordeRa driver report",
                pagePaths);
        }
        catch (Exception ex)
        {
            AppDialog.Show(
                this,
                "Share",
                $"Sharing isn't available here ({ex.Message}).\n\nUse Save PDF... and share the file instead.");
        }
    }

    private List<string> RenderPageImages(string directory)
    {
        // Laid out on an A4 page at 96 dpi.
        IDocumentPaginatorSource paginator = ReportPrinting.ForPaper(_buildDocument, 794, 1123);
        DocumentPaginator page = paginator.DocumentPaginator;
        // The size is set before the pages are counted, since the page count depends on it.
        page.PageSize = new System.Windows.Size(794, 1123);
        page.ComputePageCount();

        // One PNG per page, timestamped per export rather than overwriting the previous one.
        string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var pages = new List<string>();
        for (int i = 0; i < page.PageCount; i++)
        {
            using DocumentPage pageContent = page.GetPage(i);
            const double targetWidth = 794;
            const double targetHeight = 1123;

            // Drawn over a white backdrop, so the image has no transparent areas.
            var drawingVisual = new System.Windows.Media.DrawingVisual();
            using (System.Windows.Media.DrawingContext context = drawingVisual.RenderOpen())
            {
                context.DrawRectangle(
                    System.Windows.Media.Brushes.White,
                    null,
                    new System.Windows.Rect(0, 0, targetWidth, targetHeight));

                // Stretch None with top-left alignment draws the page at its own size from the
                // corner, instead of scaling it to fill the rectangle.
                var brush = new System.Windows.Media.VisualBrush(pageContent.Visual)
                {
                    Stretch = System.Windows.Media.Stretch.None,
                    AlignmentX = System.Windows.Media.AlignmentX.Left,
                    AlignmentY = System.Windows.Media.AlignmentY.Top
                };
                context.DrawRectangle(
                    brush,
                    null,
                    new System.Windows.Rect(0, 0, targetWidth, targetHeight));
            }

            // Rendered at twice the page size, 192 dpi.
            var renderTarget = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)(targetWidth * 2),
                (int)(targetHeight * 2),
                192,
                192,
                System.Windows.Media.PixelFormats.Pbgra32);
            renderTarget.Render(drawingVisual);

            // PNG rather than JPEG, so text and pale bands keep their edges and colours.
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTarget));
            string path = Path.Combine(
                directory,
                $"driver-report-{timestamp}-page{i + 1}.png");
            using (FileStream stream = File.Create(path))
            {
                encoder.Save(stream);
                // A path is listed only after its file is written; an exception partway through
                // goes to the catch in OnShareClick.
                pages.Add(path);
            }
        }

        return pages;
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        ReportPrinting.Print(_buildDocument, "LordeRa driver report");
    }
}
