namespace LordeRa.Core.Analysis;

/// <summary>A single line of the coach's report and whether it is marked as best.</summary>
public sealed record ReportLine(string Text, bool IsBest);
