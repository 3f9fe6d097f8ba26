/*
 * Builds the library cards for saved reports: ReportStore supplies them newest first, and Describe
 * reads the kind from the session file name prefix, works out which recordings the report covers,
 * fetches their summaries from SessionSummaryCache and derives the label, title and detail line
 * from them. Nothing on a card is stored; it is recomputed on each call.
 */
using System.Collections.Generic;
using System.Linq;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Reads the body data off a saved report, once — so the library page and
/// the report's own <c>meta</c> can never disagree.
///
/// A report's name is derived, never typed: see <see cref="ReportCard.Title"/>.
/// </summary>
public static class ReportCards
{
    /// <summary>Every saved report, newest first.</summary>
    public static IReadOnlyList<ReportCard> All() =>
        ReportStore.All().Select(Describe).ToList();

    public static ReportCard Describe(SavedReport report)
    {
        var kind = KindOf(report.SessionFile);

        // Reports that list their recordings use that list; otherwise a driver report covers its
        // own SessionFile and any other kind covers none, so it falls back to Unnamed with no
        // count or best lap.
        var sessions = report.Sessions is { Count: > 0 }
            ? (IReadOnlyList<string>)report.Sessions
            : kind == ReportKind.Driver
                ? new[] { report.SessionFile }
                : System.Array.Empty<string>();

        // Recordings the cache has no summary for are dropped, so the title and best lap rest only
        // on those it knows, while the recording count still includes them.
        var summaries = sessions
            .Select(SessionSummaryCache.ByFileName)
            .Where(s => s is not null)
            .Select(s => s!)
            .ToList();

        return new ReportCard(
            report,
            kind,
            Kindly(kind),
            TitleFor(report, kind, summaries),
            DetailFor(report, sessions, summaries));
    }

    // ---- kind ---------------------------------------------------------------

    private static ReportKind KindOf(string sessionFile)
    {
        // Prefixes are matched ignoring case, and team-day- must be tested before team-, which it
        // also starts with; swapped, every team day would be read as a team session.
        if (sessionFile.StartsWith("debrief-", System.StringComparison.OrdinalIgnoreCase))
            return ReportKind.TestDay;
        if (sessionFile.StartsWith("team-day-", System.StringComparison.OrdinalIgnoreCase))
            return ReportKind.TeamDay;
        if (sessionFile.StartsWith("team-", System.StringComparison.OrdinalIgnoreCase))
            return ReportKind.TeamSession;
        return ReportKind.Driver;
    }

    private static string Kindly(ReportKind kind) => kind switch
    {
        ReportKind.TestDay     => "TEST DAY DEBRIEF",
        ReportKind.TeamSession => "TEAM SESSION",
        ReportKind.TeamDay     => "TEAM DAY",
        _                      => "DRIVER REPORT",
    };

    // ---- naming -------------------------------------------------------------

    /// <summary>
    /// The name nobody sets: the track and car the recordings share, or a
    /// plain description of the report when they share none.
    /// </summary>
    private static string TitleFor(SavedReport report, ReportKind kind,
        IReadOnlyList<SessionSummary> summaries)
    {
        // Example: tracks Oval and oval with cars A and B give track Oval and no car, so the title
        // is just Oval.
        var track = Common(summaries.Select(s => s.TrackName));
        var car   = Common(summaries.Select(s => s.CarName));

        var vehicle = string.Join(" - ", new[] { track, car }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        if (vehicle.Length > 0) return vehicle;

        // Nothing the laps can be called by -- a pit day with no car in it
        // says so, rather than inventing one.
        return kind == ReportKind.Driver ? report.SessionFile : Unnamed(kind);
    }

    private static string Unnamed(ReportKind kind) => kind switch
    {
        ReportKind.TestDay     => "A day of running",
        ReportKind.TeamSession => "A session, several drivers",
        ReportKind.TeamDay     => "A day, several drivers",
        _                      => "A report",
    };

    /// <summary>
    /// The vehicle, but only where it is one: a day spent at one track in one
    /// car is named for both; a day that visited two is simply a day -- naming
    /// it for one of them would say something false about the other.
    /// </summary>
    private static string? Common(IEnumerable<string?> values)
    {
        // Blank names are skipped and the rest are trimmed and compared without case; a value is
        // common only when exactly one remains.
        var distinct = values
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v!.Trim())
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();

        return distinct.Count == 1 ? distinct[0] : null;
    }

    // ---- detail -------------------------------------------------------------

    private static string DetailFor(SavedReport report,
        IReadOnlyList<string> sessions, IReadOnlyList<SessionSummary> summaries)
    {
        var parts = new List<string> { $"Written {report.GeneratedAtUtc.ToLocalTime():ddd d MMM yyyy, HH:mm}" };

        // The recording count appears only for reports covering more than one recording.
        if (sessions.Count > 1)
            parts.Add(sessions.Count == 1 ? "1 recording" : $"{sessions.Count} recordings");

        if (summaries.Count > 0)
        {
            // This is the fastest best lap across all known summaries; a minimum of zero or below
            // leaves the best lap out.
            var best = summaries.Min(s => s.BestLapSeconds);
            if (best > 0)
                parts.Add("best lap " + LordeRa.Core.Telemetry.LapTimeFormatter.Format(best));
        }

        if (report.Conversation is { Count: > 0 } conversation)
        {
            // Questions are the messages whose Role is user, ignoring case.
            var questions = conversation.Count(m =>
                string.Equals(m.Role, "user", System.StringComparison.OrdinalIgnoreCase));

            if (questions > 0)
                parts.Add(questions == 1 ? "1 question asked" : $"{questions} questions asked");
        }

        return string.Join("   -   ", parts);
    }
}
