/*
 * Holds one recorded session as a list row and fills in its date, track, car and driver from the
 * cheapest source it has. A MyChron file takes all of these from its header in the constructor and
 * counts as resolved even when that header cannot be read. An .ibt takes its date from the file
 * name, and takes its details from the session index cache only when both the details and the
 * driver are stored there. Otherwise the row shows placeholder text until ResolveDetails reads the
 * file, stores the details in the cache and raises change notifications so bound text updates. Lap
 * count and best lap are looked up in the summary cache on each read.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using LordeRa.Core.Analysis;
using LordeRa.LiveTelemetry.Telemetry;

using LordeRa.Core.Telemetry;
using LordeRa.Core.Telemetry.Xrk;
namespace LordeRa.LiveTelemetry
{
    /// <summary>A session in the list. For an .ibt the date is read from the file name when
    /// the entry is created. Track, car and driver come from the session index cache when it
    /// already holds them, and are otherwise read once by ResolveDetails.</summary>
    public sealed class SessionFileEntry : INotifyPropertyChanged
    {
        public string FilePath { get; }
        public string FileName { get; }
        public string Folder { get; init; } = string.Empty;
        public DateTime Date { get; }
        public event PropertyChangedEventHandler? PropertyChanged;

        public SessionFileEntry(FileInfo file)
        {
            FilePath = file.FullName;
            FileName = file.Name;
            _size = file.Length;
            if (SessionFiles.IsMyChron(FilePath))
            {
                XrkHeader? head = null;
                try { head = XrkFile.ReadHeader(FilePath); }
                catch (Exception) { /* unreadable header - fall through to the file date */ }
                // A failed or missing header leaves head null, so the date falls back to the
                // file's last write time and track, car and driver stay null.
                Date = head?.StartedAt ?? file.LastWriteTime;
                _track = head?.Track;
                _car = head?.Vehicle;
                _driver = string.IsNullOrWhiteSpace(head?.Racer) ? null : head.Racer.Trim();
                // Marking the row resolved here makes ResolveDetails return at once, so it never
                // reads this file.
                _resolved = true;
                return;
            }
            Date = SessionFiles.DateFromIRacingName(file.Name) ?? file.LastWriteTime;
            var cached = SessionIndexCache.Get(FilePath, _size);
            // The cached tuple holds track, then car; the driver is stored separately, and only a
            // positive driver lookup marks the row resolved, so a hit without a driver still
            // leaves the row to ResolveDetails.
            if (cached is { } c)
            {
                var (dResolved, dDriver) = SessionIndexCache.GetDriver(FilePath, _size);
                if (dResolved)
                {
                    _track = c.Item1;
                    _car = c.Item2;
                    _driver = dDriver;
                    _resolved = true;
                }
            }
        }

        private readonly long _size;
        private string? _track, _car, _driver;
        /// <summary>
        /// This flag separates "not read yet" from "read but empty": the text properties show
        /// Reading... before and Unknown track or Unknown car after.
        /// </summary>
        private bool _resolved;

        public bool IsNew { get; init; }
        public Visibility NewVisibility => IsNew ? Visibility.Visible : Visibility.Collapsed;
        public string DateText => Date.ToString("dd MMM yyyy  HH:mm");
        public string TrackText => _track ?? (_resolved ? "Unknown track" : "Reading...");
        public string CarText => _car ?? (_resolved ? "Unknown car" : "Reading...");
        /// <summary>
        /// Before resolving, the driver shows an ellipsis; once resolved with no driver, it is
        /// blank.
        /// </summary>
        public string DriverText => _driver ?? (_resolved ? "" : "...");

        /// <summary>Laps timed and the session's best lap, off the summary cache.</summary>
        private SessionSummary? Summary => SessionSummaryCache.ByFileName(FileName);
        /// <summary>
        /// The summary is fetched on every read rather than stored, and a zero or missing value
        /// shows as a dash.
        /// </summary>
        public string LapsText => Summary is { TimedLapCount: > 0 } s ? s.TimedLapCount.ToString() : "-";
        public string BestText => Summary is { BestLapSeconds: > 0 } s ? LapTimeFormatter.Format(s.BestLapSeconds) : "-";

        /// <summary>The session's track, raw, for the Compare screen's lap filter.</summary>
        public string? Track => _track;

        /// <summary>What kind of vehicle the session ran, judged from its car and source.</summary>
        public VehicleKind Kind => VehicleBook.KindFor(_car,
            SessionFiles.IsMyChron(FilePath) ? SessionSource.MyChron : SessionSource.IRacing);

        public string? Driver => _driver;

        /// <summary>True when any searchable column contains the filter.</summary>
        public bool Matches(string filter) =>
            FileName .Contains(filter, StringComparison.OrdinalIgnoreCase) ||
            (_track ?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (_car   ?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (_driver?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false);

        /// <summary>Reads track, car and driver the first time they are needed and stores
        /// them in the session index cache.</summary>
        public void ResolveDetails()
        {
            // The early return keeps the file from being read twice.
            if (_resolved) return;
            var (car, track, driver) = IbtLapLoader.ReadDetails(FilePath);
            _track = track;
            _car = car;
            _driver = driver;
            _resolved = true;
            // The size is stored with the path, matching the key the constructor uses for its
            // cache lookup.
            SessionIndexCache.Put(FilePath, _size, track, car, driver);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TrackText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CarText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DriverText)));
        }
    }
}
