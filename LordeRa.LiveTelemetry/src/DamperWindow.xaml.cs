/*
 * Builds a window of four per-corner damper-speed histograms for the chosen laps, titled with
 * track, car and lap numbers. The constructor fills the header, works out one shared percent
 * ceiling from every bin of every corner, and hands that ceiling to Card, which builds each
 * corner's series and axes. The cards are bound to the XAML's two-by-two grid, whose template
 * reads Name, Split, Detail, Series, XAxes and YAxes from each CornerCard.
 */
using System.Windows;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Charting;
using SkiaSharp;

namespace LordeRa.LiveTelemetry;

/// <summary>
/// How the dampers were used, corner by corner: one card per corner with a histogram of
/// damper speed, split at 25 mm/s into the slow movement of the car's body on its springs
/// and the fast movement over kerbs and bumps.
/// </summary>
public partial class DamperWindow : Window
{
    /// <summary>The movement beyond the axis is counted, out in an end bin rather than dropped.</summary>
    private const float RangeMmS = 150f;

    /// <summary>Where the car's body moving on its springs ends and the kerbs and bumps begin.</summary>
    private const float SlowSpeedMmS = 25f;

    private static readonly SKColor BumpColor = new(240, 180, 41);
    private static readonly SKColor ReboundColor = new(61, 201, 232);

    /// <param name="laps">Every lap the histograms hold, in lap order. A single lap is named on its own.</param>
    /// <param name="histograms">One per corner.</param>
    public DamperWindow(LoadedSession session, IReadOnlyList<LapTrace> laps, IReadOnlyList<DamperHistogram> histograms)
    {
        // Must come first: it creates SubtitleText, CornerCards and FooterText, which the lines
        // below set.
        InitializeComponent();

        // Laps 3, 5 and 7 give "3 laps (3, 5, 7)"; a single lap 4 gives "lap 4".
        var summary = laps.Count == 1
            ? $"lap {laps[0].LapNumber}"
            : $"{laps.Count} laps ({string.Join(", ", laps.Select(l => l.LapNumber))})";
        SubtitleText.Text = $"{session.Stats.TrackName} - {session.Stats.CarName} - {summary}";

        // One axis for the four corners: they differ, but next to each other their shapes
        // ought to be comparable.
        var tallest = histograms.SelectMany(h => h.Bins).Max(b => b.Percent);
        // Max throws if there are no bins at all, so at least one histogram with one bin is
        // required. Rounding up to a multiple of 5 turns a tallest bin of 12.3% into 15, while 20%
        // stays 20.
        var yMax = Math.Ceiling(tallest / 5d) * 5d;

        // The grid fills row by row in the order of the Corner values.
        CornerCards.ItemsSource = histograms.OrderBy(h => h.Corner).Select(h => Card(h, yMax)).ToList();

        FooterText.Text =
            $"Positive is bump (the damper compressing), negative is rebound. The darker bars are slow movement, " +
            $"under {SlowSpeedMmS:0} mm/s - the car's body moving on its springs, which the " +
            $"low-speed clicks control. The solid bars beyond are kerbs and bumps, the high-speed clicks. The end " +
            $"bars hold everything quicker than {RangeMmS:0} mm/s. iRacing records the dampers 60 " +
            $"times a second, so a sharp kerb strike is only a sample or two: the fast tail is real but thinner than it was. Only the laps ticked to show on the charts are counted.";
    }

    /// <summary>One corner. A bin is a velocity and the time spent there; blue is rebound
    /// (negative velocity), gold is bump, and the slow half of each is drawn fainter than
    /// the fast half.</summary>
    private static CornerCard Card(DamperHistogram h, double yMax)
    {
        const float slow = SlowSpeedMmS;
        // A bin lands in only one of the four series: -30 goes to solid rebound, -25 to faint
        // rebound, 25 to faint bump. A bin centred exactly on 0 matches none and is not drawn.
        var series = new ISeries[]
        {
            Bar(b => b.MiddleMmS < -slow, ReboundColor, 255),
            Bar(b => b.MiddleMmS < 0f && b.MiddleMmS >= -slow, ReboundColor, 140),
            Bar(b => b.MiddleMmS > 0f && b.MiddleMmS <= slow, BumpColor, 140),
            Bar(b => b.MiddleMmS > slow, BumpColor, 255),
        };

        // 160 leaves 10 mm/s, one UnitWidth, beyond RangeMmS on each side.
        var edge = 160f;
        var xSlow = ChartTheme.BuildAxis("Damper speed, mm/s (rebound - / bump +)", -edge, edge);
        xSlow.MinStep = 50;
        xSlow.UnitWidth = 10;
        xSlow.Labeler = v => v.ToString("0");

        // Every card gets the same yMax, so bar heights compare across corners.
        var pctSlow = ChartTheme.BuildAxis("% of the time", 0, yMax);
        pctSlow.Labeler = v => v.ToString("0");

        return new CornerCard(
            CornerName(h.Corner),
            $"bump {h.BumpPercent:0}%   rebound {h.ReboundPercent:0}%",
            $"Slow: {h.LowSpeedBumpPercent:0}% bump, {h.LowSpeedReboundPercent:0}% rebound.   " +
            $"Fast: {h.HighSpeedBumpPercent:0}% bump, {h.HighSpeedReboundPercent:0}% rebound.",
            series,
            [xSlow],
            [pctSlow]);

        // Each series keeps each bin's own velocity as its x. IgnoresBarPosition stops the four
        // series from being placed side by side within a slot, so each bar sits at its own speed.
        ISeries Bar(Func<DamperBin, bool> which, SKColor color, byte alpha) => new ColumnSeries<ObservablePoint>
        {
            Values = h.Bins.Where(which).Select(b => new ObservablePoint(b.MiddleMmS, b.Percent)).ToList(),
            Fill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(color.WithAlpha(alpha)),
            Stroke = null,
            MaxBarWidth = double.MaxValue,
            Padding = 1,
            IgnoresBarPosition = true
        };
    }

    /// <summary>
    /// Any value other than the first three names falls through to "Right rear".
    /// </summary>
    private static string CornerName(Corner corner) => corner switch
    {
        Corner.LeftFront => "Left front",
        Corner.RightFront => "Right front",
        Corner.LeftRear => "Left rear",
        _ => "Right rear"
    };

    /// <summary>One corner's card: its name, readings, series and axes, bound by the
    /// window's item template.</summary>
    public sealed record CornerCard(
        string Name,
        string Split,
        string Detail,
        ISeries[] Series,
        Axis[] XAxes,
        Axis[] YAxes);
}
