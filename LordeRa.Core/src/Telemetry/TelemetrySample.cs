namespace LordeRa.Core.Telemetry;

/// <summary>
/// One telemetry sample: driver inputs, car state, tyres, fuel, lap timing
/// and GPS position at a single instant.
/// </summary>
public readonly record struct TelemetrySample(
    int Lap,
    float LapDistPct,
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
    float LapCurrentLapTime,
    double Latitude,
    double Longitude,
    // Default when the session carried no motion pack.
    SuspensionSample Suspension = default);
