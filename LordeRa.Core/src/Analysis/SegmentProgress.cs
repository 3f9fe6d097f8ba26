namespace LordeRa.Core.Analysis;

/// <summary>
/// How a driver's time and minimum speed through one track segment have changed across a run of sessions.
/// </summary>
public sealed record SegmentProgress(
    int Number,
    float FirstBestSeconds,
    float LatestBestSeconds,
    float BestEverSeconds,
    float ChangeSeconds,
    float MinSpeedChangeKmh);
