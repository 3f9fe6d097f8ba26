/*
 * Records holding one corner's tyre or ride-height readings; tyre records also derive a spread and
 * a peak.
 */
namespace LordeRa.Core.Analysis;

/// <summary>
/// A corner's tyre temperatures across the tread and its pressures.
/// </summary>
public sealed record TyreSnapshot(
    Corner Corner,
    float OuterC,
    float MiddleC,
    float InnerC,
    float PressureKpa,
    float PeakPressureKpa)
{
    /// <summary>
    /// Positive when the outer tread runs hotter than the inner.
    /// </summary>
    public float OuterMinusInnerC => OuterC - InnerC;

    public float PeakC => MathF.Max(MiddleC, MathF.Max(OuterC, InnerC));
}

public sealed record RideHeightSnapshot(
    Corner Corner,
    float MeanMm,
    float MinMm,
    float MinAtPct);
