/*
 * Holds one instant of four-corner suspension travel, shock velocity and ride height plus splitter
 * height, all as floats. The accessors map a Corner to its field. Measured counts travel and ride
 * height only, so a sample with shock velocity alone still reads as unmeasured.
 */
using LordeRa.Core.Analysis;

namespace LordeRa.Core.Telemetry;

/// <summary>
/// One instant of the suspension, from the same clock as the rest of the lap. An impact costs grip;
/// a hit that still holds is what the platform is for.
/// </summary>
public readonly record struct SuspensionSample(
    float LfTravelM, float RfTravelM, float LrTravelM, float RrTravelM,
    float LfShockVelMs, float RfShockVelMs, float LrShockVelMs, float RrShockVelMs,
    float LfRideHeightM, float RfRideHeightM, float LrRideHeightM, float RrRideHeightM,
    float SplitterHeightM)
{
    /// <summary>False when the channels did not convert — an empty sample should not read as a hard impact.</summary>
    public bool Measured => LfTravelM != 0 || RfTravelM != 0 || LrTravelM != 0 || RrTravelM != 0
        || LfRideHeightM != 0 || RfRideHeightM != 0 || LrRideHeightM != 0 || RrRideHeightM != 0;

    /// <summary>
    /// Any Corner value other than the first three, including one outside the enum, falls to the
    /// right rear; the two accessors below share this mapping.
    /// </summary>
    public float Travel(Corner corner) => corner switch
    {
        Corner.LeftFront => LfTravelM,
        Corner.RightFront => RfTravelM,
        Corner.LeftRear => LrTravelM,
        _ => RrTravelM,
    };

    public float ShockVelocity(Corner corner) => corner switch
    {
        Corner.LeftFront => LfShockVelMs,
        Corner.RightFront => RfShockVelMs,
        Corner.LeftRear => LrShockVelMs,
        _ => RrShockVelMs,
    };

    public float RideHeight(Corner corner) => corner switch
    {
        Corner.LeftFront => LfRideHeightM,
        Corner.RightFront => RfRideHeightM,
        Corner.LeftRear => LrRideHeightM,
        _ => RrRideHeightM,
    };
}
