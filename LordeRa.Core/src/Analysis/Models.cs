/*
 * Immutable records linked by Guid sync ids: a session may point to an event through EventSyncId,
 * while each setup change and feedback entry points to a session through SessionSyncId.
 */
namespace LordeRa.Core.Analysis;

public sealed record RsEvent(Guid SyncId, string EventName, DateTime EventDate, Guid? TrackSyncId, Guid? VehicleSyncId);
public sealed record RsSession(Guid SyncId, Guid? EventSyncId, string SessionName, string SessionType,
                               int SessionNumber, DateTime? SessionDateTime, int? BestLapTimeMs, string? Notes);
public sealed record RsSetupChange(Guid SessionSyncId, string SettingName, string? OldValue, string NewValue,
                                   string? Note);
/// <summary>
/// The six ratings are plain ints, and these records enforce no range on them.
/// </summary>
public sealed record RsFeedback(Guid SessionSyncId, int OverallBalanceRating, int ConfidenceRating, int BrakingRating,
                                int TurnInRating, int MidCornerRating, int ExitTractionRating, string DriverNote,
                                string SessionSummary, string DifferentApproach, string WhatToGoFaster);
