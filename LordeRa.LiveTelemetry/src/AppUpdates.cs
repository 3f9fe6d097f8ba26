/*
 * Keeps an installed copy up to date through Velopack: checks the release feed, downloads a newer
 * version in the background and, when asked, restarts into it. A copy that was not installed has
 * no update manager to work with, so IsInstalled is false and nothing is fetched.
 */
using System.Reflection;
using Velopack;
using Velopack.Locators;

namespace LordeRa.LiveTelemetry;

public sealed class AppUpdates
{
    private const string FeedUrl = "https://telemetry-app.example/telemetry";

    private readonly UpdateManager _manager = new(FeedUrl);
    private UpdateInfo? _downloaded;

    /// <summary>The running version, as installed, or the assembly's own when not installed.</summary>
    public static string CurrentVersion =>
        VelopackLocator.IsCurrentSet && VelopackLocator.Current.CurrentlyInstalledVersion is { } installed
            ? installed.ToString()
            : Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public bool IsInstalled => _manager.IsInstalled;

    /// <summary>The newer version once it has been downloaded, or null when the feed has nothing newer.</summary>
    public async Task<string?> CheckAndDownloadAsync()
    {
        var update = await _manager.CheckForUpdatesAsync();
        if (update is null) return null;
        await _manager.DownloadUpdatesAsync(update);
        _downloaded = update;
        return update.TargetFullRelease.Version.ToString();
    }

    public void ApplyAndRestart()
    {
        if (_downloaded is not null) _manager.ApplyUpdatesAndRestart(_downloaded.TargetFullRelease);
    }
}
