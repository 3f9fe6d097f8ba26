namespace LordeRa.Core.Telemetry.Xrk;

/// <summary>What the logger wrote into the file about the session, in its own words.</summary>
/// <param name="StartedAt">Local wall-clock time from the file's date and time records, the way
/// the logger writes it. Null when either is missing or cannot be parsed.</param>
/// <param name="StartedAtUtc">The start instant worked out from the GPS clock together with
/// <paramref name="StartedAt"/>. Null when there was no GPS record to work it out from.</param>
public sealed record XrkHeader(
    string? Racer,
    string? Vehicle,
    string? Track,
    DateTime? StartedAt,
    DateTime? StartedAtUtc = null);
