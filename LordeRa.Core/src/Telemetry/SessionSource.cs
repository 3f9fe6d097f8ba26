/*
 * VehicleBook.Guess treats MyChron as a real kart and any other source as a simulator.
 */
using System.Text.Json.Serialization;

namespace LordeRa.Core.Telemetry;

/// <summary>
/// Which kind of file a session was read from, and so which of its telemetry signals
/// can be expected.
/// </summary>
public enum SessionSource
{
    IRacing,
    MyChron,
}
