namespace LordeRa.Core.Telemetry;

/// <summary>
/// Classification helpers for <see cref="TelemetryChannel"/>.
/// </summary>
/// <remarks>
/// <para>
/// The first fifteen channels are the common-sensor set. The remaining channels
/// are the suspension sensors (ride heights, travel and shock speed): they are
/// often absent from a session, and carry detail
/// that belongs on a deeper view than the common list. So they are held back
/// from that list here, in one place.
/// </para>
/// </remarks>
public static class TelemetryChannels
{
    /// <summary>
    /// True for a suspension channel, which is held out of the common
    /// analysis-tab channel list.
    /// </summary>
    public static bool IsSuspension(this TelemetryChannel channel) =>
        channel >= TelemetryChannel.FrontRideHeight;
}
