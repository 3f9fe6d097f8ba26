/*
 * Pairs one logged session and its event with a display label and a confidence flag.
 */
namespace LordeRa.Core.Analysis;

/// <summary>One LordeRa session (and its event) that plausibly belongs to a run.</summary>
public sealed record LordeRaCandidate(RsSession Session, RsEvent? Event, string Title,
    string Label, bool Likely)
{
    public override string ToString() => Label;
}
