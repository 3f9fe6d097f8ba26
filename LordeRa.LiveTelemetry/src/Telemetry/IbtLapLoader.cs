/*
 * Turns a recorded .ibt file into a LoadedSession by replaying every frame through the SVappsLAB
 * telemetry client into a LapBuffer. The same frames also feed running weather sums, the latest
 * brake bias and a setup accumulator. After replay ends, the completed laps are read back,
 * filtered, and combined with car, track, driver, temperatures and setup text parsed straight from
 * the session-info YAML in the file header. The header readers work without any replay, so the
 * small public lookups reuse them for file listings, and failures there come back as nulls rather
 * than exceptions.
 */
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using SVappsLAB.iRacingTelemetrySDK;

namespace LordeRa.LiveTelemetry.Telemetry;

/// <summary>
/// Replays a recorded iRacing .ibt session through the SVappsLAB SDK and captures
/// per-lap telemetry via LapBuffer, producing a LoadedSession for the shared results
/// loading path. Replay runs unthrottled, but the file is still parsed frame by
/// frame: a long session takes a while.
/// </summary>
public static partial class IbtLapLoader
{
    /// <summary>
    /// Replays the file in the background and produces a LoadedSession, or null when
    /// cancelled or no complete lap is found. Cancel via the supplied token.
    /// </summary>
    public static Task<LoadedSession?> LoadSessionAsync(string filePath, CancellationToken cancellationToken = default)
        => Task.Run(() => ReplayFileAsync(filePath, cancellationToken), cancellationToken);

    /// <summary>
    /// All state below is local to one call and captured by the OnTelemetryUpdate lambda, so
    /// separate loads share none of it.
    /// </summary>
    private static async Task<LoadedSession?> ReplayFileAsync(string filePath, CancellationToken cancellationToken)
    {
        // With this cap, LapBuffer's oldest-first trimming only discards laps when a recording has
        // more than 10000 completed laps.
        var scratchBuffer = new LapBuffer(maxLaps: 10000);

        // A frame adds to both temperature sums only when both readings are present, so one sample
        // count serves both averages.
        float airTempSum = 0f;
        float trackTempSum = 0f;
        int weatherSampleCount = 0;
        // Keeps the latest positive brake-bias reading; zero or missing frames leave the previous
        // value, and it stays null if no frame ever reports one.
        float? lastBrakeBias = null;
        // Gets per-frame speed, brake, tyre and ride-height values; its Build result becomes the
        // session's SetupSummary.
        var setup = new SetupAccumulator();

        // The frequency argument is set to int.MaxValue so frames are not paced to a fixed
        // sampling rate.
        var options = new IBTOptions(filePath, frequency: int.MaxValue);

        // await using disposes the client when the method leaves, even if Monitor throws.
        await using var telemetryClient = TelemetryClient<TelemetryData>.Create(
            NullLogger.Instance,
            options);
        var handlers = new TelemetryHandlers<TelemetryData>
        {
            OnTelemetryUpdate = data =>
            {
                if (data.AirTemp.HasValue && data.TrackTempCrew.HasValue)
                {
                    float airTemp = data.AirTemp.Value;
                    float trackTemp = data.TrackTempCrew.Value;
                    airTempSum += airTemp;
                    trackTempSum += trackTemp;
                    weatherSampleCount++;
                }
                if (data.dcBrakeBias is > 0f) lastBrakeBias = data.dcBrakeBias;
                float reportedSpeed = data.Speed ?? 0f;
                float lapDist = data.LapDistPct ?? -1f;
                setup.Add(
                    reportedSpeed, lapDist,
                    data.Brake ?? 0f, data.BrakeABSactive ?? false,
                    (data.LFtempL ?? 0f, data.LFtempM ?? 0f, data.LFtempR ?? 0f),
                    (data.RFtempL ?? 0f, data.RFtempM ?? 0f, data.RFtempR ?? 0f),
                    (data.LRtempL ?? 0f, data.LRtempM ?? 0f, data.LRtempR ?? 0f),
                    (data.RRtempL ?? 0f, data.RRtempM ?? 0f, data.RRtempR ?? 0f),
                    data.LFpressure ?? 0f, data.RFpressure ?? 0f,
                    data.LRpressure ?? 0f, data.RRpressure ?? 0f,
                    (data.LFrideHeight ?? 0f, data.RFrideHeight ?? 0f,
                     data.LRrideHeight ?? 0f, data.RRrideHeight ?? 0f));

                // Absent channels default to 0, except LapDistPct, which defaults to -1; LapBuffer
                // drops such samples, so frames outside timing never reach a lap. Tyre pressures
                // are averaged per axle: 170 and 174 kPa give 172.
                scratchBuffer.AddSample(new TelemetrySample(
                    data.Lap ?? 0,
                    LapDistPct: data.LapDistPct ?? -1f,
                    Throttle: data.Throttle ?? 0f,
                    Brake: data.Brake ?? 0f,
                    Clutch: data.Clutch ?? 0f,
                    Speed: data.Speed ?? 0f,
                    Rpm: data.RPM ?? 0f,
                    Gear: data.Gear ?? 0,
                    SteeringWheelAngle: data.SteeringWheelAngle ?? 0f,
                    LatAccel: data.LatAccel ?? 0f,
                    LongAccel: data.LongAccel ?? 0f,
                    YawRate: data.YawRate ?? 0f,
                    VelocityX: data.VelocityX ?? 0f,
                    VelocityY: data.VelocityY ?? 0f,
                    FrontTyreTempC: Average6(
                        data.LFtempL, data.LFtempM, data.LFtempR,
                        data.RFtempL, data.RFtempM, data.RFtempR),
                    RearTyreTempC: Average6(
                        data.LRtempL, data.LRtempM, data.LRtempR,
                        data.RRtempL, data.RRtempM, data.RRtempR),
                    FrontTyrePressureKpa: ((data.LFpressure ?? 0f) + (data.RFpressure ?? 0f)) / 2f,
                    RearTyrePressureKpa: ((data.LRpressure ?? 0f) + (data.RRpressure ?? 0f)) / 2f,
                    FuelLevelL: data.FuelLevel ?? 0f,
                    LapCurrentLapTime: data.LapCurrentLapTime ?? 0f,
                    Latitude: data.Lat ?? 0.0,
                    Longitude: data.Lon ?? 0.0,
                    Suspension: new SuspensionSample(
                        LfTravelM: data.LFshockDefl ?? 0f,
                        RfTravelM: data.RFshockDefl ?? 0f,
                        LrTravelM: data.LRshockDefl ?? 0f,
                        RrTravelM: data.RRshockDefl ?? 0f,
                        LfShockVelMs: data.LFshockVel ?? 0f,
                        RfShockVelMs: data.RFshockVel ?? 0f,
                        LrShockVelMs: data.LRshockVel ?? 0f,
                        RrShockVelMs: data.RRshockVel ?? 0f,
                        LfRideHeightM: data.LFrideHeight ?? 0f,
                        RfRideHeightM: data.RFrideHeight ?? 0f,
                        LrRideHeightM: data.LRrideHeight ?? 0f,
                        RrRideHeightM: data.RRrideHeight ?? 0f,
                        SplitterHeightM: data.CFSRrideHeight ?? 0f)));

                return Task.CompletedTask;
            }
        };

        // Monitor drives the whole replay and invokes the handler once per frame. The laps are
        // read only after it returns. The lap still in progress at the end of the file has no
        // closing wrap, so it is never completed and is not included.
        await telemetryClient.Monitor(handlers, cancellationToken);

        IReadOnlyList<LapTrace> allLaps = scratchBuffer.CompletedLapsSnapshot();
        // With no completed lap, the header is not even read.
        if (allLaps.Count == 0) return null;

        // Header values are read separately from the file after replay, without the SDK.
        var (car, track, yamlText, ambientTemp, trackTemp, driver) = ReadSessionYaml(filePath);

        // LapCount below still counts every completed lap; only the best time and fuel use are
        // limited to laps that pass CornerMetricsCalculator.Usable.
        var usableLaps = allLaps.Where(CornerMetricsCalculator.Usable).ToList();

        // Fuel use: the drop in tank level across a lap's samples. Laps without
        // a drop are ignored.
        var fuelPerLap = usableLaps
            .Select(l => l.Samples[0].FuelLevelL - l.Samples[^1].FuelLevelL)
            .Where(burn => burn > 0f)
            .ToList();

        // Header temperatures take priority, and the frame averages fill in only when the header
        // lacks them. Min over a float? selector skips null lap times, so BestLapSeconds stays
        // null when no usable lap is timed. Fuel example: a lap starting at 40.0 L and ending at
        // 37.5 L burns 2.5 L. A refuelled lap gives a negative value and was filtered out above.
        var stats = new SessionStats(
            CarName: car, TrackName: track,
            AirTempC: ambientTemp ?? (weatherSampleCount > 0 ? airTempSum / weatherSampleCount : null),
            TrackTempC: trackTemp ?? (weatherSampleCount > 0 ? trackTempSum / weatherSampleCount : null),
            LapCount: allLaps.Count,
            BestLapSeconds: usableLaps.Count > 0
                ? usableLaps.Min(l => l.LapTimeSeconds)
                : null,
            AvgFuelPerLapL: fuelPerLap.Count > 0 ? fuelPerLap.Average() : null,
            BrakeBiasPct: lastBrakeBias);

        return new LoadedSession(
            FileName: Path.GetFileName(filePath),
            Laps: allLaps,
            Stats: stats,
            CarSetupYaml: yamlText,
            Setup: setup.Build(),
            Driver: driver);
    }

    /// <summary>The raw session-info YAML inside an .ibt, or null when absent.</summary>
    public static string? ReadSetupYaml(string filePath) => ReadSessionYaml(filePath).TrackYaml;

    /// <summary>Car + track only - for quick listing in a file picker.</summary>
    public static (string? Car, string? Track) ReadCarAndTrack(string filePath)
    {
        var (car, track, _, _, _, _) = ReadSessionYaml(filePath);
        return (car, track);
    }

    /// <summary>Car, track and driver name only.</summary>
    public static (string? Car, string? Track, string? Driver) ReadDetails(string filePath)
    {
        var (car, track, _, _, _, driver) = ReadSessionYaml(filePath);
        return (car, track, driver);
    }

    private static string DecodeYaml(byte[] bytes)
    {
        try
        {
            // The second constructor argument makes invalid UTF-8 throw DecoderFallbackException
            // instead of producing replacement characters.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this fallback always returns text.
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>
    /// Missing readings count as 0 while the divisor stays 6; six readings of 80 give 80.
    /// </summary>
    private static float Average6(float? a, float? b, float? c, float? d, float? e, float? f)
        => ((a ?? 0f) + (b ?? 0f) + (c ?? 0f) + (d ?? 0f) + (e ?? 0f) + (f ?? 0f)) / 6f;

    /// <summary>
    /// Reads the file's embedded session-info YAML straight from its header (the
    /// length/offset pair at byte 16) - no replay and no SDK connection involved.
    /// </summary>
    public static string? ReadRawSessionYaml(string filePath)
    {
        // Any failure, such as a missing file or a file shorter than the header pair, returns
        // null.
        try
        {
            using var stream = File.OpenRead(filePath);
            using var reader = new BinaryReader(stream);
            // BinaryReader reads the two Int32 values little-endian, length first, then offset.
            stream.Seek(16, SeekOrigin.Begin);
            int length = reader.ReadInt32();
            int offset = reader.ReadInt32();
            // A non-positive length or offset means there is no block to read.
            if (length <= 0 || offset <= 0) return null;

            stream.Seek(offset, SeekOrigin.Begin);
            // ReadBytes returns fewer bytes if the file ends early, so a cut-off file yields
            // partial text rather than an error.
            var bytes = reader.ReadBytes(length);
            // Trailing NUL padding in the block is stripped.
            return DecodeYaml(bytes).TrimEnd('\0');
        }
        catch { return null; }
    }

    private static (string? Car, string? Track, string? TrackYaml, float? AmbientTemp, float? TrackTemp, string? Driver)
        ReadSessionYaml(string filePath)
    {
        try
        {
            // Each public lookup rereads the file header; nothing is cached.
            var content = ReadRawSessionYaml(filePath);
            if (content is null) return (null, null, null, null, null, null);

            // The dot does not match the line break, and Trim removes a trailing carriage return,
            // so "TrackDisplayName: Example Park\r" gives "Example Park".
            var trackMatch = Regex.Match(content, @"TrackDisplayName:\s*(.+)");
            string? track = trackMatch is { Success: true } ? trackMatch.Groups[1].Value.Trim() : null;

            string? carForDriver = null, driverName = null;
            // Car and driver come only from the entry for the recording car's own index, so other
            // competitors' names are never picked up.
            string? ownEntry = DriverEntry(content);
            if (ownEntry is not null)
            {
                // \b stops keys that merely end in UserName from matching.
                var nameMatch = Regex.Match(ownEntry, @"\bUserName:\s*(.+)");
                driverName = nameMatch is { Success: true } ? nameMatch.Groups[1].Value.Trim() : null;
                // The colon must follow CarScreenName directly, so a key such as
                // CarScreenNameShort: is not taken.
                var carMatch = Regex.Match(ownEntry, @"\bCarScreenName:\s*(.+)");
                carForDriver = carMatch is { Success: true } ? carMatch.Groups[1].Value.Trim() : null;
            }

            // The setup is everything from the top-level CarSetup key on.
            string? trackYaml = null;
            // Requiring the newline before CarSetup: matches only the key at column 0; the slice
            // then starts just after that newline.
            var setupAt = content.IndexOf("\nCarSetup:", StringComparison.Ordinal);
            if (setupAt >= 0)
            {
                trackYaml = content[(setupAt + 1)..].Trim();
                // Text beyond 6000 characters is cut, and a marker line is appended.
                if (trackYaml.Length > 6000) trackYaml = trackYaml[..6000] + "\n(truncated)";
            }

            return (carForDriver, track, trackYaml,
                YamlTemp(content, "TrackAirTemp"), YamlTemp(content, "TrackSurfaceTemp"),
                driverName);
        }
        catch { return (null, null, null, null, null, null); }
    }

    /// <summary>The text of the DriverInfo entry whose CarIdx matches DriverCarIdx,
    /// or null when it can't be pinned down. The DriverInfo section runs to the next
    /// line that starts at column 0; the entry runs to the next CarIdx entry.</summary>
    internal static string? DriverEntry(string yaml)
    {
        // "\bDriverCarIdx:" - a bare substring match also hits DriverCarIdxOnLapOne.
        var idxMatch = Regex.Match(yaml, @"\bDriverCarIdx:\s*(\d+)");
        if (idxMatch is not { Success: true }) return null;

        // The leading newline restricts the match to the top-level DriverInfo key.
        var infoStart = yaml.IndexOf("\nDriverInfo:", StringComparison.Ordinal);
        if (infoStart < 0) return null;

        var section = yaml[(infoStart + 1)..];
        // \n\S finds the first later line that starts with a non-space character, which is the
        // next top-level key, and the section is cut there.
        var sectionEnd = Regex.Match(section, @"\n\S");
        if (sectionEnd.Success) section = section[..sectionEnd.Index];

        // The \b after the number stops index 3 from matching an entry with CarIdx: 31.
        var entryStart = Regex.Match(section, @"-\s*CarIdx:\s*" + idxMatch.Groups[1].Value + @"\b");
        if (!entryStart.Success) return null;

        // The search for the next entry starts after this entry's own CarIdx text, so it cannot
        // find itself.
        var rest = section[(entryStart.Index + entryStart.Length)..];
        var nextEntry = Regex.Match(rest, @"-\s*CarIdx:");
        // rest begins where the entry match ends, so match length plus nextEntry.Index is the
        // entry's length up to the next "- CarIdx:". The last entry runs to the end of the
        // section.
        return nextEntry.Success
            ? section.Substring(entryStart.Index, entryStart.Length + nextEntry.Index)
            : section[entryStart.Index..];
    }

    private static float? YamlTemp(string yaml, string key)
    {
        // Takes the first match only; for example, "TrackAirTemp: 25.3 C" gives 25.3.
        var m = Regex.Match(yaml, key + @":\s*([-\d.]+)\s*C");
        // The invariant culture keeps "." as the decimal separator on any locale. Text such as
        // "1.2.3" fits the pattern but fails TryParse and yields null.
        return m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float,
                   CultureInfo.InvariantCulture, out float v)
            ? v : null;
    }
}
