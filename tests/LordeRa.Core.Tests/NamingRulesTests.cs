/*
 * Pins down text formats and the alias books by example: lap times in minutes, seconds and
 * milliseconds, lap labels that set real laps apart from ghost and comparison laps, and renames
 * that chain and match regardless of case or surrounding spaces.
 */
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Tests;

/// <summary>The naming rules: lap times, lap labels and the alias books.</summary>
public class NamingRulesTests
{
    /// <summary>
    /// The 3725 s case shows minutes are not folded into hours: 62:05.000.
    /// </summary>
    [Theory]
    [InlineData(90.5f, "1:30.500")]
    [InlineData(3725f, "62:05.000")]
    [InlineData(59.999f, "0:59.999")]
    public void FormatsMinutesSecondsAndMilliseconds(float seconds, string expected) =>
        Assert.Equal(expected, LapTimeFormatter.Format(seconds));

    /// <summary>
    /// Plain numbers print as they are, while numbers in the 1000, 2000 and 3000 bands print as a
    /// letter followed by the remainder.
    /// </summary>
    [Theory]
    [InlineData(7, "7")]
    [InlineData(1003, "G3")]
    [InlineData(2005, "B5")]
    [InlineData(3012, "C12")]
    public void LapLabelsNameRealGhostAndComparisonLaps(int lapNumber, string expected) =>
        Assert.Equal(expected, LapLabels.Format(lapNumber));

    [Fact]
    public void ComparisonNumbersRoundTripThroughTheirSlot()
    {
        var number = LapLabels.ComparisonNumber(2, 14);
        Assert.True(LapLabels.IsComparison(number));
        Assert.Equal(2, LapLabels.ComparisonSlot(number));
        Assert.False(LapLabels.IsComparison(LapLabels.GhostBase + 14));
    }

    [Fact]
    public void AliasesFollowTheWholeChainOfRenames()
    {
        // A Guid in the name keeps this rename chain apart from anything else in the shared store.
        var first = "Kart " + Guid.NewGuid().ToString("N");
        VehicleAliases.Rename(first, first + " B");
        VehicleAliases.Rename(first + " B", first + " C");

        Assert.Equal(first + " C", VehicleAliases.CanonicalName(" " + first.ToUpperInvariant() + " "));
        Assert.True(VehicleAliases.SameVehicle(first, first + " c"));
        Assert.Equal("  ", VehicleAliases.CanonicalName("  "));
    }

    [Fact]
    public void AliasesDoNotLoopAndTracksKeepTheirOwnBook()
    {
        var track = "Ring " + Guid.NewGuid().ToString("N");
        TrackAliases.Rename(track, track + " GP");
        // Renaming back to the first name closes a cycle, and the lookups below must still return.
        TrackAliases.Rename(track + " GP", track);

        Assert.True(TrackAliases.SameTrack(track, track + " GP"));
        Assert.False(VehicleAliases.SameVehicle(track, track + " GP"));
    }
}
