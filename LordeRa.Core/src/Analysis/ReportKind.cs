/*
 * Four report kinds; Driver is the default zero value.
 */
namespace LordeRa.Core.Analysis;

public enum ReportKind { Driver, TestDay, TeamSession, TeamDay }
