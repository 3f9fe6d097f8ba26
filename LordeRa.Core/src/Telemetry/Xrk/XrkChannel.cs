namespace LordeRa.Core.Telemetry.Xrk;

/// <summary>One channel from the sample records, with the values it recorded converted into the
/// channel's own units where that conversion is known.</summary>
/// <remarks>
/// <para>Only a few channels can be converted: "RPM" is a two-byte raw count taken as it is, and
/// "Water Temp" and "Logger Temperature" are two-byte half-precision floats. Every other channel
/// is still listed, with <see cref="Decoded"/> false and no samples.</para>
/// </remarks>
/// <param name="Index">The channel number its <c>CHS</c> record gave it.</param>
/// <param name="Name">The channel name from its <c>CHS</c> record.</param>
/// <param name="SampleCount">How many raw samples were read for the channel. Channels are logged
/// at different rates, so this is per channel and unrelated to the number of
/// <see cref="XrkFile.Gps"/> rows.</param>
/// <param name="Fitted">True when the raw samples hold more than one distinct value.</param>
/// <param name="Decoded">True when the conversion into the channel's units is known.</param>
/// <param name="Samples">The converted samples in time order, leaving out any that did not come
/// out as a finite number; empty when <see cref="Decoded"/> is false.</param>
public sealed record XrkChannel(
    int Index,
    string Name,
    int SampleCount,
    bool Fitted,
    bool Decoded,
    IReadOnlyList<(int TimeMs, float Value)> Samples);
