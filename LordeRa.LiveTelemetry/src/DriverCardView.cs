/*
 * Fills a fixed-width WPF card from a DriverCard and renders that same control to a PNG. Fill
 * copies the card's fields into the named text blocks and turns each focus entry into a FocusRow,
 * which the item template binds to by property name. SavePng builds a fresh view, fills it, lays
 * it out at CardWidth with unbounded height, then renders and encodes it to the given path.
 */
using System;
using System.Linq;
using LordeRa.Core;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LordeRa.LiveTelemetry
{
    /// <summary>
    /// The card, drawn as WPF so the page itself is what gets printed and shared rather than a
    /// second hand-drawn copy of it - if the wording or the number of lines changes, the PNG
    /// changes with it and cannot drift apart.
    /// </summary>
    public partial class DriverCardView : UserControl
    {
        /// <summary>
        /// The XAML template binds to Corner, Headline, Detail and Target by name, so renaming a
        /// property breaks the binding without a compile error.
        /// </summary>
        public sealed record FocusRow(string Corner, string Headline, string Detail, string Target);

        private const int CardWidth = 1080;
        private const int MinimumHeight = 900;

        public DriverCardView()
        {
            InitializeComponent();
        }

        public void Fill(DriverCard card)
        {
            ForText.Text = string.IsNullOrWhiteSpace(card.Driver) ? "Next time out" : "For " + card.Driver;
            WhereText.Text = string.Join("   ", new[] { card.Track, card.Car, card.When?.ToString("ddd d MMM") }
                .Where(part => !string.IsNullOrWhiteSpace(part)));
            BestText.Text = LapTimeFormatter.Format(card.BestLapSeconds);
            // 0.456 shows as "0.46s"; a null value shows "--".
            TableText.Text = card.TimeOnTheTable is { } table ? $"{table:0.00}s" : "--";

            // Any count other than 1 or 2, including zero or more than three, gets the THREE
            // heading.
            FocusHeading.Text = card.Focus.Count switch
            {
                1 => "ONE THING NEXT TIME OUT",
                2 => "TWO THINGS NEXT TIME OUT",
                _ => "THREE THINGS NEXT TIME OUT"
            };

            // A segment 4 entry with a 0.234 gap and 127.46 target becomes "S4", "Worth 0.23s" and
            // "127.5".
            FocusList.ItemsSource = card.Focus.Select(f => new FocusRow(
                $"S{f.SegmentNumber}", $"Worth {f.GapSeconds:0.00}s", DriverCardBuilder.Say(f), $"{f.TargetKmh:0.0}")).ToList();

            DrillCard.Visibility = card.DrillLine == null ? Visibility.Collapsed : Visibility.Visible;
            // Upper-cases only the first character, so "brake later" becomes "Brake later"; a
            // non-null DrillLine must be non-empty for drill[0] to exist.
            DrillText.Text = card.DrillLine is { } drill ? char.ToUpperInvariant(drill[0]) + drill[1..] : string.Empty;

            // Deliberately honest about what this is built from rather than promising anything
            // about somebody else's fastest lap.
            FooterText.Text = "Every speed on here is one you have already driven this session - not a guess, and not somebody else's. \"Already in you\" is what stringing your own best corners together would be worth.";
        }

        /// <summary>Writes the card to a PNG at the card's natural height, never shorter than
        /// MinimumHeight.</summary>
        public static string SavePng(DriverCard card, string path)
        {
            var view = new DriverCardView();
            view.Fill(card);

            // Measure and then Arrange at that height, rather than only ever measuring - a WPF
            // control that is measured but never arranged does not have its children placed, so
            // the rendered PNG would come out empty. UpdateLayout() makes sure the layout pass
            // has actually happened before rendering.
            var size = new Size(CardWidth, double.PositiveInfinity);
            view.Measure(size);
            // Rounds the measured height up and keeps the floor: 1234.3 becomes 1235, while 700
            // becomes 900.
            var height = Math.Max(MinimumHeight, (int)Math.Ceiling(view.DesiredSize.Height));
            var finalSize = new Size(CardWidth, height);
            view.Measure(finalSize);
            view.Arrange(new Rect(finalSize));
            view.UpdateLayout();

            // At 96 DPI one layout unit is one pixel, so the bitmap is exactly CardWidth by height
            // pixels.
            var bitmap = new RenderTargetBitmap(CardWidth, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(view);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            // Creates the target folder if it is missing and does nothing if it already exists.
            if (Path.GetDirectoryName(path) is { Length: > 0 } directory) Directory.CreateDirectory(directory);
            // File.Create replaces any earlier card at this path, and the using statement closes
            // the stream once the method ends.
            using var stream = File.Create(path);
            encoder.Save(stream);
            return path;
        }
    }
}
