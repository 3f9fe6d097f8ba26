/*
 * Splits a coach's plain-text report in one pass over its lines, sending each line to the
 * preamble, to the section under the latest heading, or to the drill slot. A second stage reads
 * numbered items from the first PRIORITIES section and question sentences from every QUESTIONS
 * section. Instances are built only through Parse and hold read-only results.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LordeRa.Core.Analysis;

/// <summary>A numbered priority from the report's PRIORITIES section, with any segment and time it names.</summary>
public sealed record CoachPriority(int Number, int? Segment, double? SecondsLost, string Text);

/// <summary>The coach's annotated report, pulled apart into its preamble, sections, priorities, questions and drill.</summary>
public sealed class CoachReport
{
    /// <summary>Lines that come before the first heading.</summary>
    public IReadOnlyList<string> Preamble { get; }

    /// <summary>The headed sections of the report, in order.</summary>
    public IReadOnlyList<CoachReportSection> Sections { get; }

    /// <summary>
    /// Taken from the first section whose heading starts with PRIORITIES, and empty when there is
    /// none.
    /// </summary>
    public IReadOnlyList<CoachPriority> Priorities { get; }
    public IReadOnlyList<string> Questions { get; }
    /// <summary>
    /// Holds the whole last line starting with DRILL:, with the prefix kept, or null when no such
    /// line appears.
    /// </summary>
    public string? DrillLine { get; }

    private CoachReport(IReadOnlyList<string> preamble, IReadOnlyList<CoachReportSection> sections, IReadOnlyList<CoachPriority> priorities, IReadOnlyList<string> questions, string? drillLine)
    {
        Preamble = preamble;
        Sections = sections;
        Priorities = priorities;
        Questions = questions;
        DrillLine = drillLine;
    }

    private static readonly Regex Numbered     = new(@"^(\d+)\.\s+(.*)$");
    private static readonly Regex SegmentName  = new(@"\bS(\d{1,2})\b");
    /// <summary>
    /// The lookbehind stops a match from starting inside a longer number, so "12.5s" yields 12.5
    /// rather than 2.5.
    /// </summary>
    private static readonly Regex Seconds      = new(@"(?<![\d.])(\d+\.\d+)\s?s\b");
    private static readonly Regex SentenceEnd  = new(@"(?<=[.?!])\s+");

    /// <summary>Split the coach's report into its sections. Lines before the first heading
    /// form the preamble; lines are trimmed and leading '#' marks are dropped.</summary>
    public static CoachReport Parse(string text)
    {
        var preamble = new List<string>();
        var raw = new List<(string Heading, List<string> Lines)>();
        string? drill = null;

        foreach (var line in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            // Dropping '#' and spaces lets Markdown headings such as "## SETUP" reach IsHeading as
            // plain SETUP.
            var t = line.Trim().TrimStart('#', ' ');
            if (t.Length == 0) continue;

            // This check runs before the heading test. Drill lines join no section, and a later
            // drill line replaces an earlier one.
            if (t.StartsWith("DRILL:", StringComparison.OrdinalIgnoreCase)) { drill = t; continue; }

            var inList = raw.Count > 0 && Numbered.IsMatch(t) &&
                         (raw[^1].Heading.StartsWith("PRIORITIES", StringComparison.Ordinal) ||
                          raw[^1].Heading.StartsWith("QUESTIONS", StringComparison.Ordinal));
            if (!inList && IsHeading(t)) { raw.Add((t, new List<string>())); continue; }

            (raw.Count > 0 ? raw[^1].Lines : preamble).Add(t);
        }

        var priorities = new List<CoachPriority>();
        // With no match, FirstOrDefault gives a default tuple whose Lines is null, which is why
        // the check below is needed.
        var plines = raw.FirstOrDefault(s => s.Heading.StartsWith("PRIORITIES", StringComparison.Ordinal)).Lines;
        if (plines != null)
            foreach (var l in plines)
            {
                var m = Numbered.Match(l);
                if (m is not { Success: true }) continue;

                var body = m.Groups[2].Value;
                // Only the first segment and the first time in a body count: "2. S4 braking, lost
                // 0.35s" gives Number 2, Segment 4 and SecondsLost 0.35.
                priorities.Add(new CoachPriority(
                    int.Parse(m.Groups[1].Value),
                    SegmentName.Match(body) is { Success: true } s ? int.Parse(s.Groups[1].Value) : null,
                    Seconds.Match(body)     is { Success: true } d && double.TryParse(d.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null,
                    body));
            }

        // "Good lap. Why brake early in S2?" is split after the period, and only "Why brake early
        // in S2?" passes the length and '?' filter.
        var questions = raw.Where(s => s.Heading.StartsWith("QUESTIONS", StringComparison.Ordinal))
                           .SelectMany(s => s.Lines)
                           .SelectMany(l => SentenceEnd.Split(l).Select(q => q.Trim().TrimStart('-', '*', ' ')))
                           .Where(q => q.Length > 3 && q.EndsWith('?'))
                           .ToList();

        var sections = raw.Select(s => new CoachReportSection(s.Heading, s.Lines)).ToList();

        return new CoachReport(preamble, sections, priorities, questions, drill);
    }

    /// <summary>A heading is a short line in capitals with no colon: SETUP, PRIORITIES.</summary>
    public static bool IsHeading(string line) =>
        line.Length <= 40 &&
        line.Any(char.IsLetter) &&
        line == line.ToUpperInvariant() &&
        !line.EndsWith('.') &&
        !line.Contains(':');

    /// <summary>Turn an all-caps line the coach was told to write into something sentence-cased for display.</summary>
    public static string Sentence(string caps)
    {
        var s = caps.ToLowerInvariant();
        // "BRAKE LATER" is lowered to "brake later", then its first letter is raised to give
        // "Brake later".
        return char.ToUpperInvariant(s[0]) + s[1..];
    }
}
