using LordeRa.Core;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// One driver in a team day: their name, the sessions they drove and their debrief.
/// </summary>
public sealed record TeamDayDriver(string Name, IReadOnlyList<LoadedSession> Sessions, string Debrief);
