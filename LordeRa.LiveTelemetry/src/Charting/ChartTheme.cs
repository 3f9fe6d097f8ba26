/*
 * Shared chart styling: BuildAxis gives every axis the same font sizes, typefaces and faint grid
 * lines, with null limits left to the chart. FadeAlpha maps a lap's age to an alpha that falls
 * linearly from the newest to the oldest lap.
 */
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace LordeRa.LiveTelemetry.Charting;

public static class ChartTheme
{
    public const string TerminalFont = "Consolas";

    public static readonly SKColor GridLineColor = new(140, 160, 200, 24);
    public static readonly SKColor AxisLabelColor = new(152, 161, 179);
    public static readonly SKColor AxisNameColor = new(107, 116, 132);

    public static readonly SKTypeface TerminalTypeface = SKTypeface.FromFamilyName(TerminalFont);
    public static readonly SKTypeface UiTypeface = SKTypeface.FromFamilyName("Segoe UI");

    public static Axis BuildAxis(string name, double? min = null, double? max = null, AxisPosition position = AxisPosition.Start) =>
        new()
        {
            Name = name,
            MinLimit = min,
            MaxLimit = max,
            Position = position,
            TextSize = 11,
            NameTextSize = 10,
            LabelsPaint = new SolidColorPaint(AxisLabelColor)
            {
                SKTypeface = TerminalTypeface
            },
            NamePaint = new SolidColorPaint(AxisNameColor) { SKTypeface = UiTypeface },
            SeparatorsPaint = new SolidColorPaint(GridLineColor)
            {
                StrokeThickness = 1f
            },
        };

    /// <summary>
    /// Ages run from 0 (newest) to totalCount - 1 (oldest), e.g. 5 laps, age 2: t = 0.5, alpha =
    /// 190 - 72.5, truncated to 117.
    /// </summary>
    public static byte FadeAlpha(int ageFromNewest, int totalCount, byte newestAlpha = 190, byte oldestAlpha = 45)
    {
        // One lap or none gets full newest alpha and avoids dividing by zero.
        if (totalCount <= 1)
        {
            return newestAlpha;
        }

        var t = ageFromNewest / (double)(totalCount - 1);
        return (byte)(newestAlpha - (t * (newestAlpha - oldestAlpha)));
    }
}
