/*
 * Collects one lap's samples in a mutable list under a fixed lap number. Completion and lap time
 * can be set after creation, while the pedal flag and track length are fixed at initialisation.
 */
using System.Collections.Generic;

namespace LordeRa.Core.Telemetry
{
    public sealed class LapTrace
    {
        public LapTrace(int lapNumber)
        {
            LapNumber = lapNumber;
            Samples = new List<LapSample>();
            // Defaults to measured; an object initialiser that sets PedalsMeasured runs after this
            // constructor and overrides it.
            PedalsMeasured = true;
        }

        public int LapNumber { get; }

        /// <summary>
        /// The list is never replaced, but callers add to it directly.
        /// </summary>
        public List<LapSample> Samples { get; }

        public bool IsComplete { get; set; }

        public float? LapTimeSeconds { get; set; }

        /// <summary>
        /// False when the IBT has no throttle/brake channel at all, so flat zeros are not
        /// measured coasting.
        /// </summary>
        public bool PedalsMeasured { get; init; }

        /// <summary>
        /// Track length in metres. Zero when unknown.
        /// </summary>
        public double MetresLength { get; init; }
    }
}
