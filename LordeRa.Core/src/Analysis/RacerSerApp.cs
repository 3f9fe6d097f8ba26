/*
 * Track and vehicle records whose names session matching compares.
 */
namespace LordeRa.Core.Analysis;

public sealed record RsTrack(Guid SyncId, string TrackName);
public sealed record RsVehicle(Guid SyncId, string VehicleName);
