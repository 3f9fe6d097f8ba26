/*
 * Scans the configured recording folders once and reduces every session file to a path, a time, a
 * track, a car and a source, then derives the whole Home summary from that single list. Build
 * fills the list, caching each file's car and track as it goes, and hands it to three projections:
 * the latest day with its best lap, every day at one track in one car, and the cars grouped into
 * lanes by kind. Only the latest day reads best laps, from the session summary cache, while the
 * rows of every day leave it null.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

// One day at one track in what car - the unit the Home page lists, newest first.
public sealed record HomeDay(
	DateTime Date,
	string Track,
	string Vehicle,
	VehicleKind Kind,
	int Runs,
	float? BestLapSeconds,
	string LatestPath,
	DateTime LatestAt);

// The sessions folder folded down to what the Dashboard shows - the latest session and its day, the cars by lane, how much has come in since
// the driver last looked, and the folders that are configured but can't be reached.
public sealed record HomeSummary(
	HomeDay? Latest,
	IReadOnlyList<HomeLane> Lanes,
	int Sessions,
	int NewSince,
	IReadOnlyList<string> MissingFolders,
	bool DayInProgress = false,
	IReadOnlyList<HomeDay>? Days = null);

public static class HomeSummaryBuilder
{
	// How close to the session's own time the watch has to be for the banner to say the driver's still at the track - about as long as a
	// meeting runs.
	public static readonly TimeSpan StillOutWithin = TimeSpan.FromHours(6);

	// Whether `now` is still inside `latestAt`'s session. latestAt is the session's file stamp - MyChron puts local clock time into the
	// recorded UTC stamp, so there's no clean way to turn it into a moment we can reliably compare against the rig's own clock - so all
	// that's checked is how close the two readings are, about right for a same-day session.
	public static bool StillOut(DateTime latestAt, DateTime now) => now >= latestAt && now - latestAt < StillOutWithin;

	// Everything Home needs from the recordings folders, read once at the cheap end (file names and a session's header, never a decode):
	// the cars bucketed by lane and counted, the latest session, what sits between newest and best for that session's own day, how much's
	// arrived since the driver last looked on Home (Session Forge's
	// LastSeenUtc, null on the first run after install before anything's stamped it), and any configured folder that isn't there anymore
	// - a removable drive, a share that's gone.
	public static HomeSummary Build(DateTime? lastSeenUtc, DateTime? now = null, Arena? arena = null)
	{
		var folders = AppSettings.Load().FoldersOrDefault;
		// Missing folders are reported here but not removed from the list the scan below is given.
		var missing = folders.Where(f => !Directory.Exists(f)).ToList();

		var files = SessionFiles.Counting(folders);
		var recordings = new List<(string Path, DateTime At, string Track, string Horn, SessionSource Source)>();
		foreach (var file in files)
		{
			var source = SessionFiles.IsMyChron(file.FullName) ? SessionSource.MyChron : SessionSource.IRacing;
			var started = SessionFiles.StartedAt(file.FullName);
			// Falls back to the file's last write time when no start stamp can be read, so every
			// file still gets a time to sort and group by.
			var at = started ?? file.LastWriteTime;

			string car, track;
			// A cache hit on path and length skips opening the file; the cache hands back track
			// first while the header reader returns car first, hence the two deconstruction
			// orders.
			if (SessionIndexCache.Get(file.FullName, file.Length) is var hit && hit is not null) (track, car) = hit.Value;
			else
			{
				(car, track) = SessionFiles.ReadCarAndTrack(file.FullName);
				SessionIndexCache.Put(file.FullName, file.Length, track, car);
			}

			// An event filters wholesale, like on the Dashboard: only runs in a car of that arena are kept.
			if (arena is Arena a && VehicleBook.KindFor(car, source).Arena != a) continue;
			recordings.Add((file.FullName, at, track, car, source));
		}
		// Saved once after the whole scan, after every miss has been Put.
		SessionIndexCache.Save();

		var latest = LatestDay(recordings);
		// NewSince compares each run's time in UTC against the last-seen stamp and is 0 when there
		// is none. For DayInProgress, a latest run at 09:00 with now at 14:30 is 5.5 hours, under
		// six, so true; at 15:00, or before 09:00, it is false.
		return new HomeSummary(
			latest,
			Lanes(recordings),
			recordings.Count,
			lastSeenUtc is { } since ? recordings.Count(r => r.At.ToUniversalTime() > since) : 0,
			missing,
			latest is not null && StillOut(latest.LatestAt, now ?? DateTime.Now),
			AllDays(recordings));
	}

	// Every track you've driven, one row for each session day at one track - same grouping as LatestDay, newest first. Keyed on the canonical
	// name pair too, so just the spelling of a track (KYALAMI vs Kyalami) or of a car doesn't splinter what's really a single session day.
	private static List<HomeDay> AllDays(List<(string Path, DateTime At, string Track, string Horn, SessionSource Source)> recordings) => recordings
		.GroupBy(r => (Day: r.At.Date, Track: (TrackAliases.CanonicalName(r.Track) ?? r.Track ?? string.Empty).ToUpperInvariant(),
			Vehicle: (VehicleAliases.CanonicalName(r.Horn) ?? r.Horn ?? string.Empty).ToUpperInvariant()))
		.Select(group =>
		{
			// The row takes its date, spellings, car kind and path from the group's newest run,
			// while Runs counts the whole group.
			var newest = group.MaxBy(r => r.At)!;
			return new HomeDay(newest.At.Date, newest.Track, newest.Horn, VehicleBook.KindFor(newest.Horn, newest.Source),
				group.Count(), null, newest.Path, newest.At);
		})
		.OrderByDescending(day => day.LatestAt)
		.ToList();

	private static HomeDay? LatestDay(List<(string Path, DateTime At, string Track, string Horn, SessionSource Source)> recordings)
	{
		// With no recordings there is no latest day, so the summary's Latest is null and
		// DayInProgress is false.
		if (recordings.Count == 0) return null;
		var newest = recordings.MaxBy(r => r.At)!;
		// Matches track and car by alias rather than exact text, so a differently spelled name
		// still counts toward the newest run's day.
		var onTheDay = recordings
			.Where(r => r.At.Date == newest.At.Date && TrackAliases.SameTrack(r.Track, newest.Track) && VehicleAliases.SameVehicle(r.Horn, newest.Horn))
			.OrderBy(r => r.At)
			.ToList();
		// Best lap is the smallest across runs with a cached summary, so 61.2 and 60.8 give 60.8;
		// the NaN default only keeps Min from throwing on an empty sequence and becomes null
		// below.
		var best = onTheDay.Select(r => SessionSummaryCache.ByFileName(Path.GetFileName(r.Path))).Where(s => s is not null)
			.Select(s => s!.BestLapSeconds).DefaultIfEmpty(float.NaN).Min();
		return new HomeDay(newest.At.Date, newest.Track, newest.Horn, VehicleBook.KindFor(newest.Horn, newest.Source), onTheDay.Count,
			float.IsNaN(best) ? null : best, newest.Path, newest.At);
	}

	/// <summary>
	/// Unnamed cars are dropped and the rest grouped case-insensitively on the canonical name; each
	/// car takes its kind from its first run's source, is flagged when the vehicle book doesn't
	/// know it, and sits in its kind's lane most recently used first.
	/// </summary>
	private static List<HomeLane> Lanes(List<(string Path, DateTime At, string Track, string Horn, SessionSource Source)> recordings) => recordings
		.Where(r => !string.IsNullOrWhiteSpace(r.Horn))
		.GroupBy(r => VehicleAliases.CanonicalName(r.Horn), StringComparer.OrdinalIgnoreCase)
		.Select(group => new HomeVehicle(group.Key, VehicleBook.KindFor(group.Key, group.First().Source), !VehicleBook.IsKnown(group.Key),
			group.Count(), group.Max(r => r.At)))
		.ToList()
		.GroupBy(v => v.Kind)
		.Select(group => new HomeLane(group.Key, group.OrderByDescending(v => v.LastUsed).ToList()))
		.OrderByDescending(lane => lane.LastUsed)
		.ToList();
}
