namespace LordeRa.Core.Analysis;

/// <summary>
/// Speed in mid-corners - the corner in which the wheel is held nearly straight and the car is either
/// carried through or fought for. Around the track that is half the lap, which is why it matters.
/// </summary>
public sealed record CarryingSpeed(double? Link, int Laps, bool MoreSpeedWasQuicker,
    double QuickestThroughKmh, double TypicalKmh, int LapsWellBelow);
