namespace LordeRa.Core.Telemetry;

/// <summary>
/// The payload written to disk for a saved target lap. Kept separate from
/// <see cref="TargetLapModel"/> so the in-app model can evolve independently
/// of the on-disk format.
/// </summary>
public sealed record SavedTargetLap(
    int FormatVersion,
    string Kind,
    string TrackName,
    string CarName,
    string SourceFile,
    DateTime SavedAtUtc,
    float? LapTimeSeconds,
    int LapNumber,
    List<LapSample> Samples);
