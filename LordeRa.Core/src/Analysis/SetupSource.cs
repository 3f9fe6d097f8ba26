/*
 * Three origins for a setup value; Recorded is the default.
 */
namespace LordeRa.Core.Analysis;

public enum SetupSource { Recorded, Entered, CarriedForward }
