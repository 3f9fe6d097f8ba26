/*
 * Builds and words the after-session coaching card. DriverCardBuilder.Build reads a LoadedSession
 * and its SessionOverview, keeps up to three segments whose gap is at least 0.04 s, and carries a
 * drill over only while it is unmet, returning the immutable DriverCard record. Say then turns
 * each CardFocus into one sentence, so every renderer that calls it prints the same wording.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// One corner on the card that leaves the screen: the card is posted to Telegram and shown on the
/// desk from the same values, so the two cannot disagree.
///
/// Two layers. The FACTS (<see cref="CardFocus"/>, <see cref="DriverCard"/>) are values a
/// renderer formats. The RULES (<see cref="DriverCardBuilder.Build"/>) keep the top three corners
/// by gap, one line per corner, and the SPEECH (<see cref="DriverCardBuilder.Say"/>) states a
/// speed with its lap NUMBER against the best lap's speed through the same corner.
/// </summary>
public sealed record CardFocus(int SegmentNumber, float GapSeconds, float OnBestLapKmh, float TargetKmh, int TargetLapNumber);

/// <summary>
/// One session on one kind of kit: who, where, and the one thing a driver reads after a
/// session. <see cref="When"/> is nullable because a replay ghost's lap rows carry
/// session-relative times, not wall-clock ones; an absent value is a property of the data,
/// and the card says nothing rather than a fabricated time.
/// </summary>
public sealed record DriverCard(
    string Driver,
    string Track,
    string Car,
    DateTime? When,
    float BestLapSeconds,
    float? TimeOnTheTable,
    IReadOnlyList<CardFocus> Focus,
    string? DrillLine)
{
    /// <summary>
    /// False only when no corner passed the gap filter and DrillLine is null, for example when
    /// every gap is under 0.04 s and the drill is already achieved or absent.
    /// </summary>
    public bool HasAnything => Focus.Count > 0 || DrillLine is not null;
}

public static class DriverCardBuilder
{
    /// <summary>
    /// The top three corners by <see cref="SegmentCost.GapSeconds"/>, with the session reference
    /// each one is stated against - and the drill, when it has not been met yet. A corner that nets
    /// (almost) no time does not get a card line: padding the card with flat corners would only
    /// add clutter.
    /// </summary>
    public static DriverCard Build(LoadedSession session, SessionOverview overview, DateTime? when, Drill? drill, double? lapLengthMetres)
    {
        // The filter runs before Take(3), and Take keeps the order of overview.Segments: gaps
        // 0.30, 0.03, 0.12, 0.05, 0.20 keep 0.30, 0.12 and 0.05.
        var focus = overview.Segments.Where(s => s.GapSeconds >= 0.04f).Take(3)
            .Select(s => new CardFocus(s.Number, s.GapSeconds, s.BestLapMinSpeedKmh, s.SessionBestMinSpeedKmh, s.SessionBestLapNumber))
            .ToList();

        // A drill already met is a sentence about the past; naming it here would put an
        // achievement inside a document that re-reads for weeks.
        var held = drill is null || drill.Achieved ? null : drill;

        // AsInstruction, and with it the lap length, is consulted only when a drill is held;
        // otherwise DrillLine is null.
        return new DriverCard(session.Driver, session.Stats.TrackName, session.Stats.CarName, when,
            overview.Pace.BestSeconds, overview.Pace.TimeOnTheTable, focus, held?.AsInstruction(lapLengthMetres));
    }

    /// <summary>
    /// One formatting for every place the card is shown, so the card and the screen cannot be
    /// made to disagree.
    /// </summary>
    public static string Say(CardFocus focus)
    {
        // Written as a negation so that three cases all take the same-speed sentence: a NaN speed,
        // a difference under 0.5 km/h, or a slower target. For example, 87.3 against 87.0 gives
        // 0.3 and lands here.
        if (!(focus.TargetKmh - focus.OnBestLapKmh >= 0.5f))
        {
            return $"Same speed as your best through here on lap {focus.TargetLapNumber} - " + "so the time is going somewhere else in this corner.";
        }

        return $"You carried {focus.TargetKmh:0.0} km/h through here on lap {focus.TargetLapNumber}. " +
               $"On your best lap it was {focus.OnBestLapKmh:0.0}.";
    }
}
