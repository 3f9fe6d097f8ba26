/*
 * Reads the signed-in user's LordeRa logbook (tracks, vehicles, events, sessions, setup changes and
 * feedback) from the cloud sync service into a LordeRaSnapshot. The first successful read is kept
 * for the rest of the process; SignOutAsync clears it through ForgetCache. The request goes to the
 * Routed address, so LORDERA_SERVICE_URL points it at a local stand-in (stubs/coach-server).
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using LordeRa.Core.Analysis;

namespace LordeRa.LiveTelemetry.LordeRaLink;

public static class LordeRaData
{
    private const string SnapshotEndpoint = "https://sync-api.example/api/sync/snapshot";

    private static readonly HttpClient Http = new();
    private static LordeRaSnapshot? _cache;

    /// <summary>The wire form of a snapshot: one list per kind of record.</summary>
    private sealed record SnapshotBody(
        List<RsTrack>? Tracks, List<RsVehicle>? Vehicles, List<RsEvent>? Events, List<RsSession>? Sessions,
        List<RsSetupChange>? SetupChanges, List<RsFeedback>? Feedback,
        List<RsCornerFeedback>? CornerFeedback, List<RsTyreWeather>? TyreWeather);

    /// <summary>
    /// The logbook, or null when no one is signed in (or sign-in was cancelled). A failed request
    /// throws; the callers show its message.
    /// </summary>
    public static async Task<LordeRaSnapshot?> LoadAsync(Window? owner, CancellationToken cancellationToken = default)
    {
        if (_cache is not null) return _cache;
        var token = await LordeRaAccount.TokenAsync(owner, cancellationToken);
        if (token is null) return null;

        using var request = new HttpRequestMessage(HttpMethod.Get, ClaudeReportService.Routed(SnapshotEndpoint));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"LordeRa answered {(int)response.StatusCode} {response.ReasonPhrase}.");

        var body = await response.Content.ReadFromJsonAsync<SnapshotBody>(JsonSerializerOptions.Web, cancellationToken)
            ?? throw new InvalidOperationException("LordeRa sent an empty logbook.");
        var snapshot = new LordeRaSnapshot();
        foreach (var t in body.Tracks ?? []) snapshot.Tracks.Add(t.SyncId, t);
        foreach (var v in body.Vehicles ?? []) snapshot.Vehicles.Add(v.SyncId, v);
        foreach (var e in body.Events ?? []) snapshot.Events.Add(e.SyncId, e);
        foreach (var s in body.Sessions ?? []) snapshot.Sessions.Add(s.SyncId, s);
        snapshot.SetupChanges.AddRange(body.SetupChanges ?? []);
        snapshot.Feedback.AddRange(body.Feedback ?? []);
        snapshot.CornerFeedback.AddRange(body.CornerFeedback ?? []);
        snapshot.TyreWeather.AddRange(body.TyreWeather ?? []);
        return _cache = snapshot;
    }

    /// <summary>Drops the kept logbook, so the next load reads it again for whoever signs in.</summary>
    public static void ForgetCache() => _cache = null;
}
