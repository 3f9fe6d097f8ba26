/*
 * Loads the built AiM and iRacing recordings through the real readers and feeds live samples into
 * a lap buffer. The tests check lap counts, lap times, names and the session best.
 */
using LordeRa.Core.Telemetry;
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
        // The footer's '>' is 12 head bytes plus 56 payload bytes plus 7 footer bytes past the
        // tag, so zeroing it breaks only that record's frame.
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

    [Fact]
    public void LiveSamplesCompleteLapsAndTheSessionBest()
    {
        var buffer = new LapBuffer();
        var completed = new List<LapTrace>();
        LapTrace? best = null;
        buffer.LapCompleted += (_, lap) => completed.Add(lap);
        buffer.BestLapChanged += (_, lap) => best = lap;
        // Feeds one sample per percent of the lap, each stamped with a current lap time of pct ×
        // seconds; teleport leaves out 40% to 60% so the run looks like a reset.
        void Drive(int lap, float seconds, int from = 0, int to = 100, bool teleport = false)
        {
            for (int i = from; i < to; i++)
                if (!teleport || i is < 40 or > 60)
                    buffer.AddSample(new TelemetrySample(lap, i / 100f, 1f, 0f, 0f, 40f, 6000f, 3, 0f, 0f, 0f, 0f, 40f, 0f,
                        80f, 78f, 170f, 168f, 40f, i / 100f * seconds, 0, 0));
        }

        Drive(0, 9f, from: 50);          // joined midway: no time
        Drive(1, 8f);
        Drive(2, 6f, teleport: true);    // a reset is not a lap
        Drive(3, 7f);
        Drive(4, 9f, to: 1);

        // Lap times are the last sample's stamp: 0.99 × 8 = 7.92 and 0.99 × 7 = 6.93. Lap 2 never
        // appears, and lap 4, with a single sample, stays the current lap.
        Assert.Equal([(0, null), (1, 7.92f), (3, 6.93f)],
            completed.Select(l => (l.LapNumber, l.LapTimeSeconds is float t ? MathF.Round(t, 2) : (float?)null)));
        Assert.Equal(3, best!.LapNumber);
        Assert.Equal(4, buffer.CurrentLapSnapshot().LapNumber);
    }
}
