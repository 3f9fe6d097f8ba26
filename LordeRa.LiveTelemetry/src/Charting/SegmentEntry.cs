/*
 * Immutable list item for a track segment. For(3) gives the label "S3" and the brush
 * TrackMapControl returns for segment 3. Record equality compares the number, label and brush.
 */
using WpfMedia = System.Windows.Media;

namespace LordeRa.LiveTelemetry.Charting;

// Entry for one track segment. Carries Number and Label text plus a Brush.
public sealed record SegmentEntry(
    int Number,
    string Label,
    WpfMedia.Brush Brush)
{
    // Builds an entry labelled "S<number>" with the segment's track-map brush.
    public static SegmentEntry For(int number)
    {
        return new SegmentEntry(number, $"S{number}", TrackMapControl.BrushForSegment(number));
    }
}
