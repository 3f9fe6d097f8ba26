/*
 * Both enums serialize to JSON as their names, not their numbers.
 */
using System.Text.Json.Serialization;

namespace LordeRa.Core.Analysis;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MachineKind { Kart, RaceCar, FormulaCar, TouringCar, RallyCar, BuggyOffRoad, Other }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Arena { Real, Simulator }
