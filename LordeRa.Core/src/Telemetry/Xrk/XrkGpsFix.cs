namespace LordeRa.Core.Telemetry.Xrk;

// One raw fix from the GPS block. Units are those on disk; nothing is scaled or
// projected at this layer.
public readonly record struct XrkGpsFix(
    int StampMs,
    int TimeOfWeekMs,
    int X, int Y, int Z,
    int Vx, int Vy, int Vz);
