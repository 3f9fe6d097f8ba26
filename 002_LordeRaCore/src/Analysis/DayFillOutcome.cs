/*
 * Five outcome values; Fill is the default zero value.
 */
namespace LordeRa.Core.Analysis;

public enum DayFillOutcome { Fill, AlreadyLinked, OwnNotes, Unsure, NoMatch }
