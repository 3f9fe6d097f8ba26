/*
 * Defines an immutable value type holding one optional reading per channel, where null marks an
 * unset reading so it cannot be confused with a real zero. Every property is init-only, so values
 * are set through object initializers and changed only by copying with a with expression. Being a
 * record struct, a default instance has every property null.
 */
namespace SVappsLAB.iRacingTelemetrySDK
{
    /// <summary>
    /// A wrapper for the iRacingSDK telemetry data.
    /// </summary>
    public record struct TelemetryData
    {
        #region Car data
        /// <summary>
        /// Nullable like every member, so a default snapshot reports no lap instead of lap 0.
        /// </summary>
        public int? Lap { get; init; }
        public float? LapDistPct { get; init; } // % of the lap that the car has completed (0 - 1)
        #endregion


    #region Car Driver Controls
    /// <summary>
    /// Gets percent the throttle pedal is applied.
    /// </summary>
    public float? Throttle { get; init; }

        /// <summary>
        /// Gets percent the brake pedal is applied.
        /// </summary>
        public float? Brake { get; init; }

        /// <summary>
        /// Gets percent the clutch pedal is applied.
        /// </summary>
        public float? Clutch { get; init; }

        /// <summary>
        /// Gets MPS.
        /// </summary>
        public float? Speed { get; init; }

        /// <summary>
        /// Gets engine RPMs.
        /// </summary>
        public float? RPM { get; init; }

        /// <summary>
        /// Gets gear number, 0=N, -1=R, etc..
        /// </summary>
        public int? Gear { get; init; }

        /// <summary>
        /// Gets steering wheel angle in radians.
        /// </summary>
        public float? SteeringWheelAngle { get; init; }


        #endregion

        #region Car Physics
        public float? LatAccel { get; init; }  // lateral accel
        public float? LongAccel { get; init; } // longitudinal accel
        public float? YawRate { get; init; }
        /// <summary>
        /// VelocityX and VelocityY are separate nullable components, so code combining them must
        /// handle either one being null.
        /// </summary>
        public float? VelocityX { get; init; }
        public float? VelocityY { get; init; }
        #endregion

        #region Car Temps / Pressures
        /// <summary>
        /// Twelve readings, three per corner prefix with suffixes L, M and R, each independently
        /// nullable, so a snapshot may carry some corners and not others.
        /// </summary>
        public float? LFtempL { get; init; }
        public float? LFtempM { get; init; }
        public float? LFtempR { get; init; }
        public float? RFtempL { get; init; }
        public float? RFtempM { get; init; }
        public float? RFtempR { get; init; }
        public float? LRtempL { get; init; }
        public float? LRtempM { get; init; }
        public float? LRtempR { get; init; }
        public float? RRtempL { get; init; }
        public float? RRtempM { get; init; }
        public float? RRtempR { get; init; }
        /// <summary>
        /// One pressure per corner, using the same four prefixes as the temperature readings above.
        /// </summary>
        public float? LFpressure { get; init; }
        public float? RFpressure { get; init; }
        public float? LRpressure { get; init; }
        public float? RRpressure { get; init; }
        #endregion

        #region Status
        public float? FuelLevel { get; init; }  // l
        public float? AirTemp { get; init; }    // C
        public float? TrackTempCrew { get; init; } // C
        public float? dcBrakeBias { get; init; } // brake bias in pct forward
        public float? LapCurrentLapTime { get; init; }  // seconds since the start of the current lap, resets to ~0 at S/F line
        /// <summary>
        /// Three states: true, false, or null when unset; equality treats null as different from
        /// false.
        /// </summary>
        public bool? BrakeABSactive { get; init; } // whether ABS is currently active

        #endregion

        #region Suspension

        /// <summary>
        /// Five heights: the four corner prefixes plus CFSRrideHeight.
        /// </summary>
        public float? LFrideHeight { get; init; }
        public float? RFrideHeight { get; init; }
        public float? LRrideHeight { get; init; }
        public float? RRrideHeight { get; init; }
        public float? CFSRrideHeight { get; init; }
        public float? LFshockDefl { get; init; }
        public float? RFshockDefl { get; init; }
        public float? LRshockDefl { get; init; }
        public float? RRshockDefl { get; init; }
        /// <summary>
        /// Uses the same corner order as the deflection readings, so index-based pairing of the two
        /// groups lines up.
        /// </summary>
        public float? LFshockVel { get; init; }
        public float? RFshockVel { get; init; }
        public float? LRshockVel { get; init; }
        public float? RRshockVel { get; init; }
        #endregion

        #region GPS
        /// <summary>
        /// These are the only double-precision members, because float keeps only about seven
        /// significant digits, which would coarsen coordinates.
        /// </summary>
        public double? Lat { get; init; }
        public double? Lon { get; init; }
        #endregion
    }
}
