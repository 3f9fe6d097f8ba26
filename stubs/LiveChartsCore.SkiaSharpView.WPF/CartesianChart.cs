/*
 * Stand-in for the LiveChartsCore.SkiaSharpView.WPF package, which no registry here serves. It is
 * a WPF element hosting the chart of the served LiveChartsCore.SkiaSharpView package: the series,
 * axes, layout and scaling are that package's SKCartesianChart, and this element only draws the
 * chart's image, on a transparent background, at its own size, again whenever a chart property,
 * the series or axis collections, a series or axis property, a series' values or the size changes.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

public class CartesianChart : FrameworkElement
{
    private readonly SKCartesianChart _chart = new() { Background = SKColors.Transparent };
    private readonly List<INotifyPropertyChanged> _elements = [];
    private readonly List<INotifyCollectionChanged> _valueLists = [];

    public static readonly DependencyProperty SeriesProperty = Register(nameof(Series), typeof(IEnumerable<ISeries>));
    public static readonly DependencyProperty XAxesProperty = Register(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>));
    public static readonly DependencyProperty YAxesProperty = Register(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>));

    public IEnumerable<ISeries> Series
    {
        get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public IEnumerable<ICartesianAxis> XAxes
    {
        get => (IEnumerable<ICartesianAxis>)GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    public IEnumerable<ICartesianAxis> YAxes
    {
        get => (IEnumerable<ICartesianAxis>)GetValue(YAxesProperty);
        set => SetValue(YAxesProperty, value);
    }

    /// <summary>A point in data units to pixels on this element, by the last layout drawn.</summary>
    public LvcPointD ScaleDataToPixels(LvcPointD point, int xAxisIndex = 0, int yAxisIndex = 0) =>
        _chart.ScaleDataToPixels(point, xAxisIndex, yAxisIndex);

    /// <summary>A point in pixels on this element to data units, by the last layout drawn.</summary>
    public LvcPointD ScalePixelsToData(LvcPointD point, int xAxisIndex = 0, int yAxisIndex = 0) =>
        _chart.ScalePixelsToData(point, xAxisIndex, yAxisIndex);

    private static DependencyProperty Register(string name, Type type) =>
        DependencyProperty.Register(name, type, typeof(CartesianChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnChartPropertyChanged));

    private static void OnChartPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var owner = (CartesianChart)d;
        if (e.OldValue is INotifyCollectionChanged old) old.CollectionChanged -= owner.OnCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged now) now.CollectionChanged += owner.OnCollectionChanged;

        if (e.Property == SeriesProperty) owner._chart.Series = owner.Series ?? [];
        else if (e.Property == XAxesProperty) owner._chart.XAxes = owner.XAxes ?? [];
        else owner._chart.YAxes = owner.YAxes ?? [];
        owner.Rehook();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rehook();

    private void OnValuesChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    // A series may be handed new values, so any series or axis change hooks everything afresh.
    private void OnElementChanged(object? sender, PropertyChangedEventArgs e) => Rehook();

    private void Rehook()
    {
        foreach (var element in _elements) element.PropertyChanged -= OnElementChanged;
        foreach (var values in _valueLists) values.CollectionChanged -= OnValuesChanged;
        _elements.Clear();
        _valueLists.Clear();
        foreach (var series in Series ?? [])
        {
            _elements.Add(series);
            if (series.Values is INotifyCollectionChanged values) _valueLists.Add(values);
        }
        _elements.AddRange(XAxes ?? []);
        _elements.AddRange(YAxes ?? []);
        foreach (var element in _elements) element.PropertyChanged += OnElementChanged;
        foreach (var values in _valueLists) values.CollectionChanged += OnValuesChanged;
        InvalidateVisual();
    }

    protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width <= 0 || height <= 0) return;

        _chart.Width = width;
        _chart.Height = height;
        using var image = _chart.GetImage();

        var pixels = new byte[width * height * 4];
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            image.ReadPixels(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul),
                handle.AddrOfPinnedObject(), width * 4);
        }
        finally
        {
            handle.Free();
        }

        drawingContext.DrawImage(
            BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, pixels, width * 4),
            new Rect(0, 0, width, height));
    }
}
