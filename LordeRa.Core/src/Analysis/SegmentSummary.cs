namespace LordeRa.Core.Analysis;

/// <summary>One segment's summary as corners across the session</summary>
public sealed record SegmentSummary(int Number, float BestSeconds, float BestMinSpeedKmh, float? TypicalBrakingPointPct, float? SteerPerYaw = null);
