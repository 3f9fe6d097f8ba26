/*
 * Finds .ibt and .xrk files under one or more folders and routes every load or header query by
 * extension alone. A .xrk goes to XrkSessionLoader or XrkFile. Any other path goes to the static
 * IbtReader, which the shell must assign before IBT sessions can load. While IbtReader is null,
 * IBT loads complete with null and the setup and car/track reads return null. Enumeration reads
 * AppSettings on every call, duplicates are removed across folders, and Counting then drops
 * ignored names.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry.Xrk;

namespace LordeRa.Core.Telemetry;

/// <summary>The gateway between a telemetry log and the rest of the
/// code: the format is asked about in one place, so the apps do not
/// each grow their own copy.</summary>
public static class SessionFiles
{
    /// <summary>
    /// Uses the file-dialog filter syntax, where description and pattern alternate, separated by
    /// bars.
    /// </summary>
    public const string OpenFilter =
        "Telemetry (*.ibt, *.xrk)|*.ibt;*.xrk|iRacing telemetry (*.ibt)|*.ibt|MyChron (*.xrk)|*.xrk|All files (*.*)|*.*";

    /// <summary>The iRacing reader is registered by the shell, as the
    /// XRK reader is by this library: this library does not know how to
    /// read an IBT.</summary>
    public static IIbtReader? IbtReader { get; set; }

    /// <summary>
    /// A case-insensitive extension test, so "a.XRK" counts, and any other extension is treated as
    /// an IBT everywhere below.
    /// </summary>
    public static bool IsMyChron(string path) =>
        string.Equals(Path.GetExtension(path), ".xrk", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each pattern is searched separately, so results list every .ibt before any .xrk.
    /// </summary>
    static readonly string[] Patterns = ["*.ibt", "*.xrk"];

    /// <summary>Finds both formats under a folder, ignoring anything hidden,
    /// system or a junction. Certain Windows folders are junctions back to
    /// their own paths and would recurse for ever.</summary>
    public static List<FileInfo> Enumerate(string directory)
    {
        // This overload does not check that the folder exists, so a missing folder throws from
        // GetFiles.
        var folder = new DirectoryInfo(directory);
        // Read per call rather than cached: the subfolder setting is an
        // ordinary setting and editing it needs no restart.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = AppSettings.Load().IncludeSubfolders,
            MaxRecursionDepth = 6,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
        };
        // MaxRecursionDepth only matters when IncludeSubfolders is on; otherwise only the top
        // folder is read.
        return Patterns.SelectMany(p => folder.GetFiles(p, options)).ToList();
    }

    /// <summary>Finds sessions under several folders at once, in either
    /// format, dropping any reached twice: the same drive listed twice,
    /// or a folder and one of its own subfolders.</summary>
    public static List<FileInfo> Enumerate(IEnumerable<string> directories)
    {
        var found = new List<FileInfo>();
        // Paths are compared case-insensitively. With "D:\Logs" and "D:\Logs\Kart" both listed and
        // subfolders on, the files in Kart are kept once, from the first folder.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in directories)
        {
            // A blank or missing folder is skipped without error.
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) continue;
            // The folder's list is built before anything is added, so a failure inside it drops
            // that whole folder while earlier folders stay.
            try
            {
                foreach (var file in Enumerate(directory))
                    if (seen.Add(file.FullName)) found.Add(file);
            }
            catch (Exception) { }
        }
        return found;
    }

    /// <summary>The same, but dropping the files the user has asked to be
    /// ignored.</summary>
    public static List<FileInfo> Counting(IEnumerable<string> directories) =>
        Enumerate(directories).Where(file => !IgnoredSessions.IsIgnored(file.Name)).ToList();

    /// <summary>Reads a session from either format, off the calling thread.
    /// The two readers are unrelated, so the caller does not care which
    /// it has.</summary>
    /// <remarks>The gateway both loads go through. A MyChron is opened by
    /// the reader that understands that format; an IBT goes to the reader
    /// the shell registered for it.</remarks>
    public static Task<LoadedSession?> LoadAsync(string path, CancellationToken cancellationToken = default) =>
        LoadAsync(path, null, cancellationToken);

    /// <summary>As <see cref="LoadAsync(string,CancellationToken)"/>, with
    /// where the car crossed the line supplied for a MyChron that does
    /// not carry one. An IBT knows where it was recorded, so the
    /// argument has nothing to say about one.</summary>
    public static Task<LoadedSession?> LoadAsync(
        string path, TimingLine? timingLine, CancellationToken cancellationToken = default) =>
        IsMyChron(path)
            ? XrkSessionLoader.LoadSessionAsync(path, timingLine, cancellationToken)
            : IbtReader?.LoadSessionAsync(path, cancellationToken) is { } ibt
                ? ibt
                : Task.FromResult<LoadedSession?>(null);

    /// <summary>The driver's name, from whichever field the format has it
    /// in, falling back to the name the session was saved under.</summary>
    public static string DriverName(LoadedSession session)
    {
        // Both formats name the driver directly, in a field of their own.
        var named = session.Driver;
        // A non-empty Driver field wins, trimmed; null or "" falls through to the file name.
        if (named is { Length: > 0 }) return named.Trim();
        var name = Path.GetFileNameWithoutExtension(session.FileName);
        // For "Rider_x_y.xrk" the result is "Rider". With no underscore, the whole name is used.
        // For "_x.xrk" the first part is empty, so the result is "_x".
        if (session.Source == SessionSource.MyChron)
        {
            // Logger downloads name their files "Driver_date_time"; the part
            // before the first underscore is the driver's name.
            var driver = name.Split('_')[0].Trim();
            if (driver.Length > 0) return driver;
        }
        // An iRacing session without a driver field is named after its file name, minus the
        // extension.
        return name;
    }

    /// <summary>The session's setup dump, or null where the format has
    /// none: a data logger conveys no setup.</summary>
    public static string? ReadSetupYaml(string path)
    {
        if (IsMyChron(path)) return null;
        // A missing reader and a reader that throws both give null.
        try { return IbtReader?.ReadSetupYaml(path); }
        catch (Exception) { return null; }
    }

    /// <remarks>Null where there is no readable setup. A MyChron has
    /// none, and an IBT can be one that cannot be read. The parsed form is
    /// the language the analysis reasons in; the raw text still serves the
    /// file save.</remarks>
    public static SetupFile? ReadSetupFile(string path)
    {
        if (IsMyChron(path)) return null;
        // This parses the session YAML, not the setup dump that ReadSetupYaml returns. Any
        // exception from reading or parsing gives null.
        try { return SetupFile.Parse(IbtReader?.ReadSessionYaml(path)); }
        catch (Exception) { return null; }
    }

    /// <summary>The car and track from wherever this format keeps them,
    /// so a caller has one question to ask.</summary>
    public static (string? Car, string? Track) ReadCarAndTrack(string path)
    {
        // The IBT branch is outside the try, so callers see whatever the registered reader throws.
        if (!IsMyChron(path))
            return IbtReader?.ReadCarAndTrack(path) ?? (null, null);
        try
        {
            // Only the header is read, not the samples.
            var header = XrkFile.ReadHeader(path);
            return (header.Vehicle, header.Track);
        }
        catch (Exception) { return (null, null); }
    }

    /// <summary>When a file was recorded in local time, or null where the
    /// format does not say. For an iRacing log the date comes from the
    /// file name.</summary>
    public static DateTime? StartedAt(string path)
    {
        if (IsMyChron(path))
        {
            try
            {
                // The UTC instant is converted to this machine's zone; the recorded clock time is
                // used only when no UTC value exists.
                var header = XrkFile.ReadHeader(path);
                // Prefer the UTC instant in local time; otherwise the clock
                // time the file recorded.
                return header.StartedAtUtc?.ToLocalTime() ?? header.StartedAt;
            }
            catch (Exception) { return null; }
        }
        // Any non-.xrk path is dated from its name, not from its contents or filesystem
        // timestamps.
        return DateFromIRacingName(Path.GetFileName(path));
    }

    /// <summary>The date iRacing writes into its file names, as in
    /// "trackname 2026-07-17 13-31-55.ibt", or null where the name
    /// holds none or an impossible one.</summary>
    public static DateTime? DateFromIRacingName(string name)
    {
        // This takes the first match anywhere in the name. The space between the date and time
        // groups must be a single space.
        var m = Regex.Match(name, @"(\d{4})-(\d{2})-(\d{2}) (\d{2})-(\d{2})-(\d{2})");
        if (!m.Success) return null;
        // Skip(1) drops group 0, the whole match. The six captures are all digits, so int.Parse
        // cannot fail.
        var g = m.Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
        // The value has an Unspecified Kind. A match with an impossible field, such as month 13 or
        // hour 25, lands in the catch and returns null.
        try { return new DateTime(g[0], g[1], g[2], g[3], g[4], g[5]); }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
