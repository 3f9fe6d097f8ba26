/*
 * Generates a synthetic stream of telemetry samples, about 60 per second, on a background thread,
 * so the app can run without a live feed. Start creates the worker thread. The worker raises
 * Connected, then loops until Stop clears the running flag: it computes the fraction of the lap
 * covered from a stopwatch, builds a sample and raises SampleReceived. When the loop ends it
 * raises Disconnected. Throttle and brake come from three brake zones whose positions are
 * re-jittered each lap. Speed, gear, accelerations, tyre temperatures and a loop-shaped GPS trace
 * are derived from throttle, brake and distance. All events fire on the worker thread.
 */
using System.Diagnostics;
using LordeRa.Core.Telemetry;




namespace LordeRa.LiveTelemetry.Telemetry;





public sealed class SimulatedTelemetrySource : ITelemetrySource
{
    private const double SampleHz = 60.0;
    private const double BaseLapSeconds = 8.0;     
    private const double LapSecondsJitter = 1.5;   

    private readonly Random _random = new();
    /// <summary>
    /// Per-lap offsets added to each zone's Start. Each index matches the same index in BrakeZones.
    /// </summary>
    private readonly double[] _brakeZoneJitter = new double[BrakeZones.Length];

    
    
    
    /// <summary>
    /// Fractions of lap distance. Start is the centre of braking and Length its full width, so
    /// (0.22, 0.05) brakes from 0.195 to 0.245 before jitter.
    /// </summary>
    private static readonly (double Start, double Length)[] BrakeZones =
    [
        (0.22, 0.05),
        (0.52, 0.06),
        (0.83, 0.04),
    ];

    private Thread? _thread;
    /// <summary>
    /// Volatile so the worker sees the write from Stop on its next loop check.
    /// </summary>
    private volatile bool _running;

    
    public event EventHandler? Connected;

    
    public event EventHandler? Disconnected;

    
    public event EventHandler<TelemetrySample>? SampleReceived;

    
    public bool IsConnected { get; private set; }

    
    public void Start()
    {
        if (_running)
        {
            return;
        }

        // A worker left by Stop is waited for, so it cannot see the flag set again and run on
        // beside the new one.
        _thread?.Join();
        _running = true;
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "SimulatedTelemetry",
        };
        _thread.Start();
    }

    
    /// <summary>
    /// Only clears the flag and does not wait for the worker. The worker finishes its current sleep
    /// before raising Disconnected.
    /// </summary>
    public void Stop() => _running = false;

    public void Dispose() => Stop();

    private void Run()
    {
        IsConnected = true;
        Connected?.Invoke(this, EventArgs.Empty);

        int lapNumber = 1;
        double lapSeconds = BaseLapSeconds;
        RandomizeBrakeZones();

        var clock = Stopwatch.StartNew();
        var lapStartSeconds = clock.Elapsed.TotalSeconds;

        while (_running)
        {
            var elapsedInLap = clock.Elapsed.TotalSeconds - lapStartSeconds;
            var distPct = elapsedInLap / lapSeconds;

            if (distPct >= 1.0)
            {
                lapNumber++;
                lapStartSeconds = clock.Elapsed.TotalSeconds;
                elapsedInLap = 0;
                distPct = 0;
                // Laps after the first last between 7.25 and 8.75 seconds. The first lap uses
                // BaseLapSeconds.
                lapSeconds = 7.25 + (_random.NextDouble() * LapSecondsJitter); 
                RandomizeBrakeZones();
            }

            SampleReceived?.Invoke(this, BuildSample(lapNumber, distPct, (float)elapsedInLap));

            // Sleeps (int)(1000/60) = 16 ms. Sleep overhead and sample work make the real rate
            // only close to SampleHz.
            Thread.Sleep((int)(1000.0 / SampleHz));
        }

        IsConnected = false;
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    private void RandomizeBrakeZones()
    {
        for (var i = 0; i < _brakeZoneJitter.Length; i++)
        {
            // Shifts a zone's centre by up to ±0.01 of a lap.
            _brakeZoneJitter[i] = (_random.NextDouble() - 0.5) * 0.02; 
        }
    }

    private TelemetrySample BuildSample(int lapNumber, double distPct, float elapsedInLapSeconds)
    {
        var (throttle, brake) = ComputeThrottleBrake(distPct);

        
        // Three full sine cycles per lap drive steering, yaw, lateral velocity and tyre
        // temperatures.
        var wave = Math.Sin(distPct * Math.PI * 6.0);

        // Outside zones throttle is 1, giving 80. Inside a zone throttle is 0 and each unit of
        // brake takes 40 off 20, so brake 0.25 gives 10.
        var speed = 20f + (throttle * 60f) - (brake * 40f);
        var rpm = 3000f + (throttle * 5000f);
        // Each sixth of the lap is one gear higher: distPct 0.52 gives (int)3.12 = 3, so gear 4.
        var gear = 1 + ((int)(distPct * 6) % 6);

        // LapCurrentLapTime carries time within the current lap, and fuel falls by 2.4 per
        // lap from 50.
        return new TelemetrySample(
            Lap: lapNumber,
            LapDistPct: (float)distPct,
            Throttle: throttle,
            Brake: brake,
            Clutch: 0f,
            Speed: speed,
            Rpm: rpm,
            Gear: gear,
            SteeringWheelAngle: (float)(wave * 0.6),
            LatAccel: (float)(Math.Cos(distPct * Math.PI * 6.0) * 0.5),
            LongAccel: (throttle - brake) * 9.0f,
            YawRate: (float)(wave * 12.0),
            VelocityX: speed,
            VelocityY: (float)(wave * speed * 0.12),
            FrontTyreTempC: (float)((78 + Math.Abs(wave) * 8) + (84 + Math.Abs(wave) * 6)) / 2f,
            RearTyreTempC: (float)((160 + Math.Abs(wave) * 6) + (165 + Math.Abs(wave) * 5)) / 2f,
            FrontTyrePressureKpa: 0f,
            RearTyrePressureKpa: 0f,
            FuelLevelL: (float)(50 - (lapNumber * 2.4) - (distPct * 2.4)),
            LapCurrentLapTime: elapsedInLapSeconds,
            Latitude: FakeLatitude(distPct),
            Longitude: FakeLongitude(distPct));
    }

    
    /// <summary>
    /// Traces a closed loop around -38.5 latitude whose radius swings between 0.0028 and 0.0052
    /// degrees three times per lap.
    /// </summary>
    private static double FakeLatitude(double distPct)
    {
        var theta = distPct * Math.PI * 2;
        var wobble = 0.004 + (0.0012 * Math.Sin(theta * 3));
        return -38.5 + (wobble * Math.Sin(theta));
    }

    /// <summary>
    /// Dividing by cos(-38.5°) stretches the east-west offset, so degrees of longitude cover about
    /// the same ground distance as degrees of latitude.
    /// </summary>
    private static double FakeLongitude(double distPct)
    {
        var theta = distPct * Math.PI * 2;
        var wobble = 0.004 + (0.0012 * Math.Sin(theta * 3));
        return 145.23 + (wobble * Math.Cos(theta) / Math.Cos(-38.5 * Math.PI / 180));
    }

    
    
    /// <summary>
    /// Returns zero throttle and a half-sine brake pulse inside the first matching zone, and full
    /// throttle otherwise. For the zone centred at 0.52 with no jitter, distPct 0.52 gives
    /// sin(0.03/0.06·π) = 1, full brake.
    /// </summary>
    private (float Throttle, float Brake) ComputeThrottleBrake(double distPct)
    {
        for (var i = 0; i < BrakeZones.Length; i++)
        {
            var (start, length) = BrakeZones[i];
            var zoneStart = start + _brakeZoneJitter[i];
            var zoneEnd = zoneStart + (length / 2);
            var zoneStart2 = zoneStart - (length / 2);

            if (distPct >= zoneStart2 && distPct <= zoneEnd)
            {
                var intensity = (float)Math.Clamp(Math.Sin((distPct - zoneStart2) / length * Math.PI), 0, 1);
                return (0f, intensity);
            }
        }

        return (1f, 0f);
    }
}
