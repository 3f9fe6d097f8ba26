/*
 * Lists each telemetry signal once. No converter attribute is applied, so System.Text.Json writes
 * these as numbers by default, which makes declaration order matter for anything saved.
 */
using System.Text.Json.Serialization;

namespace LordeRa.Core.Telemetry;

/// <summary>
/// Every signal a session might carry, named once so an analysis that needs one can say so
/// and simply not run when it isn't there.
/// </summary>
public enum TelemetryChannel
{
    Speed,
    Throttle,
    Brake,
    SteeringAngle,
    FrontTyreTemp,
    RearTyreTemp,
    FrontTyrePressure,
    RearTyrePressure,
    YawRate,
    SlipAngle,
    Clutch,
    Rpm,
    Gear,
    /// <summary>Lateral acceleration.</summary>
    LatAccel,
    /// <summary>Longitudinal acceleration.</summary>
    LongAccel,
    // Ride heights, then each corner's suspension travel and shock speed.
    FrontRideHeight,
    RearRideHeight,
    SplitterHeight,
    TravelLf, TravelRf, TravelLr, TravelRr,
    ShockSpeedLf, ShockSpeedRf, ShockSpeedLr, ShockSpeedRr,
    /// <summary>No signal: a heading row in the program's channel list.</summary>
    NavBarSpacer,
}
