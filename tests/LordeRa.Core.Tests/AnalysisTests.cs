/*
 * Runs the analysis builders over laps and sessions from the shared fixtures and checks the shape
 * of what comes back, not the exact figures: corner detection and per-corner metrics first, then
 * the optimal lap, the corner table and head-to-head, the session delta, the driving style
 * summary, and the session overview and report. Each test builds its own laps or sessions, so no
 * state passes between them.
 */
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Tests;

public class AnalysisTests
{
    [Fact]
    public void CornersAreFoundAtTheSpeedValleys()
    {
        var corners = CornerDetector.Detect(Fixtures.Lap(1));

        // Lap 1 has two speed valleys, with apexes near 30% and 70% of the lap.
        Assert.Equal(2, corners.Count);
        Assert.Equal(0.3f, corners[0].ApexPct, 0.01f);
        Assert.Equal(0.7f, corners[1].ApexPct, 0.01f);
        // The first corner starts at the line, and the second starts where the first ends, leaving
        // no gap between them.
        Assert.Equal(0f, corners[0].StartPct);
        Assert.Equal(corners[1].StartPct, corners[0].EndPct);
    }

    [Fact]
    public void CornerMetricsReadTheSlowestPointAndTheBrakes()
    {
        var lap = Fixtures.Lap(1);
        var metrics = CornerMetricsCalculator.Compute(lap, CornerDetector.Detect(lap)[0]);

        Assert.NotNull(metrics);
        // 17 × 3.6 = 61.2 km/h, the slowest speed of 17 m/s converted to km/h, with a tolerance of
        // 1 km/h.
        Assert.Equal(17f * 3.6f, metrics.MinSpeedKmh, 1f);
        Assert.Equal(0.22f, metrics.BrakingPointPct!.Value, 0.01f);
    }

    [Fact]
    public void OptimalLapTakesEachCornerFromTheLapQuickestThere()
    {
        // Lap 1 is quicker into corner one, lap 2 through corner two.
        var quickFirst = Fixtures.Lap(1, pace: 1.05f, cornerTwoPace: 0.9f);
        var quickSecond = Fixtures.Lap(2, pace: 1f, cornerTwoPace: 1.5f);

        var optimal = OptimalLapBuilder.Build(quickFirst, [quickFirst, quickSecond], "Test Ring");

        Assert.NotNull(optimal);
        // The optimal lap takes the quicker corner from each lap, so it must beat even the quicker
        // of the two full lap times.
        Assert.True(optimal.Seconds < Math.Min(quickFirst.LapTimeSeconds!.Value, quickSecond.LapTimeSeconds!.Value));
    }

    [Fact]
    public void CornerTableAndHeadToHeadNameEachCorner()
    {
        var target = Fixtures.Lap(1);
        var other = Fixtures.Lap(LapLabels.ComparisonNumber(0, 1), pace: 1.02f);

        var table = CornerAnalysisBuilder.BuildTable(target, [target, Fixtures.Lap(2, 0.98f)], "Test Ring");
        var headToHead = HeadToHeadBuilder.Build(target, [target, other], "Ana", "Ben", "Test Ring");

        // These asserts check only that both driver names appear in the head-to-head and that the
        // table has some text.
        Assert.Contains("Ana", headToHead);
        Assert.Contains("Ben", headToHead);
        Assert.False(string.IsNullOrWhiteSpace(table));
    }

    [Fact]
    public void SessionDeltaSaysTheNewRunIsQuicker()
    {
        var before = Fixtures.Session("run1.ibt", pace: 1f);
        // The second run starts at 11:00, so the asserted `Since` of one hour means the first
        // run's `StartedAt` is an hour earlier.
        var after = Fixtures.Session("run2.ibt", pace: 1.03f, at: new DateTime(2026, 6, 21, 11, 0, 0));

        var delta = SessionDeltaBuilder.Build(after, after.StartedAt, null, before, "run1.ibt", before.StartedAt, null);

        Assert.NotNull(delta);
        Assert.Equal(TimeSpan.FromHours(1), delta.Since);
        // A negative best delta means the new run's best lap is quicker than the old one's.
        Assert.True(delta.Pace.BestDelta < 0);
    }

    [Fact]
    public void DrivingStyleSummarisesEveryLap()
    {
        var session = Fixtures.Session("run1.ibt");

        var summary = DrivingStyle.Summarise(session.Laps[0], session.Laps, "Test Ring");

        Assert.NotNull(summary);
        // The fixture session holds four laps, and every one of them is counted.
        Assert.Equal(4, summary.Laps);
    }

    [Fact]
    public void SessionOverviewAndReportCarryThePace()
    {
        var session = Fixtures.Session("run1.ibt");
        var best = session.Laps.MinBy(l => l.LapTimeSeconds)!;

        var path = Path.Combine(Fixtures.TempFolder(), "run1.ibt");
        // A file is written at the path first, so the overview builder is handed a path that
        // exists.
        File.WriteAllText(path, "recording");
        var overview = SessionOverviewBuilder.Build(session, path, new DateTime(2026, 6, 21));
        var report = SessionReportBuilder.BuildSummary(session, best, session.Laps);

        Assert.NotNull(overview);
        Assert.Equal(best.LapTimeSeconds, overview.Pace.BestSeconds);
        Assert.Contains(LapTimeFormatter.Format(best.LapTimeSeconds!.Value), report);
        // The report must also carry the car name of the fixture session.
        Assert.Contains("Porsche 992 Cup", report);
    }
}
