/*
 * Turns a logger's GPS time-of-week into a UTC instant by borrowing the week from a nearby anchor
 * time, since the fix itself carries no date. ToUtc places the time in the anchor's Sunday-started
 * week and removes the leap-second offset. It then shifts the result a week either way if that
 * lands closer to the anchor. It gives null when the anchor is missing, when the input is out of
 * range, or when the result is still over 18 hours from the anchor.
 */
namespace LordeRa.Core.Telemetry.Xrk;

/// <summary>
/// GPS time is week-based — seconds into the current GPS week — and carries
/// neither the week number nor the date (see <see cref="XrkImporter"/>). To
/// express a fix as an instant, the date has to be supplied from outside the
/// GPS record.
/// </summary>
/// <remarks>
/// The external supplier here is the configured <c>SavedAt</c> of the file —
/// written by the saving PC, whose clock is usually set from the same GPS
/// feed, but is not guaranteed to be.
/// </remarks>
public static class GpsTime
{
    /// <summary>GPS-UTC offset in seconds as of 2025.</summary>
    public const int LeapSeconds = 18;

    const long MsPerDay = 24L * 60 * 60 * 1000;
    const long MsPerWeek = 7 * MsPerDay;

    // A track session never runs close to this, so anything further is treated
    // as an unreliable anchor and left undated rather than misdated.
    static readonly TimeSpan FurthestTrustedAnchor = TimeSpan.FromHours(18);

    /// <summary>
    /// Resolves a GPS time-of-week to the date containing it, relative to an
    /// anchor instant believed to be within a day of it.
    /// </summary>
    public static DateTime? ToUtc(long timeOfWeekMs, DateTime? anchor)
    {
        if (anchor is null || timeOfWeekMs is < 0 or >= MsPerWeek)
            return null;

        var anchorUtc = anchor.Value;
        // Example: 129,600,000 ms is day 1 (Monday) at 12:00.
        var days = (int)(timeOfWeekMs / MsPerDay);
        var time = TimeSpan.FromMilliseconds(timeOfWeekMs % MsPerDay);

        // The GPS week runs Sunday to Saturday, so its days are Sunday-aligned in
        // the Gregorian calendar as well.
        var date = anchorUtc.Date.AddDays(-(int)anchorUtc.Date.DayOfWeek);
        var gpsTimeAsUtc = date.AddDays(days).Add(time);
        var result = gpsTimeAsUtc.AddSeconds(-LeapSeconds);

        // Near the Saturday/Sunday week boundary the anchor's week need not be
        // the fix's week. Take the nearest fit, so the limit below only ever
        // guards against a genuinely unrelated anchor.
        foreach (var shift in new[] { -7, 7 })
        {
            var candidate = result.AddDays(shift);
            // Example: an anchor late on Saturday and a fix just after Sunday midnight first
            // resolve almost a week early, so the +7 shift wins.
            if ((candidate - anchorUtc).Duration() < (result - anchorUtc).Duration())
                result = candidate;
        }

        if ((result - anchorUtc).Duration() > FurthestTrustedAnchor)
            return null;

        // Kind is set explicitly because AddDays keeps the anchor's Kind, which may be Local or
        // Unspecified.
        return DateTime.SpecifyKind(result, DateTimeKind.Utc);
    }
}
