/*
 * Splits a flat sample stream into lap objects under one lock. AddSample detects the line wrap,
 * completes the previous lap using the clock of its last appended sample, and opens a new lap.
 * After each wrap, a hold-back window repairs a lap clock that has not yet reset. A lap containing
 * a teleport is discarded, and a completed lap keeps a time only if it began at the line. Timed
 * laps compete for best lap, and the list is trimmed oldest-first. Events are raised while the
 * lock is held, so handlers run inside AddSample.
 */
using LordeRa.Core.Telemetry;

namespace LordeRa.LiveTelemetry.Telemetry;

/// <summary>
/// Accumulates streaming telemetry samples into per-lap LapTrace objects and
/// retains the last N completed laps (default 5) alongside the current in-progress
/// lap and the session's best lap. Lap boundaries are detected via LapDistPct
/// wrap-around: when a sample's LapDistPct drops below 0.1 after the previous
/// sample was above 0.9, the current lap is finalised and a new one begins.
///
/// Raises LapCompleted after each finalisation and BestLapChanged whenever the
/// session-best lap is replaced. Consumers snapshot via
/// CompletedLapsSnapshot / BestLapSnapshot / CurrentLapSnapshot.
/// Thread-safe — events may be raised on whichever thread feeds AddSample.
/// </summary>
public sealed class LapBuffer
{
    private const float WrapHighThreshold = 0.9f;
    private const float WrapLowThreshold = 0.1f;

    // Right after a lap boundary the lap clock can still carry a stale value for a
    // few samples. Samples with lap clock >= this are held back until a valid clock
    // arrives, then emitted with their clocks interpolated from zero up to that value.
    private const float StaleLapClockThresholdSeconds = 5f;

    /// <summary>
    /// Upper bound on samples held back after a wrap; the pending list never grows past this many.
    /// </summary>
    private const int MaxStaleClockSkips = 300;

    private const float TeleportJumpThreshold = 0.05f;

    private readonly int _maxLaps;
    private readonly List<LapTrace> _completedLaps = [];
    private readonly object _gate = new();
    private readonly List<TelemetrySample> _staleClockPending = [];

    /// <summary>
    /// Stays -1 until the first accepted sample, so it never sits above the high threshold before
    /// then.
    /// </summary>
    private float _lastDistPct = -1f;
    /// <summary>
    /// Clock of the last appended sample; a wrap uses it as the finished lap's time, so a last
    /// sample at 92.4 s makes a 92.4 s lap.
    /// </summary>
    private float _previousElapsedSeconds;
    private LapTrace _currentLap;
    private LapTrace? _bestLap;
    private bool _seenFirstSample;
    private bool _collectingStaleClock;

    /// <summary>
    /// True once the current lap contains a forward LapDistPct jump too large to be
    /// driving (a teleport). Such a lap's time would not be real track time, so the
    /// lap is not kept.
    /// </summary>
    private bool _currentLapTainted;

    /// <summary>
    /// True while the current lap has begun exactly at the finish line (LapDistPct
    /// opened below the low threshold on its first sample) — the only origin from
    /// which the lap clock counts real lap time. Mid-lap captures (app started in
    /// the middle of a lap) have a non-zero clock base and never produce a lap time.
    /// </summary>
    private bool _currentLapStartedAtLine;

    public LapBuffer(int maxLaps = 5)
    {
        if (maxLaps < 1) throw new ArgumentOutOfRangeException(nameof(maxLaps), "Must keep at least one lap.");
        _maxLaps = maxLaps;
        // Placeholder lap 0; the first accepted sample replaces it with a lap carrying its own lap
        // number.
        _currentLap = new LapTrace(lapNumber: 0);
    }

    public event EventHandler<LapTrace>? LapCompleted;
    public event EventHandler<LapTrace>? BestLapChanged;

    public IReadOnlyList<LapTrace> CompletedLapsSnapshot()
    {
        // ToArray copies under the lock, so callers can enumerate while AddSample keeps appending
        // and trimming.
        lock (_gate) return _completedLaps.ToArray();
    }

    public LapTrace? BestLapSnapshot()
    {
        // Returns the stored LapTrace object itself, not a copy.
        lock (_gate) return _bestLap;
    }

    /// <summary>Snapshot of the lap currently in progress (not yet completed).</summary>
    public (int LapNumber, IReadOnlyList<LapSample> Samples) CurrentLapSnapshot()
    {
        lock (_gate) return (_currentLap.LapNumber, _currentLap.Samples.ToArray());
    }

    public void AddSample(in TelemetrySample sample)
    {
        // iRacing's LapDistPct is -1 outside a live timing window — the car hasn't
        // crossed the start/finish line yet, or the session has no timing. Drop these
        // samples entirely; the next one with a real LapDistPct will emit normally.
        if (sample.LapDistPct < 0f) return;

        lock (_gate)
        {
            // The first accepted sample is never tested for a wrap or a teleport, and it does not
            // start the hold-back.
            if (!_seenFirstSample)
            {
                _currentLap = new LapTrace(sample.Lap);
                _seenFirstSample = true;
                _currentLapStartedAtLine = sample.LapDistPct < WrapLowThreshold;
            }
            else if (_lastDistPct > WrapHighThreshold && sample.LapDistPct < WrapLowThreshold)
            {
                CompleteCurrentLap(_previousElapsedSeconds);
                _currentLap = new LapTrace(sample.Lap);
                // The taint flag and pending samples belonged to the previous lap, so both are
                // reset here.
                _currentLapTainted = false;
                // This sample opens the new lap at the line.
                _currentLapStartedAtLine = true;
                _staleClockPending.Clear();
                _collectingStaleClock = true;
            }
            else if (sample.LapDistPct - _lastDistPct > TeleportJumpThreshold)
            {
                // A forward jump of more than 5% of the track between two samples
                // is not driving - it is a teleport. The first sample of a new lap,
                // which opens near 0 after the line wrap, is handled above.
                _currentLapTainted = true;
            }

            if (_collectingStaleClock)
            {
                // Right after a wrap, a clock of 5 s or more is taken as the previous lap's value
                // still showing, such as 92.3 just past the line.
                if (sample.LapCurrentLapTime >= StaleLapClockThresholdSeconds)
                {
                    if (_staleClockPending.Count < MaxStaleClockSkips)
                    {
                        _staleClockPending.Add(sample);
                        // _lastDistPct still advances, so a later wrap is detected while samples
                        // are held.
                        _lastDistPct = sample.LapDistPct;
                        return;
                    }
                    // The wait gave up: the held samples are dropped.
                    _collectingStaleClock = false;
                    _staleClockPending.Clear();
                }
                // This point is reached either by a clock under 5 s or by the give-up path. On the
                // give-up path the list is already empty, so only this sample goes in, with its
                // own clock.
                _collectingStaleClock = false;
                FlushStaleClockSamples(elapsedAtReset: sample.LapCurrentLapTime);
            }

            AppendSample(in sample, sample.LapCurrentLapTime);
            _lastDistPct = sample.LapDistPct;
        }
    }

    private void AppendSample(in TelemetrySample sample, float elapsedSeconds)
    {
        _currentLap.Samples.Add(new LapSample(
            DistancePct: sample.LapDistPct,
            Throttle: sample.Throttle,
            Brake: sample.Brake,
            Clutch: sample.Clutch,
            Speed: sample.Speed,
            Rpm: sample.Rpm,
            Gear: sample.Gear,
            SteeringWheelAngle: sample.SteeringWheelAngle,
            LatAccel: sample.LatAccel,
            LongAccel: sample.LongAccel,
            YawRate: sample.YawRate,
            VelocityX: sample.VelocityX,
            VelocityY: sample.VelocityY,
            FrontTyreTempC: sample.FrontTyreTempC,
            RearTyreTempC: sample.RearTyreTempC,
            FrontTyrePressureKpa: sample.FrontTyrePressureKpa,
            RearTyrePressureKpa: sample.RearTyrePressureKpa,
            FuelLevelL: sample.FuelLevelL,
            ElapsedSeconds: elapsedSeconds,
            Latitude: sample.Latitude,
            Longitude: sample.Longitude,
            Suspension: sample.Suspension));

        _previousElapsedSeconds = elapsedSeconds;
    }

    private void FlushStaleClockSamples(float elapsedAtReset)
    {
        // Positions are live; the clock is interpolated from zero up to the first
        // valid sample's clock.
        int total = _staleClockPending.Count;
        for (int i = 0; i < total; i++)
        {
            var pending = _staleClockPending[i];
            // With 3 held samples and a first valid clock of 0.06 s, the held samples get 0, 0.02
            // and 0.04, and the valid sample then keeps 0.06. i/total stays below 1, so no held
            // sample reaches that clock.
            AppendSample(in pending, elapsedSeconds: elapsedAtReset * i / total);
        }
        _staleClockPending.Clear();
    }

    private void CompleteCurrentLap(float lapTimeSeconds)
    {
        // An empty lap is dropped without an event. This can happen when all its samples were
        // still held back at the next wrap.
        if (_currentLap.Samples.Count == 0) return;

        // A lap that contained a teleport has no real track time; it is not kept.
        if (_currentLapTainted) return;

        _currentLap.IsComplete = true;
        // A lap joined midway is still stored and announced, but with a null time.
        _currentLap.LapTimeSeconds =
            lapTimeSeconds > 0f && _currentLapStartedAtLine ? lapTimeSeconds : null;
        _completedLaps.Add(_currentLap);
        LapCompleted?.Invoke(this, _currentLap);

        // Only timed laps can become best, and a strictly smaller time is required: a best of 92.4
        // is replaced by 92.1, but not by another 92.4.
        if (_currentLap.LapTimeSeconds is float completedTime
            && (_bestLap?.LapTimeSeconds is not float bestTime || completedTime < bestTime))
        {
            _bestLap = _currentLap;
            BestLapChanged?.Invoke(this, _currentLap);
        }

        // Trimming touches only the list; _bestLap is held separately and remains even after its
        // lap leaves the list.
        while (_completedLaps.Count > _maxLaps)
            _completedLaps.RemoveAt(0);
    }
}
