using System;
using System.Collections.Generic;

namespace LordeRa.Core.Analysis;

/// <summary>
/// A report persisted to disk, keyed by the session that produced it.
/// The stored text is the exact debrief shown on screen — never re-derived,
/// so reopening a session shows the original report verbatim.
/// </summary>
public sealed record SavedReport(
    string SessionFile,
    DateTime GeneratedAtUtc,
    int TargetLapNumber,
    List<int> LapNumbers,
    string ReportText,
    List<ChatMessage>? Conversation = null,
    List<ChatMessage>? Interview = null,
    // The recordings the report is about. Empty for a report saved as a
    // single driver report, which is about exactly one recording -- it is
    // named in SessionFile. A pit-lane day report is about several, and
    // names itself team-day-*.
    List<string>? Sessions = null);
