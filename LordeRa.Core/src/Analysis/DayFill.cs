/*
 * Two immutable records: one run's details and existing note, and its matching outcome with the
 * chosen match and all candidates.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>One run that still needs a LordeRa link, in racer terms.</summary>
public sealed record DayFillRun(
    string FileName,
    DateTime? RecordedAt,
    string Track,
    string Car,
    float? BestLapSeconds,
    string? Driver,
    TracksideNote? Existing);

/// <summary>
/// Match is set only when Outcome is Fill; ByOrder is true only for fills made by FillByOrder.
/// </summary>
public sealed record DayFillResult(
    DayFillRun Run,
    DayFillOutcome Outcome,
    LordeRaCandidate? Match,
    IReadOnlyList<LordeRaCandidate> Candidates,
    bool ByOrder = false);
