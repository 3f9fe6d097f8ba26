/*
 * Persists user settings as a JSON file under the storage root. Load deserialises the file and
 * copies a lone legacy TelemetryDirectory into an empty Folders list. It returns a fresh default
 * instance when the file is missing, the result is null or anything throws. Save mirrors
 * Folders[0] back into TelemetryDirectory and writes indented JSON. Scanners read
 * FoldersOrDefault, which substitutes the Documents telemetry folder when no folder is configured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using LordeRa.Core.Analysis;

namespace LordeRa.Core.Telemetry
{
    /// <summary>
    /// Small JSON settings blob at <c>Documents/LordeRa/settings.json</c> that the
    /// Settings window writes and everything else reads. <c>TelemetryDirectory</c> is now
    /// a convenience alias for <c>Folders[0]</c> so older code / external readers keep
    /// working — the source of truth is <see cref="Folders"/>.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// Folders to scan, in priority order. <see cref="TelemetryDirectory"/> stays
        /// as a <c>Folders[0]</c> alias for compatibility with existing serialized data and
        /// any caller that hasn't migrated yet.
        /// </summary>
        public List<string> Folders { get; set; } = new List<string>();

        /// <summary>Legacy alias for <c>Folders[0]</c>. Still serialised so old settings.json round-trip cleanly.</summary>
        public string? TelemetryDirectory { get; set; }

        /// <summary>
        /// Static and recomputed on each access, so it is never serialised.
        /// </summary>
        public static string DefaultTelemetryDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "iRacing", "telemetry");

        public bool IncludeSubfolders { get; set; }

        /// <summary>
        /// Newest IBT write-time already seen. Persisted so it survives a restart of the app.
        /// </summary>
        public DateTime? LastSeenUtc { get; set; }

        /// <summary>
        /// Follows LordeRaStorage.Root on every access, so setting Root before Load or Save
        /// redirects the file.
        /// </summary>
        private static string SettingsPath => Path.Combine(LordeRaStorage.Root, "settings.json");

        /// <summary>
        /// Folder list to scan — falls through to <c>DefaultTelemetryDirectory</c> when
        /// <see cref="Folders"/> is empty.
        /// </summary>
        public IReadOnlyList<string> FoldersOrDefault => Folders.Count > 0 ? Folders : new List<string> { DefaultTelemetryDirectory };

        /// <summary>
        /// User-picked arena override. <c>null</c> when it has never been set.
        /// </summary>
        public Arena? Arena { get; set; }

        /// <summary>
        /// Tyre lifespan in km. <c>null</c> = never set.
        /// </summary>
        public float? TyreLifeKm { get; set; }

        /// <summary>
        /// Engine lifespan in hours. Same null semantics as <see cref="TyreLifeKm"/>.
        /// </summary>
        public float? EngineLifeHours { get; set; }

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
                    if (loaded != null)
                    {
                        // A file holding only a TelemetryDirectory path loads with Folders set to
                        // that one path; if Folders already has entries, TelemetryDirectory is
                        // ignored.
                        if (loaded.Folders.Count == 0
                            && !string.IsNullOrEmpty(loaded.TelemetryDirectory))
                            loaded.Folders.Add(loaded.TelemetryDirectory);
                        return loaded;
                    }
                }
            }
            catch { }

            // Folders is empty here, so FoldersOrDefault yields only the default telemetry folder.
            return new AppSettings();
        }

        public void Save()
        {
            // Any failure, such as an unwritable folder, is swallowed, so callers get no sign that
            // the file was not written.
            try
            {
                // Keep the legacy alias in sync so anything that hasn't moved to Folders[]
                // sees the right thing.
                TelemetryDirectory = Folders.Count > 0
                    ? Folders[0]
                    : null;

                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                // FoldersOrDefault is a public readable property, so it is written too, but it has
                // no setter and is skipped on load.
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(
                    this,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
