/*
 * Maintains the chart series for one telemetry channel: the live-lap line created in the
 * constructor, one line per completed lap, and optional reference and optimal lines.
 * RefreshCurrentLap appends only samples not yet plotted and restarts the line when the lap number
 * changes or the sample list shrinks. SetReferenceLap and SetOptimalLap swap their series by
 * stored reference, while RebuildHistory removes every series whose name is not one of the three
 * fixed names. History lines go to the front of Series, and the optimal line sits before the
 * reference line. Throttle traces plot filtered values, cached per LapTrace object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using LordeRa.Core.Telemetry;
using SkiaSharp;

namespace LordeRa.LiveTelemetry.Charting;

public sealed class ChannelChartRow : INotifyPropertyChanged
{
    private const string CurrentLapName = "Current lap";
    private const string ReferenceLapName = "Reference lap";
    private const string OptimalLapName = "Optimal lap";
    private static readonly SKColor OptimalColor = new(200, 106, 224);

    private readonly TelemetryChannelInfo _info;

    private readonly ObservableCollection<ObservablePoint> _currentLapPoints = new();
    private ISeries? _referenceLapSeries;
    private ISeries? _optimalLapSeries;

    private string _currentValueText = "--";
    private int _currentLapNumber = -1;

    public ObservableCollection<ISeries> Series { get; } = new();

    /// <summary>
    /// Filtered throttle arrays keyed by lap object; an entry does not keep its LapTrace alive and
    /// goes away with it.
    /// </summary>
    private readonly ConditionalWeakTable<LapTrace, float[]> _filteredThrottle = new();

    public ChannelChartRow(TelemetryChannelInfo info)
    {
        _info = info;

        Series.Add(new LineSeries<ObservablePoint>
        {
            Values = _currentLapPoints,
            Stroke = new SolidColorPaint(info.Color, 2.5f),
            Fill = new LinearGradientPaint(
                new[] { info.Color.WithAlpha(70), info.Color.WithAlpha(0) },
                new SKPoint(0, 0), new SKPoint(0, 1)),
            GeometrySize = 0,
            LineSmoothness = 0,
            Name = CurrentLapName,
        });

        XAxes = new[] { ChartTheme.BuildAxis("Lap distance %", 0, 100, LiveChartsCore.Measure.AxisPosition.Start) };
        YAxes = new[] { ChartTheme.BuildAxis(info.Unit, info.YMin, info.YMax, LiveChartsCore.Measure.AxisPosition.End) };
        // WPF brush with the channel colour's RGB; the Skia alpha is dropped, so the label is
        // always opaque.
        LabelBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(info.Color.Red, info.Color.Green, info.Color.Blue));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public TelemetryChannelInfo Info => _info;
    public TelemetryChannel Channel => _info.Channel;
    public string DisplayName => _info.DisplayName;
    public string Unit => _info.Unit;

    public Brush LabelBrush { get; }

    public string CurrentValueText
    {
        get => _currentValueText;
        private set
        {
            if (_currentValueText == value)
            {
                return;
            }

            _currentValueText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentValueText)));
        }
    }

    public Axis[] XAxes { get; }
    public Axis[] YAxes { get; }

    public void RefreshCurrentLap(int lapNumber, IReadOnlyList<LapSample> samples)
    {
        // Reset on a new lap or when samples shrink below the plotted count, e.g. 120 points
        // plotted and lap 6 arrives with 3 samples: clear, then add those 3.
        if (lapNumber != _currentLapNumber || samples.Count < _currentLapPoints.Count)
        {
            _currentLapPoints.Clear();
            _currentLapNumber = lapNumber;
        }

        // Starts at the plotted count, so only the tail is appended; earlier points are never
        // updated from the samples.
        for (var i = _currentLapPoints.Count; i < samples.Count; i++)
        {
            // Distance is multiplied by 100 to match the X axis's 0–100 range.
            _currentLapPoints.Add(new ObservablePoint(samples[i].DistancePct * 100.0, _info.Select(samples[i])));
        }

        // Shows the last sample's value, or "--" when there are no samples.
        CurrentValueText = samples.Count == 0
            ? "--"
            : FormatValue(_info.Select(samples[samples.Count - 1]));
    }

    public void SetReferenceLap(LapTrace? lap)
    {
        // The old series is removed first, so there is at most one reference line; passing null
        // just clears it.
        if (_referenceLapSeries is not null)
        {
            Series.Remove(_referenceLapSeries);
            _referenceLapSeries = null;
        }

        if (lap is null)
        {
            return;
        }

        _referenceLapSeries = BuildSeries(
            lap,
            ReferenceLapName,
            new SolidColorPaint(SKColors.White, 2f) { PathEffect = new DashEffect(new float[] { 6, 4 }, 0) });
        Series.Add(_referenceLapSeries);
    }

    public void SetOptimalLap(LapTrace? lap, SKColor? colorOverride = null)
    {
        if (_optimalLapSeries is not null)
        {
            Series.Remove(_optimalLapSeries);
            _optimalLapSeries = null;
        }

        if (lap is null)
        {
            return;
        }

        // Without an override, the optimal line uses the fixed purple-ish OptimalColor.
        _optimalLapSeries = BuildSeries(lap, OptimalLapName, new SolidColorPaint(colorOverride ?? OptimalColor, 2.6f));

        // Placed just before the reference line when one exists, otherwise appended at the end.
        if (_referenceLapSeries is not null)
        {
            Series.Insert(Series.IndexOf(_referenceLapSeries), _optimalLapSeries);
        }
        else
        {
            Series.Add(_optimalLapSeries);
        }
    }

    /// <summary>
    /// Colour and stroke width for one completed-lap line.
    /// </summary>
    public readonly record struct HistoryStyle(SKColor Color, float Thickness);

    public void RebuildHistory(IReadOnlyList<LapTrace> completedLaps, Func<LapTrace, HistoryStyle?>? styleOverride = null)
    {
        // Walks backwards so RemoveAt does not shift unvisited items; only the current, reference
        // and optimal series survive.
        for (var i = Series.Count - 1; i >= 0; i--)
        {
            var name = Series[i].Name;
            if (name != CurrentLapName && name != ReferenceLapName && name != OptimalLapName)
            {
                Series.RemoveAt(i);
            }
        }

        for (var i = 0; i < completedLaps.Count; i++)
        {
            var lap = completedLaps[i];
            // The newest lap is last in the list and gets age 0.
            var age = completedLaps.Count - 1 - i;
            // An override returning null falls back to the fade, e.g. 3 laps give alphas 45, 117,
            // 190 from oldest to newest.
            var style = styleOverride?.Invoke(lap)
                        ?? new HistoryStyle(_info.Color.WithAlpha(ChartTheme.FadeAlpha(age, completedLaps.Count)), 2f);

            // Inserting at i keeps the laps in list order ahead of the fixed series.
            Series.Insert(i, BuildHistorySeries(lap, style.Color, style.Thickness));
        }
    }

    private string FormatValue(double value)
    {
        // Unitless channels show whole numbers; others show one decimal plus the unit, e.g. 87.26
        // with "km/h" gives "87.3 km/h".
        var text = string.IsNullOrEmpty(_info.Unit) ? value.ToString("0") : value.ToString("0.0");
        return string.IsNullOrEmpty(_info.Unit) ? text : $"{text} {_info.Unit}";
    }

    private LineSeries<LapSample> BuildHistorySeries(LapTrace lap, SKColor color, float thickness) =>
        BuildSeries(lap, $"Lap {lap.LapNumber}", new SolidColorPaint(color, thickness));

    /// <summary>
    /// Values stay as raw LapSample objects and Mapping turns each into a point; no markers, no
    /// fill, and the line ignores hover.
    /// </summary>
    private LineSeries<LapSample> BuildSeries(LapTrace lap, string name, SolidColorPaint stroke) =>
        new()
        {
            Values = lap.Samples,
            Mapping = MappingFor(lap),
            Stroke = stroke,
            Fill = null,
            GeometrySize = 0,
            LineSmoothness = 0,
            Name = name,
            GeometryFill = null,
            GeometryStroke = null,
            EnableNullSplitting = false,
            IsHoverable = false,
        };

    /// <summary>
    /// Non-throttle channels plot the channel's Select value; throttle plots the filtered value at
    /// the sample's index, scaled by 100, and falls back to the raw throttle past the end of the
    /// filtered array.
    /// </summary>
    private Func<LapSample, int, Coordinate> MappingFor(LapTrace lap)
    {
        if (_info.Channel != TelemetryChannel.Throttle)
        {
            var select = _info.Select;
            return (sample, _) => new Coordinate(sample.DistancePct * 100.0, select(sample));
        }

        var filtered = FilteredThrottle(lap);

        return (sample, index) => new Coordinate(
            sample.DistancePct * 100.0,
            index < filtered.Length ? filtered[index] * 100.0 : sample.Throttle * 100.0);
    }

    /// <summary>
    /// The filter runs once per lap object, on the first request.
    /// </summary>
    private float[] FilteredThrottle(LapTrace lap) =>
        _filteredThrottle.GetValue(lap, l => ThrottleBlipFilter.Apply(l.Samples));
}
