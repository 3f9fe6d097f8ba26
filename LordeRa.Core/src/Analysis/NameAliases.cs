/*
 * Keeps a case-insensitive book of links from an old name to the name it now answers as, read
 * lazily from a JSON file in LordeRa storage and written back in full after every rename.
 * CanonicalName follows the links from a name for up to eight hops, and Same compares two names
 * after that walk. Rename adds or drops a link and first cuts any entry that would point back at
 * the name being renamed, so the book cannot form a loop. Every public call takes the same lock,
 * and the file is read only once until Forget clears the book, or on every call while it can't
 * be read, and is written only once it has been read.
 */
using System.IO;
using System.Text.Json;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Where a saved tune came from - so that renaming the tune, or the car under it, later does not cut the tune
/// off from the laps it belongs to. Nothing here is matched by name any more: the session names the tune,
/// keeps the name of the car the moment the lap was made, and links itself to the tune by id. This is only
/// for the older sessions that did none of that, and for a name someone changes later.
///
/// A chain, because a name is renamed more than once: the tune was "Culvert"; then Culvert became "Culvert AMH",
/// becoming "C400 AMH". The laps are answering, through the session that still carries the sessions from before
/// today, by the name they were made under, which was "Culvert"; naming the book C400 AMH out of the old name alone
/// has what links A to B and B to C but nothing that links A to C. Each step is kept, and reading has to follow
/// the chain rather than take one link and stop.
/// </summary>
internal sealed class NameAliases
{
    private readonly string _fileName;
    /// <summary>
    /// Null until the first call loads it; after loading, keys always compare ignoring case.
    /// </summary>
    private Dictionary<string, string>? _aliases;
    // True while the file could not be read, so the book in memory is not the whole book.
    private bool _unread;
    // A chain that turned into a loop would otherwise never end; no real chain is this deep.
    private const int MostHops = 8;

    public NameAliases(string fileName) => _fileName = fileName;

    private string BookPath => LordeRaStorage.File(_fileName);
    private readonly object _gate = new();

    /// <summary>
    /// The name a thing stands for TODAY, no matter which name it carries on the laps already recorded.
    /// A name with no entry in the book is what it is.
    /// </summary>
    public string? CanonicalName(string? name)
    {
        // Null, empty or whitespace input comes back as it was, untrimmed; any other name is
        // trimmed before lookup.
        if (string.IsNullOrWhiteSpace(name)) return name;
        var seen = name.Trim();
        lock (_gate)
        {
            LoadIfNeeded();
            if (_aliases!.Count == 0) return seen;              // the book is what the common case has: nothing kept
            // The visited set stops a loop. With A→B and B→A, a walk from A adds B, then fails to
            // add A again and ends at B.
            var link = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { seen };
            for (var hop = 0; hop < MostHops; hop++)
            {
                if (!_aliases.TryGetValue(seen, out var next) || !link.Add(next)) break;
                seen = next;
            }
            return seen;
        }
    }

    /// <summary>Whether two names, whether one or both came through the session id, are the same car or tune.</summary>
    public bool Same(string? a, string? b)
        => string.Equals(CanonicalName(a)?.Trim(), CanonicalName(b)?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Called when something is renamed: from now the old name answers as nowCalled.</summary>
    public void Rename(string oldName, string nowCalled)
    {
        // A blank old name leaves the book unchanged and writes nothing.
        if (string.IsNullOrWhiteSpace(oldName)) return;
        var o = oldName.Trim();
        lock (_gate)
        {
            LoadIfNeeded();
            if (string.IsNullOrWhiteSpace(nowCalled)
                || string.Equals(o, nowCalled.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // Back to its own name, or asked to forget the rename - there is no link to keep.
                _aliases!.Remove(o);
                Save();
                return;
            }
            var target = nowCalled.Trim();
            // Walk the chain and cut back into it if its own past is already the name being renamed. Otherwise the book
            // would keep telling a name it no longer carries to answer as that name, and every session still on it would
            // land on the other side of the walk: two tunes per thing, each holding half of its history.
            var walk = target;
            // Example: the book holds Culvert→C400 and C400 is renamed to Culvert. The walk starts
            // at Culvert, finds C400 equal to the old name and removes Culvert's entry, so only
            // C400→Culvert remains.
            for (var hop = 0; hop < MostHops; hop++)
            {
                if (!_aliases!.TryGetValue(walk, out var next)) break;
                if (string.Equals(next, o, StringComparison.OrdinalIgnoreCase)) { _aliases!.Remove(walk); break; }
                walk = next;
            }
            // Overwrites any earlier link from the old name, whatever case it was stored in.
            _aliases![o] = target;
            Save();
        }
    }

    /// <summary>The whole book, as a copy.</summary>
    public IReadOnlyDictionary<string, string> All()
    {
        lock (_gate)
        {
            LoadIfNeeded();
            // The copy keeps the case-insensitive comparer, so callers can look names up the same
            // way while the book itself stays unchanged.
            return new Dictionary<string, string>(_aliases!, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Re-read next time, for when the file was changed somewhere else.</summary>
    public void Forget() { lock (_gate) { _aliases = null; } }

    private void LoadIfNeeded()
    {
        // Only the first call after construction or Forget reads the file, or any call while it
        // could not be read.
        if (_aliases != null && !_unread) return;
        try
        {
            // A JSON null gives an empty book; the parsed dictionary is copied because the
            // serializer's default comparer is case-sensitive.
            _aliases = File.Exists(BookPath)
                ? new Dictionary<string, string>(
                    JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(BookPath))
                    ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _unread = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable file gives an empty book for now; the file is read again on the next
            // call and is not written over until it has been read.
            _aliases ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _unread = true;
        }
        catch (Exception)
        {
            // A malformed file gives an empty book, and the next Rename writes that book over the
            // file.
            _aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _unread = false;
        }
    }

    private void Save()
    {
        if (_unread) return;
        try
        {
            // Creates the storage folder before the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(BookPath)!);
            File.WriteAllText(BookPath, JsonSerializer.Serialize(_aliases, new JsonSerializerOptions { WriteIndented = true }));
        }
        // Only a convenience. The rename already happened; the worst case is the old name shows again.
        catch (Exception) { }
    }
}
