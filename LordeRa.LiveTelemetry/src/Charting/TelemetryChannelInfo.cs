/*
 * Builds the fixed catalogue of chart channels. Each record ties a TelemetryChannel value to a
 * label, unit, colour, optional Y bounds and a selector that turns a raw LapSample into the value
 * plotted. The selectors use the private constants to convert the sample's raw units into display
 * units. A chart can therefore call Select on each sample and plot the result without further
 * scaling. A null bound leaves that end of the axis to LiveCharts, and a non-null bound pins it.
 */
using IrsdkSharper.Enums;
using LordeRa.Core.Telemetry;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace LordeRa.LiveTelemetry.Charting;

/// <summary>
/// Static metadata for a single telemetry channel: its display name, unit,
/// chart colour and how to pull the value out of a <see cref="LapSample"/>.
/// </summary>
/// <param name="YMin">Lower axis bound. Null lets LiveCharts auto-scale, which is
/// right for channels with unbounded ranges (speed, RPM); the always-enabled
/// sensors get explicit sensible range so glitchy samples don't blow out
/// the scale.</param>
public sealed record TelemetryChannelInfo(
    TelemetryChannel Channel,
    string DisplayName,
    string Unit,
    SKColor Color,
    double? YMin,
    double? YMax,
    Func<LapSample, double> Select)
{
    /// <summary>How the sim stores the channel; every catalogue channel is a float.</summary>
    public IrSdkVariableType SampleType { get; init; } = IrSdkVariableType.irFloat;

    /// <summary>
    /// Scales radian readings (steering angle, yaw rate, slip angle) to degrees, so 1 rad becomes
    /// about 57.3 deg.
    /// </summary>
    private const double RadiansToDegrees = 57.29577951308232;
    /// <summary>
    /// Multiplying an acceleration in m/s² by this turns it into g. For example, 9.81 m/s² gives
    /// about 1.00 g, and 29.4 m/s² gives about 3.0 g, which is the edge of the fixed ±3 g axes.
    /// </summary>
    private const double MetersPerSecondSquaredToG = 0.10197162129779283;
    /// <summary>
    /// Turns m/s into km/h, so 50 m/s plots as 180 km/h.
    /// </summary>
    private const double MetersPerSecondToKmh = 3.6;
    /// <summary>
    /// Shared by ride height, splitter height, damper travel and damper velocity, which the samples
    /// hold in metres or metres per second. For example, a shock velocity of 0.15 m/s plots as 150
    /// mm/s.
    /// </summary>
    private const double MetresToMm = 1000.0;
    /// <summary>
    /// Upper bound of the four damper-speed axes, in mm/s.
    /// </summary>
    private const double ShockSpeedRange = 300.0;

    // Palette lives with the channel metadata so the UI can reuse it for swatches.
    private static readonly SKColor TradingGreen = new(0x3D, 0xDC, 0x97);
    private static readonly SKColor TradingRed = new(0xFF, 0x5C, 0x5C);
    private static readonly SKColor TradingAmber = new(0xF0, 0xB4, 0x29);
    private static readonly SKColor TradingCyan = new(0x3D, 0xC9, 0xE8);
    private static readonly SKColor TradingViolet = new(0xB3, 0x8C, 0xF0);
    private static readonly SKColor TradingPink = new(0xF0, 0x6F, 0xA8);
    private static readonly SKColor TradingTeal = new(0x3D, 0xE8, 0xC4);
    private static readonly SKColor TradingOrange = new(0xF0, 0x8A, 0x3D);
    private static readonly SKColor TradingYellow = new(0xF0, 0xE1, 0x4A);
    private static readonly SKColor TradingIce = new(0x8F, 0xD1, 0xF0);
    /// <summary>
    /// The front and rear colours are shared by the tyre temperature, tyre pressure and ride height
    /// entries, so front-axle and rear-axle traces keep the same colour in every chart group.
    /// </summary>
    private static readonly SKColor TyreFront = new(0xFF, 0xB0, 0x54);
    private static readonly SKColor TyreRear = new(0xE8, 0x6A, 0x4A);

    /// <summary>
    /// Entries are built once when the class is first used, and each selector is a pure function of
    /// one sample. Percent channels multiply by 100 to fill their 0–100 axis. Front and rear ride
    /// height average the left and right corners, so LF 0.050 m and RF 0.054 m plot as 52 mm. Slip
    /// angle is the Atan2 of the lateral and longitudinal velocities. For example, VelocityX 20 and
    /// VelocityY 2 give about 5.7 deg, and a stationary car (0, 0) gives 0. Gear's axis starts at
    /// -1 so that value stays in view.
    /// </summary>
    public static readonly IReadOnlyList<TelemetryChannelInfo> All =
    [
        new(TelemetryChannel.Speed, "Speed", "km/h", TradingIce, YMin: 0, YMax: null,
            s => s.Speed * MetersPerSecondToKmh),
        new(TelemetryChannel.Throttle, "Throttle", "%", TradingGreen, YMin: 0, YMax: 100,
            s => s.Throttle * 100.0),
        new(TelemetryChannel.Brake, "Brake", "%", TradingRed, YMin: 0, YMax: 100,
            s => s.Brake * 100.0),
        new(TelemetryChannel.SteeringAngle, "Steering angle", "deg", TradingCyan, YMin: null, YMax: null,
            s => s.SteeringWheelAngle * RadiansToDegrees),
        new(TelemetryChannel.FrontTyreTemp, "Front tyre temp", "degC", TyreFront, YMin: null, YMax: null,
            s => s.FrontTyreTempC),
        new(TelemetryChannel.RearTyreTemp, "Rear tyre temp", "degC", TyreRear, YMin: null, YMax: null,
            s => s.RearTyreTempC),
        new(TelemetryChannel.FrontTyrePressure, "Front tyre pressure", "kPa", TyreFront, YMin: null, YMax: null,
            s => s.FrontTyrePressureKpa),
        new(TelemetryChannel.RearTyrePressure, "Rear tyre pressure", "kPa", TyreRear, YMin: null, YMax: null,
            s => s.RearTyrePressureKpa),
        new(TelemetryChannel.YawRate, "Yaw rate", "deg/s", TradingOrange, YMin: null, YMax: null,
            s => s.YawRate * RadiansToDegrees),
        new(TelemetryChannel.SlipAngle, "Slip angle", "deg", TradingYellow, YMin: null, YMax: null,
            s => Math.Atan2(s.VelocityY, s.VelocityX) * RadiansToDegrees),
        new(TelemetryChannel.Clutch, "Clutch", "%", TradingViolet, YMin: 0, YMax: 100,
            s => s.Clutch * 100.0),
        new(TelemetryChannel.Rpm, "RPM", "rpm", TradingAmber, YMin: 0, YMax: null,
            s => s.Rpm),
        new(TelemetryChannel.Gear, "Gear", "", SKColors.WhiteSmoke, YMin: -1, YMax: null,
            s => s.Gear),
        new(TelemetryChannel.LatAccel, "Lateral G", "g", TradingPink, YMin: -3, YMax: 3,
            s => s.LatAccel * MetersPerSecondSquaredToG),
        new(TelemetryChannel.LongAccel, "Longitudinal G", "g", TradingTeal, YMin: -3, YMax: 3,
            s => s.LongAccel * MetersPerSecondSquaredToG),
        new(TelemetryChannel.FrontRideHeight, "Ride height front", "mm", TyreFront, YMin: null, YMax: null,
            s => (s.Suspension.LfRideHeightM + s.Suspension.RfRideHeightM) / 2.0 * MetresToMm),
        new(TelemetryChannel.RearRideHeight, "Ride height rear", "mm", TyreRear, YMin: null, YMax: null,
            s => (s.Suspension.LrRideHeightM + s.Suspension.RrRideHeightM) / 2.0 * MetresToMm),
        new(TelemetryChannel.SplitterHeight, "Splitter height", "mm", TradingAmber, YMin: null, YMax: null,
            s => s.Suspension.SplitterHeightM * MetresToMm),

        // Per-corner damper travel — push/pull of the spring-damper. Useful for
        // reading how much a corner is working (compressed vs extended) and
        // correlating it against braking, steering, and yaw rate.
        new(TelemetryChannel.TravelLf, "Damper travel LF", "mm", TradingCyan, YMin: null, YMax: null,
            s => s.Suspension.LfTravelM * MetresToMm),
        new(TelemetryChannel.TravelRf, "Damper travel RF", "mm", TradingTeal, YMin: null, YMax: null,
            s => s.Suspension.RfTravelM * MetresToMm),
        new(TelemetryChannel.TravelLr, "Damper travel LR", "mm", TradingViolet, YMin: null, YMax: null,
            s => s.Suspension.LrTravelM * MetresToMm),
        new(TelemetryChannel.TravelRr, "Damper travel RR", "mm", TradingPink, YMin: null, YMax: null,
            s => s.Suspension.RrTravelM * MetresToMm),

        // Per-corner damper velocity (sign = bump/rebound), read from the shock
        // velocity sensor. The axis is fixed to ±ShockSpeedRange so a stray
        // sample can't blow out the Y axis.
        new(TelemetryChannel.ShockSpeedLf, "Damper speed LF", "mm/s", TradingCyan,
            YMin: -300, YMax: ShockSpeedRange, s => s.Suspension.LfShockVelMs * MetresToMm),
        new(TelemetryChannel.ShockSpeedRf, "Damper speed RF", "mm/s", TradingTeal,
            YMin: -300, YMax: ShockSpeedRange, s => s.Suspension.RfShockVelMs * MetresToMm),
        new(TelemetryChannel.ShockSpeedLr, "Damper speed LR", "mm/s", TradingViolet,
            YMin: -300, YMax: ShockSpeedRange, s => s.Suspension.LrShockVelMs * MetresToMm),
        new(TelemetryChannel.ShockSpeedRr, "Damper speed RR", "mm/s", TradingPink,
            YMin: -300, YMax: ShockSpeedRange, s => s.Suspension.RrShockVelMs * MetresToMm),
    ];
}
