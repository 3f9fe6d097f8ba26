using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis
{
    /// <summary>
    /// A displayable team entry: session + note + a friendly name.
    /// </summary>
    public sealed record TeamEntry(
        LoadedSession Session,
        TracksideNote Note,
        string Name);
}
