/*
 * Describes one track-map marker: a position in latitude and longitude, a fill brush, a radius and
 * a hollow flag that defaults to false.
 */
namespace LordeRa.LiveTelemetry.Charting;

public sealed record TrackMarker(
    double Latitude,
    double Longitude,
    System.Windows.Media.Brush Fill,
    double Radius,
    bool Hollow = false);
