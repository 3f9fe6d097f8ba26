/*
 * Immutable per-session summary with record value equality and nullable fields for values a
 * session may lack.
 */
namespace LordeRa.Core.Telemetry
{
    public sealed record SessionStats(
        string? CarName,
        string? TrackName,
        float? AirTempC,
        float? TrackTempC,
        int LapCount,
        float? BestLapSeconds,
        float? AvgFuelPerLapL,
        float? BrakeBiasPct);
}
