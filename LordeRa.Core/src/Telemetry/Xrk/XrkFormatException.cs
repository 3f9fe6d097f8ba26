namespace LordeRa.Core.Telemetry.Xrk;

/// <summary>Raised for a file that is not, or is no longer, what this parser supports.</summary>
public sealed class XrkFormatException(string message) : Exception(message);
