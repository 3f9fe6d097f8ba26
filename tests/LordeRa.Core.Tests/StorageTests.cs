/*
 * Round-trips what the core saves under the temp storage root. This covers trackside notes and
 * their change lines, saved reports and quick verdicts, and a target lap sample by sample. It also
 * covers folder settings, the ignored-session flag and the summary cache.
 */
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Tests;

/// <summary>What the program saves is read back as it was written.</summary>
public class StorageTests
{
    [Fact]
    public void TracksideNoteIsReadBackWithItsSetupChanges()
    {
        var note = new TracksideNote("Rear wing: 8 -> 7\nFront ARB: 3", "Loose on exit", DateTime.UtcNow, "Porsche 992 Cup",
            "Barcelona", Setup: new() { ["Rear wing"] = "7" });
        TracksideNotes.Save("note.ibt", note);

        var back = TracksideNotes.Load("note.ibt");

        Assert.Equal(("Loose on exit", "7"), (back!.Feel, back.Setup!["Rear wing"]));
        // 'Rear wing: 8 -> 7' parses into old and new values, while 'Front ARB: 3' has no arrow
        // and so gets a null old value.
        Assert.Equal([new TracksideNotes.SetupChange("Rear wing", "8", "7"), new TracksideNotes.SetupChange("Front ARB", null, "3")],
            TracksideNotes.ParseChanges(back.Changes));
        // Loading a file that was never noted gives null.
        Assert.Null(TracksideNotes.Load("never-noted.ibt"));
    }

    [Fact]
    public void ReportsAndVerdictsAreReadBack()
    {
        ReportStore.Save(new SavedReport("report.ibt", DateTime.UtcNow, 3, [1, 2, 3], "THE RUN IN SHORT - quicker.",
            [new ChatMessage("user", "Why T1?")]));
        QuickVerdict.Save(new SavedVerdict("report.ibt", "earlier.ibt", DateTime.UtcNow, "Quicker by 0.2s."));

        var report = ReportStore.Load("report.ibt");
        Assert.Equal(("THE RUN IN SHORT - quicker.", "Why T1?"), (report!.ReportText, report.Conversation![0].Text));
        Assert.Contains(ReportStore.All(), r => r.SessionFile == "report.ibt");
        Assert.Equal("Quicker by 0.2s.", QuickVerdict.Load("report.ibt")!.Text);
    }

    [Fact]
    public void TargetLapIsReadBackSampleForSample()
    {
        var session = Fixtures.Session("target.ibt");
        var path = Path.Combine(Fixtures.TempFolder(), "target.json");

        // Laps[1] is lap number 2, which the read-back lap number must match.
        TargetLapStore.Save(path, TargetLapStore.FromLap(session.Laps[1], "best", session));
        var back = TargetLapStore.Load(path);

        Assert.Equal((2, "Barcelona", session.Laps[1].LapTimeSeconds), (back!.LapNumber, back.TrackName, back.LapTimeSeconds));
        // xUnit compares the two sample lists element by element, so every recorded value must
        // survive the write and the read.
        Assert.Equal(session.Laps[1].Samples, back.Samples);
    }

    [Fact]
    public void RemovedTelemetryFolderStaysRemoved()
    {
        var settings = new AppSettings { Folders = [Fixtures.TempFolder()] };
        settings.Save();
        Assert.Equal(settings.Folders, AppSettings.Load().Folders);

        // After clearing and saving, the next load must return an empty list.
        settings.Folders.Clear();
        settings.Save();
        Assert.Empty(AppSettings.Load().Folders);
    }

    [Fact]
    public void IgnoredSessionsToggle()
    {
        IgnoredSessions.Set("ignored.ibt", true);
        Assert.True(IgnoredSessions.IsIgnored("ignored.ibt"));
        IgnoredSessions.Set("ignored.ibt", false);
        Assert.False(IgnoredSessions.IsIgnored("ignored.ibt"));
    }

    [Fact]
    public void SessionSummaryCacheHoldsTheSummaryUntilTheFileChanges()
    {
        var path = Path.Combine(Fixtures.TempFolder(), "cached.ibt");
        File.WriteAllText(path, "recording");
        var summary = SessionSummaryBuilder.Build(Fixtures.Session("cached.ibt"), path, new DateTime(2026, 6, 21));

        SessionSummaryCache.Put(summary);
        SessionSummaryCache.Save();

        // The cache is looked up by path and file size; a size one byte off counts as a changed
        // file and misses.
        Assert.Equal(summary.BestLapSeconds, SessionSummaryCache.Get(path, summary.FileSize, "")!.BestLapSeconds);
        Assert.Null(SessionSummaryCache.Get(path, summary.FileSize + 1, ""));
        // The cached summary can also be found by file name alone.
        Assert.Equal(summary.BestLapSeconds, SessionSummaryCache.ByFileName("cached.ibt")!.BestLapSeconds);
    }
}
