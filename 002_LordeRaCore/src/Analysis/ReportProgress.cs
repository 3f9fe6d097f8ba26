namespace LordeRa.Core.Analysis;

/// <summary>
/// One increment of a streamed report and the phase it belongs to. The phase is
/// kept beside the text instead of being collapsed into it, so a UI that renders
/// the phases apart can still tell them apart.
/// </summary>
public readonly record struct ReportProgress(ReportPhase Phase, string TextDelta = "");
