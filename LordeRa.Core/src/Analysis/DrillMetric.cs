/*
 * Four drill measures, written to JSON as names.
 */
using System.Text.Json.Serialization;

namespace LordeRa.Core.Analysis;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DrillMetric { MinSpeed, SegmentTime, BrakePoint, ThrottlePoint }
