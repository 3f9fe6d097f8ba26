/*
 * Keeps a process-wide map from file path to cached track, car and driver, loaded lazily from a
 * JSON file under the storage root and written back by Save. Every public member takes the Gate
 * lock, and every member except Forget and Save loads the map on first use. The two Put overloads
 * replace the entry and mark it dirty, and Save writes only while something is dirty. Get and
 * GetDriver report nothing when the size differs or when an entry predates CurrentCarRead for a
 * non-MyChron file, so the caller reads the file again and stores a fresh result.
 */
using System.IO;
using System.Text.Json;

namespace LordeRa.Core.Telemetry;

/// <summary>
/// Persists the track/car read from each .motec file, keyed by file path and size. Reading a
/// session's file metadata has to open fifty‑plus megabytes, so the first folder scan takes minutes,
/// and this makes every later one nearly instant. The file name already names the car
/// ("track-car-timestamp.motec"); the header is the tie‑breaker. Only results that parsed cleanly
/// are cached — a garbled "car" must not shadow the next attempt to read it properly.
/// </summary>
public static class SessionIndexCache
{
    /// <summary>
    /// Stamp written into every new entry; an entry whose CarRead is below it is rejected for
    /// non-MyChron files, so raising this value forces those files to be read again once.
    /// </summary>
    public const int CurrentCarRead = 1;

    private static readonly object Gate = new();
    /// <summary>
    /// Null until the first load and again after Forget, which makes the next call reload from
    /// disk.
    /// </summary>
    private static Dictionary<string, Entry>? _entries;
    /// <summary>
    /// Set by either Put and cleared only after a successful write, so a failed Save is tried again
    /// next time.
    /// </summary>
    private static bool _dirty;

    private static string CachePath =>
        Path.Combine(LordeRaStorage.Root, "session-index.json");

    /// <summary>The cached track and car for a file, if it is unchanged since it was read.</summary>
    public static (string Track, string Car)? Get(string filePath, long size)
    {
        lock (Gate)
        {
            LoadIfNeeded();
            // A different size is taken to mean the file changed since it was read, so the entry
            // is ignored rather than removed.
            if (!_entries!.TryGetValue(filePath, out var entry) || entry.Size != size)
            {
                return null;
            }
            if (CarMayBeWrong(filePath, entry.CarRead))
            {
                return null;
            }
            // Garbled means the text holds the Unicode replacement character left by a failed
            // decode, which makes Get return null for that entry.
            return Garbled(entry.Track) || Garbled(entry.Car) ? null : (entry.Track, entry.Car);
        }
    }

    /// <summary>
    /// The .motec is saved against the layout that was on track when recording started. The 9.8.x
    /// reader knew three header shapes, and a car swap between two cars that share a layout changes
    /// none of them — so an entry read by that reader can name the wrong car, and trusting it would
    /// hide the very correction this change exists to make. Its entries are re-read once; a
    /// MyChron³ file never is, because only it carries the config note and is where that trap lives.
    /// </summary>
    internal static bool CarMayBeWrong(string filePath, int carRead)
    {
        // For example, an entry with CarRead 0 for a non-MyChron file gives 0 < 1 and true, so it
        // is re-read, while the same entry for a MyChron file is kept.
        return carRead < CurrentCarRead && !SessionFiles.IsMyChron(filePath);
    }

    public static void Put(string filePath, long size, string track, string car)
    {
        lock (Gate)
        {
            LoadIfNeeded();
            // An entry written this way has no driver, so it is stamped old and the driver is
            // looked up again — the next time the file is listed, the name is there.
            _entries![filePath] = new Entry(size, track, car, null, 1, CurrentCarRead);
            _dirty = true;
        }
    }

    /// <summary>The cached driver for a file, if the file is unchanged and the reader asked for one.</summary>
    public static (bool Known, string? Driver) GetDriver(string filePath, long size)
    {
        lock (Gate)
        {
            LoadIfNeeded();
            // Version 2 comes only from the overload that takes a driver, so a Version 1 entry
            // returns Known false; Known true with a null driver means the lookup was done and
            // found no driver.
            return _entries!.TryGetValue(filePath, out var entry)
                && entry.Size == size && entry.Version >= 2 && !CarMayBeWrong(filePath, entry.CarRead)
                ? (true, entry.Driver) : (false, null);
        }
    }

    public static void Put(string filePath, long size, string track, string car, string? driver)
    {
        lock (Gate)
        {
            LoadIfNeeded();
            _entries![filePath] = new Entry(size, track, car, driver, 2, CurrentCarRead);
            _dirty = true;
        }
    }

    /// <summary>Drop the cache from memory — the choice that keys it has changed.</summary>
    internal static void Forget()
    {
        lock (Gate)
        {
            // Any Put not yet saved is lost, because the next call reloads the map from the file.
            _entries = null;
        }
    }

    public static void Save()
    {
        lock (Gate)
        {
            if (!_dirty || _entries is null)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                // Any failure is swallowed and _dirty stays set.
                File.WriteAllText(CachePath, JsonSerializer.Serialize(_entries));
                _dirty = false;
            }
            catch
            {
            }
        }
    }

    private static bool Garbled(string? text) => text?.Contains('�') == true;

    private static void LoadIfNeeded()
    {
        if (_entries is not null)
        {
            return;
        }
        try
        {
            // A missing file, a JSON null or an unreadable file all give an empty map, which the
            // next successful Save overwrites.
            _entries = File.Exists(CachePath)
                ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(CachePath)) ?? new()
                : new();
        }
        catch
        {
            _entries = new();
        }
    }

    /// <summary>
    /// Fields missing from older JSON take these defaults when read, so such entries count as
    /// Version 1 with CarRead 0.
    /// </summary>
    public sealed record Entry(long Size, string Track, string Car, string? Driver = null, int Version = 1, int CarRead = 0);
}
