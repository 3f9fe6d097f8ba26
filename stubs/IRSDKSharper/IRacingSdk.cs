/*
 * Stand-in for the IRSDKSharper package, which no registry here serves: the live link to a running
 * iRacing simulator through its shared memory. No simulator runs on these machines, so this link
 * never connects. Start and Stop do nothing, no connection or telemetry event is raised,
 * and the program's own "waiting for the sim" path runs. Every variable reads as zero, which is
 * what the sim gives for a variable it does not have.
 */
namespace IRSDKSharper
{
    public sealed class IRacingSdk
    {
        public IRacingSdk(bool throwExceptions = false, bool logEvents = false)
        {
        }

#pragma warning disable CS0067 // No simulator, so nothing ever raises these.
        public event Action? OnConnected;
        public event Action? OnDisconnected;
        public event Action? OnTelemetryData;
        public event Action<Exception>? OnException;
#pragma warning restore CS0067

        public bool IsConnected => false;

        /// <summary>Frames of the sim's 60 a second between two telemetry events.</summary>
        public int UpdateInterval { get; set; } = 1;

        public IRacingSdkData Data { get; } = new();

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }

    /// <summary>The latest telemetry frame, read by variable name.</summary>
    public sealed class IRacingSdkData
    {
        public int GetInt(string name) => 0;

        public float GetFloat(string name) => 0f;

        public double GetDouble(string name) => 0d;
    }
}

namespace IrsdkSharper.Enums
{
    /// <summary>How the sim stores a telemetry variable.</summary>
    public enum IrSdkVariableType { irChar, irBool, irInt, irBitField, irFloat, irDouble }
}
