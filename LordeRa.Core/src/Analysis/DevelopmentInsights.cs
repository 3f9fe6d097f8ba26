/*
 * Holds feedback and tyre-weather records, plus a snapshot that gathers stored entities into
 * Guid-keyed dictionaries and lists.
 */
namespace LordeRa.Core.Analysis;

/// <summary>
/// Severity is nullable, so a corner note can be stored without a rating.
/// </summary>
public sealed record RsCornerFeedback(Guid SessionSyncId, int CornerNumber, string EntryIssue, string MidIssue, string ExitIssue, int? Severity, string Note);
/// <summary>
/// Nullable readings let a missing value stay null rather than become zero.
/// </summary>
public sealed record RsTyreWeather(Guid SessionSyncId, decimal? AmbientTempC, decimal? TrackTempC, string Conditions, string Sky, decimal? ColdPressureFrontLeft, decimal? ColdPressureFrontRight, decimal? ColdPressureRearLeft, decimal? ColdPressureRearRight, decimal? HotPressureFrontLeft, decimal? HotPressureFrontRight, decimal? HotPressureRearLeft, decimal? HotPressureRearRight, string Notes);

/// <summary>
/// Collections are get-only but filled in place; dictionary Add throws on a repeated Guid, while
/// the lists keep duplicates.
/// </summary>
public sealed class LordeRaSnapshot
{
    public Dictionary<Guid, RsTrack> Tracks { get; } = new();
    public Dictionary<Guid, RsVehicle> Vehicles { get; } = new();
    public Dictionary<Guid, RsEvent> Events { get; } = new();
    public Dictionary<Guid, RsSession> Sessions { get; } = new();
    public List<RsSetupChange> SetupChanges { get; } = new();
    public List<RsFeedback> Feedback { get; } = new();
    public List<RsCornerFeedback> CornerFeedback { get; } = new();
    public List<RsTyreWeather> TyreWeather { get; } = new();
}

/// <summary>
/// As a record, two cards with equal fields compare equal.
/// </summary>
public sealed record ReportCard(SavedReport Report, ReportKind Kind, string Kindly, string Title, string Detail);
