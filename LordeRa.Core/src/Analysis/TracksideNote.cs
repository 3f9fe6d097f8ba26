/*
 * Holds a driver's trackside setup note, with optional car, track, session and setup details and
 * links to LordeRa session and event ids, plus the fixed labels that note lines are written and
 * recognised with.
 */
using System;
using System.Collections.Generic;

namespace LordeRa.Core.Analysis;

public sealed record TracksideNote(
    string Changes,
    string Feel,
    DateTime UpdatedUtc,
    string? Car = null,
    string? Track = null,
    DateTime? RecordedAt = null,
    string? SessionName = null,
    Dictionary<string, string>? Setup = null,
    string? Driver = null,
    Guid? LordeRaSessionId = null,
    Guid? LordeRaEventId = null,
    DateTime? LinkedAtUtc = null,
    bool LinkSetByUser = false)
{
    /// <summary>
    /// Only the text, the setup values and the session link count, so a note carrying just a car,
    /// track, driver or event id is empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Changes) && string.IsNullOrWhiteSpace(Feel)
        && (Setup is null || System.Linq.Enumerable.All(Setup.Values, string.IsNullOrWhiteSpace))
        && LordeRaSessionId is null;
}

public static class NoteLines
{
    public const string FromLordeRa = "From LordeRa";
    public const string Conditions = "Conditions";
    public const string ColdPressures = "Cold pressures";
    public const string HotPressures = "Hot pressures";
    public const string TyreWeatherNotes = "Tyre/weather notes";

    public static string Compose(string label, string value) => $"{label}: {value}";

    /// <summary>
    /// The match is a case-insensitive prefix, so any line that Compose built from one of these
    /// labels is recognised.
    /// </summary>
    public static bool IsLabel(string setting) => System.Linq.Enumerable.Any(All, label =>
        setting.StartsWith(label, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every label a note line can start with.</summary>
    public static readonly IReadOnlyList<string> All =
        new[] { FromLordeRa, Conditions, ColdPressures, HotPressures, TyreWeatherNotes };
}
