/*
 * Ranks logbook sessions against a recording and turns one chosen session into notes. Candidates
 * resolves each session's event, track and vehicle through the snapshot's dictionaries and drops
 * sessions with no date or more than a day off. It then adds a time score, track and car name
 * scores and a fastest-lap score, sorts the results and keeps forty. Everything lists the dated
 * sessions newest first for browsing, and Mentions tests a candidate's label against typed text.
 * ToNote gathers one session's setup changes, tyre and weather record, ratings and corner feedback
 * into a setup text, a feel text and a sheet of final values.
 */
using System.Text;
using LordeRa;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Finds the LordeRa session a recording most likely belongs to.
///
/// The match looks at the clock, then at what LordeRa knows about the track and car,
/// and at the fastest lap. When nothing stands out it says so rather than flagging the
/// session that happens to be nearest.
/// </summary>
public static class LordeRaMatch
{
    // How much the evidence has to favour one session before it is flagged as the likely one.
    private const double LikelyScore = 3.5;
    /// <summary>
    /// Gap the top score must hold over the runner-up. For example, 7.5 against 5 is a gap of 2.5,
    /// so the top stays unflagged. A timestamp within five minutes earns exactly LikelyScore, so
    /// time alone can clear the threshold.
    /// </summary>
    private const double LikelyMargin = 3.0;

    /// <summary>
    /// With no recordedAt there is no day filter, minutes is double.MaxValue, the time score is 0
    /// and nothing is flagged likely. Blank track, car or lap inputs add nothing to the score.
    /// </summary>
    public static IReadOnlyList<LordeRaCandidate> Candidates(
        LordeRaSnapshot data,
        DateTime? recordedAt,
        string? trackName,
        string? carName = null,
        float? bestLapSeconds = null)
    {
        var scored = new List<(LordeRaCandidate Candidate, double Score, double Minutes)>();

        foreach (var session in data.Sessions.Values)
        {
            // A missing or unknown event id leaves ev null, so the track and car stay null and
            // their name scores are 0.
            var ev = session.EventSyncId is { } eventId && data.Events.TryGetValue(eventId, out var foundEvent) ? foundEvent : null;
            // The session's own timestamp wins; the event date is the fallback, and a session with
            // neither is skipped.
            var when = session.SessionDateTime ?? ev?.EventDate;
            if (when is null) continue;

            // Only trust the time of day when the session actually recorded one.
            bool hasTime = session.SessionDateTime is DateTime dt && dt.TimeOfDay != TimeSpan.Zero;

            // Only bother with sessions within a day of the recording.
            if (recordedAt is { } recorded)
            {
                // Only calendar dates are compared. A session at 23:50 the day before a 00:10
                // recording is 1 day off and kept; 2 days off is dropped.
                var days = Math.Abs((when.Value.Date - recorded.Date).TotalDays);
                if (days > 1) continue;
            }

            var track = ev?.TrackSyncId is { } trackId && data.Tracks.TryGetValue(trackId, out var foundTrack) ? foundTrack : null;
            var trackLabel = track?.TrackName;

            var vehicle = ev?.VehicleSyncId is { } vehicleId && data.Vehicles.TryGetValue(vehicleId, out var foundVehicle) ? foundVehicle : null;
            var carLabel = vehicle?.VehicleName;

            // This value is the tie-break and the time score's input. A date-only session counts
            // as whole days times 1440 plus 720, so a same-day one sits at 720 and one a day off
            // at 2160, behind timed sessions closer than that.
            var minutes = recordedAt is { } r
                ? hasTime ? Math.Abs((when.Value - r).TotalMinutes) : Math.Abs((when.Value.Date - r.Date).TotalDays) * 1440 + 720
                : double.MaxValue;

            // A wrong circuit costs 2 but a wrong car only 1. For example, a timed session 10
            // minutes off (2.5) at the matching track (2) with a lap within 50 ms (5) scores 9.5.
            double score = TimeScore(minutes, hasTime, when.Value, recordedAt)
                + NameScore(trackLabel, trackName, SameTrack, agrees: 2, disagrees: -2)
                + NameScore(carLabel, carName, SameVehicle, agrees: 2, disagrees: -1)
                + BestLapScore(session.BestLapTimeMs, bestLapSeconds);

            // Two descriptions are built: one with no distance and one that adds the minutes from
            // the recording. Likely starts false; only the top entry can be changed later.
            scored.Add((new LordeRaCandidate(
                    session, ev,
                    Describe(session, ev, trackLabel, when.Value, hasTime, null),
                    Describe(session, ev, trackLabel, when.Value, hasTime, recordedAt),
                    false),
                score, minutes));
        }

        // Equal scores fall back to the smaller time gap, then to the newer session date. The list
        // is cut to forty.
        var ranked = scored
            .OrderByDescending(s => s.Score)
            .ThenBy(s => s.Minutes)
            .ThenByDescending(s => s.Candidate.Session.SessionDateTime ?? s.Candidate.Event?.EventDate)
            .Take(40)
            .ToList();

        if (ranked.Count == 0) return Array.Empty<LordeRaCandidate>();

        // Only flag the top match as the likely one when it stands out. Two sessions
        // at the same circuit on the same day should leave both untagged.
        var best = ranked[0];
        // The runner-up defaults to the lowest double when there is only one entry, though that
        // case is settled by the count check below.
        var runnerUp = ranked.Count > 1 ? ranked[1].Score : double.MinValue;
        // For example, 9.5 against 5.5 is a gap of 4, so the top is flagged. Two sessions both at
        // 7.5 have a gap of 0, so neither is flagged.
        var likely = recordedAt is not null
            && best.Score >= LikelyScore
            && (ranked.Count == 1 || best.Score - runnerUp >= LikelyMargin);

        // The with expression copies only the top candidate with Likely set; the rest keep false.
        return ranked.Select((s, i) => i == 0 ? s.Candidate with { Likely = likely } : s.Candidate).ToList();
    }

    // How strongly a name in LordeRa agrees with the name in the recording.
    // LordeRa is filled in by hand, so a session filed against the wrong circuit
    // or car is expected and counts against it rather than being ignored.
    private static double NameScore(string? theirs, string? ours, Func<string, string, bool> same, double agrees, double disagrees)
        => string.IsNullOrWhiteSpace(theirs) || string.IsNullOrWhiteSpace(ours) ? 0
            : same(theirs, ours) ? agrees : disagrees;

    // How close the two timestamps are. Without a session time of day only the date
    // can agree, and that earns little.
    private static double TimeScore(double minutes, bool hasTime, DateTime when, DateTime? recordedAt)
        => recordedAt is not { } r ? 0
            : !hasTime ? when.Date == r.Date ? 0.5 : 0
            : minutes <= 5 ? LikelyScore
            : minutes <= 15 ? 2.5
            : minutes <= 30 ? 1.5
            : minutes <= 90 ? 0.5
            : 0;

    // A timestamp says you were at the circuit; the fastest lap says you were doing
    // something there. Only a lap time that agrees closely adds to the score.
    private static readonly TimeSpan BestLapAgrees = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// A gap above 50 ms and up to 300 ms earns 1 point; a wider gap earns nothing.
    /// </summary>
    private static readonly TimeSpan BestLapNear = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Compares logbook milliseconds with recording seconds. For example, 61234 ms against 61.26 s
    /// is 0.026 s apart and scores 5; against 61.5 it is 0.266 and scores 1; against 62 it is 0.766
    /// and scores 0.
    /// </summary>
    private static double BestLapScore(int? phoneBestMs, float? recordingBestSeconds)
    {
        // The pattern "is not > 0" rejects both null and non-positive values.
        if (phoneBestMs is not > 0 || recordingBestSeconds is not > 0) return 0;

        var apart = Math.Abs(TimeSpan.FromMilliseconds(phoneBestMs.Value).TotalSeconds - recordingBestSeconds.Value);
        return apart <= BestLapAgrees.TotalSeconds ? 5 : apart <= BestLapNear.TotalSeconds ? 1 : 0;
    }

    // Every session LordeRa has on record, with no recording to weigh them against.
    // For searching by eye: a recording missed its match entirely, and the only way to
    // see why is to read the catalogue rather than the ranking.
    public static IReadOnlyList<LordeRaCandidate> Everything(LordeRaSnapshot data, DateTime? recordedAt = null)
    {
        var rows = new List<(LordeRaCandidate Candidate, DateTime When)>();

        // Resolves events and dates as Candidates does, but applies no day filter, no scoring and
        // no vehicle lookup, so Likely stays false.
        foreach (var session in data.Sessions.Values)
        {
            var ev = session.EventSyncId is { } eventId && data.Events.TryGetValue(eventId, out var foundEvent) ? foundEvent : null;
            var when = session.SessionDateTime ?? ev?.EventDate;
            if (when is null) continue;

            bool hasTime = session.SessionDateTime is DateTime dt && dt.TimeOfDay != TimeSpan.Zero;
            var track = ev?.TrackSyncId is { } trackId && data.Tracks.TryGetValue(trackId, out var foundTrack) ? foundTrack : null;
            var trackLabel = track?.TrackName;

            rows.Add((new LordeRaCandidate(session, ev,
                    Describe(session, ev, trackLabel, when.Value, hasTime, null),
                    Describe(session, ev, trackLabel, when.Value, hasTime, recordedAt),
                    false),
                when.Value));
        }

        // Newest first, so recent sessions are at the top when scanning by eye.
        return rows.OrderByDescending(s => s.When).Select(s => s.Candidate).ToList();
    }

    // Browse-and-pick matching: is this candidate one the text could be describing?
    // Empty text mentions nothing, so the full list is still there before anyone types.
    public static bool Mentions(LordeRaCandidate candidate, string text)
        => string.IsNullOrWhiteSpace(text) || candidate.Label.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Names are reduced to lowercase letters and digits, and one must contain the other with both
    /// at least four long. For example, "Red Kart #7" becomes "redkart7", which contains "redkart",
    /// so they match; "GT3" is too short to match anything.
    /// </summary>
    internal static bool SameVehicle(string a, string b)
    {
        static string Norm(string s) => new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;

        var x = Norm(a);
        var y = Norm(b);
        return x.Length >= 4 && y.Length >= 4 && (x.Contains(y) || y.Contains(x));
    }

    /// <summary>A note built from what LordeRa has on a session.</summary>
    public static TracksideNote ToNote(LordeRaSnapshot data, LordeRaCandidate candidate)
    {
        // The session's sync id filters every per-session collection below.
        var id = candidate.Session.SyncId;

        var setup = new StringBuilder();
        var feel = new StringBuilder();

        // One setting can be changed many times in a session. The sheet wants the final
        // value for each name, which dictionary assignment in order of occurrence gives.
        var sheet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Null values are skipped. Others are written with at most two decimals in invariant
        // culture, so 28.50 becomes "28.5".
        void Sheet(string name, decimal? value)
        {
            if (value is { } v) sheet[name] = v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Changes are applied in snapshot order, and names are compared ignoring case, so a later
        // change to the same setting overwrites an earlier one. The tyre values written after this
        // loop overwrite any setup change with the same key.
        foreach (var change in data.SetupChanges.Where(c => c.SessionSyncId == id))
        {
            // Only non-blank names and new values reach the sheet, trimmed; the text line below is
            // written either way.
            if (!string.IsNullOrWhiteSpace(change.SettingName) && !string.IsNullOrWhiteSpace(change.NewValue))
                sheet[change.SettingName.Trim()] = change.NewValue.Trim();

            // A change with an old value and a note reads like "Wing: 3 -> 4 (more grip)".
            string from = string.IsNullOrWhiteSpace(change.OldValue) ? "" : change.OldValue + " -> ";
            string why = string.IsNullOrWhiteSpace(change.Note) ? "" : " (" + change.Note.Trim() + ")";
            setup.AppendLine($"{change.SettingName}: {from}{change.NewValue}{why}");
        }

        // Only the first tyre and weather record for the session is used.
        var tyres = data.TyreWeather.FirstOrDefault(w => w.SessionSyncId == id);
        if (tyres is not null)
        {
            Sheet("Air temp", tyres.AmbientTempC);
            Sheet("Track temp", tyres.TrackTempC);
            Sheet(SessionSetup.ColdPressure("FL"), tyres.ColdPressureFrontLeft);
            Sheet(SessionSetup.ColdPressure("FR"), tyres.ColdPressureFrontRight);
            Sheet(SessionSetup.ColdPressure("RL"), tyres.ColdPressureRearLeft);
            Sheet(SessionSetup.ColdPressure("RR"), tyres.ColdPressureRearRight);
            Sheet(SessionSetup.HotPressure("FL"), tyres.HotPressureFrontLeft);
            Sheet(SessionSetup.HotPressure("FR"), tyres.HotPressureFrontRight);
            Sheet(SessionSetup.HotPressure("RL"), tyres.HotPressureRearLeft);
            Sheet(SessionSetup.HotPressure("RR"), tyres.HotPressureRearRight);

            var conditions = new List<string>();
            if (!string.IsNullOrWhiteSpace(tyres.Conditions)) conditions.Add(tyres.Conditions.Trim());
            if (!string.IsNullOrWhiteSpace(tyres.Sky)) conditions.Add(tyres.Sky.Trim());
            // One decimal at most, so 21.0 prints as "21".
            if (tyres.AmbientTempC is { } air) conditions.Add($"air {air:0.#} C");
            if (tyres.TrackTempC is { } trk) conditions.Add($"track {trk:0.#} C");
            if (conditions.Count > 0) setup.AppendLine(NoteLines.Compose("Conditions", string.Join(", ", conditions)));

            // Pressures returns null when all four corners are missing, which leaves out the
            // heading.
            if (Pressures(tyres.ColdPressureFrontLeft, tyres.ColdPressureFrontRight, tyres.ColdPressureRearLeft, tyres.ColdPressureRearRight) is { } cold)
                setup.AppendLine(NoteLines.Compose("Cold pressures", cold));

            if (Pressures(tyres.HotPressureFrontLeft, tyres.HotPressureFrontRight, tyres.HotPressureRearLeft, tyres.HotPressureRearRight) is { } hot)
                setup.AppendLine(NoteLines.Compose("Hot pressures", hot));

            if (!string.IsNullOrWhiteSpace(tyres.Notes)) setup.AppendLine(NoteLines.Compose("Tyre/weather notes", tyres.Notes.Trim()));
        }

        // Only the first feedback record for the session is used.
        var feedback = data.Feedback.FirstOrDefault(f => f.SessionSyncId == id);
        if (feedback is not null)
        {
            var ratings = new List<string>();
            // Values outside 1 to 5, such as 0, are left out of the ratings line.
            void Rate(string name, int value) { if (value is >= 1 and <= 5) ratings.Add($"{name} {value}"); }
            Rate("balance", feedback.OverallBalanceRating);
            Rate("confidence", feedback.ConfidenceRating);
            Rate("braking", feedback.BrakingRating);
            Rate("turn-in", feedback.TurnInRating);
            Rate("mid-corner", feedback.MidCornerRating);
            Rate("exit traction", feedback.ExitTractionRating);
            if (ratings.Count > 0) feel.AppendLine($"Driver's ratings (1 poor - 5 strong): {string.Join(", ", ratings)}");

            Line(feel, "Driver's note", feedback.DriverNote);
            Line(feel, "How the session went", feedback.SessionSummary);
            Line(feel, "What the driver would do differently", feedback.DifferentApproach);
            Line(feel, "What would make the driver faster", feedback.WhatToGoFaster);
        }

        // Corners appear in number order, and a corner with no detail writes no line.
        foreach (var corner in data.CornerFeedback.Where(c => c.SessionSyncId == id).OrderBy(c => c.CornerNumber))
        {
            var bits = new List<string>();
            if (!string.IsNullOrWhiteSpace(corner.EntryIssue)) bits.Add("entry: " + corner.EntryIssue.Trim());
            if (!string.IsNullOrWhiteSpace(corner.MidIssue)) bits.Add("mid: " + corner.MidIssue.Trim());
            if (!string.IsNullOrWhiteSpace(corner.ExitIssue)) bits.Add("exit: " + corner.ExitIssue.Trim());
            if (corner.Severity is { } severity) bits.Add($"severity {severity}");
            if (!string.IsNullOrWhiteSpace(corner.Note)) bits.Add(corner.Note.Trim());
            if (bits.Count > 0) feel.AppendLine($"Corner {corner.CornerNumber} (driver's own numbering): {string.Join("; ", bits)}");
        }

        // The session's own notes come last in the feel text.
        Line(feel, "Session notes", candidate.Session.Notes);

        var title = "From LordeRa - " + candidate.Title;
        // A part with nothing written stays an empty string rather than a bare title. Both parts
        // share the same title.
        var setupText = setup.Length == 0 ? "" : title + Environment.NewLine + setup.ToString().TrimEnd();
        var feelText = feel.Length == 0 ? "" : title + Environment.NewLine + feel.ToString().TrimEnd();

        return new TracksideNote(setupText, feelText, DateTime.UtcNow)
        {
            Setup = sheet,
        };
    }

    /// <summary>
    /// Blank text writes nothing, so empty fields add no label.
    /// </summary>
    private static void Line(StringBuilder sb, string label, string? text)
    {
        if (!string.IsNullOrWhiteSpace(text)) sb.AppendLine($"{label}: {text.Trim()}");
    }

    private static string? Pressures(decimal? fl, decimal? fr, decimal? rl, decimal? rr)
    {
        // A missing corner shows as "-". For example, only FL 1.2 gives "FL 1.2, FR -, RL -, RR
        // -".
        static string P(decimal? v) => v?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? "-";
        return fl is null && fr is null && rl is null && rr is null
            ? null
            : $"FL {P(fl)}, FR {P(fr)}, RL {P(rl)}, RR {P(rr)}";
    }

    /// <summary>
    /// With recordedAt null, no distance is appended, which is how the plain description is made.
    /// </summary>
    private static string Describe(
        RsSession session, RsEvent? ev, string? track, DateTime when, bool hasTime, DateTime? recordedAt)
    {
        // Name "Practice 2" with type "Practice" gives "Practice 2 (Practice)". A blank name falls
        // back to the type, and a name equal to the type, ignoring case, is not repeated.
        var kind = string.IsNullOrWhiteSpace(session.SessionName) ? session.SessionType : session.SessionName;
        if (!string.IsNullOrWhiteSpace(session.SessionType) && !string.Equals(session.SessionType, kind, StringComparison.OrdinalIgnoreCase))
            kind = kind + " (" + session.SessionType + ")";

        var where = string.Join(", ", new[] { ev?.EventName, track }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Day and month names follow the current culture.
        var clock = hasTime ? $"{when:ddd d MMM HH:mm}" : $"{when:ddd d MMM}";
        // The distance is shown only for timed sessions with a recording, rounded to whole
        // minutes.
        var near = hasTime && recordedAt is { } r ? $"  [{Math.Abs((when - r).TotalMinutes):0} min from this recording]" : "";
        return $"{clock}  {kind}{(where.Length > 0 ? " - " + where : "")}{near}";
    }

    // Tracks are written as free text. "Bells Ranch", "Bells Ranch Kart Track" and
    // "Bells_Ranch_Kart_Track" are all the same circuit, so compare the letters and
    // the digits alone.
    internal static bool SameTrack(string a, string b)
    {
        static string Norm(string s) => new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        // The first word of a name, split on spaces, underscores and hyphens.
        static string FirstWord(string s) => s.Trim().Split(new[] { ' ', '_', '-' })[0].ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;

        var x = Norm(a);
        var y = Norm(b);
        // A name made only of punctuation normalises to empty, and empty would be contained in
        // every string, so it is rejected here.
        if (x.Length == 0 || y.Length == 0) return false;

        if (x.Contains(y) || y.Contains(x)) return true;

        // Otherwise fall back to a shared first word of four letters or more.
        var first = FirstWord(a);
        // First words are compared lowercase but not normalised. So "Bells Ranch North" and
        // "Bells-Ranch Circuit" share "bells" and match, while a shared first word of three
        // letters does not.
        return first == FirstWord(b) && first.Length >= 4;
    }
}
