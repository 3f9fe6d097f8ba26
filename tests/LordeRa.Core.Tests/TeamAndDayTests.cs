/*
 * Exercises the multi-driver and whole-day builders and the logbook matching. The tests cover team
 * briefs per driver and team-day briefs that carry each debrief and name runs from trackside
 * notes. They also cover the card for a saved team day, a test-day debrief in time order, and the
 * plan that matches recorded runs to logged sessions.
 */
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Tests;

public class TeamAndDayTests
{
    /// <summary>
    /// Builds a bare trackside note for a driver, with optional change and feel text.
    /// </summary>
    private static TracksideNote Note(string driver, string changes = "", string feel = "") =>
        new(changes, feel, DateTime.UtcNow, Driver: driver);

    [Fact]
    public void TeamSessionComparesEachDriver()
    {
        var ana = Fixtures.Session("ana.ibt", pace: 1.02f, driver: "Ana");
        var ben = Fixtures.Session("ben.ibt", pace: 1f, driver: "Ben");

        var brief = TeamSessionBuilder.Build([new TeamEntry(ana, Note("Ana"), "Ana"), new TeamEntry(ben, Note("Ben"), "Ben")]);

        Assert.Contains("Ana", brief);
        Assert.Contains("Ben", brief);
        // Ana's session runs at 1.02 pace, quicker than Ben's, and her best lap must appear in the
        // brief in the lap-time format.
        Assert.Contains(LapTimeFormatter.Format(ana.Stats.BestLapSeconds!.Value), brief);
    }

    [Fact]
    public void TeamDayCarriesEachDriversDebrief()
    {
        var brief = TeamDayBuilder.Build([
            new TeamDayDriver("Ana", [Fixtures.Session("ana.ibt", 1.02f, driver: "Ana")], "Ana's debrief: braking later into T1."),
            new TeamDayDriver("Ben", [Fixtures.Session("ben.ibt", driver: "Ben")], "Ben's debrief: more apex speed.")]);

        Assert.Contains("braking later into T1", brief);
        Assert.Contains("more apex speed", brief);
        Assert.Empty(TeamDayBuilder.Build([]));

        // A day whose laps were none of them completed still gives its brief.
        var untimed = Fixtures.Session("cold.ibt", driver: "Ana");
        foreach (var lap in untimed.Laps) lap.IsComplete = false;
        Assert.Contains("(no timed lap)", TeamDayBuilder.Build([new TeamDayDriver("Ana", [untimed], null)]));
    }

    [Fact]
    public void TeamDayNamesEachRunAndItsKindFromTheNotes()
    {
        var at = new DateTime(2026, 6, 21, 11, 0, 0);
        // The note is saved under the same file name as Ana's session; its run name and its kind
        // are what the brief is expected to show.
        TracksideNotes.Save("heat-ana.ibt", new TracksideNote("", "", DateTime.UtcNow, SessionName: "Heat 1",
            Setup: new() { [SessionSetup.Kind] = "race" }));

        var brief = TeamDayBuilder.Build([
            new TeamDayDriver("Ana", [Fixtures.Session("heat-ana.ibt", 1.02f, driver: "Ana", at: at)], null),
            new TeamDayDriver("Ben", [Fixtures.Session("heat-ben.ibt", driver: "Ben", at: at.AddMinutes(1))], null)]);

        // Each driver has a single run, so it is run 1 of 1, and 11:00 is that session's start
        // time.
        Assert.Contains("Run 1 of 1 - 11:00, race \"Heat 1\"", brief);
        Assert.Contains("Where a run says what it was - race, testing", brief);
    }

    [Fact]
    public void SavedTeamDayIsListedWithItsRecordings()
    {
        var folder = Fixtures.TempFolder();
        // Each recording exists on disk and has a cached summary, from which the card is expected
        // to take its track and car.
        foreach (var name in new[] { "day-ana.ibt", "day-ben.ibt" })
        {
            File.WriteAllText(Path.Combine(folder, name), name);
            SessionSummaryCache.Put(SessionSummaryBuilder.Build(Fixtures.Session(name), Path.Combine(folder, name), new DateTime(2026, 6, 21)));
        }

        // The report's name starts with team-day- and its Sessions list names the two recordings;
        // the card is expected to show TEAM DAY, the cached track and car, and the recording
        // count.
        var card = ReportCards.Describe(new SavedReport("team-day-0123456789ab", DateTime.UtcNow, 0, [], "The day.",
            Sessions: ["day-ana.ibt", "day-ben.ibt"]));

        Assert.Equal(("TEAM DAY", "Barcelona - Porsche 992 Cup"), (card.Kindly, card.Title));
        Assert.Contains("2 recordings", card.Detail);
    }

    [Fact]
    public void TestDayDebriefReadsTheSessionsInOrder()
    {
        var morning = Fixtures.Session("am.ibt", at: new DateTime(2026, 6, 21, 9, 0, 0));
        var afternoon = Fixtures.Session("pm.ibt", pace: 1.02f, at: new DateTime(2026, 6, 21, 15, 0, 0));

        // The afternoon session is passed first, and the check below shows the brief puts the
        // sessions back in start-time order.
        var brief = TestDayDebriefBuilder.Build([
            new DebriefSession(afternoon, Note("Ana", "Front wing +1", "Better turn-in")),
            new DebriefSession(morning, Note("Ana"))]);

        Assert.Contains("Front wing +1", brief);
        // The morning's own best lap is read before the afternoon's notes.
        Assert.InRange(brief.IndexOf(LapTimeFormatter.Format(morning.Stats.BestLapSeconds!.Value)), 0, brief.IndexOf("Front wing +1"));
        Assert.Empty(TestDayDebriefBuilder.Build([]));
    }

    [Fact]
    public void DayFillMatchesRunsToTheLogbook()
    {
        var data = new LordeRaSnapshot();
        var track = new RsTrack(Guid.NewGuid(), "Barcelona");
        var car = new RsVehicle(Guid.NewGuid(), "Porsche 992 Cup");
        var day = new RsEvent(Guid.NewGuid(), "Test day", new DateTime(2026, 6, 21), track.SyncId, car.SyncId);
        // One logged session at 10:00 within the day's event is the only candidate any run can
        // match.
        var logged = new RsSession(Guid.NewGuid(), day.SyncId, "Practice 1", "Practice", 1,
            new DateTime(2026, 6, 21, 10, 0, 0), 92_400, null);
        data.Tracks.Add(track.SyncId, track);
        data.Vehicles.Add(car.SyncId, car);
        data.Events.Add(day.SyncId, day);
        data.Sessions.Add(logged.SyncId, logged);

        // Each run starts two minutes past the hour at the logged track and car, with a 92.4 lap
        // time.
        DayFillRun Run(string file, int hour, TracksideNote? note) =>
            new(file, new DateTime(2026, 6, 21, hour, 2, 0), "Barcelona", "Porsche 992 Cup", 92.4f, "Ana", note);
        // p1 has no note and lines up with the 10:00 session, and p2's note already carries a
        // logbook session id. p3's note has changes of its own, while p4 differs in date, track
        // and car.
        var plan = LordeRaDayFill.Plan(data, [
            Run("p1.ibt", 10, null),
            Run("p2.ibt", 12, Note("Ana") with { LordeRaSessionId = Guid.NewGuid() }),
            Run("p3.ibt", 14, Note("Ana", "Rear wing -1")),
            new DayFillRun("p4.ibt", new DateTime(2025, 1, 1), "Monza", "Other car", 70f, "Ana", null)]);

        // The outcomes come back in the same order as the runs were given.
        Assert.Equal([DayFillOutcome.Fill, DayFillOutcome.AlreadyLinked, DayFillOutcome.OwnNotes, DayFillOutcome.NoMatch],
            plan.Select(r => r.Outcome));
        Assert.Equal(logged.SyncId, plan[0].Match!.Session.SyncId);
    }
}
