/*
 * Defines the contract for a disposable telemetry feed: Start and Stop, connection events, an
 * IsConnected flag and a TelemetrySample for each SampleReceived event.
 */
using System;
using LordeRa.Core.Telemetry;

namespace LordeRa.LiveTelemetry.Telemetry;

public interface ITelemetrySource : IDisposable
{
    event EventHandler? Connected;

    event EventHandler? Disconnected;

    event EventHandler<TelemetrySample>? SampleReceived;

    bool IsConnected { get; }

    void Start();

    void Stop();
}
