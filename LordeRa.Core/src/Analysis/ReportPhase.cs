/*
 * Three phases, declared as Sending, Thinking, then Writing.
 */
namespace LordeRa.Core.Analysis;

public enum ReportPhase { Sending, Thinking, Writing }
