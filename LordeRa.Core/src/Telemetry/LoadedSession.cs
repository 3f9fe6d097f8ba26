/*
 * Holds one opened session as an immutable record: its laps, stats, setup text and optional
 * metadata, with defaults that describe an iRacing session. Has decides whether a channel is
 * usable by combining the declared channel set with a scan of the samples for suspension readings.
 * Callers therefore ask one method instead of checking Channels and the samples separately.
 */
using LordeRa.Core.Analysis;

namespace LordeRa.Core.Telemetry;

/// <summary>
/// Source defaults to IRacing, so a session built without it gets no MyChron file-name handling in
/// DriverName.
/// </summary>
public sealed record LoadedSession(
    string FileName,
    IReadOnlyList<LapTrace> Laps,
    SessionStats Stats,
    string CarSetupYaml,
    SetupSnapshot? Setup = null,
    // Which channels this session actually carries. Null means "all",
    // which is what an IRacing session is. The question is asked rather
    // than inferred from zeros, because a genuine zero is a measurement.
    IReadOnlySet<TelemetryChannel>? Channels = null,
    SessionSource Source = SessionSource.IRacing,
    string? Driver = null,
    DateTime? StartedAt = null,
    TimingLine? TimingLine = null,
    (float Min, float Max)? WaterTempC = null,
    IReadOnlyList<LoggerChannel>? LoggerChannels = null,
    bool StartedAtFromGps = false)
{
    /// <summary>True if the session carries this channel.</summary>
    public bool Has(TelemetryChannel channel)
    {
        if (Channels is { } channels && !channels.Contains(channel))
            return false;
        if (TelemetryChannels.IsSuspension(channel))
        {
            // Each call for a suspension channel walks every sample of every lap again, because
            // nothing is cached.
            if (!HasSuspension)
                return false;
            // If suspension is measured but every splitter height is exactly 0f, this returns
            // false; a single sample at 0.05 makes it true.
            if (channel == TelemetryChannel.SplitterHeight && !HasSplitter)
                return false;
        }
        return true;
    }

    /// <summary>Whether the log carries actual suspension readings. The
    /// question is asked of the samples rather than the file.</summary>
    public bool HasSuspension =>
        Laps.Any(lap => lap.Samples.Any(s => s.Suspension.Measured));

    /// <summary>Whether any sample reports a splitter height other than
    /// zero, so a channel that no sensor filled is not taken as a
    /// measurement.</summary>
    bool HasSplitter =>
        Laps.Any(lap => lap.Samples.Any(s => s.Suspension.SplitterHeightM != 0f));
}

/// <summary>What a file is, reduced to the part that matters once it is
/// open. A MyChron with a temperature sensor names it after whatever the
/// sensor is stuck to, because something has to go in the slot, so the
/// name on the channel cannot be the whole of the information.</summary>
public sealed record LoggerChannel(string Name, bool Fitted, bool Decoded, float? Min, float? Max);
