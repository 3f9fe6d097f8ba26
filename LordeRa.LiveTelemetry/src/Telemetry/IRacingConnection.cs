/*
 * Adapts the IRSDKSharper shared-memory reader to ITelemetrySource. The constructor forwards the
 * SDK's connect, disconnect and exception callbacks as events with this object as sender, and each
 * telemetry callback becomes one TelemetrySample raised as SampleReceived. Start and Stop guard
 * against repeat calls with a flag, and Dispose only stops.
 */
using IRSDKSharper;
using LordeRa.Core.Telemetry;

namespace LordeRa.LiveTelemetry.Telemetry;

/// <summary>
/// Polls iRacing's shared memory via IRSDKSharper while iRacing is running,
/// translating each telemetry update into a TelemetrySample and forwarding it to
/// consumers. Connect/disconnect events fire as iRacing comes and goes,
/// so the UI can show "Waiting for iRacing..." cleanly.
/// </summary>
public sealed class IRacingConnection : ITelemetrySource, IDisposable
{
    private readonly IRacingSdk _sdk = new(throwExceptions: false, logEvents: false);
    private bool _started;

    public IRacingConnection()
    {
        _sdk.OnConnected += () => Connected?.Invoke(this, EventArgs.Empty);
        _sdk.OnDisconnected += () => Disconnected?.Invoke(this, EventArgs.Empty);
        _sdk.OnTelemetryData += EmitSample;
        // SDK exceptions surface here and reach consumers as ConnectionError.
        _sdk.OnException += ex => ConnectionError?.Invoke(this, ex);
    }

    public event EventHandler? Connected;
    public event EventHandler? Disconnected;
    public event EventHandler<TelemetrySample>? SampleReceived;
    public event EventHandler<Exception>? ConnectionError;

    public bool IsConnected => _sdk.IsConnected;

    public void Start()
    {
        // Repeat calls do nothing, so the SDK is started at most once until Stop clears the flag.
        if (_started) return;
        _started = true;

        _sdk.UpdateInterval = 2;
        _sdk.Start();
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        _sdk.Stop();
    }

    private void EmitSample()
    {
        // Values are read by iRacing variable name at the moment of the callback. LapDistPct
        // passes through as-is, including -1 outside timing, which LapBuffer discards.
        var data = _sdk.Data;
        // Suspension is left at its default, so live samples carry zeros there, while the .ibt
        // replay fills it.
        var sample = new TelemetrySample(
            Lap: data.GetInt("Lap"),
            LapDistPct: data.GetFloat("LapDistPct"),
            Throttle: data.GetFloat("Throttle"),
            Brake: data.GetFloat("Brake"),
            Clutch: data.GetFloat("Clutch"),
            Speed: data.GetFloat("Speed"),
            Rpm: data.GetFloat("RPM"),
            Gear: data.GetInt("Gear"),
            SteeringWheelAngle: data.GetFloat("SteeringWheelAngle"),
            LatAccel: data.GetFloat("LatAccel"),
            LongAccel: data.GetFloat("LongAccel"),
            YawRate: data.GetFloat("YawRate"),
            VelocityX: data.GetFloat("VelocityX"),
            VelocityY: data.GetFloat("VelocityY"),
            FrontTyreTempC: AxleSurfaceTempAverage(data, "LF", "RF"),
            RearTyreTempC: AxleSurfaceTempAverage(data, "LR", "RR"),
            FrontTyrePressureKpa: (data.GetFloat("LFpressure") + data.GetFloat("RFpressure")) / 2f,
            RearTyrePressureKpa: (data.GetFloat("LRpressure") + data.GetFloat("RRpressure")) / 2f,
            FuelLevelL: data.GetFloat("FuelLevel"),
            LapCurrentLapTime: data.GetFloat("LapCurrentLapTime"),
            Latitude: data.GetDouble("Lat"),
            Longitude: data.GetDouble("Lon"),
            Suspension: default);
        // Handlers run synchronously inside the SDK's telemetry callback.
        SampleReceived?.Invoke(this, sample);
    }

    /// <summary>
    /// Builds channel names by concatenation, so "LF" + "tempM" gives "LFtempM", then averages both
    /// wheels' three readings: 80, 82, 84, 78, 80 and 82 give 81.
    /// </summary>
    private static float AxleSurfaceTempAverage(IRacingSdkData data, string left, string right)
    {
        float sum = data.GetFloat(left + "tempL")
                  + data.GetFloat(left + "tempM")
                  + data.GetFloat(left + "tempR")
                  + data.GetFloat(right + "tempL")
                  + data.GetFloat(right + "tempM")
                  + data.GetFloat(right + "tempR");
        return sum / 6f;
    }

    /// <summary>
    /// Only polling stops; the handlers attached to _sdk in the constructor stay attached.
    /// </summary>
    public void Dispose() => Stop();
}
