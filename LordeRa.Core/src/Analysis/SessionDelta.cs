using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Two recordings of the same track, side by side.
/// </summary>
public sealed record SessionDelta(
    /// <summary>File name of the earlier recording, for the heading.</summary>
    string? PreviousFileName,

    /// <summary>When the earlier recording was taken, if the file carried its stamp.</summary>
    DateTime? PreviousWhen,

    /// <summary>Wall-clock time between the two recordings — kart changes, kart out for repair, a night's sleep.</summary>
    TimeSpan? Since,

    /// <summary>Both recordings are from the same calendar day.</summary>
    bool SameDay,

    PaceDelta Pace,

    /// <summary>Corner segments both sessions' fastest sample lap crossed, each measured at the lap that crossed it best in each session.</summary>
    IReadOnlyList<SegmentDelta> Segments,

    /// <summary>Running instructions that differ between the two sessions — present in one, absent in the other, or holding a different value. Dashboard page choices are not running instructions and are left out.</summary>
    IReadOnlyList<SetupChange> Changes,

    /// <summary>The current session's own notes on what changed, for the driver's record.</summary>
    string? ChangeNote,

    /// <summary>Each session's own engine-limit detection; <see langword="null"/> when either session yields none.</summary>
    EngineDelta? Engine);
