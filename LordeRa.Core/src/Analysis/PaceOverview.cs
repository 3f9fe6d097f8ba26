namespace LordeRa.Core.Analysis;

/// <summary>
/// Distributional pace figures for one session — the distance between the fastest laps
/// and the typical lap, and the time those gaps add up to (did the best pace come from
/// one lap or three, how typical are the fast laps).
/// </summary>
/// <param name="TimedLaps">How many timed laps the figures were computed over.</param>
/// <param name="BestSeconds">The fastest timed lap.</param>
/// <param name="BestThreeSeconds">The average of the three fastest timed laps — a single sample lap is routinely the kart's best, so the average says what the fastest group actually was.</param>
/// <param name="TypicalSeconds">The median timed lap.</param>
/// <param name="OptimalSeconds">The lap made of the kart's own best sectors; <see langword="null"/> when the per-sector times could not be derived.</param>
public sealed record PaceOverview(
    int TimedLaps,
    float BestSeconds,
    float? BestThreeSeconds,
    float TypicalSeconds,
    float? OptimalSeconds)
{
    /// <summary>How far the typical lap sits off the best — 0 in a one-lap session.</summary>
    public float TypicalOffBest => TypicalSeconds - BestSeconds;

    /// <summary>
    /// How far the best lap is from the lap made of the kart's own best sectors. Positive:
    /// the optimal is the faster of the two. Combining two laps' sectors assumes they are
    /// comparable, which holds only at the same line and setup — read it as a research
    /// figure, not as a claim about what the kart would manage.
    /// </summary>
    public float? TimeOnTheTable => OptimalSeconds is { } optimal ? BestSeconds - optimal : null;
}
