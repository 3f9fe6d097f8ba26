/*
 * Static front over a single NameAliases book stored as "aliases.json". Every member forwards to
 * it, so renames, lookups and comparisons of vehicle names all share one set of corrections.
 */
namespace LordeRa.Core.Analysis;

/// <summary>
/// One real machine wearing several names. The user's corrections are kept so past outings
/// and the "last time" values resolve to one machine.
/// </summary>
public static class VehicleAliases
{
    /// <summary>
    /// Every caller in the program goes through this one instance.
    /// </summary>
    static readonly NameAliases Book = new("aliases.json");

    /// <summary>The one name a machine answers to — as corrected, or as driven.</summary>
    public static string CanonicalName(string? vehicleName) => Book.CanonicalName(vehicleName);

    /// <summary>True when the two names refer to the same vehicle, after canonicalising.</summary>
    public static bool SameVehicle(string? a, string? b) => Book.Same(a, b);

    /// <summary>Remembers that <paramref name="nowCalled"/> is the same machine as before.</summary>
    public static void Rename(string? oldName, string nowCalled) => Book.Rename(oldName, nowCalled);

    /// <summary>Renamed machines.</summary>
    public static IReadOnlyDictionary<string, string> All() => Book.All();

    /// <summary>Forgets the remembered aliases.</summary>
    internal static void Forget() => Book.Forget();
}
