/*
 * Keeps per-vehicle driver notes in a markdown file under LordeRaStorage.Root, with kart kinds
 * in one file and every other kind in another. Append creates the file with Header on first use
 * and adds one dated bullet per new note. EnsureExists writes a header-only file, and Load hands
 * back only the bullet lines. Each method swallows every exception, so a storage failure reads as
 * no notes or a silently skipped write.
 */
using System.IO;

namespace LordeRa.Core.Analysis;

/// <summary>
/// Standing notes the driver has told the coach (injuries, equipment, goals), kept as a markdown
/// file LordeRa maintains so the driver can read and edit what it says.
/// One file per vehicle kind: a driver setting out on kart gets different notes than behind a
/// steering wheel.
/// </summary>
public static class DriverProfile
{
    private const string Header = """
        # Driver profile

        Standing notes the LordeRa coach reads before every report and chat.
        One note per line. Edit or delete freely - this file is yours.

        """;

    public static string FilePathFor(VehicleKind kind) =>
        Path.Combine(LordeRaStorage.Root, kind.IsKart ? "kart-profile.md" : "driver-profile.md");

    /// <summary>The note lines for this kind, or null when there are none.</summary>
    public static string? Load(VehicleKind kind)
    {
        try
        {
            var path = FilePathFor(kind);
            if (!File.Exists(path)) return null;
            // Only lines that start with '-' after leading spaces count. The header and any prose
            // the driver types are ignored, while the date prefix that Append writes stays part of
            // the note.
            var notes = File.ReadAllLines(path).Where(line => line.TrimStart().StartsWith('-')).ToList();
            return notes.Count == 0 ? null : string.Join(Environment.NewLine, notes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Remember a note. A note already on file (same wording, different case) is not asked twice.</summary>
    public static void Append(string note, VehicleKind kind)
    {
        try
        {
            var path = FilePathFor(kind);
            note = note.Trim();
            if (note.Length == 0) return;
            var existing = File.Exists(path) ? File.ReadAllText(path) : null;
            // The check compares against each bullet's note text, date prefix removed, so only a
            // note with the same wording as one already there is skipped.
            if (existing?.Split('\n').Any(line => NoteText(line).Equals(note, StringComparison.OrdinalIgnoreCase)) == true) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (existing is null) File.WriteAllText(path, Header);
            File.AppendAllText(path, $"- [{DateTime.Now:d MMM yyyy}] {note}{Environment.NewLine}");
        }
        catch
        {
            // A notebook that cannot be written must not cost the driver the report they opened
            // the app for.
        }
    }

    private static string NoteText(string line)
    {
        var text = line.Trim();
        if (!text.StartsWith('-')) return "";
        text = text[1..].TrimStart();
        if (text.StartsWith('['))
        {
            var end = text.IndexOf(']');
            if (end >= 0) text = text[(end + 1)..];
        }
        return text.Trim();
    }

    /// <summary>So there is a file to open and edit even before a driver has told the coach anything.</summary>
    public static void EnsureExists(VehicleKind kind)
    {
        try
        {
            var path = FilePathFor(kind);
            if (File.Exists(path)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, Header);
        }
        catch
        {
        }
    }
}
