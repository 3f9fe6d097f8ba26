/*
 * Projects a lap's latitude/longitude samples to screen points and draws them as a track map with
 * coloured corner segments, labels, markers and a cursor, and maps mouse positions back to sample
 * positions and corner numbers. SetLap and SetSegmentNotes only mark the cache dirty. EnsureCache
 * then rebuilds the projected points, the transform and a frozen static drawing on the next render
 * or mouse event, or when the control's size changes. OnRender replays that drawing and adds
 * markers and the cursor on top, so setting those never forces a rebuild. The mouse handlers reuse
 * the cached points to find the nearest sample within a pixel tolerance, then raise
 * PositionHovered or SegmentClicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;

namespace LordeRa.LiveTelemetry.Charting;

/// <summary>
/// Renders the lap's GPS trace as a top-down map of the track, projected from iRacing's Lat/Lon
/// (degrees). The corner segments are the coloured segments on the line, labelled with their number
/// and any note; the start/finish point, markers and the cursor are drawn on top. Click a segment to
/// select it.
///
/// A given segment keeps its colour everywhere in the UI, so each Corner Input Review panel in the
/// workspace can be traced back to its corner on track at a glance.
///
/// Expects samples sorted by DistancePct (as SampleExtractor produces) for efficient nearest-point lookup.
///
/// The projection maps (minLon, maxLat) to the top-left: east is +x to the right, north is up on
/// screen. Metres per degree are anisotropic: ~110574 m per degree of latitude (near-constant),
/// ~111320 * cos(meanLat) m per degree of longitude.
/// </summary>
public sealed class TrackMapControl : FrameworkElement
{
    // Corner colours - cyan, amber, green, violet, cycling. Segment number (1-based) -> colour via
    // ((n - 1) mod Count); non-positive numbers wrap through the same cycle.
    static readonly Brush[] CornerBrushes =
    {
        Frozen(new SolidColorBrush(Color.FromRgb(0x35, 0xC4, 0xDC))), // cyan
        Frozen(new SolidColorBrush(Color.FromRgb(0xE8, 0xA3, 0x3C))), // amber
        Frozen(new SolidColorBrush(Color.FromRgb(0x3C, 0xD0, 0x7E))), // green
        Frozen(new SolidColorBrush(Color.FromRgb(0xC8, 0x6A, 0xE0)))  // violet
    };
    /// <summary>
    /// Frozen brushes cannot change, so every instance can share them, and the frozen cached
    /// drawing can hold them.
    /// </summary>
    static readonly Brush TrackBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x46)));
    static readonly Brush LabelBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xF0)));
    static readonly Brush MutedBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x6A, 0x6A, 0x74)));
    static readonly Brush LabelBackingBrush = Frozen(new SolidColorBrush(Color.FromArgb(0xD8, 0x0A, 0x0A, 0x0D)));
    static readonly Typeface LabelTypeface = new("Consolas"); // the app's mono face.
    /// <summary>
    /// Outlines both the solid markers and the cursor dot.
    /// </summary>
    static readonly Pen MarkerOutlinePen = FrozenPen(new Pen(new SolidColorBrush(Color.FromRgb(0x0A, 0x0A, 0x0D)), 1.5));
    /// <summary>
    /// Applied on each side in ComputeTransform, so the track fits into the width and height minus
    /// 68 px.
    /// </summary>
    const double Padding = 34; // a little extra padding inside the canvas so the border isn't crowded.
    /// <summary>
    /// The transform is abandoned only when both spans fall below this; a narrow span on one axis
    /// alone still maps, because ComputeTransform guards its divisor with Math.Max(…, 1).
    /// </summary>
    const double MinUsableSpanDegrees = 0.0001; // a lat/lon span narrower than this is degenerate (a straight line).

    /// <summary>
    /// Indices into this list match _cachedPoints index for index, so a hit on a point maps
    /// straight back to its sample.
    /// </summary>
    IReadOnlyList<LapSample> _samples = Array.Empty<LapSample>();
    IReadOnlyList<CornerSegment> _corners = Array.Empty<CornerSegment>();
    IReadOnlyList<TrackMarker> _markers = Array.Empty<TrackMarker>();
    float? _cursorPct;
    bool _closeLoop = true; // GPS traces are loops; the odd gap between the first and last fix is spurious wrap-around.
    bool _cacheDirty = true; // so the first EnsureCache always builds.

    // Segment notes keyed by segment number: if at least one corner has a note, the corners without
    // one dim out.
    IReadOnlyDictionary<int, string> _notes = new Dictionary<int, string>();

    // EnsureCache lazily builds these; they are rebuilt when the control size, the lap or the notes change.
    Size _cachedSize;
    /// <summary>
    /// _cachedPoints[i] is the screen position of _samples[i]. It is null whenever no map can be
    /// drawn, and every caller treats null as "no map".
    /// </summary>
    Point[]? _cachedPoints;
    MapTransform? _cachedTransform;
    DrawingGroup? _cachedStatic;

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so a negative remainder is shifted up by the length:
    /// segment 5 gives 4 % 4 = 0 (cyan), segment 0 gives -1, then 3 (violet), and segment -3 gives
    /// -4 % 4 = 0 (cyan).
    /// </summary>
    public static Brush BrushForSegment(int segmentNumber)
    {
        int i = (segmentNumber - 1) % CornerBrushes.Length;
        return CornerBrushes[i < 0 ? i + CornerBrushes.Length : i];
    }

    /// <summary>
    /// Only stores the lap and flags the cache; projection and drawing wait for the next render or
    /// mouse event.
    /// </summary>
    public void SetLap(IReadOnlyList<LapSample> samples, IReadOnlyList<CornerSegment> corners, bool closeLoop = true)
    {
        _samples = samples;
        _corners = corners;
        _closeLoop = closeLoop;
        _cacheDirty = true;
        InvalidateVisual();
    }

    /// <summary>
    /// Notes change both label text and label colours, so the static drawing must be rebuilt.
    /// </summary>
    public void SetSegmentNotes(IReadOnlyDictionary<int, string> notes)
    {
        _notes = notes;
        _cacheDirty = true;
        InvalidateVisual();
    }

    public void SetMarkers(IReadOnlyList<TrackMarker> markers)
    {
        // Markers are drawn on top of the cached map in OnRender, so the cache stays valid.
        _markers = markers;
        InvalidateVisual();
    }

    public void SetCursor(float? distancePct)
    {
        // Skips the repaint when a hover reports the same position again; two nulls also compare
        // equal.
        if (_cursorPct == distancePct) return;
        _cursorPct = distancePct;
        InvalidateVisual();
    }

    public event EventHandler<int>? SegmentClicked; // the SegmentNumber of the corner segment that was clicked
    public event EventHandler<float?>? PositionHovered; // the DistancePct of the sample nearest the cursor, null when none

    /// <summary>
    /// Does nothing without a subscriber. EnsureCache is needed because a move can arrive before
    /// the first render or after SetLap.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (PositionHovered is null)
            return;
        EnsureCache();
        Point[]? points = _cachedPoints;
        if (points is null)
        {
            PositionHovered(this, null);
            return;
        }
        // A tolerance of 400 squared pixels is a 20 px radius.
        int hit = NearestPointIndex(points, e.GetPosition(this), toleranceSq: 400d);
        PositionHovered(this, hit >= 0 ? _samples[hit].DistancePct : null);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        PositionHovered?.Invoke(this, null);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        EnsureCache();
        if (SegmentClicked is null || _corners.Count == 0)
            return;
        Point[]? points = _cachedPoints;
        if (points is null)
            return;
        // 256 squared pixels is a 16 px radius, tighter than the hover tolerance.
        int hit = NearestPointIndex(points, e.GetPosition(this), toleranceSq: 256d);
        if (hit < 0)
            return;
        float pct = _samples[hit].DistancePct;
        // Start is inclusive and end exclusive, except that a segment ending at or past 1 takes
        // any pct from its start onward, so the final sample still matches. The first listed match
        // wins when segments overlap.
        CornerSegment? segment = _corners.FirstOrDefault(c => pct >= c.StartPct && (pct < c.EndPct || c.EndPct >= 1f));
        if (segment is not null)
            SegmentClicked(this, segment.Number);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The transparent fill makes the whole area hit-testable, so mouse events also arrive over
        // empty space between track lines.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (ActualWidth < 60 || ActualHeight < 60)
            return;
        EnsureCache();
        Point[]? points = _cachedPoints;
        // A null cache also covers fewer than 10 samples or a degenerate lat/lon span, not only
        // missing GPS.
        if (points is null || _cachedStatic is null)
        {
            DrawCenteredText(dc, "No GPS data in this recording - track map unavailable.");
            return;
        }

        dc.DrawDrawing(_cachedStatic);

        // Markers go through the cached transform on every render, so they stay aligned after a
        // resize.
        if (_markers.Count > 0 && _cachedTransform is { } mapMarkers)
        {
            foreach (TrackMarker marker in _markers)
            {
                Point point = mapMarkers.Project(marker.Latitude, marker.Longitude);
                // Hollow markers are a 2 px ring in the marker's colour; solid markers are filled
                // and outlined in dark.
                if (marker.Hollow)
                    dc.DrawEllipse(null, new Pen(marker.Fill, 2), point, marker.Radius, marker.Radius);
                else
                    dc.DrawEllipse(marker.Fill, MarkerOutlinePen, point, marker.Radius, marker.Radius);
            }
        }

        if (_cursorPct is { } cur)
        {
            // The cursor snaps to the sample whose DistancePct is closest, found by a linear scan.
            Point p = points[NearestSampleIndex(cur)];
            dc.DrawEllipse(LabelBrush, MarkerOutlinePen, p, 5.5, 5.5);
        }
    }

    // ---------- cache ----------

    void EnsureCache()
    {
        // Rebuilds when flagged dirty or when the size differs from the last build.
        Size size = new(ActualWidth, ActualHeight);
        if (!_cacheDirty && _cachedSize == size)
            return;

        // All three caches are cleared first, so an early return leaves no stale map behind.
        _cacheDirty = false;
        _cachedSize = size;
        _cachedPoints = null;
        _cachedTransform = null;
        _cachedStatic = null;

        if (size.Width < 60 || size.Height < 60 || ComputeTransform() is not { } map)
            return;

        Point[] points = new Point[_samples.Count];
        for (int i = 0; i < _samples.Count; i++)
            points[i] = map.Project(_samples[i].Latitude, _samples[i].Longitude);

        var drawing = new DrawingGroup();
        using (DrawingContext g = drawing.Open())
        {
            // The whole lap in a single neutral colour first, then the coloured segments on top.
            g.DrawGeometry(null, new Pen(TrackBrush, 5) { LineJoin = PenLineJoin.Round }, BuildPath(points, 0, points.Length - 1, _closeLoop));

            // Labels are pushed away from this centroid so they sit outside the loop rather than
            // on the line.
            var centroid = Centroid(points);
            var labels = new List<(string Text, Point Center, Brush Fill, double Size)>();
            foreach (CornerSegment segment in _corners)
            {
                Brush brush = BrushForSegment(segment.Number);
                int from = FirstIndexAtOrAfter(segment.StartPct);
                // Clamped because an EndPct past the last sample yields the last index. For
                // example, with samples every 0.01, StartPct 0.20 and EndPct 0.30 give indices
                // about ten apart.
                int to = Math.Min(FirstIndexAtOrAfter(segment.EndPct), points.Length - 1);
                // A span under 2 means fewer than three points.
                if (to - from < 2)
                    continue; // too coarse a trace to matter.

                g.DrawGeometry(null, new Pen(brush, 5) { LineJoin = PenLineJoin.Round }, BuildPath(points, from, to, false));

                // Each label is anchored at the apex sample.
                var apex = points[NearestSampleIndex(segment.ApexPct)];
                var hasNote = _notes.TryGetValue(segment.Number, out var cornerNote);
                // Segments numbered 0 or below get no "S" name, so they are labelled only when
                // they carry a note.
                var name = segment.Number > 0 ? $"S{segment.Number}" : null;
                string? noteText = hasNote ? (name != null ? $"{name}  {cornerNote}" : cornerNote) : name;
                // Labels stay in full colour if the segment has a note or no notes exist;
                // otherwise they are muted. With notes {3: "brake late"}, S3 reads "S3  brake
                // late" in colour while S1 turns grey.
                if (noteText != null)
                    labels.Add((noteText, OffsetOutward(apex, centroid, 20), hasNote || _notes.Count == 0 ? brush : MutedBrush, hasNote ? 13.5 : 13));
            }

            // Start/finish marker only when the trace actually starts at it (it doesn't if the lap's first
            // sample is mid-lap, e.g. you opened the session after pressing go).
            if (_samples[0].DistancePct < 0.01f)
            {
                // The trace starts at index 0, so that point is the start/finish position.
                Point start = points[0];
                g.DrawEllipse(LabelBrush, null, start, 4, 4);
                labels.Add(("S/F", OffsetOutward(start, centroid, 20), MutedBrush, 11));
            }

            foreach (var (text, center, brush, labelSize) in labels)
                DrawLabel(g, text, center, brush, labelSize);
        }
        // Freezing makes the drawing immutable and cheaper to replay on every render.
        drawing.Freeze();

        _cachedPoints = points;
        _cachedTransform = map;
        _cachedStatic = drawing;
    }

    /// <summary>
    /// Returns null under 10 samples or when both spans are degenerate. Scale takes the smaller of
    /// fit-to-width and fit-to-height, and the offsets centre the result. At 45° latitude, a 0.01°
    /// by 0.005° track is about 787 m by 553 m; in 600×400 px, the scale is min(532/787, 332/553) =
    /// 0.600, offsetX ≈ 64 and offsetY ≈ 34.
    /// </summary>
    MapTransform? ComputeTransform()
    {
        if (_samples.Count < 10)
            return null;
        double minLat = double.MaxValue, maxLat = double.MinValue;
        double minLon = double.MaxValue, maxLon = double.MinValue;
        foreach (LapSample s in _samples)
        {
            if (s.Latitude < minLat) minLat = s.Latitude;
            if (s.Latitude > maxLat) maxLat = s.Latitude;
            if (s.Longitude < minLon) minLon = s.Longitude;
            if (s.Longitude > maxLon) maxLon = s.Longitude;
        }
        if (maxLat - minLat < MinUsableSpanDegrees && maxLon - minLon < MinUsableSpanDegrees)
            return null;

        // Converted to radians because Math.Cos expects them.
        double meanLat = (minLat + maxLat) / 2 * Math.PI / 180;
        double metresPerDegLat = 110574; // ~constant
        double metresPerDegLon = 111320 * Math.Cos(meanLat); // * cos(latitude) - longitude lines converge toward the pole
        double trackWidth = (maxLon - minLon) * metresPerDegLon;
        double trackHeight = (maxLat - minLat) * metresPerDegLat;

        double scale = Math.Min((ActualWidth - Padding * 2) / Math.Max(trackWidth, 1), (ActualHeight - Padding * 2) / Math.Max(trackHeight, 1));
        double offsetX = (ActualWidth - trackWidth * scale) / 2;
        double offsetY = (ActualHeight - trackHeight * scale) / 2;
        return new MapTransform(minLon, maxLat, metresPerDegLat, metresPerDegLon, scale, offsetX, offsetY);
    }

    // ---------- helpers ----------

    // The nearest track point to `to` in screen space, or -1 if none is within the tolerance (in
    // squared pixels).
    static int NearestPointIndex(Point[] points, Point to, double toleranceSq)
    {
        // Seeding bestSq with the tolerance means only strictly closer points count. On ties the
        // earlier index stays, and the result is -1 if nothing is inside.
        int best = -1;
        double bestSq = toleranceSq;
        for (int i = 0; i < points.Length; i++)
        {
            double dx = points[i].X - to.X, dy = points[i].Y - to.Y;
            double d = dx * dx + dy * dy;
            if (d < bestSq)
            {
                bestSq = d;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// A closed figure adds the line from the last point back to the first, joining the lap's ends.
    /// </summary>
    static StreamGeometry BuildPath(Point[] points, int from, int to, bool closed)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext sgc = geometry.Open())
        {
            sgc.BeginFigure(points[from], isFilled: false, isClosed: closed);
            for (int i = from + 1; i <= to; i++)
                sgc.LineTo(points[i], isStroked: true, isSmoothJoin: true);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>The first sample at or past <paramref name="distancePct"/> (samples are sorted by
    /// DistancePct), else the last one.</summary>
    int FirstIndexAtOrAfter(float distancePct)
    {
        // Scans linearly from the start. If no sample reaches the value, the last index is
        // returned, which lets an EndPct of 1 reach the end.
        for (int i = 0; i < _samples.Count; i++)
            if (_samples[i].DistancePct >= distancePct)
                return i;
        return _samples.Count - 1;
    }

    int NearestSampleIndex(float distancePct)
    {
        // Ties keep the first index. On an empty list this returns 0, but it is only used once the
        // cache holds at least 10 points.
        int best = 0;
        float bestDelta = float.MaxValue;
        for (int i = 0; i < _samples.Count; i++)
        {
            float delta = Math.Abs(_samples[i].DistancePct - distancePct);
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = i;
            }
        }
        return best;
    }

    static Point Centroid(Point[] points)
    {
        double x = 0, y = 0;
        foreach (Point p in points)
        {
            x += p.X;
            y += p.Y;
        }
        // Only called with a non-empty array, because EnsureCache needs at least 10 samples.
        return new Point(x / points.Length, y / points.Length);
    }

    /// <summary>A point pushed `distance`px outward from the track centroid through `at` (for labels).</summary>
    static Point OffsetOutward(Point at, Point centroid, double distance)
    {
        double dx = at.X - centroid.X, dy = at.Y - centroid.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Closer than 1 px to the centroid there is no direction, so the point is pushed right
        // instead. For example, at (110,100) with centroid (100,100) and distance 20, the result
        // is (130,100).
        return len < 1 ? new Point(at.X + distance, at.Y) : new Point(at.X + dx / len * distance, at.Y + dy / len * distance);
    }

    void DrawLabel(DrawingContext dc, string text, Point center, Brush brush, double size)
    {
        // PixelsPerDip from the current DPI keeps the text sized correctly. The text is centred on
        // center over a backing with 3 px of horizontal and 1 px of vertical padding.
        var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        Point at = new(center.X - ft.Width / 2, center.Y - ft.Height / 2);
        Rect backing = new(at.X - 3, at.Y - 1, ft.Width + 6, ft.Height + 2);
        dc.DrawRoundedRectangle(LabelBackingBrush, null, backing, 3, 3);
        dc.DrawText(ft, at);
    }

    void DrawCenteredText(DrawingContext dc, string text)
    {
        var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, LabelTypeface, 12.5, MutedBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Centres the message in the control.
        dc.DrawText(ft, new Point((ActualWidth - ft.Width) / 2, (ActualHeight - ft.Height) / 2));
    }

    /// <summary>
    /// Returns the same brush after freezing, so static initialisers can freeze it inline.
    /// </summary>
    static Brush Frozen(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }

    static Pen FrozenPen(Pen pen)
    {
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// The lat/lon -> screen projection for one rendered layout: origin at (MinLon, MaxLat),
    /// x right = east, y down = south (inverted y), in pixels.
    /// </summary>
    readonly record struct MapTransform(
        double MinLon,
        double MaxLat,
        double MetresPerDegLat,
        double MetresPerDegLon,
        double Scale,
        double OffsetX,
        double OffsetY)
    {
        /// <summary>
        /// Latitude is subtracted from MaxLat so north points up on screen. With the 600×400
        /// example, (MinLon, MaxLat) lands at about (64, 34).
        /// </summary>
        public Point Project(double latitude, double longitude) => new(
            x: (longitude - MinLon) * MetresPerDegLon * Scale + OffsetX,
            y: (MaxLat - latitude) * MetresPerDegLat * Scale + OffsetY);
    }
}
