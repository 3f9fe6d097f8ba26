/*
 * Hands the core what only the shell has: the .ibt reader for SessionFiles, and the stored access
 * code and API key for the coach service.
 */
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Analysis;

namespace LordeRa.LiveTelemetry.Telemetry;

public static class HostServices
{
    public static void Register()
    {
        SessionFiles.IbtReader = new IbtReader();
        ClaudeReportService.AccessCodeProvider = AccessCodeStore.Load;
        ClaudeReportService.ApiKeyProvider = ApiKeyStore.Load;
    }

    private sealed class IbtReader : IIbtReader
    {
        public Task<LoadedSession?> LoadSessionAsync(string path, CancellationToken cancellationToken = default) =>
            IbtLapLoader.LoadSessionAsync(path, cancellationToken);

        public (string? Car, string? Track) ReadCarAndTrack(string path) => IbtLapLoader.ReadCarAndTrack(path);

        public string? ReadSetupYaml(string path) => IbtLapLoader.ReadSetupYaml(path);

        public string? ReadSessionYaml(string path) => IbtLapLoader.ReadRawSessionYaml(path);
    }
}
