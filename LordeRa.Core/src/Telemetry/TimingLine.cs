/*
 * Stores a timing line as a GPS point and a heading, and compares two lines by flat-plane distance
 * in metres and by the smaller angle between their headings.
 */
namespace LordeRa.Core.Telemetry;

/// <summary>Where the car crossed the timing line, and in which direction.</summary>
public sealed record TimingLine(double Latitude, double Longitude, double HeadingDegrees)
{
    const double MetresPerDegree = 111195.08023353292;

    /// <summary>The distance in metres to another line, on a flat
    /// approximation that holds over the size of a circuit.</summary>
    public double DistanceTo(TimingLine other)
    {
        var north = (other.Latitude - Latitude) * MetresPerDegree;
        // East–west degrees shrink toward the poles, so they are scaled by the cosine of this
        // line's own latitude.
        var east = (other.Longitude - Longitude) * MetresPerDegree * Math.Cos(Latitude * Math.PI / 180d);
        return Math.Sqrt(north * north + east * east);
    }

    /// <summary>The smaller angle in degrees between the two headings.</summary>
    public double AngleTo(TimingLine other)
    {
        var difference = Math.Abs(other.HeadingDegrees - HeadingDegrees) % 360d;
        // For headings 350 and 10, the difference is 340, which is above 180, so the result is 20.
        return difference > 180d ? 360d - difference : difference;
    }
}
