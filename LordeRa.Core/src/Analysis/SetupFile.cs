/*
 * Holds the setup name and flags read from a session's YAML text and derives display strings from
 * the name. Parse pulls out DriverSetupName and the two single-digit flags with regular
 * expressions; Name, Folder and Label then split the stored path on either kind of slash.
 */
using System.Text.RegularExpressions;

namespace LordeRa.Core.Analysis;

/// <summary>
/// The setup the session was run with, and whether it had been changed at all.
///
/// DriverSetupIsModified is the difference between "fixed.sto, untouched" - a genuine
/// starting point - and anything else, so the baseline is found from the session's own
/// data rather than from someone labelling sessions by hand.
/// </summary>
public sealed record SetupFile(string Path, bool Modified, bool? PassedTech = null)
{
    /// <summary>iRacing's own reference point - nobody has opened it since it was exported.</summary>
    public bool IsFixed =>
        Path.Trim().Equals("fixed.sto", StringComparison.OrdinalIgnoreCase)
        || Path.Trim().Equals("fixed", StringComparison.OrdinalIgnoreCase);

    /// <summary>The file's own name, for display - without the folder and without .sto.</summary>
    public string Name
    {
        get
        {
            // The fixed setup gets the same name whether it is stored as "fixed" or "fixed.sto".
            if (IsFixed)
                return "Fixed setup";
            var file = Path.Split('\\', '/').Last().Trim();
            // Example: "Road\race.STO" gives "race", because the suffix match ignores case.
            return file.EndsWith(".sto", StringComparison.OrdinalIgnoreCase)
                ? file[..^4]
                : file;
        }
    }

    /// <summary>The folder the file sits in, when the path carries one.</summary>
    public string? Folder
    {
        get
        {
            var parts = Path.Split('\\', '/');
            // Example: "cars/gt3/race.sto" gives "gt3", and a bare file name has no folder.
            return parts.Length > 1 ? parts[^2].Trim() : null;
        }
    }

    /// <summary>Name, with a mark when the file has been changed since it was loaded.</summary>
public string Label => Modified ? Name + " (edited)" : Name;

    /// <summary>Reads the setup identity from a session file's YAML, or null where it says nothing.</summary>
public static SetupFile? Parse(string? sessionYaml)
    {
        if (string.IsNullOrEmpty(sessionYaml))
            return null;
        // The captured value runs to the end of its line, because . does not match a newline.
        var path = Regex.Match(sessionYaml, @"DriverSetupName:[ \t]*(.+)");
        if (!path.Success)
            return null;

        // "1", "0", or nothing - anything but "0" counts as set.
        bool? Flag(string key)
        {
            var m = Regex.Match(sessionYaml, key + @":\s*(\d)");
            // Only the first digit after the key is read; a missing key gives null, so Modified
            // falls back to false and PassedTech stays unknown.
            return m.Success ? m.Groups[1].Value != "0" : null;
        }

        // Surrounding quotes are removed, and a name that is empty after trimming means no setup
        // is known.
        var name = path.Groups[1].Value.Trim().Trim('"');
        return name.Length == 0
            ? null
            : new SetupFile(name, Flag("DriverSetupIsModified") ?? false, Flag("DriverSetupPassedTech"));
    }
}
