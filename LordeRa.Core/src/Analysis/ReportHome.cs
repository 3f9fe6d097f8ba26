/*
 * Holds records for previously analysed vehicles, where each HomeLane groups the HomeVehicle
 * entries of one class and derives its session total and latest use from them.
 */
namespace LordeRa.Core.Analysis;

/// <summary>
/// A vehicle the driver has analysed before, with its class, whether that class was a
/// guess, how many sessions it has and when it was last used.
/// </summary>
/// <param name="Name">The name as it was written down.</param>
public sealed record HomeVehicle(string Name, VehicleKind Kind, bool KindIsGuess,
                                 int Sessions, DateTime LastUsed);

/// <summary>
/// One vehicle class, with the vehicles in it.
/// </summary>
public sealed record HomeLane(VehicleKind Kind, IReadOnlyList<HomeVehicle> Vehicles)
{
    /// <summary>Sessions across all the vehicles in the lane.</summary>
    public int Sessions => Vehicles.Sum(v => v.Sessions);

    /// <summary>
    /// This is the latest use among the lane's vehicles. Max throws on an empty list, so a lane
    /// needs at least one vehicle.
    /// </summary>
    public DateTime LastUsed => Vehicles.Max(v => v.LastUsed);
}
