/*
 * Five outcome values; Fill is the default zero value.
 */
namespace LordeRa.Core.Analysis;

/// <summary>What the batch concluded about a run, in plain English.</summary>
public enum DayFillOutcome
{
    /// <summary>One confident LordeRa session — ready to file.</summary>
    Fill,

    /// <summary>Already linked, so it is left alone.</summary>
    AlreadyLinked,

    /// <summary>The racer wrote their own notes. Never overwritten.</summary>
    OwnNotes,

    /// <summary>No honest guess. The best few are offered by hand.</summary>
    Unsure,

    /// <summary>Nothing in LordeRa looks like this run.</summary>
    NoMatch
}
