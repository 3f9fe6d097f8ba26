/*
 * Defines how recording files are read: a full asynchronous load into a LoadedSession, and lighter
 * header-only reads for the car and track names. The setup and session YAML reads are default
 * interface methods that return null unless an implementation overrides them.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LordeRa.Core.Telemetry
{
    public interface IIbtReader
    {
        /// <summary>
        /// The cancellation token is optional and defaults to none.
        /// </summary>
        Task<LoadedSession?> LoadSessionAsync(string path, CancellationToken cancellationToken = default);

        /// <summary>
        /// Reads only the car and track names from the header, without the full value scan
        /// <see cref="LoadSessionAsync"/> does.
        /// </summary>
        (string? Car, string? Track) ReadCarAndTrack(string path);

        /// <summary>
        /// Pulls the setup YAML block from the header. Default returns null so existing
        /// test doubles don't have to override.
        /// </summary>
        string? ReadSetupYaml(string path) => null;

        /// <summary>
        /// Pulls the session-info YAML block from the header. Default null.
        /// </summary>
        string? ReadSessionYaml(string path) => null;
    }
}
