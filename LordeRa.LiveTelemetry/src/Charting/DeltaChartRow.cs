/*
 * Plots how far the lap in progress is behind or ahead of a reference lap, as a line over lap
 * distance, and keeps a signed text readout of the latest gap. SetReferenceLap stores the
 * reference samples and clears the trace. RefreshCurrentLap is then called repeatedly with the
 * current lap's growing sample list and converts only the samples it has not seen yet. For each
 * sample it interpolates the reference's elapsed time at the same distance. The running minimum
 * and maximum gap set the Y range, which is capped at one second either side of zero.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LordeRa.Core.Telemetry;
using SkiaSharp;
using WpfPainting = System.Windows.Media;

using CorePoint = LiveChartsCore.Defaults.ObservablePoint;
using CorePainting = LiveChartsCore.Painting;

namespace LordeRa.LiveTelemetry.Charting;

public sealed class DeltaChartRow : INotifyPropertyChanged
{
    /// <summary>
    /// The same colour is used for the line stroke and for LabelBrush, so the row label matches the
    /// trace.
    /// </summary>
    private static readonly SKColor LineColor = new(232, 232, 242);
    private const string LiveDeltaName = "Time loss";
    /// <summary>
    /// The single LineSeries is bound to this collection, so each appended point extends the drawn
    /// line without rebuilding the series.
    /// </summary>
    private readonly ObservableCollection<CorePoint> _livePoints = [];
    private const double LiveWindowSeconds = 1.0;
    private const double ReviewWindowSeconds = 30.0;
    /// <summary>
    /// This is the starting Y range (±0.1 s) and the smallest Y step.
    /// </summary>
    private const double MinWindowSeconds = 0.1;

    private readonly Axis _yAxis;
    /// <summary>
    /// This is how many samples of the current lap are already plotted; the next refresh starts
    /// converting at this index.
    /// </summary>
    private int _liveSampleCount;
    /// <summary>
    /// The reference position is kept between refreshes because distance grows along a lap, so
    /// later lookups only move forward from here.
    /// </summary>
    private int _liveRefCursor;
    private readonly List<ISeries> _sessionSeries = [];
    private double _lastLiveDelta;
    /// <summary>
    /// The extremes start at zero, so the Y range always includes the zero line.
    /// </summary>
    private double _liveMinDelta;
    private double _liveMaxDelta;
    private IReadOnlyList<LapSample> _referenceSamples = Array.Empty<LapSample>();
    /// <summary>
    /// -1 means no lap has been seen yet, so the first refresh with a real lap number resets the
    /// trace.
    /// </summary>
    private int _currentLapNumber = -1;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<ISeries> Series { get; } = [];
    public string DisplayName => LiveDeltaName;

    public Axis[] XAxes { get; }
    public Axis[] YAxes { get; }

    public WpfPainting.Brush LabelBrush { get; }

    // Value shown in the row's right-hand slot: the current time loss relative to the chosen
    // reference. "--" until a reference has been selected and samples exist.
    private string _currentValueText = "--";
    public string CurrentValueText
    {
        get => _currentValueText;
        private set
        {
            // Refreshes with no reference set the same "--" every time; this guard stops them from
            // raising a change each time.
            if (_currentValueText == value) return;
            _currentValueText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentValueText)));
        }
    }

    // Track distance (0-100 % of the lap) is used for the X axis; the delta line is in seconds
    // (positive = behind the reference).
    public DeltaChartRow()
    {
        Series.Add(new LineSeries<CorePoint>
        {
            Values = _livePoints,
            Stroke = new SolidColorPaint(LineColor, 2.5f),
            Fill = null,
            GeometrySize = 0,
            LineSmoothness = 0,
            Name = LiveDeltaName
        });
        // The X axis is fixed at 0–100 because each sample's DistancePct is multiplied by 100 when
        // plotted.
        XAxes = [ChartTheme.BuildAxis("Lap distance %", 0, 100, AxisPosition.Start)];
        _yAxis = ChartTheme.BuildAxis("sec", -MinWindowSeconds, MinWindowSeconds, AxisPosition.End);
        _yAxis.MinStep = MinWindowSeconds;
        // The format gives +0.3 for positive, -0.3 for negative and 0.0 for zero.
        _yAxis.Labeler = v => v.ToString("+0.0;-0.0;0.0");
        YAxes = [_yAxis];
        LabelBrush = new WpfPainting.SolidColorBrush(
            WpfPainting.Color.FromRgb(LineColor.Red, LineColor.Green, LineColor.Blue));
    }

    // The delta axis spans the data's own min/max (including zero), not a symmetric range.
    // A 10 % pad plus a small floor keeps the data off the frame edge, and a minimum span of
    // 0.2 s keeps a flat trace readable. Both ends are clamped to the cap.
    private void ApplyYRange(double minDelta, double maxDelta, double cap)
    {
        const double floor = 0.2;
        double a = Math.Min(minDelta, 0);
        double b = Math.Max(maxDelta, 0);
        double pad = Math.Max((b - a) * 0.1, 0.02);
        // If the data goes past the cap, the trace leaves the chart instead of the axis growing.
        a = Math.Max(a - pad, -cap);
        b = Math.Min(b + pad, cap);
        // Worked example with flat data (0, 0): the pad is 0.02, giving ±0.02 and a span of 0.04.
        // The extra 0.16 is split evenly, giving -0.1..0.1. With data from -0.3 to 0.5, the pad is
        // 0.08 and the range is -0.38..0.58.
        double extra = floor - (b - a);
        if (extra > 0)
        {
            a = Math.Max(a - extra / 2, -cap);
            b = Math.Min(b + extra / 2, cap);
        }
        _yAxis.MinLimit = a;
        _yAxis.MaxLimit = b;
    }

    // Live: add only the samples recorded since the last call (appended to the same series),
    // resetting when the lap number changes or the sample count drops.
    public void RefreshCurrentLap(int lapNumber, IReadOnlyList<LapSample> samples)
    {
        ClearSessionSeries();

        // New lap or a restart resets the incremental state.
        if (lapNumber != _currentLapNumber || samples.Count < _liveSampleCount)
            ResetLiveTrace(lapNumber);

        // Interpolation reads two neighbouring reference samples, so it needs at least two. The
        // count is still recorded here, but SetReferenceLap later zeroes it, so the next refresh
        // replots the whole lap.
        if (_referenceSamples.Count < 2)
        {
            _liveSampleCount = samples.Count;
            CurrentValueText = "--";
            return;
        }

        for (int i = _liveSampleCount; i < samples.Count; i++)
        {
            var s = samples[i];
            // Passing the shared cursor by ref lets the reference lap be walked forward across
            // calls instead of searched from the start.
            float ref_ = InterpolateElapsed(_referenceSamples, ref _liveRefCursor, s.DistancePct);
            // Example: the current lap reaches 50 % at 42.3 s and the reference reached it at 41.8
            // s, so the delta is +0.5 s (behind).
            _lastLiveDelta = s.ElapsedSeconds - ref_;
            _liveMinDelta = Math.Min(_liveMinDelta, _lastLiveDelta);
            _liveMaxDelta = Math.Max(_liveMaxDelta, _lastLiveDelta);
            _livePoints.Add(new CorePoint(s.DistancePct * 100.0, _lastLiveDelta));
        }

        _liveSampleCount = samples.Count;
        // The Y range is recomputed from the running extremes of the whole lap, not just the new
        // samples.
        ApplyYRange(_liveMinDelta, _liveMaxDelta, LiveWindowSeconds);
        CurrentValueText = samples.Count == 0 ? "--" : FormatDelta(_lastLiveDelta);
    }

    // Sets the lap the live lap is compared against.
    public void SetReferenceLap(LapTrace? lap)
    {
        ClearSessionSeries();
        // A null lap empties the reference, so later refreshes show "--" and plot nothing.
        _referenceSamples = (IReadOnlyList<LapSample>?)lap?.Samples ?? Array.Empty<LapSample>();
        // The lap number is kept so the next refresh does not reset again. The zeroed count makes
        // that refresh replot every sample of the current lap against the new reference.
        ResetLiveTrace(_currentLapNumber);
        CurrentValueText = "--";
    }

    // Review: one line per shown lap against the reference, in the lap's own colour or the row's
    // line colour when it has none. No reference, or one too short to interpolate, draws none.
    public void ShowSessionDeltas(IReadOnlyList<LapTrace> laps, LapTrace? reference, Func<LapTrace, SKColor?> colourFor)
    {
        SetReferenceLap(reference);
        if (_referenceSamples.Count < 2) return;
        double min = 0, max = 0;
        foreach (var lap in laps.Where(l => l != reference && l.Samples.Count > 0))
        {
            var deltas = ComputeDeltaSeries(lap.Samples, _referenceSamples);
            min = Math.Min(min, deltas.Min());
            max = Math.Max(max, deltas.Max());
            var series = new LineSeries<CorePoint>
            {
                Values = lap.Samples.Select((s, i) => new CorePoint(s.DistancePct * 100, deltas[i])).ToList(),
                Stroke = new SolidColorPaint(colourFor(lap) ?? LineColor, 1.6f),
                Fill = null,
                GeometrySize = 0,
                LineSmoothness = 0,
                Name = LapLabels.Format(lap.LapNumber)
            };
            _sessionSeries.Add(series);
            Series.Add(series);
        }
        ApplyYRange(min, max, ReviewWindowSeconds);
    }

    // Re-baselines the live trace against a freshly chosen reference.
    private void ResetLiveTrace(int lapNumber)
    {
        _livePoints.Clear();
        _currentLapNumber = lapNumber;
        _liveSampleCount = 0;
        _liveRefCursor = 0;
        _lastLiveDelta = 0;
        _liveMinDelta = 0;
        _liveMaxDelta = 0;
        // Zero extremes make ApplyYRange produce the ±0.1 s starting range.
        ApplyYRange(0, 0, LiveWindowSeconds);
    }

    private void ClearSessionSeries()
    {
        // Only series tracked in _sessionSeries are removed; the live line series stays in Series.
        foreach (var series in _sessionSeries) Series.Remove(series);
        _sessionSeries.Clear();
    }

    // Positive = behind the reference.
    private static string FormatDelta(double seconds)
    {
        // Negative values already get their minus sign from the format, so only zero and positive
        // values get a "+". For example, 0.456 gives "+0.46 s" and -1.2 gives "-1.20 s".
        string s = seconds >= 0 ? "+" : "";
        return $"{s}{seconds:0.00} s";
    }

    /// <summary>
    /// Uses the same rule as the live path to compute one delta for each subject sample, index by
    /// index, with one forward pass over the reference. The reference needs at least two samples.
    /// </summary>
    private static double[] ComputeDeltaSeries(IReadOnlyList<LapSample> subject, IReadOnlyList<LapSample> reference)
    {
        var deltas = new double[subject.Count];
        // The cursor only ever advances, so the reference lap is walked once.
        int refCursor = 0;
        for (int i = 0; i < subject.Count; i++)
        {
            var sample = subject[i];
            float ref_ = InterpolateElapsed(reference, ref refCursor, sample.DistancePct);
            deltas[i] = sample.ElapsedSeconds - ref_;
        }

        return deltas;
    }

    private static float InterpolateElapsed(
        IReadOnlyList<LapSample> reference, ref int refCursor, float distancePct)
    {
        // The loop stops at Count-2 so that b is at most the last sample. The cursor settles on
        // the last pair whose first distance does not exceed distancePct.
        while (refCursor < reference.Count - 2 &&
               reference[refCursor + 1].DistancePct <= distancePct)
        {
            ++refCursor;
        }

        var a = reference[refCursor];
        var b = reference[refCursor + 1];
        // Equal or decreasing distances would divide by zero or give a negative fraction, so a's
        // time is used.
        if (b.DistancePct <= a.DistancePct)
        {
            return a.ElapsedSeconds;
        }

        // The clamp makes distances outside the pair take the nearer edge's time. Example:
        // a=(0.40, 30.0 s) and b=(0.42, 30.6 s) at 0.41 give f=0.5, so the result is 30.3 s.
        var f = Math.Clamp(
            (distancePct - a.DistancePct) / (b.DistancePct - a.DistancePct), 0f, 1f);
        return a.ElapsedSeconds + f * (b.ElapsedSeconds - a.ElapsedSeconds);
    }
}
