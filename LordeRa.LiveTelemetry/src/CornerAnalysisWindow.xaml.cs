/*
 * Shows a corner-by-corner pace table for one lap beside a track map and numbered segment buttons.
 * Clicking a button or a segment on the map opens a detail window for that corner. The constructor
 * makes the window its own `DataContext`, so the XAML buttons bind to `SegmentEntries`; it also
 * passes the target lap and corners to the map and builds the table as a `FlowDocument`.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Charting;

namespace LordeRa.LiveTelemetry;

/// <summary>
/// Pace by corner - one row per corner, where you are faster and where you are not -
/// with the segment buttons beside it for the detail of any one of them.
/// </summary>
public partial class CornerAnalysisWindow : Window
{
    private static readonly Brush BestBrush;

    private readonly LapTrace _targetLap;
    private readonly IReadOnlyList<CornerSegment> _corners;
    private readonly IReadOnlyList<LapTrace> _visibleLaps;
    private readonly IReadOnlyList<TelemetryChannelInfo> _channels;
    private readonly string _sessionFileName;

    static CornerAnalysisWindow()
    {
        BestBrush = new SolidColorBrush(Color.FromRgb(200, 106, 224));
        // Frozen, so every window can share this one static brush.
        BestBrush.Freeze();
    }

    public CornerAnalysisWindow(string header, LapTrace targetLap, IReadOnlyList<CornerSegment> corners, IReadOnlyList<ReportLine> tableLines,
        IReadOnlyList<LapTrace> visibleLaps, IReadOnlyList<TelemetryChannelInfo> channels, string sessionFileName)
    {
        InitializeComponent();
        _targetLap = targetLap;
        _corners = corners;
        _visibleLaps = visibleLaps;
        _channels = channels;
        _sessionFileName = sessionFileName;
        // `SegmentEntries` raises no change notification, so it is filled before `DataContext` is
        // set and stays fixed for the window's life.
        SegmentEntries = corners.Select(c => SegmentEntry.For(c.Number)).ToList();
        DataContext = this;
        HeaderText.Text = header;
        // Clicks on the map go through the same `OpenSegment` as the buttons.
        TrackMap.SegmentClicked += (_, number) => OpenSegment(number);
        TrackMap.SetLap(targetLap.Samples, corners, true);

        // The table arrives as lines so the personal bests can be picked out in colour.
        var block = new Paragraph { Margin = new Thickness(0) };
        for (int i = 0; i < tableLines.Count; i++)
        {
            var line = tableLines[i];
            var run = new Run(line.Text);
            if (line.IsBest) run.Foreground = BestBrush;
            block.Inlines.Add(run);
            // Breaks go only between lines: three lines give three runs and two breaks, with no
            // blank line at the end.
            if (i < tableLines.Count - 1) block.Inlines.Add(new LineBreak());
        }
        // A fixed page width keeps the monospaced rows from rewrapping when the window narrows;
        // the horizontal scrollbar takes over instead.
        BodyText.Document = new FlowDocument(block) { PageWidth = 620 };
    }

    public IReadOnlyList<SegmentEntry> SegmentEntries { get; }

    private void OnSegmentButtonClick(object sender, RoutedEventArgs e)
    {
        // Inside the item template, the button's `DataContext` is its `SegmentEntry`.
        if (((Button)sender).DataContext is SegmentEntry entry) OpenSegment(entry.Number);
    }

    public void OpenSegment(int segmentNumber)
    {
        var segment = _corners.FirstOrDefault(c => c.Number == segmentNumber);
        // A number with no matching corner opens nothing; otherwise each call opens a new detail
        // window owned by this one.
        if (segment == null) return;
        new SegmentDetailWindow(segment, _targetLap, _visibleLaps, _channels, _sessionFileName) { Owner = this }.Show();
    }
}
