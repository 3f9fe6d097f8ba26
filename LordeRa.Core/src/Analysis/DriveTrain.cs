/*
 * Reads a kart's gearing off its revs and GPS speed. Going straight, revs per km/h is the gearing
 * itself; through hard corners the solid axle runs ahead of the ground, and the gap is the
 * excursion, given overall and per band of cornering load. With the sprockets off the setup sheet
 * the straight-line gearing also gives the rear tyre's rolling circumference, which is flagged
 * when no kart tyre is that size.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Analysis;

public static class DriveTrain
{
    private const double G = 9.81;

    /// <summary>Going straight, under this much cornering load.</summary>
    private const double StraightG = 0.2;

    /// <summary>A hard corner, from this much cornering load.</summary>
    private const double HardCornerG = 1.0;

    /// <summary>Under this speed the revs say more about the clutch than the gearing.</summary>
    private const double MinKmh = 30;

    /// <summary>Fewer samples than this in a figure and it is not worth printing.</summary>
    private const int MinSamples = 10;

    /// <summary>Band width, in g.</summary>
    private const double BandG = 0.5;

    /// <summary>The rolling circumference a kart's rear tyre can have, in metres.</summary>
    private const double SmallestTyreM = 0.78, LargestTyreM = 0.98;

    /// <summary>
    /// Null when the laps carry no revs, or too few straight-line or hard-cornering samples.
    /// </summary>
    public static DriveSignature? Read(IReadOnlyList<LapTrace> flying, int? frontTeeth = null, int? rearTeeth = null)
    {
        var samples = flying.SelectMany(l => l.Samples)
            .Where(s => s.Rpm > 0 && s.Speed * 3.6 > MinKmh)
            .Select(s => (G: Math.Abs(s.LatAccel) / G, Ratio: s.Rpm / (s.Speed * 3.6)))
            .ToList();

        var straight = samples.Where(s => s.G < StraightG).Select(s => s.Ratio).ToList();
        var hard = samples.Where(s => s.G >= HardCornerG).Select(s => s.Ratio).ToList();
        if (straight.Count < MinSamples || hard.Count < MinSamples) return null;

        double gear = KartAnalysisBuilder.Median(straight);
        double Excursion(double ratio) => (ratio / gear - 1) * 100;

        var bands = new List<DriveBand>();
        for (double from = BandG; from < samples.Max(s => s.G); from += BandG)
        {
            var band = samples.Where(s => s.G >= from && s.G < from + BandG).Select(s => s.Ratio).ToList();
            if (band.Count < MinSamples) continue;
            double revs = KartAnalysisBuilder.Median(band);
            bands.Add(new DriveBand(from, from + BandG, revs, Excursion(revs), band.Count));
        }

        // The axle turns front/rear times per engine revolution: at 1 km/h, 1000/60 m a minute
        // over gear × front / rear axle turns a minute.
        double? circumference = frontTeeth is > 0 && rearTeeth is > 0
            ? 1000.0 * rearTeeth.Value / (60.0 * gear * frontTeeth.Value)
            : null;

        return new DriveSignature(gear, Excursion(KartAnalysisBuilder.Median(hard)), bands, circumference,
            circumference is double c && (c < SmallestTyreM || c > LargestTyreM));
    }

    /// <summary>
    /// The front (engine) and rear (axle) sprocket teeth written on the setup sheet, each null when
    /// the sheet does not name it.
    /// </summary>
    public static (int? Front, int? Rear) GearingFromSheet(IReadOnlyDictionary<string, string>? setup)
    {
        int? Teeth(params string[] words) => setup?
            .Where(kv => kv.Key.Contains("sprocket", StringComparison.OrdinalIgnoreCase)
                         && words.Any(w => kv.Key.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Select(kv => Regex.Match(kv.Value, @"\d+"))
            .Where(m => m.Success)
            .Select(m => (int?)int.Parse(m.Value, CultureInfo.InvariantCulture))
            .FirstOrDefault();

        return (Teeth("front", "engine", "pinion"), Teeth("rear", "axle"));
    }
}
