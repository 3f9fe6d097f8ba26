/*
 * Estimates a lap's length in metres from a GPS trace by summing flat-plane distances between
 * consecutive samples, then dividing by the fraction of the lap the trace spans; short traces,
 * traces with almost no spread in latitude, and traces covering under half a lap give null.
 */
using System;
using System.Collections.Generic;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

/// <summary>
/// How long a lap of a track is in metres, worked out from the GPS trace the
/// car actually drove: the distance between successive points is summed and
/// scaled up to a whole lap by how much of the lap the trace covers.
/// </summary>
public static class TrackGeometry
{
    /// <returns>
    /// Metres, or null when there is not enough of a trace to say: fewer than
    /// ten samples, almost no spread in latitude, or less than half a lap covered.
    /// </returns>
    public static double? LapLengthMetres(IReadOnlyList<LapSample> samples)
    {
        if (samples.Count < 10)
        {
            return null;
        }

        // Metres per degree, taken at the latitude the trace is actually
        // at rather than at the equator, so a track up north isn't
        // measured with the wrong ruler.
        double minLat = double.MaxValue, maxLat = double.MinValue;
        foreach (var s in samples)
        {
            if (s.Latitude < minLat)
            {
                minLat = s.Latitude;
            }

            if (s.Latitude > maxLat)
            {
                maxLat = s.Latitude;
            }
        }

        // 0.0001 degrees is about 11 m at the latitude constant below, so a narrower spread is
        // treated as having no usable positions.
        if (maxLat - minLat < 0.0001)
        {
            return null;
        }

        var latRad = (minLat + maxLat) / 2 * Math.PI / 180.0;
        const double metresPerDegreeLatitude = 110_574.0;
        // A degree of longitude shrinks with the cosine of latitude: at 50 degrees it is about
        // 71,556 m.
        var metresPerDegreeLongitude = 111_320.0 * Math.Cos(latRad);

        double metres = 0;
        for (var i = 1; i < samples.Count; i++)
        {
            var dLon = (samples[i].Longitude - samples[i - 1].Longitude) * metresPerDegreeLongitude;
            var dLat = (samples[i].Latitude - samples[i - 1].Latitude) * metresPerDegreeLatitude;
            metres += Math.Sqrt(dLon * dLon + dLat * dLat);
        }

        // DistancePct is treated as a lap fraction: a trace from 0.02 to 0.92 whose steps sum to
        // 4,500 m gives 4,500 / 0.9 = 5,000 m. A trace that wraps past the line gives a small or
        // negative fraction, and so null.
        var fraction = samples[samples.Count - 1].DistancePct - samples[0].DistancePct;
        return fraction < 0.5f ? null : metres / fraction;
    }
}
