/*
 * Shows one stretch of track across every visible lap: a per-lap metrics table, the target lap
 * traced on the track map with braking and throttle markers, and one chart per channel framed on
 * the stretch. The constructor stores the laps, picks the channels, wires map hover and Alt+Left,
 * and calls ShowStretch, which is the single place that recomputes metrics, trims laps and
 * re-frames the map and chart axes. ShowStretch sets the fields that RestyleForSelection and the
 * drag and cursor code read later: the stretch, the trimmed laps, the table rows and the optimum
 * and best lap numbers. The overlay rectangles in each chart's template register themselves on
 * Loaded into the band and cursor lists that the drag and hover code walk. A wide drag pushes the
 * current stretch onto the history and shows the cut, and GoBack pops the history back into
 * ShowStretch.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LiveChartsCore.SkiaSharpView.WPF;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Charting;
using SkiaSharp;

namespace LordeRa.LiveTelemetry;

/// <summary>
/// One window drills into one corner: the chosen channels drawn over that corner's stretch for every
/// visible lap, its line traced on the track map, and a per-lap metrics table.
///
/// Hovering a chart slides a cursor across all of them and across the track map together, and
/// dragging across a chart cuts a sub-stretch of the corner. Cutting re-frames the stretch, saves the
/// previous one to a back list, and recomputes the segment metrics for whatever is inside, so the
/// numbers always describe what is on screen. "Back" pops that list. Positions are converted through
/// each chart's own axis rather than assumed.
/// </summary>
public partial class SegmentDetailWindow : Window
{
    /// <summary>The hue of the lap fastest through the stretch.</summary>
    private static readonly SKColor OptimumSkColor = new(200, 106, 224);
    /// <summary>The hue of the lap with the fastest lap time.</summary>
    private static readonly SKColor BestLapSkColor = new(60, 208, 126);
    /// <summary>
    /// The selected lap: white and opaque, so it stands out against the muted other laps.
    /// </summary>
    private static readonly SKColor SelectedSkColor = new(255, 255, 255);
    /// <summary>
    /// WPF twins of the colours used in the table rows and map markers; freezing makes the shared
    /// static brushes unmodifiable.
    /// </summary>
    private static readonly Brush OptimumBrush = Frozen(new SolidColorBrush(Color.FromRgb(200, 106, 224)));
    private static readonly Brush BestLapBrush = Frozen(new SolidColorBrush(Color.FromRgb(60, 208, 126)));
    /// <summary>
    /// Table text for laps that are neither the optimum nor the best lap.
    /// </summary>
    private static readonly Brush NormalBrush = Frozen(new SolidColorBrush(Color.FromRgb(216, 216, 222)));
    private static readonly Brush SelectedDotBrush = Frozen(new SolidColorBrush(Colors.White));
    /// <summary>
    /// Map-marker fill for laps that are not marked in any way.
    /// </summary>
    private static readonly Brush NormalDotBrush = Frozen(new SolidColorBrush(Color.FromRgb(138, 138, 148)));

    /// <summary>The channel rows, one chart each.</summary>
    public ObservableCollection<ChannelChartRow> Rows { get; } = new();
    /// <summary>
    /// The table rows, one per lap whose metrics could be computed, with the target lap first.
    /// </summary>
    public ObservableCollection<SegmentLapEntry> LapEntries { get; } = new();

    /// <summary>
    /// Each chart row paired with its channel info, whose colour gives the muted laps their tint;
    /// filled on the first ShowStretch only.
    /// </summary>
    private readonly List<(TelemetryChannelInfo Info, ChannelChartRow Row)> _chartRows = new();
    /// <summary>The visible laps, trimmed to the stretch.</summary>
    private readonly List<LapTrace> _trimmedLaps = new();
    /// <summary>
    /// Stretches to return to, pushed when a drag cuts and popped by GoBack; the label travels with
    /// each one, so a returned cut still reads "Dragged".
    /// </summary>
    private readonly Stack<(CornerSegment Segment, string? Label)> _history = new();
    /// <summary>
    /// The drag highlight rectangle over each chart, paired with that chart so its axis can place
    /// the band; kept current by the Loaded and Unloaded handlers.
    /// </summary>
    private readonly List<(CartesianChart Chart, Rectangle Line)> _bandOverlays = new();
    /// <summary>The one-pixel cursor line laid over each chart.</summary>
    private readonly List<(CartesianChart Chart, Rectangle Line)> _cursorOverlays = new();
    /// <summary>
    /// Lap with the lowest positive segment time in the current stretch; null when no lap
    /// qualifies.
    /// </summary>
    private int? _optimumLapNumber;
    /// <summary>
    /// Lap with the lowest lap time among those same ranked laps, not among every lap.
    /// </summary>
    private int? _bestLapNumber;
    private readonly LapTrace _targetLap;
    private readonly IReadOnlyList<LapTrace> _visibleLaps;
    private readonly IReadOnlyList<TelemetryChannelInfo> _channels;
    private readonly string _sessionFileName;
    /// <summary>
    /// Null when the length can't be worked out; Dist then prints percentages instead of metres.
    /// </summary>
    private readonly double? _trackLengthM;
    /// <summary>
    /// The stretch being inspected, and the label that says what it is ("Dragged" for a cut).
    /// </summary>
    private CornerSegment? _segment;
    /// <summary>
    /// Null for a numbered corner, in which case the header shows "S" and the segment number.
    /// </summary>
    private string? _label;

    // Drag state: where a drag began and ended, in track distance, and the chart capturing the mouse.
    private CartesianChart? _dragChart;
    /// <summary>
    /// Both ends are clamped into the current stretch and may be in either order; lo and hi are
    /// taken when the band is drawn and when the cut is made.
    /// </summary>
    private float _dragFromPct;
    private float _dragToPct;
    /// <summary>
    /// True once the drag spans at least MinimumDragPct; only a wide drag cuts a new stretch on
    /// release.
    /// </summary>
    private bool _dragIsWide;
    /// <summary>The last cursor position pushed to the charts, so an unchanged position is skipped.</summary>
    private float? _lastCursorPct;

    /// <summary>
    /// The segment and label given here are the first stretch shown, with an empty history, so Back
    /// starts hidden.
    /// </summary>
    public SegmentDetailWindow(CornerSegment segment, LapTrace targetLap, IReadOnlyList<LapTrace> visibleLaps,
        IReadOnlyList<TelemetryChannelInfo> channels, string sessionFileName, string? label = null)
    {
        InitializeComponent();
        // The XAML binds Rows and LapEntries, so the window is its own data context.
        DataContext = this;

        _targetLap = targetLap;
        _visibleLaps = visibleLaps;
        _sessionFileName = sessionFileName;
        // Computed before ShowStretch, because Dist, used by the header and the table, reads it.
        _trackLengthM = TrackGeometry.LapLengthMetres(targetLap.Samples);

        // Column widths match the row format in ShowStretch. Without pedal data the last two
        // columns are headed Slows and Pickup, though they hold the same braking-point and
        // throttle-commit values.
        ListHeader.Text = targetLap.PedalsMeasured
            ? $"{"Lap",-5} {"Time",-7} {"D tgt",-7} {"km/h",-6} {"Brake",-6} Thr"
            : $"{"Lap",-5} {"Time",-7} {"D tgt",-7} {"km/h",-6} {"Slows",-6} Pickup";

        // With no channels given, everything this lap can fill: the pedal channels only when
        // pedals were measured.
        _channels = channels.Count > 0 ? channels : [.. TelemetryChannelInfo.All.Where(i =>
            targetLap.PedalsMeasured ? i.Channel <= TelemetryChannel.Brake : i.Channel is TelemetryChannel.Speed or TelemetryChannel.SteeringAngle)];

        // Hovering the map moves the same cursor as hovering a chart.
        SegmentMap.PositionHovered += (_, pct) => SetCursor(pct);

        // Alt+Left goes back. With Alt held, WPF reports Key.System and carries the real key in SystemKey.
        PreviewKeyDown += (_, e) =>
        {
            // Modifiers must be exactly Alt, so Ctrl+Alt+Left or Shift+Alt+Left does not go back.
            if (e.Key == Key.System && e.SystemKey == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt)
            {
                GoBack();
                // Marking the key handled stops Alt+Left from reaching any other handler.
                e.Handled = true;
            }
        };

        // Everything on screen is built by ShowStretch, so it has to run after the fields above
        // are set.
        ShowStretch(segment, label);
    }

    /// <summary>Metres along the lap for a track-distance fraction when the lap length is known, otherwise a percentage.</summary>
    private string Dist(float pct) => _trackLengthM is { } l ? $"{(pct * l):0}m" : $"{pct * 100f:0.0}%";

    /// <summary>
    /// Frames the table, the map and the charts on one stretch of track, for every visible lap. The
    /// metrics are recomputed per lap for whatever the stretch holds.
    /// </summary>
    private void ShowStretch(CornerSegment segment, string? label)
    {
        // The drag and cursor code read _segment for clamping, so it is set before anything else.
        _segment = segment;
        _label = label;
        // New axis limits change the pixel mapping, so the remembered cursor is cleared and the
        // next hover is never skipped as unchanged.
        _lastCursorPct = null;
        // For example segment 3 from 0.25 to 0.30 of a 4000 m lap, apex 0.27, reads "S3  1000m -
        // 1200m, apex 1080m - " followed by the file name.
        HeaderText.Text = $"{label ?? $"S{segment.Number}"}  {Dist(segment.StartPct)} - {Dist(segment.EndPct)}, " +
                          $"apex {Dist(segment.ApexPct)} - {_sessionFileName}";

        // Back appears only when there is a stretch to return to; its text comes from the entry on
        // top of the history.
        BackButton.Visibility = _history.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_history.TryPeek(out var back))
            BackText.Text = back.Label is { } l ? $"Back" : $"Back to S{back.Segment.Number}";

        // The target lap goes first so its row leads the table; the other visible laps follow,
        // skipping the target so it is listed once.
        var lapsOnScreen = new List<LapTrace> { _targetLap };
        lapsOnScreen.AddRange(_visibleLaps.Where(l => l != _targetLap));

        LapEntries.Clear();
        _trimmedLaps.Clear();
        // Laps whose metrics come back null are left out of the table, the ranking and the map
        // markers.
        var metricsByLap = lapsOnScreen
            .Select(l => (Lap: l, Metrics: CornerMetricsCalculator.Compute(l, segment)))
            .Where(x => x.Metrics is not null)
            .Select(x => (x.Lap, Metrics: x.Metrics!))
            .ToList();
        // Only positive segment times are ranked; a zero or missing time keeps a lap out of both
        // the optimum and the best-lap choice.
        var rankedLaps = metricsByLap.Where(x => x.Metrics.SegmentSeconds is > 0f).ToList();
        _optimumLapNumber = rankedLaps.Count > 0 ? rankedLaps.MinBy(x => x.Metrics.SegmentSeconds).Metrics?.LapNumber : null;
        var timedLaps = rankedLaps.Where(x => x.Lap.LapTimeSeconds is not null).ToList();
        _bestLapNumber = timedLaps.Count > 0 ? timedLaps.MinBy(x => x.Lap.LapTimeSeconds!.Value).Lap?.LapNumber : null;
        // Null when the target lap had no metrics; every delta then shows "--".
        var selectedMetrics = metricsByLap.FirstOrDefault(x => x.Lap == _targetLap).Metrics;

        foreach (var (lap, metrics) in metricsByLap)
        {
            var isTarget = lap == _targetLap;
            var lapText = isTarget ? LordeRa.Core.Telemetry.LapLabels.Format(metrics.LapNumber) + "*" : LordeRa.Core.Telemetry.LapLabels.Format(metrics.LapNumber);
            // The delta is this lap's segment time minus the target's: 4.512 against 4.300 prints
            // "+0.212", and the two format sections force the sign either way.
            var deltaText = !isTarget && selectedMetrics is not null ? $"{metrics.SegmentSeconds - selectedMetrics.SegmentSeconds:+0.000;-0.000}" : "--";
            var brakeText = metrics.BrakingPointPct is { } brakeAt ? Dist(brakeAt) : "--";
            var throttleText = metrics.ThrottleCommitPct is { } throttleAt ? Dist(throttleAt) : "--";
            // Padded to the same widths as ListHeader so the columns line up in the monospaced
            // font.
            var rowText = $"{lapText,-5} {metrics.SegmentSeconds,-7:0.000} {deltaText,-7} {metrics.MinSpeedKmh,-6:0.0} {brakeText,-6} {throttleText}";
            // A lap that is both optimum and best takes the optimum colour.
            var rowBrush = metrics.LapNumber == _optimumLapNumber
                ? OptimumBrush
                : (metrics.LapNumber == _bestLapNumber ? BestLapBrush : NormalBrush);
            LapEntries.Add(new SegmentLapEntry(lap, metrics, rowText, rowBrush));
        }

        // When the target is among the visible laps the visible list is trimmed as it is;
        // otherwise the target-first list is used, so the target lap is always charted.
        var lapsOnScreenForTrim = _visibleLaps.Contains(_targetLap)
            ? _visibleLaps
            : lapsOnScreen.ToList();
        foreach (var lap in lapsOnScreenForTrim)
        {
            var trimmed = Trim(lap, segment);
            // A lap with two or fewer samples inside the stretch is not charted, although it can
            // still have a table row.
            if (trimmed.Samples.Count > 2) _trimmedLaps.Add(trimmed);
        }

        // The map traces only the target lap's samples inside the stretch, with the stretch as its
        // one segment.
        SegmentMap.SetLap(Trim(_targetLap, segment).Samples, new[] { segment }, closeLoop: false);
        // The map cursor starts hidden on a new stretch.
        SegmentMap.SetCursor(null);

        // Charts are created once and kept; a later stretch only re-frames them.
        if (_chartRows.Count == 0)
        {
            foreach (var info in _channels)
            {
                // One chart row per chosen channel, created in channel order.
                var row = new ChannelChartRow(info);
                // No current lap here; only the lap history is drawn.
                row.RefreshCurrentLap(-1, []);
                _chartRows.Add((info, row));
                Rows.Add(row);
            }
        }

        foreach (var (_, row) in _chartRows)
        {
            // The x axis is track distance in percent, so fractions are scaled by 100: a stretch
            // from 0.25 to 0.30 shows 25 to 30.
            row.XAxes[0].MinLimit = segment.StartPct * 100d;
            row.XAxes[0].MaxLimit = segment.EndPct * 100d;
        }

        // A new stretch starts with no lap selected.
        LapList.SelectedItem = null;
        // This call draws the freshly trimmed laps into the charts and puts the braking and
        // throttle markers on the map, so it must come after _trimmedLaps and LapEntries are
        // rebuilt.
        RestyleForSelection(null);
        // The cursor lines stay hidden until the pointer moves over a chart.
        HideCursorLines();
    }

    // ---- interaction ------------------------------------------------------

    // The drag highlight: one band per chart, registered as each chart's template loads.
    private void OnSelectionBandLoaded(object sender, RoutedEventArgs e)
    {
        // The template puts the chart first in its Grid, so the band is paired with Children[0];
        // the duplicate check matters because Loaded can fire again for the same element.
        var band = (Rectangle)sender;
        if (band.Parent is Grid g && g.Children.Count > 0 && g.Children[0] is CartesianChart chart &&
            !_bandOverlays.Any(o => o.Line == band))
            _bandOverlays.Add((chart, band));
    }

    private void OnSelectionBandUnloaded(object sender, RoutedEventArgs e)
    {
        var band = (Rectangle)sender;
        // An unloaded chart template drops out of the list and stops being positioned.
        _bandOverlays.RemoveAll(o => o.Line == band);
    }

    private void OnChartDragStart(object sender, MouseButtonEventArgs e)
    {
        var chart = (CartesianChart)sender;
        // No drag begins while the chart is unmeasured or before any stretch is set.
        if (PctAt(chart, e.GetPosition(chart).X) is not { } pct || _segment is not { } segment) return;
        _dragChart = chart;
        // A press left of a stretch from 0.25 to 0.30, read as 0.24, starts the drag at 0.25.
        _dragFromPct = Math.Clamp(pct, segment.StartPct, segment.EndPct);
        _dragToPct = _dragFromPct;
        _dragIsWide = false;
        // Capturing the mouse keeps moves and the release coming to this chart even when the
        // pointer leaves it.
        chart.CaptureMouse();
    }

    /// <summary>
    /// Two percent of the stretch width, but never under 0.0002 of a lap: a stretch from 0.25 to
    /// 0.30 needs a drag of at least 0.001.
    /// </summary>
    private float MinimumDragPct => _segment is { } s ? Math.Max(0.0002f, (s.EndPct - s.StartPct) * 0.02f) : 0.004f;

    private void UpdateDrag(float? pct)
    {
        if (_segment is not { } segment) return;
        // A null position, from an unmeasured chart, keeps the last end point.
        if (pct is { } p) _dragToPct = Math.Clamp(p, segment.StartPct, segment.EndPct);

        // Below the threshold the band is hidden and the release will not cut.
        _dragIsWide = Math.Abs(_dragToPct - _dragFromPct) >= MinimumDragPct;
        if (!_dragIsWide) { HideSelectionBands(); return; }

        // The hover cursor steps aside while a selection is being drawn.
        SetCursor(null);

        // A right-to-left drag gives the same band as a left-to-right one.
        var lo = Math.Min(_dragFromPct, _dragToPct);
        var hi = Math.Max(_dragFromPct, _dragToPct);
        // Each band's left edge is its margin, and its width reaches to the other end of the drag.
        foreach (var (chart, band) in _bandOverlays)
        {
            // A chart that is unmeasured or can't map either end hides its band and is skipped.
            if (chart.ActualWidth <= 0 || PixelAt(chart, lo) is not { } x0 || PixelAt(chart, hi) is not { } x1)
            { band.Visibility = Visibility.Hidden; continue; }
            // The ends are clamped to the chart's width, so the band never reaches past the chart.
            var left = Math.Clamp(x0, 0, chart.ActualWidth);
            var right = Math.Clamp(x1, 0, chart.ActualWidth);
            band.Margin = new Thickness(left, 0, 0, 0);
            band.Width = Math.Max(0, right - left);
            band.Visibility = band.Width > 0 ? Visibility.Visible : Visibility.Hidden;
        }
    }

    private void HideSelectionBands()
    {
        foreach (var (_, band) in _bandOverlays) band.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Releasing the button finishes the drag started on that chart.
    /// </summary>
    private void OnChartDragEnd(object sender, MouseButtonEventArgs e) => EndDrag();

    private void EndDrag()
    {
        // Returns when no drag is in progress, for example on a release that did not follow a
        // press on a chart.
        if (_dragChart is not { } chart) return;
        chart.ReleaseMouseCapture();
        _dragChart = null;
        HideSelectionBands();
        // A narrow drag ends like a click: capture is released and the stretch stays as it was.
        if (!_dragIsWide || _segment is not { } segment) return;
        _dragIsWide = false;

        var lo = Math.Min(_dragFromPct, _dragToPct);
        var hi = Math.Max(_dragFromPct, _dragToPct);
        // The slowest point of the cut becomes its apex, or its middle when the cut has no samples.
        var apex = SlowestPct(_targetLap, lo, hi) ?? (lo + hi) / 2f;

        // Pushed before ShowStretch, so the new stretch finds a history entry and shows Back.
        _history.Push((segment, _label));
        // The cut gets segment number 0, and the "Dragged" label replaces the number in the
        // header.
        ShowStretch(new CornerSegment(0, lo, apex, hi), "Dragged");
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => GoBack();

    private void GoBack()
    {
        // With an empty history nothing changes.
        if (_history.TryPop(out var previous)) ShowStretch(previous.Segment, previous.Label);
    }

    /// <summary>The track-distance fraction of the lap's slowest sample inside a cut.</summary>
    private static float? SlowestPct(LapTrace lap, float fromPct, float toPct)
    {
        // Samples on either end of the range count, and the strict speed test keeps the first of
        // several equally slow samples; null means no sample falls in the range.
        float? at = null;
        float speed = float.MaxValue;
        foreach (var s in lap.Samples)
        {
            if (s.DistancePct < fromPct || s.DistancePct > toPct || s.Speed >= speed) continue;
            speed = s.Speed;
            at = s.DistancePct;
        }
        return at;
    }

    /// <summary>
    /// The chart pixel at a track-distance fraction, or null while the chart has not been measured yet.
    /// </summary>
    private static double? PixelAt(CartesianChart chart, float pct)
    {
        try
        {
            // Only X is read; the y value given is ignored.
            return chart.ScaleDataToPixels(new LiveChartsCore.Drawing.LvcPointD(pct * 100d, 0d)).X;
        }
        catch (IndexOutOfRangeException)
        {
            // Callers treat null as "unmeasured" and hide or skip the overlay.
            return null;
        }
    }

    // ---- hover cursor -------------------------------------------------------

    /// <summary>Hides every chart's cursor line.</summary>
    private void HideCursorLines()
    {
        // Used when a new stretch is shown.
        foreach (var (_, line) in _cursorOverlays) line.Visibility = Visibility.Hidden;
    }

    private void OnCursorOverlayLoaded(object sender, RoutedEventArgs e)
    {
        var line = (Rectangle)sender;
        // Same registration as the drag band: paired with the chart in Children[0], and added only
        // once.
        if (line.Parent is Grid g && g.Children.Count > 0 && g.Children[0] is CartesianChart chart &&
            !_cursorOverlays.Any(o => o.Line == line))
            _cursorOverlays.Add((chart, line));
    }

    private void OnCursorOverlayUnloaded(object sender, RoutedEventArgs e)
    {
        var line = (Rectangle)sender;
        // An unloaded cursor line is forgotten, so SetCursor stops positioning it.
        _cursorOverlays.RemoveAll(o => o.Line == line);
    }

    private void OnChartPointerMoved(object sender, MouseEventArgs e)
    {
        // While dragging, the position is read against the captured chart rather than the sender,
        // so the band follows even when the pointer is over another chart.
        if (_dragChart is { } dragChart)
        {
            // If the button is already up when a move arrives, the drag is finished here instead
            // of waiting for a release.
            if (e.LeftButton == MouseButtonState.Pressed) UpdateDrag(PctAt(dragChart, e.GetPosition(dragChart).X));
            else EndDrag();
            return;
        }
        // Outside a drag, moving over any chart moves the shared cursor.
        var chart = (CartesianChart)sender;
        SetCursor(PctAt(chart, e.GetPosition(chart).X));
    }

    /// <summary>
    /// Leaving a chart hides the cursor on every chart and on the map.
    /// </summary>
    private void OnChartPointerLeft(object sender, MouseEventArgs e) => SetCursor(null);

    /// <summary>
    /// Slides the map's cursor and every chart's cursor line to the hovered distance, using each
    /// chart's own axis mapping. Null, or a distance outside the stretch, hides the cursor. The
    /// distance snaps to a thousandth of a lap, and an unchanged position is skipped.
    /// </summary>
    private void SetCursor(float? distancePct)
    {
        // A hover outside the stretch would park the cursor at a chart edge; outside means off.
        if (distancePct is { } c && _segment is { } range && (c < range.StartPct || (c > range.EndPct && range.EndPct < 1f)))
            distancePct = null;
        // A thousandth of a lap is finer than a marker or a chart can show.
        var snapped = distancePct is { } p ? (float?)(MathF.Round(p * 1000f) / 1000f) : null;
        // Snapping means small moves within one thousandth, such as 0.27346 and 0.27349, both
        // 0.273, stop here without touching the overlays.
        if (snapped == _lastCursorPct) return;
        _lastCursorPct = snapped;

        // The map gets the same snapped value, including null, which hides its cursor.
        SegmentMap.SetCursor(snapped);

        // Track distance is the x-axis, 0-100; each chart has its own axis window, so the mapping
        // is asked of the chart rather than assumed.
        foreach (var (chart, line) in _cursorOverlays)
        {
            // A chart shows its line only when it is measured and the distance maps to a pixel
            // inside its width; otherwise that chart's line hides.
            if (snapped is { } d && chart.ActualWidth > 0 && PixelAt(chart, d) is { } x && x is >= 0 && x <= chart.ActualWidth)
            {
                line.Margin = new Thickness(x, 0, 0, 0);
                line.Visibility = Visibility.Visible;
            }
            else line.Visibility = Visibility.Hidden;
        }
    }

    /// <summary>
    /// The track-distance fraction under a chart pixel, or null when the chart has not been measured yet.
    /// </summary>
    private static float? PctAt(CartesianChart chart, double pixelX)
    {
        try
        {
            // The inverse of PixelAt: an x value of 27.5 on the axis comes back as 0.275 of a lap.
            var d = chart.ScalePixelsToData(new LiveChartsCore.Drawing.LvcPointD(pixelX, 0d));
            return (float)(d.X / 100d);
        }
        catch (IndexOutOfRangeException)
        {
            // The chart has not been measured yet.
            return null;
        }
    }

    // ---- lap selection --------------------------------------------------

    private void OnLapSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection gives null, which restyles with no lap picked out.
        var selected = (LapList.SelectedItem as SegmentLapEntry)?.Lap.LapNumber;
        RestyleForSelection(selected);
    }

    /// <summary>
    /// Redraws the laps with the selected lap, the optimum and the best lap picked out in their
    /// colours and drawn last, and puts every lap's braking and throttle points on the map. Null
    /// means no lap is selected.
    /// </summary>
    private void RestyleForSelection(int? selectedLapNumber)
    {
        // Sort keys are best, optimum, then selected, with the first dominant: unmarked laps lead,
        // then a plain selected lap, then the optimum, and the best lap ends the list. Equal keys
        // keep the trimmed order.
        var ordered = _trimmedLaps
            .OrderBy(l => l.LapNumber == _bestLapNumber ? 1 : 0)
            .ThenBy(l => l.LapNumber == _optimumLapNumber ? 1 : 0)
            .ThenBy(l => l.LapNumber == selectedLapNumber ? 1 : 0)
            .ToList();
        foreach (var (info, row) in _chartRows)
        {
            // The other laps are muted so the marked laps stay the subject.
            var muted = info.Color.WithAlpha(80);
            // Precedence is selected, then optimum, then best; the first two draw at 2.8 px, best
            // at 2.4, muted laps at 1.6.
            row.RebuildHistory(ordered, lap => lap.LapNumber == selectedLapNumber
                ? new ChannelChartRow.HistoryStyle(SelectedSkColor, 2.8f)
                : lap.LapNumber == _optimumLapNumber
                ? new ChannelChartRow.HistoryStyle(OptimumSkColor, 2.8f)
                : lap.LapNumber == _bestLapNumber
                ? new ChannelChartRow.HistoryStyle(BestLapSkColor, 2.4f)
                : new ChannelChartRow.HistoryStyle(muted, 1.6f));
        }

        // Braking and throttle points, larger for the marked laps and drawn smallest first.
        var markers = new List<TrackMarker>();
        // Marker positions come from each table row's full, untrimmed lap; a lap without a table
        // row gets no markers.
        foreach (var row in LapEntries)
        {
            var number = row.Metrics.LapNumber;
            // Marked laps get larger dots.
            var isMarkedLap = number == _optimumLapNumber || number == _bestLapNumber || number == selectedLapNumber;
            // For dots the selected lap's white wins over the optimum and best colours, while
            // table rows ignore selection.
            var brush = number == selectedLapNumber
                ? SelectedDotBrush
                : (number == _optimumLapNumber
                    ? OptimumBrush
                    : (number == _bestLapNumber ? BestLapBrush : NormalDotBrush));
            if (row.Metrics.BrakingPointPct is { } brakingAt)
            {
                // The marker sits at the lap sample nearest the braking distance.
                var sample = SampleNearest(row.Lap, brakingAt);
                markers.Add(new TrackMarker(sample.Latitude, sample.Longitude, brush,
                    isMarkedLap ? 5.5 : 3.5, Hollow: false));
            }
            if (row.Metrics.ThrottleCommitPct is { } throttleAt)
            {
                var sample = SampleNearest(row.Lap, throttleAt);
                // Throttle dots are slightly larger than braking dots at the same marking level.
                markers.Add(new TrackMarker(sample.Latitude, sample.Longitude, brush,
                    isMarkedLap ? 6 : 4, Hollow: true));
            }
        }
        SegmentMap.SetMarkers(markers.OrderBy(m => m.Radius).ToList());
    }

    private static LapSample SampleNearest(LapTrace lap, float distancePct)
    {
        // Starting from Samples[0] means the lap must have at least one sample; on a tie the
        // earlier sample wins.
        var best = lap.Samples[0];
        float bestDelta = float.MaxValue;
        foreach (var s in lap.Samples)
        {
            var delta = Math.Abs(s.DistancePct - distancePct);
            if (delta < bestDelta) { bestDelta = delta; best = s; }
        }
        return best;
    }

    // ---- helpers ----------------------------------------------------------

    private static LapTrace Trim(LapTrace lap, CornerSegment segment)
    {
        // The trimmed lap carries the number, completeness, lap time, pedal flag and metre length,
        // so metrics and styling still work on it.
        var trimmed = new LapTrace(lap.LapNumber)
        {
            IsComplete = lap.IsComplete,
            LapTimeSeconds = lap.LapTimeSeconds,
            PedalsMeasured = lap.PedalsMeasured,
            MetresLength = lap.MetresLength,
        };
        // The range is half-open, so a sample at exactly EndPct is dropped, except when the
        // stretch ends at or past 1, where the lap's final samples are kept.
        trimmed.Samples.AddRange(lap.Samples.Where(s =>
            s.DistancePct >= segment.StartPct && (s.DistancePct < segment.EndPct || segment.EndPct >= 1f)));
        return trimmed;
    }

    /// <summary>
    /// One table row: the lap, its metrics in this stretch, the text shown and its colour.
    /// </summary>
    public sealed record SegmentLapEntry(LapTrace Lap, CornerLapMetrics Metrics, string RowText, Brush RowBrush);

    private static Brush Frozen(SolidColorBrush brush)
    {
        // Freezing makes the brush unmodifiable, so the static instances can be shared by every
        // row and marker.
        brush.Freeze();
        return brush;
    }
}
