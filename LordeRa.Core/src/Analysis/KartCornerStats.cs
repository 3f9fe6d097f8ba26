namespace LordeRa.Core.Analysis;

/// <summary>One corner on one lap, reduced to the numbers that matter: the speed you carried in and the one you
/// carried out, the apex speed, the peaks, and the time.</summary>
public sealed record KartCornerStats(
    int LapNumber,
    float SegmentSeconds,
    double EntryKmh,
    double ApexKmh,
    double BrakingG,
    double SlowingSeconds,
    double CorneringG,
    double TurnRateDegS,
    double NearSlowestSeconds,
    double ExitKmh,
    double? ApexRpm);
