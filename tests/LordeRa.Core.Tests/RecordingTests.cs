using LordeRa.Core.Telemetry.Xrk;
using LordeRa.LiveTelemetry.Telemetry;

namespace LordeRa.Core.Tests;

public class RecordingTests
{
    [Fact]
    public async Task XrkRecordingLoadsIntoTimedLaps()
    {
        var path = Fixtures.Xrk(Fixtures.TempFolder());
        var session = await XrkSessionLoader.LoadSessionAsync(path);

        Assert.Equal(3, session.Laps.Count);
        Assert.All(session.Laps, lap => Assert.Equal(30f, lap.LapTimeSeconds!.Value, 0.2f));
        Assert.Equal(("Kart 12", "Lonato", "Ana"), (session.Stats.CarName, session.Stats.TrackName, session.Driver));
    }

    [Fact]
    public void DamagedXrkRecordingIsRefused()
    {
        var path = Fixtures.Xrk(Fixtures.TempFolder());
        var bytes = File.ReadAllBytes(path);
        // One GPS record loses the '>' that closes its footer.
        var gpsAt = bytes.AsSpan().IndexOf("<hGPS"u8);
        bytes[gpsAt + 12 + 56 + 7] = 0;
        File.WriteAllBytes(path, bytes);

        Assert.Throws<XrkFormatException>(() => XrkFile.Read(path));
    }

    [Fact]
    public async Task IbtFileLoadsIntoLaps()
    {
        var path = Fixtures.Ibt(Fixtures.TempFolder());
        var session = await IbtLapLoader.LoadSessionAsync(path);

        Assert.NotNull(session);
        Assert.True(session.Laps.Count(l => l.IsComplete) >= 2);
        Assert.Equal("Porsche 992 Cup", session.Stats.CarName);
        Assert.Equal(21f, session.Stats.AirTempC);
    }
}
