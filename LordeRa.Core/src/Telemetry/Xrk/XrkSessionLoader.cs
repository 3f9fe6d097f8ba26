/*
 * Rebuilds laps from a logger recording's GPS fixes and checks them against the logger's own lap
 * marks. GpsTrack converts every fix once into parallel per-fix arrays of time, local east/north
 * position, velocity, smoothed speed, yaw rate and accelerations, and later reads them through
 * interpolation. A Gate comes either from the positions at the logger's marks or from a configured
 * TimingLine. Crossings turns a gate into crossing times, and BuildLap samples the track between
 * two of those times. CheckAgainstLogger rejects crossings the marks contradict, and
 * DropPartialLaps keeps only laps of about the median length.
 */
namespace LordeRa.Core.Telemetry.Xrk;

/// <summary>
/// Turns a parsed <see cref="XrkFile"/> into a session.
///
/// <list type="bullet">
///   <item><see cref="GpsTrack"/> reads the GPS fixes straight off the file,
///   projects them onto a <b>local tangent plane</b> around the middle of the
///   session, and derives heading, yaw rate and accelerations from
///   consecutive fixes.</item>
///
///   <item>crossings are found by following the signed distance across the
///   timing line and interpolating between fixes, rather than watching the
///   car get within N metres of a point.</item>
/// </list>
/// </summary>
public static partial class XrkSessionLoader
{
    /// <summary>The channels the laps rebuilt from GPS carry.</summary>
    public static readonly IReadOnlySet<TelemetryChannel> Channels =
        new HashSet<TelemetryChannel>
    {
        TelemetryChannel.Speed, TelemetryChannel.Rpm,
        TelemetryChannel.LatAccel, TelemetryChannel.LongAccel, TelemetryChannel.YawRate,
    };

    /// <summary>
    /// Exact channel names that IsLoggerInternal matches, ignoring case.
    /// </summary>
    private static readonly string[] LoggerInternals =
    {
        "Master Clk", "TimePulseTick", "TimTpItow",
        "Predictive Time", "Best Run Diff", "Best Today Diff",
        "Prev Lap Diff", "Ref Lap Diff", "Roll Time", "Best Time",
        "Lap Time", "Distance Lap", "Total Odometer", "Internal Batt",
        "Internal Battery", "Luminosity", "ZeroX5", "ZeroX50", "iGPS",
    };

    /// <summary>
    /// How far along the line, either side of the gate, a fix may be and
    /// still count as a crossing.
    /// </summary>
    private const double LateralLimitMetres = 25;

    /// <summary>
    /// How far from the gate a position may be and still be taken as on the
    /// line.
    /// </summary>
    private const double GateToleranceMetres = 10;

    /// <summary>
    /// A half-width of 2 gives a window of up to five fixes, both for the moving average and for
    /// the yaw and acceleration differences; the window shrinks near either end of the data.
    /// </summary>
    private const int SmoothingHalfWidth = 2;

    /// <summary>
    /// Load runs on the thread pool, and the token is passed only to Task.Run, so it can cancel the
    /// task only before the work starts.
    /// </summary>
    public static Task<LoadedSession> LoadSessionAsync(
        string filePath,
        TimingLine? timingLine = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Load(filePath, timingLine), cancellationToken);

    /// <summary>
    /// Reads the file and rebuilds a lap between each two crossings of the timing line: the one
    /// supplied, else the one the logger's own lap marks put it at, which the crossings must then
    /// agree with. Throws <see cref="XrkFormatException"/> when the file cannot be read or no lap
    /// can be rebuilt from it.
    /// </summary>
    private static LoadedSession Load(string filePath, TimingLine? timingLine)
    {
        var file = XrkFile.Read(filePath);
        var track = new GpsTrack(file);
        var marks = file.LapMarks.Select(m => m.StampMs).ToList();
        if (timingLine is null && marks.Count == 0) throw new XrkFormatException(
            "This recording has no lap marks, so there is no timing line to time the laps against.");

        var gate = timingLine is null ? track.GateFrom(marks) : track.GateAt(timingLine);
        var crossings = track.Crossings(gate);
        if (timingLine is null) CheckAgainstLogger(crossings, marks, track, gate);

        var laps = new List<LapTrace>();
        for (var i = 1; i < crossings.Count; i++)
            if (track.BuildLap(i, crossings[i - 1], crossings[i]) is { } lap) laps.Add(lap);
        laps = DropPartialLaps(laps).Select((lap, i) => Renumber(lap, i + 1)).ToList();
        if (laps.Count == 0) throw new XrkFormatException(
            "No complete lap could be rebuilt from this recording.");

        var header = file.Header;
        return new LoadedSession(
            Path.GetFileName(filePath),
            laps,
            new SessionStats(header.Vehicle, header.Track, null, null, laps.Count,
                laps.Min(l => l.LapTimeSeconds), null, null),
            CarSetupYaml: null,
            Channels: Channels,
            Source: SessionSource.MyChron,
            Driver: header.Racer,
            StartedAt: header.StartedAtUtc?.ToLocalTime() ?? header.StartedAt,
            TimingLine: track.LineOf(gate),
            WaterTempC: WaterRange(file),
            LoggerChannels: file.AllChannels
                .Where(c => !IsLoggerInternal(c.Name))
                .Select(c => new LoggerChannel(c.Name, c.Fitted, c.Decoded,
                    c.Samples.Count > 0 ? c.Samples.Min(x => x.Value) : null,
                    c.Samples.Count > 0 ? c.Samples.Max(x => x.Value) : null))
                .ToList(),
            StartedAtFromGps: header.StartedAtUtc is not null);
    }

    /// <summary>
    /// The range of the water temperature channel, or null when it is missing
    /// or more than one sample in fifty lies outside 0–150.
    /// </summary>
    private static (float Min, float Max)? WaterRange(XrkFile file)
    {
        // A missing or empty channel gives no range at all.
        if (!file.Channels.TryGetValue("Water Temp", out var samples) || samples.Count == 0)
            return null;

        var plausible = samples
            .Where(s => s.Item2 >= 0f && s.Item2 <= 150f)
            .Select(s => s.Item2)
            .ToList();

        // The allowance uses integer division: with 200 samples, 200/50 = 4 may fall outside, so 5
        // reject. With fewer than 50 samples, a single outlier rejects. The Count == 0 check keeps
        // Min and Max off an empty list.
        if (samples.Count - plausible.Count > samples.Count / 50 || plausible.Count == 0)
            return null;

        return (plausible.Min(), plausible.Max());
    }

    /// <summary>
    /// Besides the listed names, any name beginning with either prefix also counts, ignoring case.
    /// </summary>
    private static bool IsLoggerInternal(string name) =>
        LoggerInternals.Contains(name, StringComparer.OrdinalIgnoreCase)
        || name.StartsWith("Reset Odometer", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("Alarm_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The logger's own lap marks near the gate are compared against the
    /// crossings found from GPS. Unless nine in ten of them have a crossing
    /// within 100 ms, the rebuilt laps are refused.
    /// </summary>
    private static void CheckAgainstLogger(
        IReadOnlyList<double> crossings, IReadOnlyList<int> marks, GpsTrack track, Gate gate)
    {
        // Only marks within GateToleranceMetres of the gate are judged. Marks elsewhere on the
        // track are ignored rather than counted as disagreeing.
        var own = marks.Where(m => track.DistanceFromGate(m, gate) <= GateToleranceMetres).ToList();
        if (own.Count == 0 || crossings.Count == 0) throw new XrkFormatException(
            "Could not find the timing line in this recording.");

        // Marks and crossings are both in milliseconds. Each mark is compared with its nearest
        // crossing, and the gap must be strictly under 100 ms.
        var agreeing = own.Count(m => crossings.Min(c => Math.Abs(c - m)) < 100);
        // With 10 marks, 9 agreeing passes because 9 < 9.0 is false, while 8 throws.
        if (agreeing < own.Count * 0.9) throw new XrkFormatException(
            $"The laps rebuilt from GPS do not match the logger's own timing " +
            $"({agreeing} of {own.Count} agree).");
    }

    /// <summary>
    /// Drops transits that aren't laps: a lap is judged against the laps
    /// around it, and one whose length is more than 15% off the median is
    /// left out.
    /// </summary>
    private static List<LapTrace> DropPartialLaps(List<LapTrace> laps)
    {
        // With fewer than three laps there is no meaningful median, so the list is returned
        // unchanged.
        if (laps.Count < 3) return laps;

        // For an even count this takes the upper middle element. For lengths 800, 810, 820 and
        // 1200 it picks 820, whose 15% is 123, so 1200 is dropped and the others are kept in their
        // original order.
        var typical = laps.Select(LapLength).OrderBy(x => x).ElementAt(laps.Count / 2);
        return laps.Where(l => Math.Abs(LapLength(l) - typical) <= typical * 0.15).ToList();
    }

    private static double LapLength(LapTrace lap) => lap.MetresLength;

    /// <summary>
    /// Builds a new lap with the given number, copying time, length and samples, and marks it
    /// complete with pedals not measured.
    /// </summary>
    private static LapTrace Renumber(LapTrace lap, int number)
    {
        var renumbered = new LapTrace(number)
        {
            IsComplete = true,
            LapTimeSeconds = lap.LapTimeSeconds,
            PedalsMeasured = false,
            MetresLength = lap.MetresLength,
        };
        renumbered.Samples.AddRange(lap.Samples);
        return renumbered;
    }

    // =======================================================================
    // GPS -> timing line
    // =======================================================================

    /// <summary>
    /// A timing line in the local plane: a point on it and the unit direction
    /// of travel across it.
    /// </summary>
    private readonly record struct Gate(double E, double N, double DirE, double DirN);

    /// <summary>
    /// Every array below is indexed by fix. At's binary search needs the fix times to ascend in
    /// file order.
    /// </summary>
    private sealed class GpsTrack
    {
        /// <summary>
        /// Units are seconds for time, metres for east/north, metres per second for velocity and
        /// speed, radians per second for yaw, and metres per second squared for both accelerations.
        /// </summary>
        private readonly double[] _t, _e, _n, _ve, _vn, _speed, _yaw, _long, _lat;
        private readonly double[] _latitude, _longitude;   // positions in degrees
        private readonly (double T, double Rpm)[] _rpm;
        /// <summary>
        /// The latitude and longitude of the middle fix, used as the origin by ToLocal and
        /// ToLatLon.
        /// </summary>
        private readonly (double Lat, double Lon) _origin;

        private const double MetresPerDegree = 111195.08023353292;

        public GpsTrack(XrkFile file)
        {
            var gps = file.Gps;
            var n = gps.Count;

            // Work in a local tangent plane around the middle fix of the session.
            var anchor = gps[n / 2];
            // Coordinates arrive in centimetres and are turned into metres before the basis is
            // built around the anchor.
            var projection = Geodesy.EnuBasis(anchor.X / 100.0, anchor.Y / 100.0, anchor.Z / 100.0);
            _origin = Geodesy.ToLatLon(anchor.X / 100.0, anchor.Y / 100.0, anchor.Z / 100.0);

            _t = new double[n]; _e = new double[n]; _n = new double[n];
            _ve = new double[n]; _vn = new double[n];
            _latitude = new double[n]; _longitude = new double[n];
            var speedRaw = new double[n];
            var headingRaw = new double[n];

            for (var i = 0; i < n; i++)
            {
                var f = gps[i];
                var x = f.X / 100.0;   // XRK works in centimetres and centimetres per second
                var y = f.Y / 100.0;
                var z = f.Z / 100.0;
                // Positions are projected as offsets from the anchor, so the anchor sits at (0,
                // 0). Velocities are projected without any offset because they are directions.
                var dx = x - anchor.X / 100.0;
                var dy = y - anchor.Y / 100.0;
                var dz = z - anchor.Z / 100.0;
                var vx = f.Vx / 100.0;
                var vy = f.Vy / 100.0;
                var vz = f.Vz / 100.0;

                _t[i] = f.StampMs / 1000.0;
                _e[i] = projection.East(dx, dy, dz);
                _n[i] = projection.North(dx, dy, dz);
                _ve[i] = projection.East(vx, vy, vz);
                _vn[i] = projection.North(vx, vy, vz);
                // Only horizontal speed is kept; the vertical velocity is dropped.
                speedRaw[i] = Math.Sqrt(_ve[i] * _ve[i] + _vn[i] * _vn[i]);
                (_latitude[i], _longitude[i]) = Geodesy.ToLatLon(x, y, z);

                // Atan2(east, north) gives 0 for due north and grows clockwise, so due east is
                // π/2.
                var heading = Math.Atan2(_ve[i], _vn[i]);
                // Unwrapping keeps the heading continuous. A previous 3.1 followed by -3.1 differs
                // by -6.2, so 2π is added to give about 3.18. Without this, smoothing and
                // differencing would see a 2π jump, and the heading keeps growing over many laps.
                if (i > 0)
                {
                    while (heading - headingRaw[i - 1] > Math.PI) heading -= 2 * Math.PI;
                    while (heading - headingRaw[i - 1] < -Math.PI) heading += 2 * Math.PI;
                }
                headingRaw[i] = heading;
            }

            // Both series are smoothed before differencing so that GPS noise is not amplified into
            // yaw and acceleration.
            _speed = Smooth(speedRaw);
            headingRaw = Smooth(headingRaw);

            // Yaw and longitudinal g from the smoothed heading and speed; lateral
            // g from speed times yaw rate.
            _yaw = new double[n];
            _long = new double[n];
            _lat = new double[n];
            // A central difference over ±2 fixes. Where the times coincide (dt ≤ 0), including a
            // single-fix track, the values stay zero.
            for (var i = 0; i < n; i++)
            {
                var lo = Math.Max(0, i - SmoothingHalfWidth);
                var hi = Math.Min(n - 1, i + SmoothingHalfWidth);
                var dt = _t[hi] - _t[lo];
                if (dt <= 0) continue;

                _yaw[i] = (headingRaw[hi] - headingRaw[lo]) / dt;
                _long[i] = (_speed[hi] - _speed[lo]) / dt;
                // Lateral acceleration is v·ω: 20 m/s at 0.5 rad/s gives 10 m/s².
                _lat[i] = _speed[i] * _yaw[i];
            }

            // The RPM channel is optional. An empty array makes RpmAt return 0, and timestamps are
            // turned from milliseconds into seconds.
            _rpm = file.Channels.TryGetValue("RPM", out var rpm)
                ? rpm.Select(s => (s.TimeMs / 1000.0, (double)s.Value)).ToArray()
                : Array.Empty<(double, double)>();
        }

        /// <summary>
        /// Finds the timing line the car actually drove over: the positions at
        /// the given marks, narrowed to those near the one closest to all the
        /// others, give the line's position as their mean and its direction as
        /// their summed velocity.
        /// </summary>
        public Gate GateFrom(IReadOnlyList<int> stampsMs)
        {
            // Each mark becomes the interpolated track state at that instant.
            var points = stampsMs.Select(s => At(s / 1000.0)).ToList();
            // The medoid is the point with the least total distance to all the others, so marks
            // scattered elsewhere on the track cannot pull the gate toward them.
            var medoid = points.MinBy(p => points.Sum(q => Distance(p, q)));
            // The medoid is within zero metres of itself, so this list always contains at least
            // one point.
            var keep  = points.Where(p => Distance(p, medoid) <= GateToleranceMetres).ToList();

            var mid = (
                E: keep.Average(p => p.E),
                N: keep.Average(p => p.N));

            // Summing velocities instead of unit headings lets faster passes weigh more.
            // Normalising then gives a unit direction of travel.
            var dirE = keep.Sum(p => p.Ve);
            var dirN = keep.Sum(p => p.Vn);
            var norm = Math.Sqrt(dirE * dirE + dirN * dirN);
            return new Gate(mid.E, mid.N, dirE / norm, dirN / norm);
        }

        /// <summary>
        /// The gate for a configured timing line: its midpoint in the local
        /// plane and its heading as a direction of travel.
        /// </summary>
        public Gate GateAt(TimingLine line)
        {
            var (e, n) = ToLocal(line.Latitude, line.Longitude);
            // The heading is taken as clockwise from north, so sine gives east and cosine gives
            // north: 90° gives (1, 0), due east.
            var h = line.HeadingDegrees * Math.PI / 180.0;
            return new Gate(e, n, Math.Sin(h), Math.Cos(h));
        }

        public TimingLine LineOf(Gate gate)
        {
            var (lat, lon) = ToLatLon(gate.E, gate.N);
            // Inverse of GateAt. Adding 360 before the modulo maps -90° to 270°.
            var heading = Math.Atan2(gate.DirE, gate.DirN) * 180.0 / Math.PI;
            return new TimingLine(lat, lon, (heading + 360) % 360);
        }

        /// <summary>
        /// A small tangent plane around the track: 1 m of it is
        /// (1/111195.1) degrees of latitude and that divided by cos(lat) of
        /// longitude.
        /// </summary>
        private (double E, double N) ToLocal(double latitude, double longitude)
        {
            // A flat approximation centred on the origin, with longitude scaled by the cosine of
            // the origin's latitude rather than of the point's own latitude.
            var (lat, lon) = Origin;
            return ((longitude - lon) * MetresPerDegree * Math.Cos(lat * Math.PI / 180),
                    (latitude - lat) * MetresPerDegree);
        }

        private (double Latitude, double Longitude) ToLatLon(double e, double n)
        {
            var (lat, lon) = Origin;
            return (lat + n / MetresPerDegree,
                    lon + e / (MetresPerDegree * Math.Cos(lat * Math.PI / 180)));
        }

        private (double Lat, double Lon) Origin => _origin;

        /// <summary>
        /// Straight-line planar distance, in metres, from the interpolated position at the stamp to
        /// the gate's point.
        /// </summary>
        public double DistanceFromGate(int stampMs, Gate gate)
        {
            var point = At(stampMs / 1000.0);
            return Math.Sqrt((point.E - gate.E) * (point.E - gate.E) +
                             (point.N - gate.N) * (point.N - gate.N));
        }

        /// <summary>
        /// Times, in milliseconds, where the car crosses the line — using the
        /// *signed* distance across the line and interpolating between fixes,
        /// rather than asking whether it is within N metres of a point. Fixes
        /// further along the line than <see cref="LateralLimitMetres"/> from
        /// the gate do not count.
        /// </summary>
        public List<double> Crossings(Gate gate)
        {
            var result = new List<double>();
            double? previous = null;

            for (var i = 0; i < _t.Length; i++)
            {
                // The signed distance along the direction of travel: negative behind the line,
                // non-negative on or past it.
                var across = (_e[i] - gate.E) * gate.DirE + (_n[i] - gate.N) * gate.DirN;
                // Only behind-to-past transitions count, so driving across in the reverse
                // direction is never reported. A fix landing exactly on the line counts, and the
                // next fix cannot count again because it needs a < 0.
                if (previous is { } a && a < 0 && across >= 0)
                {
                    // Crossed between the last behind-fix and this one.
                    var lateral = Math.Abs((_e[i] - gate.E) * gate.DirN - (_n[i] - gate.N) * gate.DirE);
                    if (lateral < LateralLimitMetres)
                    {
                        // Linear interpolation to the zero of the signed distance. With a = -2 at
                        // 10.0 s and across = 3 at 10.1 s, the crossing is 10.0 + 2/5·0.1 = 10.04
                        // s, which is added as 10040 ms.
                        var crossing = _t[i - 1] + (-a) / (across - a) * (_t[i] - _t[i - 1]);
                        result.Add(crossing * 1000);
                    }
                }
                // Updated on every fix, including rejected crossings, so a rejected pass cannot
                // count on the next fix.
                previous = across;
            }
            return result;
        }

        /// <summary>
        /// The lap from <paramref name="startMs"/> to <paramref name="endMs"/>,
        /// sampled at every fix between the two crossings.
        /// </summary>
        public LapTrace? BuildLap(int number, double startMs, double endMs)
        {
            var start = startMs / 1000.0;
            var end = endMs / 1000.0;

            // The fix times inside the lap, bracketed by the two crossings.
            var times = new List<double> { start };
            // The strict comparisons stop a fix that coincides with a crossing from being listed
            // twice.
            for (var i = 0; i < _t.Length; i++)
                if (_t[i] > start && _t[i] < end) times.Add(_t[i]);
            times.Add(end);

            // Too few fixes to make a lap.
            if (times.Count < 20) return null;

            var points = times.Select(At).ToList();

            // Distance comes from trapezoidal integration of speed, not from positions. Speeds of
            // 10 and 12 m/s over 0.1 s add 1.1 m.
            var distance = new double[points.Count];
            for (var i = 1; i < points.Count; i++)
                distance[i] = distance[i - 1] + (points[i].Speed + points[i - 1].Speed) / 2
                              * (points[i].T - points[i - 1].T);
            var total = distance[^1];
            // A zero total, for example a stationary car, would divide by zero in the normalised
            // distance below.
            if (total <= 0) return null;

            var trace = new LapTrace(number)
            {
                IsComplete = true,
                LapTimeSeconds = (float)(end - start),
                PedalsMeasured = false,
                MetresLength = total,
            };

            for (var i = 0; i < points.Count; i++)
            {
                var p = points[i];
                // From the track, the arguments fill distance as a share of the lap (0 at the
                // start crossing, 1 at the end), speed (passed twice), interpolated RPM, lateral
                // and longitudinal acceleration, yaw, time since the start crossing, and
                // latitude/longitude. Every other slot is zero or default.
                trace.Samples.Add(new LapSample(
                    (float)(distance[i] / total),
                    0f, 0f, 0f,
                    (float)p.Speed,
                    (float)RpmAt(p.T), 0, 0f,
                    (float)p.Lat, (float)p.Long,
                    (float)p.Yaw,
                    (float)p.Speed, 0f,
                    0f, 0f, 0f,
                    0f, 0f,
                    (float)(p.T - start),
                    p.Latitude, p.Longitude,
                    default(SuspensionSample)
                ));
            }

            return trace;
        }

        /// <summary>
        /// A snapshot at time T; every other field is interpolated between the two fixes around it.
        /// </summary>
        private readonly record struct Point(
            double T, double E, double N, double Ve, double Vn,
            double Speed, double Yaw, double Long, double Lat,
            double Latitude, double Longitude);

        /// <summary>Track state at an arbitrary instant, interpolating between fixes.</summary>
        private Point At(double t)
        {
            // BinarySearch returns the match or the complement of the insertion point. Clamping to
            // [1, Length-1] keeps both lo and hi valid and needs at least two fixes.
            var hi = Array.BinarySearch(_t, t);
            if (hi < 0) hi = ~hi;
            hi = Math.Clamp(hi, 1, _t.Length - 1);
            var lo = hi - 1;

            var span = _t[hi] - _t[lo];
            // Clamping the weight stops extrapolation: times before the first fix give its values,
            // and times after the last give the last fix's values. With _t = [0, 0.1, 0.2] and t =
            // 0.15, lo = 1 and w = 0.5.
            var w = span <= 0 ? 0 : Math.Clamp((t - _t[lo]) / span, 0, 1);

            double L(double[] a) => a[lo] + w * (a[hi] - a[lo]);

            return new Point(t, L(_e), L(_n), L(_ve), L(_vn),
                             L(_speed), L(_yaw), L(_long), L(_lat),
                             L(_latitude), L(_longitude));
        }

        /// <summary>
        /// Values before the first or after the last sample are clamped to the end values. The loop
        /// keeps _rpm[lo].T ≤ t &lt; _rpm[hi].T until the two indices are adjacent, which needs
        /// ascending timestamps.
        /// </summary>
        private double RpmAt(double t)
        {
            if (_rpm.Length == 0) return 0;
            int lo = 0, hi = _rpm.Length - 1;
            if (t <= _rpm[0].T) return _rpm[0].Rpm;
            if (t >= _rpm[hi].T) return _rpm[hi].Rpm;
            while (hi - lo > 1)
            {
                var mid = (lo + hi) / 2;
                if (_rpm[mid].T <= t) lo = mid; else hi = mid;
            }
            var span = _rpm[hi].T - _rpm[lo].T;
            var w = span <= 0 ? 0 : (t - _rpm[lo].T) / span;
            return _rpm[lo].Rpm + w * (_rpm[hi].Rpm - _rpm[lo].Rpm);
        }

        /// <summary>
        /// Planar distance in metres, ignoring height.
        /// </summary>
        private static double Distance(Point a, Point b) =>
            Math.Sqrt((a.E - b.E) * (a.E - b.E) + (a.N - b.N) * (a.N - b.N));

        /// <summary>A short moving average.</summary>
        private static double[] Smooth(double[] xs)
        {
            // A centred average that uses only the neighbours available, so index 0 averages
            // xs[0..2] and the result keeps the input length.
            var result = new double[xs.Length];
            for (var i = 0; i < xs.Length; i++)
            {
                var lo = Math.Max(0, i - SmoothingHalfWidth);
                var hi = Math.Min(xs.Length - 1, i + SmoothingHalfWidth);
                double sum = 0;
                for (var j = lo; j <= hi; j++) sum += xs[j];
                result[i] = sum / (hi - lo + 1);
            }
            return result;
        }
    }
}
