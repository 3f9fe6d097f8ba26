/*
 * Groups loaded sessions into one numbered run, with an optional start time, a name and a kind.
 */
using System;
using System.Collections.Generic;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

public sealed record TrackRun(
    int Number,
    IReadOnlyList<LoadedSession> Sessions,
    DateTime? StartedAt,
    string Name,
    bool FromLordeRa,
    string? Kind = null);
