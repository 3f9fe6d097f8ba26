namespace LordeRa.Core.Analysis;

/// <summary>
/// One increment of a streamed report and the phase it belongs to. The phase is
/// kept beside the text instead of being collapsed into it, so a UI that renders
/// the phases apart can still tell them apart.
/// </summary>
public readonly record struct ReportProgress(ReportPhase Phase, string TextDelta = "")
{
    /// <summary>The phase in words for an update that carries no text; null for a piece of text.</summary>
    public string? Status => TextDelta.Length > 0 ? null : Phase switch
    {
        ReportPhase.Sending => "Sending to the coach",
        ReportPhase.Thinking => "The coach is thinking",
        _ => "Writing",
    };
}
