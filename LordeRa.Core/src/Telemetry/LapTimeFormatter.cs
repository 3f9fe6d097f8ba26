/*
 * Formats seconds as minutes:seconds.milliseconds with unbounded minutes: 90.5 gives "1:30.500"
 * and 3725 gives "62:05.000".
 */
using System;

namespace LordeRa.Core.Telemetry
{
    public static class LapTimeFormatter
    {
        public static string Format(float seconds)
        {
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            return $"{(int)span.TotalMinutes}:{span.Seconds:D2}.{span.Milliseconds:D3}";
        }
    }
}
