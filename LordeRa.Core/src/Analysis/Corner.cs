/*
 * Four wheel corners, fronts first, then rears.
 */
namespace LordeRa.Core.Analysis;

public enum Corner { LeftFront, RightFront, LeftRear, RightRear }
