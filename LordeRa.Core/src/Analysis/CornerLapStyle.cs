/*
 * Two immutable records: how one lap was driven through one braking corner, as DrivingStyle.Measure
 * reads it, and the whole session's style figures that DrivingStyle.Summarise folds them into.
 */
namespace LordeRa.Core.Analysis;

/// <summary>One lap through one braking corner. Times are seconds off the lap's own clock.</summary>
public sealed record CornerLapStyle(
    int LapNumber,
    float SegmentSeconds,
    double MinSpeedKmh,
    float PeakBrake,
    double AttackSeconds,
    double TrailSeconds,
    double ReleaseSeconds,
    double CoastSeconds,
    // NaN when the throttle never came back in the segment.
    double PickupSeconds,
    double? RampSeconds,
    int Corrections,
    double CountersteerSeconds,
    double OverlapSeconds,
    double WaitingSeconds,
    double BrakingSeconds);

/// <summary>
/// The style across the clean laps: the share of braking done turning, per-lap totals and the
/// median wait at the slowest point.
/// </summary>
public sealed record StyleSummary(
    double TrailShare,
    double CoastPerLap,
    double CorrectionsPerLap,
    double CatchPerLap,
    double WaitSeconds,
    int Laps);
