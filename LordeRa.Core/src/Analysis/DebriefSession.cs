using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// A loaded telemetry session paired with the trackside note for that session.
/// </summary>
public sealed record DebriefSession(LoadedSession Session, TracksideNote Note)
{
    /// <summary>Session start time, when the session has one.</summary>
    public DateTime? When => Session.StartedAt;
}
