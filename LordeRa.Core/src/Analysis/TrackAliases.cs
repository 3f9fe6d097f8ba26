/*
 * Static front over one shared NameAliases instance backed by track-aliases.json; each member
 * forwards straight to it, so every caller in the process sees the same aliases and renames.
 */
namespace LordeRa.Core.Analysis;

/// <summary>
/// The names a circuit has gone by, folded onto one stored name for it, so that a
/// file name and the game's circuit name for the same place are treated as the same
/// track. Kept in track-aliases.json.
/// </summary>
public static class TrackAliases
{
    /// <summary>
    /// Created once per process and shared by every member below.
    /// </summary>
    static readonly NameAliases Book = new("track-aliases.json");

    public static string? CanonicalName(string trackName) => Book.CanonicalName(trackName);
    public static bool SameTrack(string? a, string? b) => Book.Same(a, b);
    public static void Rename(string oldName, string nowCalled) => Book.Rename(oldName, nowCalled);
    public static System.Collections.Generic.IReadOnlyDictionary<string, string> All() => Book.All();
    internal static void Forget() => Book.Forget();
}
