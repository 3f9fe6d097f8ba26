/*
 * Turns coaching text into a styled WPF FlowDocument. Build and BuildDriverReport both start from
 * NewDocument. Single lines go through LineBlock, which picks a drill, REMEMBER, heading, bullet,
 * numbered or plain paragraph, and body paragraphs and priority cards pass their text through
 * Emphasise for bold spans. Conversation text runs through AppendText, where a marker line opens a
 * speaker Section that collects the lines after it. BuildDriverReport lays out the parsed report's
 * preamble, headed sections, priority cards, style bars, drill line and conversation in that
 * order, collecting a navigation link for each heading plus one for the conversation.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Shapes = System.Windows.Shapes;
using LordeRa.Core.Analysis;

namespace LordeRa.LiveTelemetry.Analysis;

/// <summary>Renders the corrective-analysis body — the live conversation — as a
/// sectioned <see cref="FlowDocument"/>: labelled speaker blocks ("You" /
/// "Coach") instead of bolded lines, emphasis spans rendered from
/// <c>**…**</c>, REMEMBER blocks set apart.</summary>
public static class ReportDocumentBuilder
{
    /// <summary>
    /// A trimmed line equal to one of these markers starts a new speaker block; the match is exact
    /// and case-sensitive.
    /// </summary>
    private const string DriverMarker = "--- You ---";
    private const string CoachMarker = "--- Coach ---";

    /// <summary>A plain document — a body-only report — in the report reader's
    /// visual form.</summary>
    public static FlowDocument Build(string body)
    {
        var doc = NewDocument();
        // firstBlock set to true lets the first rendered paragraph drop its top margin.
        AppendText(doc, body, firstBlock: true);
        return doc;
    }

    /// <summary>
    /// Fonts and colours resolve through Resource and Ink, so a running application's theme wins,
    /// and the literal values apply only when no matching resource exists.
    /// </summary>
    private static FlowDocument NewDocument() => new()
    {
        FontFamily = Resource("UiFont", new FontFamily("Segoe UI")),
        FontSize = 14.5,
        LineHeight = 24,
        Foreground = Ink("TextBrush", Color.FromRgb(236, 239, 246)),
        Background = Brushes.Transparent,
        PagePadding = new Thickness(0),
        MaxPageWidth = 820
    };

    /// <summary>
    /// Lines go to the document's top level until a marker appears. From then on each line lands in
    /// the latest speaker Section, and a further marker adds a sibling Section rather than nesting
    /// one. A marker also clears firstBlock, so the line after it gets the normal top margin.
    /// </summary>
    private static void AppendText(FlowDocument doc, string? body, bool firstBlock)
    {
        var target = doc.Blocks;
        // Null is treated as empty, so it adds no blocks.
        foreach (var raw in (body ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // Blank lines are dropped, so the spacing between paragraphs comes only from their
            // margins.
            if (line.Length == 0) continue;
            if (line == DriverMarker || line == CoachMarker)
            {
                var section = SpeakerBlock(driver: line == DriverMarker);
                doc.Blocks.Add(section);
                target = section.Blocks;
                firstBlock = false;
                continue;
            }
            target.Add(LineBlock(line, firstBlock));
            firstBlock = false;
        }
    }

    /// <summary>A corrective-analysis report rendered as designed blocks: the
    /// prose as typographic blocks, the parsed priorities as ranked priority
    /// cards, and the player's own conversation beneath them. Returns the
    /// document plus its section navigation — one link per coaching section,
    /// the conversation grouped last.</summary>
    public static (FlowDocument Document, IReadOnlyList<TextReportWindow.SectionLink> Sections)
        BuildDriverReport(string? reportText, string? conversation,
                          StyleSummary? style, Action<int>? showSegment)
    {
        var doc = NewDocument();
        var sections = new List<TextReportWindow.SectionLink>();
        var report = CoachReport.Parse(reportText);

        // first stays true until the first block is added, giving that block zero top margin
        // whether it is a preamble line or the first heading.
        var first = true;
        foreach (var line in report.Preamble)
        {
            doc.Blocks.Add(LineBlock(line, first));
            first = false;
        }

        // The STYLE test runs case-sensitively on Heading, while the visible heading uses Title.
        // Knowing up front whether any section qualifies decides whether the fallback style block
        // below is needed.
        var hasStyle = report.Sections.Any(s => s.Heading.Contains("STYLE", StringComparison.Ordinal));
        bool styleMade = false;
        foreach (var section in report.Sections)
        {
            var heading = HeadingBlock(section.Title, first);
            first = false;
            doc.Blocks.Add(heading);
            // Each link holds the heading paragraph itself, and NavTitle only shortens the label:
            // a 30-character title becomes its first 20 characters with trailing spaces removed,
            // plus '…', while a title of up to 22 characters is kept whole.
            sections.Add(new TextReportWindow.SectionLink(NavTitle(section.Title), heading));

            // With a null style, the STYLE section keeps only its text lines.
            if (section.Heading.Contains("STYLE", StringComparison.Ordinal) && style != null)
            {
                doc.Blocks.Add(StyleBars(style));
                styleMade = true;
            }

            // Under the priorities heading, a numbered line that matches a
            // parsed priority is drawn as its card.
            var ratings = section.Heading.StartsWith("PRIORITIES", StringComparison.Ordinal)
                ? report.Priorities.GroupBy(p => p.Text).ToDictionary(g => g.Key, g => g.First())
                : null;
            // Grouping before ToDictionary keeps the first of any priorities that share the same
            // text, instead of throwing on a duplicate key.
            foreach (var line in section.Lines)
            {
                // The capture is everything after the number and its whitespace, and it must equal
                // a priority's Text exactly. For example, '2. Brake later' matches a priority
                // whose Text is 'Brake later'; any other numbered line falls through to LineBlock
                // as a numbered paragraph.
                var m = Regex.Match(line, @"^\d+\.\s+(.*)$");
                doc.Blocks.Add(ratings != null && m.Success && ratings.TryGetValue(m.Groups[1].Value, out var ranked)
                    ? PriorityCard(ranked, showSegment)
                    : LineBlock(line, first: false));
            }

            // Reports without a STYLE section get the measured bars after
            // their first section.
            if (!hasStyle && !styleMade && style != null && sections.Count == 1)
            {
                // sections.Count is 1 only right after the first heading's link is added, and
                // adding this link makes it 2, so the fallback runs at most once. A report with no
                // sections never gets the bars.
                var styleHeading = HeadingBlock("Your style, measured", false);
                doc.Blocks.Add(styleHeading);
                doc.Blocks.Add(StyleBars(style));
                sections.Add(new TextReportWindow.SectionLink("Your style", styleHeading));
                styleMade = true;
            }
        }

        // The drill line follows all sections and gets no navigation link of its own.
        if (report.DrillLine is { } drill)
        {
            doc.Blocks.Add(LineBlock(drill, first: false));
        }

        if (!string.IsNullOrWhiteSpace(conversation))
        {
            // Counting blocks first lets the link point at the first block the conversation added,
            // which is either a speaker Section or a top-level paragraph. If every line was blank,
            // no link is added.
            var at = doc.Blocks.Count;
            AppendText(doc, conversation, firstBlock: false);
            if (doc.Blocks.Count > at)
            {
                sections.Add(new TextReportWindow.SectionLink("Your conversation", doc.Blocks.ElementAt(at)));
            }
        }

        return (doc, sections);
    }

    /// <summary>A section heading's navigation label, shortened with an
    /// ellipsis when long.</summary>
    private static string NavTitle(string title)
        => title.Length > 22 ? title[..20].TrimEnd() + "…" : title;

    /// <summary>
    /// When first is set, the 24-unit top gap is removed so a heading that opens the document sits
    /// flush.
    /// </summary>
    private static Paragraph HeadingBlock(string title, bool first) => new(new Run(title))
    {
        Foreground = Ink("OptimalBrush", Color.FromRgb(200, 106, 224)),
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, first ? 0 : 24, 0, 6)
    };

    /// <summary>The measured style as designed bars on the driving colours,
    /// followed by a corner-shape gauge.</summary>
    private static Block StyleBars(StyleSummary style)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        // Each call appends one row 30 units high; r is read before the row is added, so it equals
        // the new row's index.
        void Row(string label, double fraction, string value, Brush fill)
        {
            var r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            var l = SmallText(label, Ink("TextSecondaryBrush", Color.FromRgb(169, 176, 192)));
            Grid.SetRow(l, r);
            grid.Children.Add(l);
            // Clamping keeps a sliver visible at zero and keeps the remainder column's star weight
            // from going negative when a value runs past its scale. For example, 1.4 clamps to 1.0
            // and fills the whole track.
            fraction = Math.Clamp(fraction, 0.02, 1.0);
            var track = new Grid { Height = 8, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0) };
            // The two star columns split the track in the ratio fraction to 1 - fraction. The fill
            // Border sits in column 0 only, while the well spans both columns as the background.
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
            var well = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = Ink("SurfaceSunkBrush", Color.FromRgb(32, 36, 46))
            };
            Grid.SetColumnSpan(well, 2);
            track.Children.Add(well);
            // The fill is added after the well so it draws on top.
            track.Children.Add(new Border { CornerRadius = new CornerRadius(4), Background = fill });
            Grid.SetRow(track, r);
            Grid.SetColumn(track, 1);
            grid.Children.Add(track);
            var v = SmallText(value, Ink("TextBrush", Color.FromRgb(236, 239, 246)));
            v.FontFamily = Resource("MonoFont", new FontFamily("Consolas"));
            Grid.SetRow(v, r);
            Grid.SetColumn(v, 2);
            grid.Children.Add(v);
        }

        // Column 0 holds the labels, column 1 the bars and gauge, and column 2 the values; Row
        // places its children by these indices.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });

        var orange = Ink("AccentBrush", Color.FromRgb(250, 106, 0));
        var gold = Ink("WarnBrush", Color.FromRgb(232, 176, 60));
        var green = Ink("BestBrush", Color.FromRgb(60, 208, 126));
        // TrailShare is read as a 0..1 share: 0.42 fills 42% of the track and reads '42%'.
        Row("Braking while turning", style.TrailShare, $"{style.TrailShare * 100:0}%", orange);
        // Each per-lap figure is scaled against a fixed full-track value. For example, 3.0 s of
        // coasting gives 3/6 = 0.5, half the bar, and only values above 3 turn gold; corrections
        // use 12 and a threshold of 6, slide catching uses 1.5 and 0.6.
        Row("Coasting, per lap", style.CoastPerLap / 6.0, $"{style.CoastPerLap:0.0}s",
            style.CoastPerLap > 3 ? gold : orange);
        Row("Steering corrections, per lap", style.CorrectionsPerLap / 12.0,
            $"{style.CorrectionsPerLap:0.0}",
            style.CorrectionsPerLap > 6 ? gold : green);
        Row("Catching slides, per lap", style.CatchPerLap / 1.5, $"{style.CatchPerLap:0.00}s",
            style.CatchPerLap > 0.6 ? gold : green);

        // A gauge: V-shaped at the left, U at the right, the marker where the
        // measured wait time falls between them.
        var fill = Math.Clamp((style.WaitSeconds - 0.2) / 0.6, 0, 1);
        // fill maps a wait time of 0.2 s to 0 and 0.8 s to 1, clamped beyond those. So 0.35 s
        // gives 0.25 (V-shaped), 0.5 s gives 0.5 (In between), and 0.8 s or more gives 1
        // (U-shaped).
        var shape = fill < 0.35 ? "V-shaped" : fill > 0.65 ? "U-shaped" : "In between";
        var gr = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
        var gl = SmallText("Corner shape", Ink("TextSecondaryBrush", Color.FromRgb(169, 176, 192)));
        Grid.SetRow(gl, gr);
        grid.Children.Add(gl);
        var gauge = new Grid { VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0) };
        // The V letter stays in the default column 0, the track fills column 1, and the U letter
        // goes in column 2.
        gauge.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        gauge.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        gauge.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var vLetter = SmallText("V", Ink("TextMutedBrush", Color.FromRgb(122, 130, 148)));
        var uLetter = SmallText("U", Ink("TextMutedBrush", Color.FromRgb(122, 130, 148)));
        Grid.SetColumn(uLetter, 2);
        var track2 = new Grid { Margin = new Thickness(8, 0, 8, 0), Height = 12 };
        // The marker's Auto column sits between two star columns weighted fill and 1 - fill, so it
        // slides along the track. The 0.001 floor keeps both weights positive, so at fill 0 the
        // marker sits at the left end and at fill 1 at the right.
        track2.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(Math.Max(fill, 0.001), GridUnitType.Star) });
        track2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        track2.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(Math.Max(1 - fill, 0.001), GridUnitType.Star) });
        var line = new Border { Height = 2, VerticalAlignment = VerticalAlignment.Center,
            Background = Ink("SurfaceSunkBrush", Color.FromRgb(32, 36, 46)) };
        // The line spans all three columns under the marker; the marker is added after it, so it
        // draws over the line.
        Grid.SetColumnSpan(line, 3);
        var marker = new Shapes.Ellipse { Width = 12, Height = 12, Fill = orange };
        Grid.SetColumn(marker, 1);
        track2.Children.Add(line);
        track2.Children.Add(marker);
        Grid.SetColumn(track2, 1);
        gauge.Children.Add(vLetter);
        gauge.Children.Add(track2);
        gauge.Children.Add(uLetter);
        Grid.SetRow(gauge, gr);
        Grid.SetColumn(gauge, 1);
        grid.Children.Add(gauge);
        var valueText = SmallText(shape, Ink("TextBrush", Color.FromRgb(236, 239, 246)));
        Grid.SetRow(valueText, gr);
        Grid.SetColumn(valueText, 2);
        grid.Children.Add(valueText);

        var panel = new StackPanel();
        panel.Children.Add(grid);
        var foot = SmallText(
            $"Measured from {style.Laps} clean laps - the same numbers the coach was given.",
            Ink("TextMutedBrush", Color.FromRgb(122, 130, 148)));
        foot.FontSize = 11.5;
        foot.Margin = new Thickness(0, 2, 0, 6);
        panel.Children.Add(foot);
        // BlockUIContainer hosts the WPF panel inside the flow document's block list.
        return new BlockUIContainer(panel) { Margin = new Thickness(0, 4, 0, 8) };
    }

    /// <summary>A ranked priority: its corner badge, the prescription as the
    /// body, the lost time beside it — and, when the card is tied to a corner,
    /// a link that reopens the lap on that flagged segment.</summary>
    private static Block PriorityCard(CoachPriority priority, Action<int>? showSegment)
    {
        // The card is a bordered three-column grid holding the badge, the emphasised prescription,
        // and a side stack for the cost and the link.
        var border = new Border
        {
            Background = Ink("SurfaceBrush", Color.FromRgb(23, 26, 34)),
            BorderBrush = Ink("BorderBrush", Color.FromRgb(42, 47, 58)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 14, 12)
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The badge shows 'S' plus the Segment value when one is set, such as 'S7', and otherwise
        // '#' plus the priority number.
        var badge = new Border
        {
            Background = Ink("AccentSoftBrush", Color.FromRgb(58, 34, 16)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 2, 12, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = priority.Segment is { } corner ? $"S{corner}" : $"#{priority.Number}",
                Foreground = Ink("AccentBrush", Color.FromRgb(250, 106, 0)),
                FontWeight = FontWeights.SemiBold,
                FontSize = 13
            }
        };
        grid.Children.Add(badge);
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            LineHeight = 22,
            Foreground = Ink("TextBrush", Color.FromRgb(236, 239, 246))
        };
        text.Inlines.AddRange(Emphasise(priority.Text));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // The cost and the segment link sit beside the prescription, not under
        // it — the link is an action, and an action bordering a quiet line of
        // display text reads as part of that text. A card with no cost gets
        // the link alone.
        var side = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        // The cost shows to three decimals, so 0.4 becomes '0.400s'; with no SecondsLost the side
        // stack holds at most the link.
        if (priority.SecondsLost is { } lost)
        {
            var lostText = SmallText($"{lost:0.000}s", Ink("WarnBrush", Color.FromRgb(232, 176, 60)));
            lostText.FontFamily = Resource("MonoFont", new FontFamily("Consolas"));
            lostText.FontSize = 15;
            lostText.FontWeight = FontWeights.SemiBold;
            lostText.HorizontalAlignment = HorizontalAlignment.Right;
            side.Children.Add(lostText);
        }
        // The link needs both a callback and a segment. The lambda captures segment, so a click
        // passes that corner's value to showSegment.
        if (showSegment != null && priority.Segment is { } segment)
        {
            var link = new Button
            {
                Content = "Show this corner",
                FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 8, 0, 0)
            };
            link.Click += (_, _) => showSegment(segment);
            side.Children.Add(link);
        }
        Grid.SetColumn(side, 2);
        grid.Children.Add(side);
        border.Child = grid;
        return new BlockUIContainer(border) { Margin = new Thickness(0, 10, 0, 0) };
    }

    /// <summary>
    /// The text trims with an ellipsis instead of wrapping, so a label wider than the 190-unit
    /// column of a style row is cut short.
    /// </summary>
    private static TextBlock SmallText(string text, Brush brush) => new()
    {
        Text = text,
        Foreground = brush,
        FontSize = 13,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    /// <summary>
    /// The left border and the 'You' or 'Coach' label share one colour: green for the driver and
    /// purple for the coach. Callers add the speaker's lines to the returned Section's Blocks.
    /// </summary>
    private static Section SpeakerBlock(bool driver)
    {
        var color = Ink(driver ? "BestBrush" : "OptimalBrush",
            driver ? Color.FromRgb(60, 208, 126) : Color.FromRgb(200, 106, 224));
        var section = new Section
        {
            BorderBrush = color,
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(15, 2, 0, 2),
            Margin = new Thickness(0, 20, 0, 0)
        };
        section.Blocks.Add(new Paragraph(new Run(driver ? "You" : "Coach"))
        {
            Foreground = color,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        return section;
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins: drill description, REMEMBER,
    /// heading, bullet, numbered item, then plain text.
    /// </summary>
    private static Block LineBlock(string line, bool first)
    {
        // Leading '#' characters and spaces are removed first, so '## Braking' is tested as
        // 'Braking'.
        line = line.TrimStart('#', ' ');

        // A drill line is shown by its description.
        var named = Drills.Describe(line);
        // Any description Drills.Describe returns replaces the whole line, styled as an accent
        // paragraph.
        if (named != null)
        {
            return new Paragraph(new Run(named))
            {
                Foreground = Ink("AccentBrush", Color.FromRgb(250, 106, 0)),
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 18, 0, 0)
            };
        }

        // The nine characters of 'REMEMBER:' are cut off in any letter case, and the rest is shown
        // as the saved note without Emphasise.
        if (line.StartsWith("REMEMBER:", StringComparison.OrdinalIgnoreCase))
        {
            return new Paragraph(new Run("Saved to your driver profile: " + line[9..].Trim()))
            {
                Foreground = Ink("AccentBrush", Color.FromRgb(250, 106, 0)),
                FontSize = 12.5,
                Margin = new Thickness(0, 12, 0, 0)
            };
        }
        // A numbered line in capitals is an item of a list, not a heading.
        if (CoachReport.IsHeading(line) && !Regex.IsMatch(line, @"^\d+\.\s"))
        {
            return HeadingBlock(CoachReport.Sentence(line), first);
        }
        // A line opening with '**' is not a bullet, because its second character is '*' rather
        // than a space. The negative text indent hangs the bullet in the left margin, so wrapped
        // lines align under the text.
        if (line.StartsWith("- ", StringComparison.Ordinal) ||
            line.StartsWith("* ", StringComparison.Ordinal))
        {
            return Body("•   " + line[2..].Trim(),
                new Thickness(18, 8, 0, 0), indent: -18);
        }
        // Numbered lines keep their number and hang it the same way, with a wider 22-unit margin.
        if (Regex.IsMatch(line, @"^\d+\.\s"))
        {
            return Body(line, new Thickness(22, 10, 0, 0), indent: -22);
        }
        // Only a plain paragraph marked first drops its top margin.
        return Body(line, new Thickness(0, first ? 0 : 10, 0, 0), indent: 0);
    }

    private static Paragraph Body(string text, Thickness margin, double indent)
    {
        var paragraph = new Paragraph { Margin = margin, TextIndent = indent };
        paragraph.Inlines.AddRange(Emphasise(text));
        return paragraph;
    }

    /// <summary>Splits <c>**emphasis**</c> spans out of a line as bold inlines.</summary>
    internal static IEnumerable<Inline> Emphasise(string text)
    {
        // Because the pattern has a capture group, Regex.Split places each captured span between
        // the surrounding text, so odd indices hold the emphasised parts: 'a **b** c' gives 'a ',
        // 'b', ' c'. The lazy '.+?' pairs each '**' with the next one, and an unpaired '**' stays
        // as literal text.
        var pieces = Regex.Split(text, @"\*\*(.+?)\*\*");
        for (var i = 0; i < pieces.Length; i++)
        {
            var piece = pieces[i];
            // Empty pieces appear when a span starts or ends the line, as in '**b** c', which
            // gives '', 'b', ' c'. Skipping them leaves i unchanged, so the odd-index rule still
            // holds.
            if (piece.Length == 0) continue;
            yield return i % 2 == 1 ? new Bold(new Run(piece)) : new Run(piece);
        }
    }

    /// <summary>
    /// The fallback is used when there is no current Application, no resource under the key, or a
    /// resource of another type.
    /// </summary>
    private static T Resource<T>(string key, T fallback)
        => Application.Current?.TryFindResource(key) is T found ? found : fallback;

    /// <summary>
    /// The fallback is cast to Brush so that T is Brush and any brush type found under the key is
    /// accepted, not only SolidColorBrush.
    /// </summary>
    private static Brush Ink(string key, Color fallback)
        => Resource(key, (Brush)new SolidColorBrush(fallback));
}
