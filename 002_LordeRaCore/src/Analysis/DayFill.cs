/*
 * Two immutable records: one run's details and existing note, and its matching outcome with the
 * chosen match and all candidates.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

public sealed record DayFillRun(
    string FileName,
    DateTime? RecordedAt,
    string Track,
    string Car,
    float? BestLapSeconds,
    string? Driver,
    TracksideNote? Existing);

public sealed record DayFillResult(
    DayFillRun Run,
    DayFillOutcome Outcome,
    LordeRaCandidate? Match,
    IReadOnlyList<LordeRaCandidate> Candidates,
    bool ByOrder = false);
