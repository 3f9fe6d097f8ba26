namespace LordeRa.Core.Telemetry.Xrk;

// One record from the session's lap-event stream, decoded as it lies on disk.
//
// ValueMs is in whatever scale the recording device was keeping, which on a
// logger whose clock was never adjusted is not absolute time. StampMs is the
// sample clock the stream's own records are counted against, and is the only
// scale safe to compare this value against.
public readonly record struct XrkLapMark(int Kind, int Lap, int ValueMs, int StampMs);
