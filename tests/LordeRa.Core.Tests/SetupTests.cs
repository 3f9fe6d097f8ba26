/*
 * Covers setup handling: parsing indented setup text into ' / ' paths and diffing them, and
 * reading the setup file line. It also covers the per-car history of noted runs at one track, the
 * tyre diagnostics, and the session sheet built from a trackside note plus carried-forward values.
 */
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry.Xrk;

namespace LordeRa.Core.Tests;

public class SetupTests
{
    private const string Before = "Chassis:\n Front:\n  BrakeBias: 54.0%\n  ArbSetting: 3\n Rear:\n  WingAngle: 8\n";
    private const string After = "Chassis:\n Front:\n  BrakeBias: 53.5%\n  ArbSetting: 3\n Rear:\n  WingAngle: 8\n  Spring: 120 N/mm\n";

    [Fact]
    public void CarSetupParsesIntoSectionPathsAndDiffs()
    {
        // Keys join nested sections with ' / ', and the lowercase lookup below still finds the
        // value.
        var before = CarSetupValues.Parse(Before);
        var after = CarSetupValues.Parse(After);

        Assert.Equal("54.0%", before["Chassis / Front / BrakeBias"]);
        Assert.Equal("8", before["chassis / rear / wingangle"]);
        // The diff lists one changed value and one added value with a null old value, and leaves
        // out ArbSetting and WingAngle, which did not change.
        Assert.Equal([new SetupChange("Chassis / Front / BrakeBias", "54.0%", "53.5%"), new SetupChange("Chassis / Rear / Spring", null!, "120 N/mm")],
            CarSetupValues.Diff(before, after));
        Assert.Empty(CarSetupValues.Parse("  "));
        Assert.Equal(new SetupFile("race.sto", true), SetupFile.Parse("DriverSetupName: race.sto\nDriverSetupIsModified: 1\n"));
        // A blank setup name gives null even when the setup is marked modified.
        Assert.Null(SetupFile.Parse("DriverSetupName: \nDriverSetupIsModified: 1\n"));
    }

    [Fact]
    public void SetupHistoryListsTheNotedRunsOldestFirst()
    {
        var car = "History Car " + Guid.NewGuid().ToString("N");
        TracksideNotes.Save("h2.ibt", new TracksideNote("", "", DateTime.UtcNow, car, "Barcelona",
            new DateTime(2026, 6, 21, 12, 0, 0), Setup: new() { ["Rear wing"] = "7" }));
        TracksideNotes.Save("h1.ibt", new TracksideNote("", "", DateTime.UtcNow, car, "Barcelona",
            new DateTime(2026, 6, 21, 10, 0, 0), Setup: new() { ["Rear wing"] = "8" }));
        // The Monza run is for another track and must be left out. h2 is saved first but runs
        // later, so the expected order comes from the session time.
        TracksideNotes.Save("h3.ibt", new TracksideNote("", "", DateTime.UtcNow, car, "Monza",
            new DateTime(2026, 6, 22, 10, 0, 0), Setup: new() { ["Rear wing"] = "2" }));

        var history = SetupHistoryBuilder.Build(car, "Barcelona");

        Assert.NotNull(history);
        Assert.Equal(["h1.ibt", "h2.ibt"], history.Runs.Select(r => r.SessionFileName));
        Assert.Equal(["8", "7"], history.Runs.Select(r => r.Value("Rear wing")));
        // Run 1 is compared with run 0, where the wing went from 8 to 7.
        Assert.True(history.Changed(1, "Rear wing"));
    }

    [Fact]
    public void SetupDiagnosticsReadTheTreadAndPressures()
    {
        // The left front's first three figures fall from 95 to 80 across the tyre, while the right
        // rear's stay within 84 to 86.
        var snapshot = new SetupSnapshot(
            [new TyreSnapshot(Corner.LeftFront, 95f, 88f, 80f, 172f, 178f), new TyreSnapshot(Corner.RightRear, 84f, 85f, 86f, 170f, 174f)],
            [], 500);
        var setup = CarSetupValues.Parse("LeftFront:\n StartingPressure: 150 kPa\n");

        var findings = SetupDiagnostics.Build(snapshot, setup, []);

        var tread = findings.Where(f => f.Heading.EndsWith(" tyre")).ToList();
        Assert.Contains("hot outer shoulder", tread[0].Reading);
        Assert.Contains("Even across the tread", tread[1].Reading);
        // The 22 kPa rise is the left front's 172 less its 150 kPa starting pressure.
        Assert.Contains(findings, f => f.Measurement.Contains("started at 150 kPa") && f.Measurement.Contains("a rise of 22 kPa"));
    }

    [Fact]
    public async Task KartSheetChangesOnlyWhatWasEnteredAndCarriesTheRest()
    {
        var kart = await XrkSessionLoader.LoadSessionAsync(Fixtures.Xrk(Fixtures.TempFolder()));
        var carried = new Dictionary<string, string> { ["Cold pressure FL"] = "0.62", ["Rear sprocket"] = "80", ["Carb needle"] = "clip 3" };
        var note = new TracksideNote("", "", DateTime.UtcNow, Setup: new() { ["Cold pressure FL"] = "0.60", ["Rear sprocket"] = "82" });

        var sheet = SessionSetup.For(kart, note, carried);

        Assert.Equal(["Cold pressure FL: 0.62 -> 0.60", "Rear sprocket: 80 -> 82"],
            SessionSetup.Describe(sheet, "the last run", includeSheet: false).Skip(1).Select(l => l.Trim()));
        Assert.Contains(sheet.Items, i => i is { Name: "Carb needle", Value: "clip 3", Source: SetupSource.CarriedForward });
        // Two keys that differ only in case and a trailing space collapse into one item holding
        // the later value, 82.
        var twice = new TracksideNote("", "", DateTime.UtcNow, Setup: new() { ["Rear sprocket"] = "80", ["rear sprocket "] = "82" });
        Assert.Equal("82", SessionSetup.For(kart, twice, null).Items.Single().Value);
    }
}
