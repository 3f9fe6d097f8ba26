/*
 * Nested display records for the main window, where Comparison carries a loaded session's file,
 * slot and colour, and DayChoice formats a HomeDay's fields for display.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using SkiaSharp;

namespace LordeRa.LiveTelemetry;

public partial class MainWindow
{
    /// <summary>One session loaded alongside the sourced one, held for lap-against-lap views. Immutable.</summary>
    private sealed record Comparison(
        LoadedSession Session, string FileName, string Path, string Note, int Slot, string? Driver, string? Label, SKColor Color);

    /// <summary>A day offered for picking, with its date, place and run count ready to display.</summary>
    public sealed record DayChoice(HomeDay Day)
    {
        /// <summary>
        /// Formats with the current culture, so an English culture shows a Monday 3 March as "Mon 3
        /// March".
        /// </summary>
        public string Date => Day.Date.ToString("ddd d MMMM");

        /// <summary>
        /// Blank parts are dropped, but the leading separator is always present: Track "Spa" with
        /// no vehicle gives " · Spa", and both blank gives " · ".
        /// </summary>
        public string Where => " · " + string.Join(" · ", new[] { Day.Track, Day.Vehicle }.Where(p => !string.IsNullOrWhiteSpace(p)));

        /// <summary>
        /// Only exactly one is singular, so zero reads "0 runs".
        /// </summary>
        public string RunsText => Day.Runs == 1 ? "1 run" : $"{Day.Runs} runs";
    }
}
