/*
 * Assembles a light-themed FlowDocument for printing a recorded session. Build is the public
 * entry: it calls the private block builders in a fixed order and appends each result to the
 * document. Comparison laps are filtered once to the timed ones, and that list and its fastest lap
 * go to the key-numbers, sections and chart builders so all three agree on the same laps. The
 * optimal lap is computed once and shared by the key numbers and the charts. The track map and
 * each chart are rendered off-screen into frozen bitmaps, and a failure in either only drops that
 * image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.SKCharts;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.Charting;
using SkiaSharp;

namespace LordeRa.LiveTelemetry.Analysis;

/// <summary>
/// Builds a WPF FlowDocument that mirrors the on-screen Session Report for printing.
///
/// Sections, in order:
///   (a) header
///   (b) key-numbers table
///   (c) sections table
///   (d) track map
///   (e) Coach's summary text
///   (f) conversation transcript, if non-empty
///   (g) per-channel chart images
///
/// Returns a light-background FlowDocument: a printed/PDF report is better in ink on white.
/// </summary>
public static partial class PrintableReportBuilder
{
    /// <summary>
    /// Ink colours chosen for a white page; these static brushes are shared by every document
    /// built.
    /// </summary>
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(28, 28, 34));
    private static readonly Brush SubtleInk = new SolidColorBrush(Color.FromRgb(106, 106, 116));
    private static readonly Brush PurpleInk = new SolidColorBrush(Color.FromRgb(142, 63, 168));
    private static readonly Brush GreenInk = new SolidColorBrush(Color.FromRgb(20, 138, 80));
    private static readonly Brush LogoDark = new SolidColorBrush(Color.FromRgb(11, 11, 14));
    private static readonly Brush Rule = new SolidColorBrush(Color.FromRgb(216, 216, 222));

    /// <summary>
    /// Skia colours for the chart images, which LiveCharts draws through SkiaSharp, where WPF
    /// brushes cannot be used.
    /// </summary>
    private static readonly SKColor PrintBestGreen = new(23, 158, 92);
    private static readonly SKColor PrintAxisLabel = new(106, 106, 116);
    private static readonly SKColor PrintGridLine = new(0, 0, 0, 20);

    /// <summary>
    /// generatedAtLocal feeds both the header date and the footer timestamp; conversation may be
    /// null or empty to leave the transcript out.
    /// </summary>
    public static FlowDocument Build(
        LoadedSession session,
        LapTrace target,
        IReadOnlyList<CornerSegment> corners,
        IReadOnlyList<LapTrace> comparisonLaps,
        IReadOnlyList<TelemetryChannelInfo> channels,
        string reportText,
        DateTime generatedAtLocal,
        IReadOnlyList<ChatMessage>? conversation = null)
    {
        // An infinite ColumnWidth keeps each printed page in a single column; without it a
        // paginated FlowDocument splits wide pages into several columns.
        var doc = new FlowDocument
        {
            Background = Brushes.White,
            Foreground = Ink,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12.5,
            PagePadding = new Thickness(42),
            ColumnWidth = double.PositiveInfinity
        };

        // (a) Header
        doc.Blocks.Add(HeaderBlock(session, generatedAtLocal));
        doc.Blocks.Add(RuleBlock());

        // Only laps with a recorded time count, so an untimed lap can never become the best lap or
        // add to the lap count. A null bestLap is handled downstream: cells show "--", and the
        // sections table is skipped.
        var completeComparisonLaps = comparisonLaps.Where(lap => lap.LapTimeSeconds.HasValue).ToList();
        var bestLap = completeComparisonLaps.MinBy(l => l.LapTimeSeconds!.Value);
        // The optimal lap is built from the unfiltered comparison laps and may be null; the key
        // numbers then show "--", and the charts get a null trace.
        var optimal = OptimalLapBuilder.Build(target, comparisonLaps, session.Stats.TrackName);

        // (b) Key numbers
        doc.Blocks.Add(KeyNumbersTable(bestLap, optimal, completeComparisonLaps.Count));

        // (c) + (d) sections table and track map side by side.
        doc.Blocks.Add(SectionHeading("YOUR SECTIONS AT A GLANCE"));
        // The table compares sections against the best lap, while the map beside it draws the
        // target lap.
        doc.Blocks.Add(SectionsAndMapBlock(target, corners, completeComparisonLaps, bestLap));

        // (e) Coach's summary text
        foreach (var block in ReportTextBlocks(reportText))
        {
            doc.Blocks.Add(block);
        }

        // (f) Conversation transcript, if non-empty
        foreach (var block in ConversationBlocks(conversation))
        {
            doc.Blocks.Add(block);
        }

        // (g) Per-channel chart images
        foreach (var block in ChartBlocks(channels, completeComparisonLaps, bestLap, optimal?.Trace))
        {
            doc.Blocks.Add(block);
        }

        doc.Blocks.Add(RuleBlock());
        doc.Blocks.Add(new Paragraph(new Run($"Generated {generatedAtLocal:d MMMM yyyy HH:mm} by LordeRa with Claude - {session.FileName}"))
        {
            Foreground = SubtleInk,
            FontSize = 9.5,
            Margin = new Thickness(0, 4, 0, 0)
        });

        return doc;
    }

    /// <summary>
    /// A two-column table at a 3:2 width ratio, with the logo and title on the left and the session
    /// details right-aligned on the right.
    /// </summary>
    private static Block HeaderBlock(LoadedSession session, DateTime generatedAtLocal)
    {
        var table = new Table { CellSpacing = 0 };
        table.Margin = new Thickness(0, 0, 0, 8);
        table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });

        var rowGroup = new TableRowGroup();
        var row = new TableRow();

        // FindResource throws if the AppLogoMark style is not in the application's resources, and
        // it needs Application.Current, so Build must run inside the WPF application.
        var logoMark = new ContentControl
        {
            Style = (Style)Application.Current.FindResource("AppLogoMark"),
            Width = 26,
            Height = 26
        };
        var logoBorder = new Border
        {
            Background = LogoDark,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7),
            Child = logoMark
        };
        var left = new Paragraph();
        left.Margin = new Thickness(0);
        // InlineUIContainer lets the bordered logo sit in the text flow; centre alignment lines it
        // up with the large title run.
        left.Inlines.Add(new InlineUIContainer(logoBorder) { BaselineAlignment = BaselineAlignment.Center });
        left.Inlines.Add(new Run("  LORDERA") { FontSize = 24, FontWeight = FontWeights.Bold });
        left.Inlines.Add(new LineBreak());
        left.Inlines.Add(new Run("DRIVER REPORT") { FontSize = 12, Foreground = PurpleInk, FontWeight = FontWeights.Bold });
        row.Cells.Add(new TableCell(left));

        var right = new Paragraph { Margin = new Thickness(0), TextAlignment = TextAlignment.Right, FontSize = 11.5 };
        right.Inlines.Add(new Run(session.Stats.TrackName ?? "Unknown track") { FontWeight = FontWeights.Bold, FontSize = 13 });
        right.Inlines.Add(new LineBreak());
        right.Inlines.Add(new Run(session.Stats.CarName ?? "Unknown car"));
        right.Inlines.Add(new LineBreak());
        right.Inlines.Add(new Run($"{generatedAtLocal:d MMMM yyyy}") { Foreground = SubtleInk });
        // The weather line is added only when both temperatures have values; F0 rounds to whole
        // degrees, so 23.6 prints as "24".
        if (session.Stats is { AirTempC: { } air, TrackTempC: { } track })
        {
            right.Inlines.Add(new LineBreak());
            right.Inlines.Add(new Run($"Air {air:F0} C / Track {track:F0} C") { Foreground = SubtleInk });
        }
        row.Cells.Add(new TableCell(right));

        rowGroup.Rows.Add(row);
        table.RowGroups.Add(rowGroup);

        return table;
    }

    /// <summary>
    /// Each AddKeyNumberCell call adds one equal star column plus a cell in both rows, so the four
    /// calls give four evenly spaced label-over-value columns.
    /// </summary>
    private static Block KeyNumbersTable(LapTrace? bestLap, OptimalLapResult? optimal, int lapCount)
    {
        var table = new Table { CellSpacing = 0 };
        table.Margin = new Thickness(0, 8, 0, 4);

        var rowGroup = new TableRowGroup();
        var labelsRow = new TableRow();
        var valuesRow = new TableRow();

        AddKeyNumberCell(
            "BEST LAP",
            bestLap?.LapTimeSeconds is { } best ? LapTimeFormatter.Format(best) : "--",
            GreenInk);
        AddKeyNumberCell(
            "OPTIMAL LAP",
            optimal is null ? "--" : LapTimeFormatter.Format(optimal.Seconds),
            PurpleInk);
        // Best lap minus optimal lap: for example, a 92.450 s best and a 91.875 s optimal give
        // "0.575s". The cell needs both values, otherwise it shows "--".
        AddKeyNumberCell(
            "TIME TO FIND",
            bestLap?.LapTimeSeconds is { } findBest && optimal is not null
                ? $"{findBest - optimal.Seconds:0.000}s"
                : "--",
            Ink);
        AddKeyNumberCell("LAPS COMPARED", lapCount.ToString(), Ink);

        rowGroup.Rows.Add(labelsRow);
        rowGroup.Rows.Add(valuesRow);
        table.RowGroups.Add(rowGroup);

        return table;

        // Adds the column and both cells together, so columns and cells stay matched in count and
        // order.
        void AddKeyNumberCell(string label, string value, Brush valueBrush)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

            var labelPara = new Paragraph(new Run(label))
            {
                Foreground = SubtleInk,
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 1)
            };
            labelsRow.Cells.Add(new TableCell(labelPara));

            var valuePara = new Paragraph(new Run(value))
            {
                Foreground = valueBrush,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0)
            };
            valuesRow.Cells.Add(new TableCell(valuePara));
        }
    }

    /// <summary>
    /// Renders the track map to a frozen bitmap. Returns null if rendering fails, so a map problem can't abort print.
    /// </summary>
    private static Image? TrackMapImage(LapTrace target, IReadOnlyList<CornerSegment> corners)
    {
        try
        {
            // The control is never placed in a visual tree, so Measure, Arrange and UpdateLayout
            // must run by hand; without them it would render at zero size.
            var map = new TrackMapControl { Width = 280, Height = 360 };
            map.SetLap(target.Samples, corners, true);
            map.Measure(new Size(280, 360));
            map.Arrange(new Rect(0, 0, 280, 360));
            map.UpdateLayout();

            // 560x720 pixels at 192 DPI is twice the 280x360 logical size, which keeps the printed
            // map sharp. Freezing makes the bitmap immutable, so the document can hold it
            // independently of the control.
            var bitmap = new RenderTargetBitmap(560, 720, 192, 192, PixelFormats.Pbgra32);
            bitmap.Render(map);
            bitmap.Freeze();

            return new Image
            {
                Source = bitmap,
                Width = 280,
                Height = 360,
                Stretch = Stretch.Uniform
            };
        }
        catch
        {
            // Any rendering exception yields null, and the caller then leaves out the map column.
            return null;
        }
    }

    /// <summary>
    /// A fixed 660-unit grid with a star column for the table and an auto column for the map;
    /// either side may be missing.
    /// </summary>
    private static Block SectionsAndMapBlock(LapTrace target, IReadOnlyList<CornerSegment> corners, IReadOnlyList<LapTrace> timedLaps, LapTrace? bestLap)
    {
        var panel = new Grid { Width = 660 };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var grid = SectionsGrid(corners, timedLaps, bestLap);
        if (grid is not null)
        {
            grid.VerticalAlignment = VerticalAlignment.Top;
            grid.Margin = new Thickness(0, 6, 14, 0);
            Grid.SetColumn(grid, 0);
            panel.Children.Add(grid);
        }

        var map = TrackMapImage(target, corners);
        if (map is not null)
        {
            var mapPanel = new StackPanel();
            mapPanel.Children.Add(map);
            mapPanel.Children.Add(new TextBlock
            {
                Text = "Sections S1, S2... run from the start/finish line.",
                Foreground = SubtleInk,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 10,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(mapPanel, 1);
            panel.Children.Add(mapPanel);
        }

        // BlockUIContainer is needed to host ordinary UI elements inside a FlowDocument.
        return new BlockUIContainer(panel) { Margin = new Thickness(0, 2, 0, 10) };
    }

    /// <summary>
    /// Static sections table: one row per section comparing the best lap against the best section time across the timed
    /// laps, plus a totals row reconciling the sum of sections to the loaded best lap. Text only, so it survives print/PDF.
    /// Returns null when there are no sections or no best lap.
    /// </summary>
    private static Grid? SectionsGrid(IReadOnlyList<CornerSegment> corners, IReadOnlyList<LapTrace> timedLaps, LapTrace? bestLap)
    {
        if (corners.Count == 0 || bestLap is null)
        {
            return null;
        }

        var grid = new Grid();
        // Relative star widths for the five columns, in the same order as the header cells.
        double[] widths = [0.9, 1.1, 1.1, 1.2, 0.9];
        foreach (var w in widths)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        }

        var headerBackground = new SolidColorBrush(Color.FromRgb(240, 240, 244));
        int rowIndex = 0;
        AddRow(headerBackground,
            [("SECTION", SubtleInk, true), ("BEST LAP", SubtleInk, true),
             ("OPTIMAL", SubtleInk, true), ("DIFFERENCE", SubtleInk, true), ("SET ON", SubtleInk, true)]);

        // Accumulates the fastest time of each section, so after the loop it holds the sum shown
        // in the totals row's OPTIMAL column. allOnTrack turns false if any section cannot be
        // measured, and that suppresses the totals row because its sum would be incomplete.
        float bestTotal = 0f;
        bool allOnTrack = true;
        foreach (var corner in corners)
        {
            var bestMetrics = CornerMetricsCalculator.Compute(bestLap, corner);
            // The fastest time for this section across all timed laps; laps for which Compute
            // returns null are skipped, and if none remain the result is null.
            var optimalMetrics = timedLaps
                .Select(lap => CornerMetricsCalculator.Compute(lap, corner))
                .Where(m => m is not null)
                .Select(m => m!)
                .MinBy(m => m.SegmentSeconds);

            if (bestMetrics is null || optimalMetrics is null)
            {
                allOnTrack = false;
                continue;
            }

            bestTotal += optimalMetrics.SegmentSeconds;
            var diff = bestMetrics.SegmentSeconds - optimalMetrics.SegmentSeconds;
            // A half-millisecond tolerance matches the three-decimal display. A diff of 0.0004
            // shows "your best!" and 0.0006 shows "+0.001s". The best lap is one of the timed
            // laps, so diff is normally not negative.
            bool isBest = diff <= 0.0005f;
            AddRow(null,
                [($"S{corner.Number}", Ink, true), ($"{bestMetrics.SegmentSeconds:0.000}s", GreenInk, false),
                 ($"{optimalMetrics.SegmentSeconds:0.000}s", PurpleInk, false),
                 (isBest ? "your best!" : $"+{diff:0.000}s", isBest ? GreenInk : Ink, false),
                 ("lap " + LapLabels.Format(optimalMetrics.LapNumber), Ink, false)]);
        }

        // Reconciles the loaded lap time with the summed section optima; for example, 92.450
        // against a 91.875 sum prints "+0.575s".
        if (allOnTrack && bestLap.LapTimeSeconds is { } loadedTotal)
        {
            AddRow(headerBackground,
                [("FULL LAP", Ink, true), (LapTimeFormatter.Format(loadedTotal), GreenInk, true),
                 (LapTimeFormatter.Format(bestTotal), PurpleInk, true),
                 ($"+{loadedTotal - bestTotal:0.000}s", Ink, true), ("", Ink, false)]);
        }

        return grid;

        // Each call adds an auto-height row and places the cells by index into the five columns,
        // then advances rowIndex, so rows appear in call order.
        void AddRow(Brush? background, (string text, Brush foreground, bool bold)[] cells)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cells.Length; c++)
            {
                var (text, foreground, bold) = cells[c];
                var cell = new Border
                {
                    Background = background,
                    Padding = new Thickness(5, 4, 5, 4),
                    Child = new TextBlock
                    {
                        Text = text,
                        Foreground = foreground,
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = 12,
                        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
                    }
                };
                Grid.SetRow(cell, rowIndex);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
            rowIndex++;
        }
    }

    /// <summary>
    /// A lazy iterator that yields nothing for a null or empty conversation, and otherwise a
    /// heading followed by one paragraph per message.
    /// </summary>
    private static IEnumerable<Block> ConversationBlocks(IReadOnlyList<ChatMessage>? conversation)
    {
        if (conversation is not { Count: > 0 })
        {
            yield break;
        }

        yield return SectionHeading("THE CONVERSATION");

        foreach (var message in conversation)
        {
            // Only the "user" role is labelled Driver; every other role is shown as Coach.
            bool isDriver = message.Role == "user";
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 8),
                LineHeight = 18
            };
            paragraph.Inlines.Add(new Run(isDriver ? "Driver:  " : "Coach:  ")
            {
                FontWeight = FontWeights.Bold,
                Foreground = isDriver ? GreenInk : PurpleInk
            });

            // Line endings are normalised so that splitting on '\n' gives one entry per line. The
            // lines are rejoined with LineBreaks inside a single paragraph, and each line goes
            // through Emphasise.
            string[] lines = message.Text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    paragraph.Inlines.Add(new LineBreak());
                }
                paragraph.Inlines.AddRange(ReportDocumentBuilder.Emphasise(lines[i]));
            }

            yield return paragraph;
        }
    }

    /// <summary>
    /// Blank lines are dropped, and each remaining line becomes a drill title, a section heading or
    /// a body paragraph, checked in that order.
    /// </summary>
    private static IEnumerable<Block> ReportTextBlocks(string reportText)
    {
        foreach (var rawLine in reportText.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.TrimEnd();
            if (line.Length == 0)
            {
                continue;
            }

            // The drill check runs first, so an upper-case drill line is shown as a drill title
            // and not as a section heading.
            var drillName = LordeRa.Core.Analysis.Drills.Describe(line);
            if (drillName is not null)
            {
                yield return new Paragraph(new Run(drillName))
                {
                    Foreground = PurpleInk,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 10, 0, 6)
                };
                continue;
            }

            // A heading must be at most 40 characters long, unchanged by upper-casing and contain
            // a letter. So "BRAKING" qualifies, while "Braking" and "123" become body text.
            if (line.Length <= 40 && line == line.ToUpperInvariant() && line.Any(char.IsLetter))
            {
                yield return SectionHeading(line);
                continue;
            }

            var paragraph = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 6),
                LineHeight = 18
            };
            paragraph.Inlines.AddRange(ReportDocumentBuilder.Emphasise(line));
            yield return paragraph;
        }
    }

    /// <summary>
    /// Renders one chart per selected channel, best lap plus every other timed lap faded behind it, as a
    /// LiveCharts2 image.
    /// </summary>
    private static IEnumerable<Block> ChartBlocks(IReadOnlyList<TelemetryChannelInfo> channels, IReadOnlyList<LapTrace> timedLaps, LapTrace? bestLap, LapTrace? optimalTrace)
    {
        if (channels.Count == 0 || timedLaps.Count == 0)
        {
            yield break;
        }

        // The heading and legend are yielded only once the first chart renders, so if every chart
        // fails the document gets no empty chart section.
        bool any = false;
        foreach (var info in channels)
        {
            var image = ChannelChartImage(info, timedLaps, bestLap, optimalTrace);
            if (image is null)
            {
                continue;
            }
            if (!any)
            {
                any = true;
                yield return SectionHeading("YOUR LAPS ON THE CHARTS");
                yield return new Paragraph(new Run("Green = your best lap, purple = the optimal lap, faded = the other compared laps. Left to right is one full lap of the track."))
                {
                    Foreground = SubtleInk,
                    FontSize = 10,
                    Margin = new Thickness(0, 0, 0, 6)
                };
            }

            yield return new Paragraph(new Run(info.DisplayName.ToUpperInvariant()))
            {
                Foreground = Ink,
                FontWeight = FontWeights.Bold,
                FontSize = 10,
                Margin = new Thickness(0, 4, 0, 2)
            };
            yield return new BlockUIContainer(image) { Margin = new Thickness(0, 0, 0, 4) };
        }
    }

    private static UIElement? ChannelChartImage(TelemetryChannelInfo info, IReadOnlyList<LapTrace> timedLaps, LapTrace? bestLap, LapTrace? optimalTrace)
    {
        try
        {
            var row = new ChannelChartRow(info);
            // The best lap sorts last so it is drawn on top of the faded laps; OrderBy is stable,
            // so the other laps keep their order. With no best lap, every key is 0.
            var laps = timedLaps.OrderBy(lap => lap.LapNumber == bestLap?.LapNumber ? 1 : 0).ToList();
            // The best lap is drawn thick and green; every other lap uses the channel colour at
            // alpha 96 of 255, about 38 percent opacity.
            row.RebuildHistory(laps, lap => lap.LapNumber == bestLap?.LapNumber
                ? new ChannelChartRow.HistoryStyle(PrintBestGreen, 2.4f)
                : new ChannelChartRow.HistoryStyle(info.Color.WithAlpha(96), 1.4f));
            // The same purple as PurpleInk, so the chart matches the OPTIMAL text elsewhere in the
            // report.
            row.SetOptimalLap(optimalTrace, new SKColor(142, 63, 168));

            // The X axis always spans 0 to 100 percent of lap distance, while the Y axis uses the
            // channel's own unit and range.
            var chart = new SKCartesianChart
            {
                Width = 660,
                Height = 170,
                Series = row.Series,
                XAxes = new[] { BuildLightAxis("Lap distance %", 0, 100, AxisPosition.Start) },
                YAxes = new[] { BuildLightAxis(info.Unit, info.YMin, info.YMax, AxisPosition.End) },
                Background = SKColors.White
            };

            // The chart is drawn to a Skia image and encoded to PNG. OnLoad makes EndInit read the
            // whole stream at once, so the bitmap no longer depends on the MemoryStream, and
            // Freeze lets the document hold it.
            using var skImage = chart.GetImage();
            using var encoded = skImage.Encode(SKEncodedImageFormat.Png, 100);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(encoded.ToArray());
            bitmap.EndInit();
            bitmap.Freeze();

            return new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(224, 224, 230)),
                BorderThickness = new Thickness(1),
                Child = new Image { Source = bitmap, Width = 660, Height = 170, Stretch = Stretch.Uniform }
            };
        }
        catch
        {
            // Any failure yields null, and ChartBlocks skips that channel.
            return null;
        }
    }

    /// <summary>The theme's axis in print colours: grey labels and faint grid lines on white paper.</summary>
    private static Axis BuildLightAxis(string name, double? min, double? max, AxisPosition position)
    {
        var axis = ChartTheme.BuildAxis(name, min, max, position);
        axis.LabelsPaint = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(PrintAxisLabel);
        axis.NamePaint = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(PrintAxisLabel);
        axis.SeparatorsPaint = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(PrintGridLine) { StrokeThickness = 1f };
        return axis;
    }

    /// <summary>
    /// The shared heading style used by the sections, conversation, charts and upper-case report
    /// lines.
    /// </summary>
    private static Paragraph SectionHeading(string text) => new(new Run(text))
    {
        Foreground = PurpleInk,
        FontWeight = FontWeights.Bold,
        FontSize = 13,
        Margin = new Thickness(0, 14, 0, 4)
    };

    /// <summary>
    /// A one-unit-high filled border drawn as a horizontal divider line.
    /// </summary>
    private static Block RuleBlock() => new BlockUIContainer(new Border
    {
        Height = 1,
        Background = Rule
    })
    {
        Margin = new Thickness(0, 6, 0, 6)
    };
}
