/*
 * Holds one report block, a heading plus prose lines, whose Title is the heading passed through
 * CoachReport.Sentence.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>One block of the coaching report - a heading, and the lines of prose under it.</summary>
public sealed record CoachReportSection(string Heading, IReadOnlyList<string> Lines)
{
    public string Title => CoachReport.Sentence(Heading);
}
