/*
 * Running samples are folded into per-corner tyre means, an ABS share profile and ride heights.
 * Each sample passes through SetupAccumulator.Add, which drops slow or out-of-range samples and
 * adds the rest to running sums and counts kept in fixed arrays. Build turns those totals into a
 * SetupSnapshot, or returns null when there is nothing to report. SetupSnapshot.AbsShare then
 * averages the profile over a chosen part of the lap. Nothing in the accumulator is ever reset, so
 * each instance collects one run of samples.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// What the car's setup did over the session's running samples: mean tyre temperatures and
/// pressures per corner, the share of braking samples with ABS active per lap-distance bucket
/// (-1 where there was no braking), and per-corner ride heights.
/// </summary>
public sealed record SetupSnapshot(
    IReadOnlyList<TyreSnapshot> Tyres,
    IReadOnlyList<float> AbsActiveByDistance,
    int SamplesUsed,
    IReadOnlyList<RideHeightSnapshot>? RideHeights = null)
{
    /// <summary>
    /// Each bucket covers 0.5% of the lap, so index = (int)(lapDistPct * 200).
    /// </summary>
    public const int DistanceBuckets = 200;

    public TyreSnapshot? Tyre(Corner corner) => Tyres.FirstOrDefault(t => t.Corner == corner);

    /// <summary>Mean ABS share over a lap-distance window (null when there was no braking there).</summary>
    public float? AbsShare(float fromPct, float toPct)
    {
        // With fromPct 0.25 and toPct 0.3, the window is buckets 50 to 60. A value of 1.0 gives
        // 200, which is clamped to 199.
        int from = Math.Clamp((int)(fromPct * DistanceBuckets), 0, DistanceBuckets - 1);
        // The lower bound is from, so a reversed window (toPct below fromPct) shrinks to the
        // single bucket at from.
        int to = Math.Clamp((int)(toPct * DistanceBuckets), from, DistanceBuckets - 1);
        var values = new List<float>();
        for (int i = from; i <= to; i++)
            if (AbsActiveByDistance[i] >= 0)
                values.Add(AbsActiveByDistance[i]);
        // Each bucket counts equally in the mean, however many braking samples it holds, so 1.0
        // and 0.0 average to 0.5.
        return values.Count == 0 ? null : values.Average();
    }
}

/// <summary>
/// Folds a session's running samples into tyre means per corner (right-side tyres are stored
/// with inner and outer swapped), an ABS share profile along the lap's distance, and per-corner
/// ride heights over the lap: mean and minimum with the lap position the minimum was found at.
/// </summary>
public sealed class SetupAccumulator
{
    private const float MinRunningSpeedMs = 15f;
    private const float BrakingThreshold = 0.2f;
    private int _samplesUsed;
    /// <summary>
    /// Index 0 to 3 means left front, right front, left rear, right rear, the same order as the
    /// corner arrays in Build.
    /// </summary>
    private readonly double[] _outer = new double[4], _middle = new double[4], _inner = new double[4], _pressure = new double[4];
    private readonly float[] _peakPressure = new float[4];
    private readonly int[] _counts = new int[4];
    private readonly int[] _brakingSamples = new int[SetupSnapshot.DistanceBuckets];
    private readonly int[] _absSamples = new int[SetupSnapshot.DistanceBuckets];
    private readonly double[] _rideSum = new double[4];
    /// <summary>
    /// Starting at float.MaxValue lets the first valid reading become the minimum.
    /// </summary>
    private readonly float[] _rideMin = [float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue];
    private readonly float[] _rideMinAt = new float[4];
    private readonly int[] _rideCounts = new int[4];

    public void Add(
        float speedMs, float lapDistPct, float brake, bool absActive,
        (float outer, float middle, float inner) leftFront,
        (float outer, float middle, float inner) rightFront,
        (float outer, float middle, float inner) leftRear,
        (float outer, float middle, float inner) rightRear,
        float lfPressure, float rfPressure, float lrPressure, float rrPressure,
        (float lf, float rf, float lr, float rr) rideHeightsMetres = default)
    {
        // Rejected samples touch no total, including _samplesUsed.
        if (speedMs < MinRunningSpeedMs || lapDistPct < 0 || lapDistPct > 1)
            return;

        _samplesUsed++;
        AddTyre(0, leftFront.outer, leftFront.middle, leftFront.inner, lfPressure);
        // For the right-side tyres, the inner reading goes into the outer slot and the outer
        // reading into the inner slot.
        AddTyre(1, rightFront.inner, rightFront.middle, rightFront.outer, rfPressure);
        AddTyre(2, leftRear.outer, leftRear.middle, leftRear.inner, lrPressure);
        AddTyre(3, rightRear.inner, rightRear.middle, rightRear.outer, rrPressure);

        AddRideHeight(0, rideHeightsMetres.lf, lapDistPct);
        AddRideHeight(1, rideHeightsMetres.rf, lapDistPct);
        AddRideHeight(2, rideHeightsMetres.lr, lapDistPct);
        AddRideHeight(3, rideHeightsMetres.rr, lapDistPct);

        if (brake > BrakingThreshold)
        {
            // lapDistPct of exactly 1.0 would give 200, so it is clamped into the last bucket.
            int bucket = Math.Clamp((int)(lapDistPct * SetupSnapshot.DistanceBuckets), 0, SetupSnapshot.DistanceBuckets - 1);
            _brakingSamples[bucket]++;
            if (absActive)
                _absSamples[bucket]++;
        }
    }

    private void AddRideHeight(int index, float metres, float lapDistPct)
    {
        // Zero or negative heights are skipped. This includes the default all-zero tuple, so a
        // corner with no ride height data gets no RideHeightSnapshot.
        if (metres <= 0)
            return;
        float mm = metres * 1000;
        _rideSum[index] += mm;
        _rideCounts[index]++;
        // The comparison is strict, so on equal minima the earliest lap position is kept.
        if (mm < _rideMin[index])
        {
            _rideMin[index] = mm;
            _rideMinAt[index] = lapDistPct;
        }
    }

    private void AddTyre(int index, float outer, float middle, float inner, float pressure)
    {
        // A tyre is skipped only when all three temperatures are non-positive, and its pressure is
        // then left out too.
        if (outer <= 0 && middle <= 0 && inner <= 0)
            return;
        _outer[index] += outer;
        _middle[index] += middle;
        _inner[index] += inner;
        _pressure[index] += pressure;
        _peakPressure[index] = Math.Max(_peakPressure[index], pressure);
        _counts[index]++;
    }

    public SetupSnapshot? Build()
    {
        // When no corner has tyre data, null is returned even if ride heights were collected.
        if (_samplesUsed == 0 || _counts.All(c => c == 0))
            return null;

        var corners = new[] { Corner.LeftFront, Corner.RightFront, Corner.LeftRear, Corner.RightRear };
        var tyres = new List<TyreSnapshot>();
        for (int i = 0; i < 4; i++)
            if (_counts[i] > 0)
                tyres.Add(new TyreSnapshot(corners[i], (float)(_outer[i] / _counts[i]), (float)(_middle[i] / _counts[i]), (float)(_inner[i] / _counts[i]), (float)(_pressure[i] / _counts[i]), _peakPressure[i]));

        var abs = new float[SetupSnapshot.DistanceBuckets];
        for (int i = 0; i < abs.Length; i++)
            abs[i] = _brakingSamples[i] == 0 ? -1 : (float)_absSamples[i] / _brakingSamples[i];

        var rideCorners = new[] { Corner.LeftFront, Corner.RightFront, Corner.LeftRear, Corner.RightRear };
        var rides = new List<RideHeightSnapshot>();
        for (int i = 0; i < 4; i++)
            if (_rideCounts[i] > 0)
                rides.Add(new RideHeightSnapshot(rideCorners[i], (float)(_rideSum[i] / _rideCounts[i]), _rideMin[i], _rideMinAt[i]));

        return new SetupSnapshot(tyres, abs, _samplesUsed, rides);
    }
}
