/*
 * Converts an earth-centred fix in metres to geodetic latitude and longitude, and builds an
 * east/north frame tangent to that fix. EnuBasis reuses the radian conversion that ToLatLon
 * converts to degrees. Its Basis then projects offsets from the fix into planar metres.
 */
namespace LordeRa.Core.Telemetry.Xrk;

/// <summary>
/// ECEF → a local east / north frame, from one fix.
///
/// .xrk carries a position as earth-centred coordinates in metres. Consumers
/// want latitude/longitude or planar metres, so a fix is projected to
/// latitude / longitude and then onto a frame tangent to it.
/// </summary>
internal static class Geodesy
{
    // WGS-84.
    private const double A = 6_378_137.0;
    private const double F = 1.0 / 298.257223563;
    private const double B = A * (1.0 - F);
    private const double E2 = F * (2.0 - F);
    private const double Ep2 = (A * A - B * B) / (B * B);

    /// <summary>
    /// The frame at a point: east and north as linear maps of the ECEF offset
    /// from that point. Up is not part of it.
    /// </summary>
    public static Basis EnuBasis(double x, double y, double z)
    {
        // Worked example: a fix at (A, 0, 0) on the equator gives lat = lon = 0, so the basis is
        // Ex = 0, Ey = 1, Nx = 0, Ny = 0, Nz = 1, and a +1 m y offset reads as 1 m east while a +1
        // m z offset reads as 1 m north.
        var (lat, lon) = ToLatLonRadians(x, y, z);
        var sl = System.Math.Sin(lat);
        var cl = System.Math.Cos(lat);
        var so = System.Math.Sin(lon);
        var co = System.Math.Cos(lon);
        // The east row is (-sin lon, cos lon) and the north row is (-sin lat·cos lon, -sin lat·sin
        // lon, cos lat), both unit vectors in ECEF.
        return new Basis(-so, co, -sl * co, -sl * so, cl);
    }

    /// <summary>ECEF → geodetic, Bowring 1985.</summary>
    public static (double Lat, double Lon) ToLatLon(double x, double y, double z)
    {
        var rad = ToLatLonRadians(x, y, z);
        return (rad.Lat * 180.0 / System.Math.PI, rad.Lon * 180.0 / System.Math.PI);
    }

    private static (double Lat, double Lon) ToLatLonRadians(double x, double y, double z)
    {
        var p = System.Math.Sqrt(x * x + y * y);
        // t is a first estimate of the reduced latitude; at the poles p is 0, so t becomes ±π/2
        // and Math.Atan2(0, 0) gives longitude 0.
        var t = System.Math.Atan2(z * A, p * B);
        var st = System.Math.Sin(t);
        var ct = System.Math.Cos(t);
        // One closed-form correction from t, using both eccentricities, yields geodetic latitude
        // without iterating.
        var lat = System.Math.Atan2(z + Ep2 * B * st * st * st, p - E2 * A * ct * ct * ct);
        var lon = System.Math.Atan2(y, x);
        return (lat, lon);
    }

    /// <summary>
    /// east = ex·x + ey·y; north = nx·x + ny·y + nz·z.
    /// </summary>
    public readonly record struct Basis(double Ex, double Ey, double Nx, double Ny, double Nz)
    {
        /// <summary>
        /// The east direction has no z component, so z does not enter; arguments must be offsets
        /// from the basis point, not absolute ECEF.
        /// </summary>
        public double East(double x, double y, double z) => Ex * x + Ey * y;
        public double North(double x, double y, double z) => Nx * x + Ny * y + Nz * z;
    }
}
