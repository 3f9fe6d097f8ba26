/*
 * Records the gearing read from a run: one overall revs-per-km/h figure and cornering excursion,
 * plus the same pair per g band with its sample count.
 */
namespace LordeRa.Core.Analysis;

/// <summary>
/// What the run shows about the driver's gearing, from RPM and speed: the gear's revs per km/h,
/// the cornering departure from that line as a percentage, and the same two numbers per g band.
/// </summary>
public sealed record DriveBand(double FromG, double ToG, double RevsPerKmh, double ExcursionPct, int Samples);

public sealed record DriveSignature(
    double GearRevsPerKmh,
    double CorneringExcursionPct,
    IReadOnlyList<DriveBand> Bands,
    double? RollingCircumferenceM,
    bool Doubtful);
