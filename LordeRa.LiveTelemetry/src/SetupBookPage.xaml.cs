/*
 * Shows one vehicle's setup runs as columns of a grid built entirely in code, with a card beneath
 * it for tyre and engine wear. ShowBook is the entry point: it loads the saved limits, fills the
 * vehicle and track pickers, then calls Fill, which asks SetupHistoryBuilder for the runs,
 * rebuilds the grid and calls FillParts. The pickers' selection handlers call Fill again. While
 * code is repopulating the pickers, the shared _filling flag makes those handlers return early.
 * The chosen vehicle and track are kept in _car and _track, and every rebuild reads them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;

namespace LordeRa.LiveTelemetry;

/// <summary>
/// One vehicle's setup history, or every vehicle's parts. The vehicle arrives as the
/// driver's text entry at the time - never as a model resolved from the plugin -
/// because a kart has not got one. The service (SetupHistoryBuilder) holds the
/// normalisation, the lap-time matching, and the "did it help" logic so that this file
/// is layout.
/// </summary>
public partial class SetupBookPage : UserControl
{
    /// <summary>
    /// One line of the parts card, bound by the XAML item template; DriftVisibility collapses the
    /// pace line when Drift is empty, and HeadlineBrush colours the used amount by how close it is
    /// to the limit.
    /// </summary>
    public sealed record PartRow(string Name, string Headline, string Detail, string Drift,
                          Visibility DriftVisibility, Brush HeadlineBrush);

    /// <summary>
    /// The vehicle as entered text; it stays null until ShowBook supplies one or FillPickers takes
    /// the first vehicle listed.
    /// </summary>
    string? _car;
    /// <summary>
    /// Null means all tracks, matching the value of the "All tracks" pick.
    /// </summary>
    string? _track;
    /// <summary>
    /// True while code sets ItemsSource or SelectedItem, so the SelectionChanged handlers ignore
    /// changes the user did not make.
    /// </summary>
    bool _filling;

    public SetupBookPage() => InitializeComponent();

    /// <summary>The arena the vehicle list is read from.</summary>
    public Arena? Arena { get; set; }

    /// <summary>
    /// Resets the track to all tracks, puts the saved limits into the boxes (no limit shows an
    /// empty box, 300 shows "300", 12.5 shows "12.5"), then builds the pickers before the grid.
    /// </summary>
    public void ShowBook(string? car)
    {
        _car = car;
        _track = null;

        var settings = AppSettings.Load();
        TyreLimitBox.Text = settings.TyreLifeKm is { } tyres ? tyres.ToString("0.#") : "";
        EngineLimitBox.Text = settings.EngineLifeHours is { } hours ? hours.ToString("0.#") : "";

        FillPickers();
        Fill();
    }

    void FillPickers()
    {
        // With no Arena the list is empty, and _car stays null if none was passed in.
        var vehicles = Arena is { } arena ? SetupHistoryBuilder.Vehicles(arena).ToList() : [];
        _car ??= vehicles.FirstOrDefault()?.Name;

        // Alias-aware: "LNK" pointed at an Armstrong folder is the same vehicle for this purpose.
        if (_car is { Length: > 0 } shown && !vehicles.Any(v => VehicleAliases.SameVehicle(v.Name, shown)))
            vehicles.Insert(0, new SetupVehicle(shown, 0, DateTime.MinValue));  // typed-in, nothing recorded against it yet

        // The try/finally clears the flag even if filling throws, or the pickers would stop
        // responding.
        _filling = true;
        try
        {
            // Name, Runs, Value -> two display lines and the identifier it stands for.
            var choices = vehicles.Select(v => new Pick(v.Name, v.Runs, v.Name)).ToList();
            VehicleBox.ItemsSource = choices;
            // Matching through aliases lets a typed name select the listed folder it refers to; no
            // match leaves nothing selected.
            VehicleBox.SelectedItem = choices.FirstOrDefault(p => VehicleAliases.SameVehicle(p.Value, _car));
            // Runs while _filling is still set, so the track picker's own change event is also
            // ignored.
            FillTracks();
        }
        finally { _filling = false; }
    }

    void FillTracks()
    {
        // With no vehicle there is nothing to list tracks for, so the track picker is emptied and
        // disabled.
        if (_car is not { Length: > 0 })
        {
            TrackBox.ItemsSource = null;
            TrackBox.IsEnabled = false;
            return;
        }

        var tracks = SetupHistoryBuilder.Tracks(_car);
        // The summary row counts the sum of the per-track runs, e.g. tracks with 4 and 3 runs give
        // "All tracks, 7 runs", and its null value selects every track.
        var choices = new List<Pick> { new("All tracks", tracks.Sum(t => t.Runs), null) };
        choices.AddRange(tracks.Select(t => new Pick(t.Track, t.Runs, t.Track)));
        TrackBox.IsEnabled = true;
        TrackBox.ItemsSource = choices;
        // Null matches the summary row's value; a named track is matched through its aliases.
        TrackBox.SelectedItem = choices.FirstOrDefault(p => p.Value is null
            ? _track is null
            : TrackAliases.SameTrack(p.Value, _track));
    }

    void OnVehicleChosen(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic changes, picks without a value, and picking the current vehicle or
        // one of its aliases, so the selected track is not lost in those cases.
        if (_filling || VehicleBox.SelectedItem is not Pick { Value: { } chosen } || VehicleAliases.SameVehicle(chosen, _car)) return;
        _car = chosen;
        // Any track chosen before belongs to the previous vehicle's list.
        _track = null;
        _filling = true;
        // Refills the tracks with change events suppressed, then redraws once here instead of
        // through OnTrackChosen.
        try { FillTracks(); }
        finally { _filling = false; }
        Fill();
    }

    void OnTrackChosen(object sender, SelectionChangedEventArgs e)
    {
        if (_filling || TrackBox.SelectedItem is not Pick pick) return;
        // A null value means "All tracks".
        _track = pick.Value;
        Fill();
    }

    void OnLimitKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter saves the limits just as leaving the box does.
        if (e.Key == System.Windows.Input.Key.Enter) OnLimitsChanged(sender, e);
    }

    void OnLimitsChanged(object sender, RoutedEventArgs e)
    {
        // Reloads before writing so only the two limits change among the saved settings; only the
        // parts card is redrawn, because the limits do not affect the grid.
        var settings = AppSettings.Load();
        settings.TyreLifeKm = Number(TyreLimitBox.Text);
        settings.EngineLifeHours = Number(EngineLimitBox.Text);
        settings.Save();
        FillParts();
    }

    /// <summary>
    /// Empty, unparsable, zero or negative text all become null, meaning no limit is set.
    /// </summary>
    static float? Number(string text) =>
        float.TryParse(text.Trim(), out var value) && value > 0 ? value : null;

    void FillParts()
    {
        var settings = AppSettings.Load();
        // Tyres are measured by distance and engines by running hours, so each gets its own unit
        // and limit below.
        var tyres = PartsLife.Tyres(_car);
        var engines = PartsLife.Engines(_car);

        var rows = new List<PartRow>();
        rows.AddRange(tyres.Parts.Select(p => Row(p, "km", settings.TyreLifeKm, p.DistanceKm)));
        rows.AddRange(engines.Parts.Select(p => Row(p, "h", settings.EngineLifeHours,
            (float)p.Running.TotalHours)));

        // The card hides when the vehicle has no tyre or engine parts.
        PartsCard.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        PartsList.ItemsSource = rows;

        // Shows the larger of the two counts rather than their sum, e.g. 2 tyre and 3 engine runs
        // read "3 runs are".
        var uncounted = Math.Max(tyres.Uncounted, engines.Uncounted);
        UncountedText.Text = uncounted == 0 ? "" :
            $"{uncounted} {(uncounted == 1 ? "run is" : "runs are")} not counted yet - they were summarised " +
            $"before distance was kept. Opening those sessions once puts them in.";
        UncountedText.Visibility = uncounted == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    PartRow Row(PartLife part, string unit, float? limit, float used)
    {
        // Past once use reaches the limit. Near runs from 85% up to the limit, e.g. with a 400 km
        // limit it starts at 340 km. With no limit neither applies.
        var past = limit is { } l && used >= l;
        var near = !past && limit is { } k && used >= k * 0.85f;

        // Reports distance and hours for every part, whichever unit the headline uses.
        var detail = $"{part.Runs.Count} {(part.Runs.Count == 1 ? "run" : "runs")}, " +
                     $"{part.DistanceKm:0.0} km, {part.Running.TotalHours:0.0} hours recorded. " +
                     $"{part.FirstUsed:d MMM} to {part.LastUsed:d MMM}.";
        if (past) detail += $"  Past the {limit:0.#} {unit} you set.";
        else if (near) detail += $"  Coming up on the {limit:0.#} {unit} you set.";

        // Last runs against first. Ragged distances, so the oldest and newest as far apart
        // as it goes - which is the question being asked: is it going off?
        var drift = part.PaceDrift(2) ?? 0;
        // Drift below 0.05 s either way, or none available, shows nothing; a positive value means
        // the latest runs are slower.
        var driftText = Math.Abs(drift) < 0.05f
            ? ""
            : drift > 0
                ? $"Its last runs are {drift:0.00}s off its first - worth a look, though a scrappy run reads the same way."
                : $"Its last runs are {Math.Abs(drift):0.00}s quicker than its first.";

        // The headline shows the amount in the part's own unit: warning colour when past, accent
        // when near, plain text otherwise.
        return new PartRow(
            part.Name,
            unit == "km" ? $"{used:0.0} km" : $"{used:0.0} h",
            detail,
            driftText,
            driftText.Length == 0 ? Visibility.Collapsed : Visibility.Visible,
            Brush(past ? "WarnBrush" : near ? "AccentBrush" : "TextBrush"));
    }

    void Fill()
    {
        // The grid is cleared of children, columns and rows because it is rebuilt from scratch on
        // every call.
        var history = SetupHistoryBuilder.Build(_car, _track, 10);
        HistoryGrid.Children.Clear();
        HistoryGrid.ColumnDefinitions.Clear();
        HistoryGrid.RowDefinitions.Clear();

        // With no history the page explains where sheets come from, refreshes the parts card for
        // the vehicle, and returns before the grid is built.
        if (history is null)
        {
            TitleChanged?.Invoke(this, (_car ?? "Setup book", "nothing written down yet"));
            StatusLine.Text = _car is { Length: > 0 } named
                ? $"Nothing written down for {named} yet. " +
                  "Setup and notes... on a session is where it goes - without it, a difference in the times " +
                  "has nothing to point at."
                : "No sheets written down yet for anything. Open a session and use Setup and notes... - " +
                  "a kart records nothing about itself, so this is the only history there is.";
            FillParts();
            return;
        }

        // The subtitle says whether the runs were read from recordings or from sheets.
        TitleChanged?.Invoke(this, (_car ?? "Setup book",
            history.FromRecordings
                ? $"{history.Runs.Count} runs, read from the recordings, oldest first"
                : $"{history.Runs.Count} runs with a sheet, oldest first"));

        FillParts();

        // Column 0 holds the row labels, 190 px wide; each run gets a 112 px column to its right.
        HistoryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        foreach (var _ in history.Runs)
            HistoryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });

        // The row index is passed along: the header takes row 0, best and typical lap rows 1 and
        // 2, then each group starts at the next free row.
        var row = 0;
        AddHeaderRow(history, row++);
        row = AddPaceRows(history, row);
        // A group is drawn only if it has entries, so an empty one leaves no heading.
        if (history.Conditions.Count > 0) row = AddGroup(history, row, "On the day", history.Conditions, isCondition: true);
        if (history.Settings.Count > 0)
            AddGroup(history, row, history.FromRecordings ? "On the car" : "On the kart", history.Settings, isCondition: false);

        // The question the page leads with: what is left to blame? A row every run agrees on
        // is not a thing to iron out. Only the changes carry colour here.
        var changes = history.Settings.Sum(setting =>
            Enumerable.Range(0, history.Runs.Count).Count(i => history.Changed(i, setting)));
        StatusLine.Text = changes == 0
            ? "No setting has changed across these runs - so nothing here explains a difference in the times."
            : $"{changes} setting changes across {history.Runs.Count} runs. A changed value is marked; " +
              $"the quickest run's column is in green." +
              (history.Unchanged > 0 ? $" The other {history.Unchanged} settings were the same every run." : "");
    }

    /// <summary>
    /// Each run's header goes above its column, leaving the label column blank.
    /// </summary>
    void AddHeaderRow(SetupHistory history, int row)
    {
        HistoryGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var i = 0; i < history.Runs.Count; i++)
        {
            var run = history.Runs[i];
            var header = new StackPanel { Margin = new Thickness(0, 0, 10, 8) };

            header.Children.Add(new TextBlock
            {
                Text = run.When.ToString("d MMM"),
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Foreground = Brush("TextBrush"),
            });
            header.Children.Add(new TextBlock
            {
                Text = run.When.ToString("HH:mm"),
                FontSize = 11,
                Foreground = Brush("TextMutedBrush"),
            });
            // The track name is shown only under "All tracks", because with one track chosen every
            // column would repeat it.
            if (_track is null && run.Track is { Length: > 0 } track)
                header.Children.Add(new TextBlock
                {
                    Text = track,
                    FontSize = 10.5,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = Brush("TextMutedBrush"),
                });

            // The named file's label, and the path behind it on hover. A run written down without
            // a file leaves this off entirely rather than printing a dash as though it had named one.
            if (run.File is { } file)
                header.Children.Add(new TextBlock
                {
                    Text = file.Label,
                    FontSize = 10.5,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 44,
                    Margin = new Thickness(0, 4, 0, 0),
                    Foreground = Brush(file.Modified ? "WarnBrush" : "AccentBrush"),
                    ToolTip = file.Folder is { } folder ? $"{file.Path}\nfrom {folder}" : file.Path,
                });

            // Offset by one past the label column.
            Add(header, row, i + 1);
        }
    }

    int AddPaceRows(SetupHistory history, int row)
    {
        var best = history.BestOfAll;

        AddLabel("Best lap", row, bold: true);
        for (var i = 0; i < history.Runs.Count; i++)
        {
            var summary = history.Runs[i].Summary;
            // Any run within 0.0005 s of the overall best is marked, so a tie highlights every
            // tied run; runs with no summary show "--".
            var isBest = summary is not null && best is { } b && summary.BestLapSeconds <= b + 0.0005f;
            AddValue(summary is null ? "--" : LapTimeFormatter.Format(summary.BestLapSeconds), row, i + 1,
                     isBest ? Brush("BestBrush") : Brush("TextBrush"), bold: isBest);
        }
        row++;

        AddLabel("Typical lap", row);
        for (var i = 0; i < history.Runs.Count; i++)
        {
            var summary = history.Runs[i].Summary;
            AddValue(summary is null ? "--" : LapTimeFormatter.Format(summary.TypicalLapSeconds), row, i + 1,
                     Brush("TextMutedBrush"));
        }

        // Returns the first row after the typical lap row.
        return row + 1;
    }

    /// <summary>A labelled band: conditions, or the named file's settings.</summary>
    int AddGroup(SetupHistory history, int row, string title, IReadOnlyList<string> settings, bool isCondition)
    {
        HistoryGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The heading spans the label column and every run column.
        var heading = new TextBlock { Text = title, Style = (Style)FindResource("SectionLabel"), Margin = new Thickness(0, 14, 0, 4) };
        Add(heading, row, 0);
        Grid.SetColumnSpan(heading, history.Runs.Count + 1);
        row++;

        foreach (var setting in settings)
        {
            AddLabel(SetupNames.Plain(setting), row);
            for (var i = 0; i < history.Runs.Count; i++)
            {
                var value = history.Runs[i].Value(setting);
                var changed = !isCondition && history.Changed(i, setting);   // conditions are never marked as changes
                // A changed setting is accent and bold, a missing value is dimmed and shows "--",
                // and anything else is in secondary colour.
                AddValue(SetupNames.Value(value) ?? "--", row, i + 1,
                    changed ? Brush("AccentBrush") : value is null ? Brush("TextDisabledBrush") : Brush("TextSecondaryBrush"),
                    bold: changed);
            }
            row++;
        }
        // Returns the first free row after the group, for the next group to start at.
        return row;
    }

    void AddLabel(string text, int row, bool bold = false)
    {
        HistoryGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Margin = new Thickness(0, 2, 14, 2),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush(bold ? "TextBrush" : "TextSecondaryBrush"),
        }, row, 0);
    }

    /// <summary>
    /// Values use the monospace font so times and numbers line up down each column.
    /// </summary>
    void AddValue(string text, int row, int column, Brush colour, bool bold = false) => Add(new TextBlock
    {
        Text = text,
        FontFamily = (FontFamily)FindResource("MonoFont"),
        FontSize = 11.5,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Margin = new Thickness(0, 2, 10, 2),
        TextTrimming = TextTrimming.CharacterEllipsis,
        Foreground = colour,
    }, row, column);

    void Add(UIElement element, int row, int column)
    {
        // Adds auto-height rows until the index exists, e.g. placing at row 5 with three rows
        // defined adds rows 3, 4 and 5.
        while (HistoryGrid.RowDefinitions.Count <= row)
            HistoryGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        HistoryGrid.Children.Add(element);
    }

    /// <summary>
    /// FindResource throws if the key is not found in the resources, so every brush name used here
    /// must be defined.
    /// </summary>
    Brush Brush(string key) => (Brush)FindResource(key);

    /// <summary>The car, and how many runs back it. Value is what the page works from.</summary>
    public sealed record Pick(string Name, int Runs, string? Value)
    {
        // Count says nothing until runs exist against it; the alias typed in that nothing points
        // at reads plainly rather than "0 runs" beside a name the driver just typed.
        public string RunsText => Runs switch
        {
            0 => "",
            1 => "1 run",
            _ => $"{Runs} runs",
        };
    }

    /// <summary>Reports the page's own title and status.</summary>
    public event EventHandler<(string Title, string? Status)>? TitleChanged;
}
