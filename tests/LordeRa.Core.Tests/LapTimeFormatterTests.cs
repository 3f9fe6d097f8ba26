using LordeRa.Core.Telemetry;

namespace LordeRa.Core.Tests;

public class LapTimeFormatterTests
{
    [Theory]
    [InlineData(90.5f, "1:30.500")]
    [InlineData(3725f, "62:05.000")]
    [InlineData(59.999f, "0:59.999")]
    public void FormatsMinutesSecondsAndMilliseconds(float seconds, string expected) =>
        Assert.Equal(expected, LapTimeFormatter.Format(seconds));
}
