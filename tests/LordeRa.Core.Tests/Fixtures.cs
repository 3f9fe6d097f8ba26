/*
 * Builds test input in code rather than from checked-in files: laps and sessions in memory, and
 * byte-level AiM and iRacing recordings written into a folder the caller passes in. A module
 * initializer points the core's storage root at a fresh temp folder before test code runs, so
 * every save made by any test in the run lands in that one shared folder. Tests therefore keep
 * apart by distinct file names or Guid-based names. The recording builders return the path they
 * wrote, which tests hand to the real loaders.
 */
using System.Buffers.Binary;
using System.Text;
using LordeRa.Core;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Tests;

/// <summary>Input the tests make themselves: laps, sessions and recordings in a temp folder.</summary>
internal static class Fixtures
{
    /// <summary>Everything the core stores goes to one temp folder for the whole run.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void StoreInTemp() => LordeRaStorage.Root = TempFolder();

    /// <summary>
    /// Each call makes a new folder, named by a Guid, under a shared lordera-tests parent, so two
    /// callers never share one; nothing here deletes it.
    /// </summary>
    public static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lordera-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A 2 km lap with two corners (at 30% and 70%); a higher pace factor is quicker.</summary>
    public static LapTrace Lap(int number, float pace = 1f, float cornerTwoPace = 1f)
    {
        // Samples sit every 1/400 of the lap, which is every 5 m of the 2000 m length; two
        // Gaussian dips of width 0.04, centred at 30% and 70%, shape the corners.
        var lap = new LapTrace(number) { IsComplete = true, MetresLength = 2000 };
        float elapsed = 0;
        const int count = 400;
        for (int i = 0; i < count; i++)
        {
            float pct = i / (float)count;
            float dip1 = MathF.Exp(-MathF.Pow((pct - 0.3f) / 0.04f, 2));
            float dip2 = MathF.Exp(-MathF.Pow((pct - 0.7f) / 0.04f, 2));
            // Away from the corners speed is 45 times pace. At 30% the first dip is 1 and speed
            // falls to 17 times pace. At 70% it is 45 minus 25 times (2 minus cornerTwoPace), so
            // cornerTwoPace 1 gives 20 and 1.2 gives 25.
            float speed = (45f - 28f * dip1 - 25f * dip2 * (2f - cornerTwoPace)) * pace;
            // The braking windows end just before each corner's centre; inside them throttle is 0
            // and brake 0.8, elsewhere throttle is full.
            bool braking = pct is > 0.22f and < 0.29f || pct is > 0.62f and < 0.69f;
            // Time over each 5 m step is that distance over the current sample's speed, e.g. 5/45
            // ≈ 0.111 s on a straight at pace 1; the first sample stays at zero.
            if (i > 0) elapsed += 2000f / count / speed;
            // The last two arguments trace a small loop of coordinates, one full turn per lap.
            lap.Samples.Add(new LapSample(pct, braking ? 0f : 1f, braking ? 0.8f : 0f, 0f, speed, 6000f * speed / 45f,
                3, (dip1 + dip2) * 1.2f, (dip1 + dip2) * 12f, braking ? -9f : 2f, (dip1 + dip2) * 0.6f, speed, 0f, 80f, 78f, 170f, 168f,
                40f - number * 0.1f, elapsed, 41.57 + 0.004 * MathF.Sin(pct * 2 * MathF.PI),
                2.26 + 0.004 * MathF.Cos(pct * 2 * MathF.PI)));
        }
        // The loop timed only 399 steps up to the last sample, so one more 5 m step at its speed
        // brings the lap to the full 400.
        lap.LapTimeSeconds = elapsed + 2000f / count / lap.Samples[^1].Speed;
        return lap;
    }

    public static LoadedSession Session(string fileName, float pace = 1f, string car = "Porsche 992 Cup",
        string track = "Barcelona", string driver = "Ana", DateTime? at = null)
    {
        // Lap n runs at pace times (1 + 0.002n), so with pace 1 lap 4 at 1.008 is the quickest and
        // supplies the best lap time in the stats.
        var laps = Enumerable.Range(1, 4).Select(n => Lap(n, pace * (1f + n * 0.002f))).ToList();
        return new LoadedSession(fileName, laps,
            new SessionStats(car, track, 21f, 30f, laps.Count, laps.Min(l => l.LapTimeSeconds), 2.5f, 54f),
            "", Driver: driver, StartedAt: at ?? new DateTime(2026, 6, 21, 10, 0, 0));
    }

    /// <summary>
    /// An AiM recording of <paramref name="laps"/> 30-second laps round a 100 m circle on the
    /// equator, with a lap mark at each crossing of the line at the top of the circle.
    /// </summary>
    public static string Xrk(string dir, int laps = 3)
    {
        var bytes = new MemoryStream();
        // Frames each record as a 12-byte head ('<', 'h', the three-letter tag at bytes 2 to 4,
        // the payload length as a little-endian int at 6), then the payload, then an 8-byte footer
        // of '<', the tag, three zero bytes and '>'.
        void Record(string tag, byte[] payload)
        {
            var head = new byte[12];
            head[0] = (byte)'<'; head[1] = (byte)'h';
            Encoding.Latin1.GetBytes(tag, head.AsSpan(2));
            BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(6), payload.Length);
            bytes.Write(head);
            bytes.Write(payload);
            bytes.Write(Encoding.Latin1.GetBytes("<" + tag + "\0\0\0>"));
        }
        // Returns a zeroed payload of the given length with each listed int written little-endian
        // at its offset.
        byte[] Ints(int length, params (int At, int Value)[] values)
        {
            var payload = new byte[length];
            foreach (var (at, value) in values) BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(at), value);
            return payload;
        }
        // The text records carry null-terminated Latin-1 strings; the driver, vehicle and track
        // names are the ones the recording tests expect back.
        Record("RCR", Encoding.Latin1.GetBytes("Ana\0"));
        Record("VEH", Encoding.Latin1.GetBytes("Kart 12\0"));
        Record("TRK", Encoding.Latin1.GetBytes("Lonato\0"));
        Record("TMD", Encoding.Latin1.GetBytes("06/21/2026\0"));
        Record("TMT", Encoding.Latin1.GetBytes("10:00:00\0"));
        const double radius = 100, lapSeconds = 30;
        // One revolution every 30 seconds: omega is 2π/30 radians a second.
        double omega = 2 * Math.PI / lapSeconds;
        // GPS records run every 100 ms from 5 s to (laps + 1) × 30 s + 5 s, which is 1201 records
        // for three laps, so the data starts before the first lap mark and ends after the last.
        for (int ms = 5000; ms <= (laps + 1) * 30000 + 5000; ms += 100)
        {
            double angle = omega * ms / 1000.0;
            // Offsets 20 and 24 hold radius × sin and radius × cos of the angle, and 36 and 40
            // their time derivatives, each times 100. At every multiple of 30 s the angle is a
            // whole turn, giving sin 0 and cos 1, the top of the circle.
            Record("GPS", Ints(56, (0, ms), (4, 100_000_000 + ms),
                (16, 637_813_700), (20, (int)(radius * Math.Sin(angle) * 100)), (24, (int)(radius * Math.Cos(angle) * 100)),
                (32, 0), (36, (int)(radius * omega * Math.Cos(angle) * 100)), (40, (int)(-radius * omega * Math.Sin(angle) * 100))));
        }
        // The laps + 1 marks fall at 30 s, 60 s and so on (30, 60, 90 and 120 s for three laps),
        // so consecutive marks bound laps full 30-second spans.
        for (int lap = 1; lap <= laps + 1; lap++)
        {
            var mark = Ints(20, (4, 30000), (16, lap * 30000));
            mark[2] = (byte)lap;
            Record("LAP", mark);
        }
        var path = Path.Combine(dir, "ana-lonato.xrk");
        File.WriteAllBytes(path, bytes.ToArray());
        return path;
    }

    /// <summary>
    /// An iRacing telemetry file: header, variable headers, session-info YAML and one row a sample,
    /// driving <paramref name="laps"/> laps of 60 samples each.
    /// </summary>
    public static string Ibt(string dir, int laps = 3)
    {
        string[] floats = ["LapDistPct", "Speed", "Throttle", "Brake", "RPM", "LapCurrentLapTime", "AirTemp", "TrackTempCrew"];
        // Each row is a 4-byte lap int followed by the eight floats: 36 bytes.
        int rowLength = 4 + floats.Length * 4;
        var yaml = Encoding.Latin1.GetBytes(
            "WeekendInfo:\n TrackDisplayName: Circuit de Barcelona\nDriverInfo:\n DriverCarIdx: 0\n Drivers:\n - CarIdx: 0\n   UserName: Ana\n   CarScreenName: Porsche 992 Cup\n" +
            "CarSetup:\n Chassis:\n  Front:\n   BrakeBias: 54.0%\n");
        // Variable headers start at 144 and take 144 bytes each; with nine of them the YAML starts
        // at 1440 and the rows follow right after it.
        int headersAt = 144, infoAt = headersAt + (floats.Length + 1) * 144, rowsAt = infoAt + yaml.Length;
        // Sixty rows per lap plus ten, e.g. 250 for three laps: full rows for laps 0 through laps,
        // then ten rows into one more lap.
        int rows = (laps + 1) * 60 + 10;
        var data = new byte[rowsAt + rows * rowLength];
        void Int(int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(at), value);
        // The values written place the YAML length at 16 and its position at 20, the header count
        // at 24 and the header position at 28, the row length at 36, the row start at 52 and the
        // row count at 140.
        Int(0, 2); Int(8, 60); Int(16, yaml.Length); Int(20, infoAt); Int(24, floats.Length + 1); Int(28, headersAt);
        Int(32, 1); Int(36, rowLength); Int(52, rowsAt); Int(112 + 28, rows);
        void Header(int index, int type, int offset, string name)
        {
            // Each header holds its type at +0 (2 for the int lap, 4 for the floats), its byte
            // offset within the row at +4, a count of 1 at +8 and its name from +16.
            int at = headersAt + index * 144;
            Int(at, type); Int(at + 4, offset); Int(at + 8, 1);
            Encoding.Latin1.GetBytes(name, data.AsSpan(at + 16));
        }
        Header(0, 2, 0, "Lap");
        for (int i = 0; i < floats.Length; i++) Header(i + 1, 4, 4 + i * 4, floats[i]);
        yaml.CopyTo(data, infoAt);
        for (int row = 0; row < rows; row++)
        {
            // Lap is row / 60 and pct is the position within those 60 rows, so row 75 is lap 1 at
            // 25%. Speed dips from 40 to 25 at mid-lap, with brake 0.7 and no throttle just before
            // it.
            int at = rowsAt + row * rowLength, lap = row / 60;
            float pct = row % 60 / 60f, speed = 40f - 15f * MathF.Exp(-MathF.Pow((pct - 0.5f) / 0.08f, 2));
            Int(at, lap);
            // The current lap time rises toward 90 + lap seconds, so each lap reads slightly
            // slower than the one before; the 21 is what the iRacing test reads back as air
            // temperature.
            float[] values = [pct, speed, pct is > 0.4f and < 0.5f ? 0f : 1f, pct is > 0.4f and < 0.5f ? 0.7f : 0f,
                6000f, pct * (90f + lap), 21f, 30f];
            for (int i = 0; i < values.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(at + 4 + i * 4), values[i]);
        }
        var path = Path.Combine(dir, "ana-barcelona.ibt");
        File.WriteAllBytes(path, data);
        return path;
    }
}
