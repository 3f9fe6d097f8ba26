namespace LordeRa.Core.Analysis;

/// <summary>
/// One run of a part, as it finished.
/// <para>Best-lap-seconds is null when the run has no lap that can honestly be credited to the part.</para>
/// </summary>
public sealed record PartRun(DateTime When, string SessionFileName, float DistanceKm, float RunningSeconds, float? BestLapSeconds);
