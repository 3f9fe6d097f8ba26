namespace LordeRa.Core.Analysis;

/// <summary>
/// How strongly an engine swap is supported by the engine character rather than by a change in gearing.
/// Built fresh from each lap the moment a change is detected, so it reads the data as it is rather than as a
/// remembered baseline - which matters because a car can be opened on the straights (top speed up, everything
/// else untouched) and then run at normal power.
/// </summary>
public sealed record EngineSignature(double TopSpeedKmh, double? PeakRpm, double? RevvedOutSeconds,
    double? RevsPerKmh, double? LowestRpm, IReadOnlyList<(int From, int To, double Pull)> Pull);
