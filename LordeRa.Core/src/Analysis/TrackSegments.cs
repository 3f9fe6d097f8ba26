/*
 * Keeps one corner division per track as a JSON file in a tracks folder under
 * LordeRaStorage.Root, named by the slug of the track's canonical name. GetOrPin runs
 * CornerDetector on a best lap and writes its corner starts when nothing is stored or when the new
 * detection refines the stored one. LoadFor reads that file, or else copies the best older
 * track-and-vehicle file under the track key. IsPinned and SegmentsFor both go through LoadFor, so
 * even a read can write a file. File errors are swallowed: failed reads look like nothing stored,
 * and failed writes are lost.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// A track's corners have one division of their own, and it isn't the trace's: it is pinned
/// to that track and every lap of it is laid over that one - so Turn 3 means the same stretch
/// on Monday and on Friday, because it's the same stretch.
///
/// The division is kept as the points round the lap where each corner starts, read off the
/// lap it was detected on, and laid over every lap of that track rather than remeasured from it.
/// </summary>
/// <remarks>
/// The key holds no lap and no reference to one. It is the track alone, so on a replay the
/// division is read straight back rather than waited for.
/// </remarks>
public static class TrackSegments
{
    /// <summary>
    /// Recomputed on each access, so a changed storage root takes effect at once; the name hides
    /// System.IO.Directory, which is why the class spells that type out in full.
    /// </summary>
    static string Directory => System.IO.Path.Combine(LordeRaStorage.Root, "tracks");

    /// <summary>One track, one vehicle.</summary>
    /// <remarks>
    /// By the canonical names of the track and the vehicle rather than the names a file might
    /// call them.
    /// </remarks>
    public static string KeyFor(string trackName, string carName) =>
        Slug(TrackAliases.CanonicalName(trackName) ?? "unknown-track") + "__" + Slug(VehicleAliases.CanonicalName(carName) ?? "unknown-car");

    /// <remarks>
    /// The key a division is stored under: the track alone, by its canonical name.
    /// </remarks>
    static string SegmentKey(string trackName) =>
        Slug(TrackAliases.CanonicalName(trackName) ?? "unknown-track");

    /// <remarks>
    /// Needs nothing but the track name, so it can be asked before a lap is read.
    /// </remarks>
    public static bool IsPinned(string trackName) => LoadFor(trackName) is not null;

    /// <remarks>
    /// The pinned division when there is one, otherwise the corners detected on the reference
    /// lap, otherwise none.
    /// </remarks>
    public static IReadOnlyList<CornerSegment> SegmentsFor(string trackName, LapTrace? referenceLap) =>
        LoadFor(trackName) is { } pinned
            ? pinned.ToSegments()
            : referenceLap is null
                ? System.Array.Empty<CornerSegment>()
                : CornerDetector.Detect(referenceLap);

    /// <summary>
    /// The stored division for the track, pinning the given lap's - by the given vehicle -
    /// when nothing is pinned yet, or when the lap's corners outnumber the stored ones and
    /// include every stored boundary.
    /// </summary>
    public static PinnedSegments? GetOrPin(string trackName, string carName, string fileName, LapTrace? bestLap)
    {
        var pinned = LoadFor(trackName);
        // With no lap there is nothing to detect, so whatever is stored, possibly null, is
        // returned.
        if (bestLap is null)
        {
            return pinned;
        }

        // Detection runs even when a division is stored, because its result decides below whether
        // the stored one is replaced.
        var detected = CornerDetector.Detect(bestLap);
        // A lap on which no corners are found never creates or overwrites a division.
        if (detected.Count == 0)
        {
            return pinned;
        }

        // Left alone unless the new detection has more corners and keeps every boundary
        // the stored one has.
        if (pinned is not null && (detected.Count <= pinned.StartPcts.Count || !Covers(detected, pinned.StartPcts)))
        {
            // For example, with stored starts 0.10, 0.35 and 0.60, six detected corners starting
            // near 0.105, 0.35 and 0.598 replace the file; six corners whose nearest start to 0.35
            // is 0.37 do not, and neither do three corners, however close.
            return pinned;
        }

        // The names are stored as passed, not canonicalised, and a null lap time becomes 0, which
        // Inherited ranks behind any real time. The starts keep CornerDetector's order, which
        // ToSegments turns into corner numbers.
        var segments = new PinnedSegments(
            trackName ?? "Unknown track",
            carName ?? "Unknown car",
            fileName,
            bestLap.LapNumber,
            (float)(bestLap.LapTimeSeconds ?? 0),
            [..detected.Select(c => c.StartPct)]);

        // Under the track rather than a vehicle's key.
        Save(SegmentKey(trackName), segments);
        // Returned even when Save failed, since Save swallows errors, so the caller can hold a
        // division that a later LoadFor does not find.
        return segments;
    }

    /// <summary>
    /// The stored division for a track, else one inherited from a division stored under
    /// that track and a vehicle (see <see cref="Inherited"/>).
    /// </summary>
    public static PinnedSegments? LoadFor(string trackName)
    {
        var key = SegmentKey(trackName);
        // Load gives null both for a missing file and for an unreadable one, so a corrupt track
        // file falls through to inheritance and is overwritten when a vehicle file exists.
        if (Load(key) is { } own)
        {
            return own;
        }

        if (Inherited(key) is not { } inherited)
        {
            return null;
        }

        // Under the track's own key from now on.
        Save(key, inherited);
        return inherited;
    }

    /// <remarks>
    /// Whether every stored boundary has a detected corner starting near it.
    /// </remarks>
    static bool Covers(IReadOnlyList<CornerSegment> detected, IReadOnlyList<float> existing) =>
        // Within a hundredth of a lap rather than exactly equal.
        existing.All(start => detected.Any(d => System.Math.Abs(d.StartPct - start) <= 0.01f));

    /// <summary>
    /// A division stored under the track and a vehicle, from before divisions were kept under
    /// the track alone - only one that has at least one corner.
    /// </summary>
    static PinnedSegments? Inherited(string trackKey)
    {
        try
        {
            // A missing folder means nothing has been saved yet.
            if (!System.IO.Directory.Exists(Directory))
            {
                return null;
            }

            // Slugs never contain an underscore, because Slug maps it to '-', so the double
            // underscore cleanly separates the track part of a KeyFor name. Each match is reread
            // through Load, and unreadable files drop out. With two eight-corner files from laps
            // of 92.1 s and 0 s, the 92.1 s one wins, because 0 sorts as float.MaxValue.
            return System.IO.Directory.EnumerateFiles(Directory, trackKey + "__*.json")
                .Select(path => Load(System.IO.Path.GetFileNameWithoutExtension(path)))
                .OfType<PinnedSegments>()
                .Where(p => p.StartPcts.Count > 0)
                // The one with the most corners, and among those the one read off the
                // fastest lap.
                .OrderByDescending(p => p.StartPcts.Count)
                .ThenBy(p => p.SourceLapSeconds > 0 ? p.SourceLapSeconds : float.MaxValue)
                .FirstOrDefault();
        }
        catch
        {
            // Any error while listing or reading is treated as no inherited division.
            return null;
        }
    }

    static PinnedSegments? Load(string key)
    {
        var path = System.IO.Path.Combine(Directory, key + ".json");
        try
        {
            return System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize<PinnedSegments>(System.IO.File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    static void Save(string key, PinnedSegments segments)
    {
        try
        {
            // Creating the folder does nothing when it already exists, so the first save on a
            // fresh install needs no setup.
            System.IO.Directory.CreateDirectory(Directory);
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(Directory, key + ".json"),
                JsonSerializer.Serialize(segments, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Ignore failures silently.
        }
    }

    /// <summary>The track and vehicle in a key's own form.</summary>
    internal static string SlugOf(string text) => Slug(text);

    /// <summary>
    /// Lower-cases, turns each character that is not a letter or digit into '-', trims dashes from
    /// both ends, then collapses pairs: "Grand Prix (Long)" becomes "grand-prix--long-", then
    /// "grand-prix--long", then "grand-prix-long".
    /// </summary>
    static string Slug(string text) =>
        new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-').Replace("--", "-");

    /// <summary>
    /// The corners of a track's division as the points round the lap where each one starts,
    /// with the lap they were read off. The last corner runs to the finish line.
    /// </summary>
    public sealed record PinnedSegments(
        [property: JsonPropertyName("TrackName")] string TrackName,
        [property: JsonPropertyName("CarName")] string CarName,
        [property: JsonPropertyName("SourceFileName")] string SourceFileName,
        [property: JsonPropertyName("SourceLapNumber")] int SourceLapNumber,
        [property: JsonPropertyName("SourceLapSeconds")] float SourceLapSeconds,
        [property: JsonPropertyName("StartPcts")] IReadOnlyList<float> StartPcts)
    {
        public IReadOnlyList<CornerSegment> ToSegments()
        {
            var segs = new List<CornerSegment>(StartPcts.Count);
            for (var i = 0; i < StartPcts.Count; i++)
            {
                var start = StartPcts[i];
                // Each corner ends where the next one starts, and the last ends at 1, the finish
                // line. Starts 0.1, 0.4 and 0.7 give corners 1 to 3 spanning 0.1 to 0.4, 0.4 to
                // 0.7 and 0.7 to 1, with midpoints 0.25, 0.55 and 0.85; an empty list gives no
                // corners.
                var end = i + 1 < StartPcts.Count ? StartPcts[i + 1] : 1f;
                segs.Add(new CornerSegment(i + 1, start, (start + end) / 2f, end));
            }

            return segs;
        }

        /// <summary>The boundary positions, invariant-culture, with a
        /// separator that won't appear inside a number.</summary>
        [JsonIgnore]
        public string Fingerprint =>
            string.Join(",", StartPcts.Select(p => p.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)));
    }
}
