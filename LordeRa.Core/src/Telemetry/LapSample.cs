/*
 * Holds one telemetry reading taken along a lap as an immutable value record. It carries pedal,
 * speed, engine, steering, acceleration, velocity, tyre, fuel, time and position channels, and
 * suspension data is optional, defaulting to an empty SuspensionSample.
 */
namespace LordeRa.Core.Telemetry
{
    public readonly record struct LapSample(
        float DistancePct,
        float Throttle,
        float Brake,
        float Clutch,
        float Speed,
        float Rpm,
        int Gear,
        float SteeringWheelAngle,
        float LatAccel,
        float LongAccel,
        float YawRate,
        float VelocityX,
        float VelocityY,
        float FrontTyreTempC,
        float RearTyreTempC,
        float FrontTyrePressureKpa,
        float RearTyrePressureKpa,
        float FuelLevelL,
        float ElapsedSeconds,
        double Latitude,
        double Longitude,
        SuspensionSample Suspension = default);
}
