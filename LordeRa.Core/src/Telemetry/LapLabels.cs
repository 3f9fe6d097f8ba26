/*
 * Encodes and decodes lap numbers so ghost and comparison laps share one integer space with real
 * laps. Numbers below 1000 are real laps, 1000 to 1999 are the ghost, and each 1000-wide band from
 * 2000 up is one comparison slot.
 */
namespace LordeRa.Core.Telemetry
{
    /// <summary>
    /// Lap numbers carry a label range on top of the real lap: the 1000 range marks the
    /// ghost lap, and the 2000+ range marks laps of comparison sessions.
    /// </summary>
    public static class LapLabels
    {
        public const int GhostBase = 1000;

        /// <summary>
        /// Each comparison's laps are tagged <c>2000 + (slot × 1000) + realLapNumber</c> so
        /// they can be told apart per session.
        /// </summary>
        public const int ComparisonBase = 2000;
        /// <summary>
        /// An in-slot lap must stay below 1000 to round-trip: ComparisonNumber(0, 1000) gives 3000,
        /// which reads back as slot 1, lap 0.
        /// </summary>
        public const int ComparisonStride = 1000;

        public static bool IsComparison(int lapNumber) => lapNumber >= ComparisonBase;

        /// <summary>Which slot owns this comparison lap-number; only meaningful when <see cref="IsComparison"/> is true.</summary>
        public static int ComparisonSlot(int lapNumber) =>
            (lapNumber - ComparisonBase) / ComparisonStride;

        /// <summary>
        /// Inverse of <see cref="ComparisonSlot"/>: tag a lane's <paramref name="slot"/> and
        /// in-slot lap as a comparison <c>LapNumber</c>.
        /// </summary>
        public static int ComparisonNumber(int slot, int lapNumber) =>
            ComparisonBase + (slot * ComparisonStride) + lapNumber;

        /// <summary>
        /// Letter used for a comparison slot:
        /// <c>0 → "B"</c>, <c>1 → "C"</c>, and so on.
        /// </summary>
        public static char ComparisonLetter(int slot) => (char)('B' + slot);

        /// <summary>"G7" for the ghost (base 1000),
        /// "B7" for comparison slot 0, …, "C3" for slot 1 (base 2000 + slot stride),
        /// otherwise the plain lap number.</summary>
        public static string Format(int lapNumber)
        {
            // This is tested before the ghost range because comparison numbers also exceed
            // GhostBase. For example, 3003 gives slot 1003/1000 = 1, letter C, and lap 1003 % 1000
            // = 3, so "C3".
            if (lapNumber >= ComparisonBase)
                return $"{ComparisonLetter(ComparisonSlot(lapNumber))}{(lapNumber - ComparisonBase) % ComparisonStride}";
            // 1007 formats as "G7"; anything below 1000, negatives included, prints as the plain
            // number.
            return lapNumber >= GhostBase ? $"G{lapNumber - GhostBase}" : lapNumber.ToString();
        }
    }
}
