/*
 * Persists reference laps as compact JSON files. FromLap snapshots a session's lap together with
 * its track, car, source file and a UTC save time, Save writes that record, and Load reads it
 * back, rejecting any file with ten or fewer samples.
 */
using System.Text.Json;

namespace LordeRa.Core.Telemetry;

/// <summary>
/// JSON persistence for lap targets. A prepared target is the same kind of
/// thing as any other lap: the content is the samples, together with the
/// session it was taken from.
/// </summary>
public static class TargetLapStore
{
    public const int CurrentFormatVersion = 1;

    public static string DefaultDirectory
    {
        get
        {
            var path = Path.Combine(LordeRaStorage.Root, "targets");
            // Creating the folder on every read lets callers write into the returned path without
            // first checking that it exists.
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static void Save(string path, SavedTargetLap target)
    {
        var json = JsonSerializer.Serialize(target, Options);
        File.WriteAllText(path, json);
    }

    public static SavedTargetLap? Load(string path)
    {
        var json = File.ReadAllText(path);
        var target = JsonSerializer.Deserialize<SavedTargetLap>(json, Options);
        // Null also covers a JSON null document or a missing Samples list, because the property
        // pattern fails on either.
        return target is { Samples.Count: > 10 } ? target : null;
    }

    public static SavedTargetLap FromLap(
        LapTrace lap,
        string kind,
        LoadedSession session)
    {
        return new SavedTargetLap(
            CurrentFormatVersion,
            kind,
            session.Stats.TrackName,
            session.Stats.CarName,
            session.FileName,
            DateTime.UtcNow,
            lap.LapTimeSeconds,
            lap.LapNumber,
            lap.Samples);
    }

    static readonly JsonSerializerOptions Options = new() { WriteIndented = false };
}
