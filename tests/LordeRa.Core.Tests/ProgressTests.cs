/*
 * Checks the builders that set a session against earlier ones and against the driver. These cover
 * the progress headline, a report's comparison with the latest earlier session, and drills parsed
 * from report text and scored per lap. They also cover the per-kind driver profile and the driver
 * card.
 */
using LordeRa.Core.Analysis;

namespace LordeRa.Core.Tests;

public class ProgressTests
{
    /// <summary>
    /// Writes a real file at the path before building, since the summary is built against a file on
    /// disk; day sets the session date within the month.
    /// </summary>
    private static SessionSummary Summary(string name, float pace, int day)
    {
        var path = Path.Combine(Fixtures.TempFolder(), name);
        File.WriteAllText(path, name);
        return SessionSummaryBuilder.Build(Fixtures.Session(name, pace), path, new DateTime(2026, 6, day));
    }

    [Fact]
    public void ProgressSummarySaysHowMuchTheBestLapCameDown()
    {
        var first = Summary("p1.ibt", 1f, 1);
        // Pace 1.03 makes the later session quicker, so its best lap is lower and the headline
        // difference is positive.
        var latest = Summary("p2.ibt", 1.03f, 20);

        var report = ProgressSummaryBuilder.Build([first, latest]);

        Assert.Equal($"You've taken {first.BestLapSeconds - latest.BestLapSeconds:F2} seconds off your best lap here since 1 Jun.", report.Headline);
        Assert.StartsWith("One session here so far", ProgressSummaryBuilder.Build([first]).Headline);
        Assert.Equal("No sessions to compare yet.", ProgressSummaryBuilder.Build([]).Headline);
    }

    [Fact]
    public void ReportComparesWithTheMostRecentEarlierSession()
    {
        var first = Summary("r1.ibt", 1f, 1);
        var latest = Summary("r2.ibt", 1.03f, 20);
        var session = Fixtures.Session("r3.ibt");

        // Two earlier sessions are given, and the expected wording points at the later of them.
        var report = SessionReportBuilder.BuildSummary(session, session.Laps[0], session.Laps, history: [first, latest]);

        Assert.Contains("with what he managed on 20 Jun for comparison)", report);
        Assert.Contains($"S1: best {latest.Segments[0].BestSeconds:F3}s (was {latest.Segments[0].BestSeconds:F3}s)", report);
    }

    [Fact]
    public void DrillFromTheReportIsCountedOnEachLap()
    {
        // The second lap runs at 1.1 pace, so only it is expected to meet the minimum-speed
        // target, giving one lap met out of two.
        var laps = new[] { Fixtures.Lap(1), Fixtures.Lap(2, 1.1f) };
        var segments = CornerDetector.Detect(laps[0]);

        var drill = Drills.Parse("Work on this.\nDRILL: S1 min_speed >= 65\n", segments, 2000, "d.ibt");
        var result = Drills.Evaluate(drill!, laps, segments);

        Assert.Equal((1, 2), (result.LapsMet, result.LapsTotal));
        // Parsing gives null for a segment that does not exist, and for a brake point when no lap
        // length is passed.
        Assert.Null(Drills.Parse("DRILL: S9 min_speed >= 65", segments, 2000, "d.ibt"));
        Assert.Null(Drills.Parse("DRILL: S1 brake_point >= 400", segments, null, "d.ibt"));
        Drills.Save("drill-track", drill!);
        Assert.Equal(drill!.Target, Drills.Load("drill-track")!.Target);
    }

    [Fact]
    public void DriverProfileKeepsEachNote()
    {
        var kind = VehicleBook.KindFor("Profile Car", LordeRa.Core.Telemetry.SessionSource.IRacing);
        DriverProfile.Append("Brakes late and hard.", kind);
        DriverProfile.Append("Prefers a loose rear.", kind);
        // A note that differs only in case is dropped, while the short note 'late' is kept even
        // though earlier text contains it; each line ends with ']' and then the note.
        DriverProfile.Append("prefers a loose rear.", kind);
        DriverProfile.Append("late", kind);

        var profile = DriverProfile.Load(kind)!.Split(Environment.NewLine);

        Assert.Equal(3, profile.Length);
        Assert.Contains("Brakes late and hard.", profile[0]);
        Assert.Contains("Prefers a loose rear.", profile[1]);
        Assert.EndsWith("] late", profile[2]);
    }

    [Fact]
    public void DriverCardFocusesOnTheCostlySegments()
    {
        var path = Path.Combine(Fixtures.TempFolder(), "card.ibt");
        File.WriteAllText(path, "card");
        var session = Fixtures.Session("card.ibt");
        var overview = SessionOverviewBuilder.Build(session, path, new DateTime(2026, 6, 21))!;

        var card = DriverCardBuilder.Build(session, overview, null, null, 2000);

        Assert.Equal(("Ana", overview.Pace.BestSeconds), (card.Driver, card.BestLapSeconds));
        // Every focus item costs at least 0.04 s.
        Assert.All(card.Focus, f => Assert.True(f.GapSeconds >= 0.04f));
    }
}
