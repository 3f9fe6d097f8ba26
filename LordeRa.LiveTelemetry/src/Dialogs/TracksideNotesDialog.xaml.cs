/*
 * Builds and saves the trackside note for one recording file. The constructor loads any saved note
 * and the values carried over from the car's last session, and BuildSheet turns them into boxes.
 * Every box is registered in _boxes through Watch, and FlagCarried compares it against _carried on
 * each edit. The Fill button loads the LordeRa account and lists matching sessions; choosing one
 * records a link and fills the boxes. Each fill is tracked in _filled and _lastFill so the next
 * choice can take it back first. Save turns every registered box into the setup through
 * SheetToSave and writes the note, and the dialog result says whether anything changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using LordeRa.LiveTelemetry.LordeRaLink;

namespace LordeRa.LiveTelemetry.Dialogs
{
    /// <summary>
    /// What a loaded recording ran last on this track. A kart runs the same settings all day
    /// and the day after, so a note has to start from them rather than ask for them again.
    /// </summary>
    public partial class TracksideNotesDialog : Window
    {
        /// <summary>
        /// Every editable box on the sheet, keyed by setting name without regard to case, so that
        /// "Air temp" and "air temp" are one setting. It holds the fixed grid boxes as well as the
        /// list rows. SheetToSave reads only this map, so a row that was not registered through
        /// Watch is never saved.
        /// </summary>
        private readonly Dictionary<string, TextBox> _boxes = new(StringComparer.OrdinalIgnoreCase);
        private readonly string _sessionFileName;
        private readonly TracksideNote? _existing;
        private readonly DateTime? _recordedAt;
        private readonly string _trackName;
        private readonly LoadedSession _session;
        /// <summary>
        /// Chooses only which example wording the two hint lines show.
        /// </summary>
        private readonly bool _kart;
        /// <summary>
        /// True when the loaded session carries a setup YAML. This switches BuildSheet between a
        /// read-only list of what the file holds and an editable sheet seeded from carried values.
        /// </summary>
        private readonly bool _ownSetup;
        /// <summary>
        /// Read once in the constructor. Every later comparison uses this same snapshot: greying,
        /// the "was" hints, and dropping unchanged values on save.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _carried;

        // What LordeRa returned for the account, and whether choosing a session fills the notes.
        private LordeRaSnapshot? _lordeRa;
        /// <summary>
        /// Set to false only while SelectCandidate(fill: false) runs. This lets the selection
        /// handler record the link without touching the boxes.
        /// </summary>
        private bool _fillOnSelection = true;

        // Every session in the account, shown when nothing near this recording matched.
        private IReadOnlyList<LordeRaCandidate> _everySession = [];

        // What the note is linked to, and whether someone chose it. The second keeps a later
        // automatic match from undoing a choice that was made deliberately.
        private Guid? _linkedSessionId;
        private Guid? _linkedEventId;
        private DateTime? _linkedAtUtc;
        private bool _linkSetByUser;
        /// <summary>
        /// True while code changes the list's selection or items. OnRsSessionChosen then records
        /// the resulting link as not chosen by the driver.
        /// </summary>
        private bool _selectingInCode;

        /// <summary>What the dialog last wrote into the sheet and the two text boxes, with the values it
        /// replaced - so choosing another session can put back what it itself wrote, and leave
        /// anything the driver typed since.</summary>
        private readonly Dictionary<string, Filled> _filled = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The Changes and Feel text exactly as the last fill left it, or null when no fill is
        /// outstanding. Comparing it to the current text tells whether the driver has edited since.
        /// </summary>
        private (string Changes, string Feel)? _lastFill;

        /// <summary>
        /// Private, so Show is the only way to open the dialog.
        /// </summary>
        private TracksideNotesDialog(
            string sessionFileName, LoadedSession session, DateTime? recordedAt, bool beforeReport, string? lordeRaUnavailable)
        {
            InitializeComponent();
            _sessionFileName = sessionFileName;
            _session = session;
            // The link fields start from the saved note, so reopening keeps the link. With no note
            // they are null and _linkSetByUser is false.
            _existing = TracksideNotes.Load(sessionFileName);
            _linkedSessionId = _existing?.LordeRaSessionId;
            _linkedEventId = _existing?.LordeRaEventId;
            _linkedAtUtc = _existing?.LinkedAtUtc;
            _linkSetByUser = _existing?.LinkSetByUser ?? false;
            _recordedAt = recordedAt;
            _trackName = session.Stats.TrackName;

            _kart = VehicleBook.KindFor(session.Stats.CarName, session.Source).IsKart;

            _ownSetup = session.CarSetupYaml is not null;

            // The arguments narrow which earlier values are offered. The result is a plain
            // name-to-value map.
            _carried = TracksideNotes.LastValues(session.Stats.CarName, recordedAt, sessionFileName, session.Driver);

            // ShowSignedInAsync returns early unless FillButton is visible. Hiding the button here
            // therefore also skips the account lookup on load.
            if (lordeRaUnavailable is not null)
            {
                FillButton.Visibility = Visibility.Collapsed;
                RsStatus.Text = lordeRaUnavailable;
                RsStatus.Margin = new Thickness(4, 0, 8, 0);
            }
            // A note saved before starts the boxes with its text; with no note they start empty.
            ChangesBox.Text = _existing?.Changes ?? "";
            FeelBox.Text = _existing?.Feel ?? "";
            ChangesHint.Text = _kart
                ? "e.g. new tyres, cleaned the carb, moved the seat forward - or why the setup was changed"
                : "e.g. why the setup was changed, a new tyre set, a different fuel load";
            FeelHint.Text = _kart
                ? "e.g. twitchy into turn 1, pushing wide at the hairpin, rear hopping on exit, revving out down the straight"
                : "e.g. loose on entry to turn 1, understeer on exit of the hairpin, locking the fronts at the end of the straight";

            // Must run after _existing and _carried are set, because every box is filled from
            // those two.
            BuildSheet();

            // Launched as a step in "Build the report": one more on the way, not the whole
            // of saving a note about a session - the buttons say so.
            if (beforeReport)
            {
                SkipButton.Content = "Skip";
                SaveButton.Content = "Write the report";
            }

            // Both steps wait for Loaded, so the window appears before the async account lookup.
            // ShowSignedInAsync catches its own failures.
            Loaded += async (_, _) =>
            {
                FeelBox.Focus();
                await ShowSignedInAsync();
            };
        }

        /// <summary>
        /// The dialog frames both launch points the same way - the menu item that edits notes on
        /// demand, and the step that opens before a report.
        /// </summary>
        public static bool Show(Window owner, string sessionFileName, LoadedSession session, DateTime? recordedAt, bool beforeReport = false, string? lordeRaUnavailable = null)
        {
            // Owner is set before ShowDialog so the layout's CenterOwner placement centres on that
            // window.
            var dialog = new TracksideNotesDialog(sessionFileName, session, recordedAt, beforeReport, lordeRaUnavailable)
            {
                Owner = owner
            };
            // Gives true only when Save stored the note and something in it changed. Skip, Cancel,
            // Escape, closing the window, or a save with nothing new all give false.
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// The setup sheet, built from whatever the car ran. A file from iRacing itself arrives
        /// with the whole setup in it, and typing that out would be filling in what the file
        /// already holds; a file without one starts from what the car's last session ran.
        /// </summary>
        private void BuildSheet()
        {
            // The setup saved in this note, or an empty map. A saved value takes priority over a
            // carried one.
            var written = _existing?.Setup ?? new();

            // A fixed grid for what every session has - pressures per corner, temperatures and
            // the session kind - and a list of the other settings under it.
            AddFixedLabel("", 0, 0);
            // The header row: column 0 is left for row labels and corner c goes in column c + 1.
            for (int c = 0; c < SessionSetup.Corners.Length; c++) AddFixedLabel(SessionSetup.Corners[c], 0, c + 1, centred: true);

            if (!_ownSetup)
            {
                // Each corner gets a cold and a hot box, named by SessionSetup.ColdPressure and
                // HotPressure. IsFixed recognises the same names, so these settings never appear
                // again in the list below.
                AddFixedLabel("Cold psi", 1, 0);
                AddFixedLabel("Hot psi", 2, 0);
                for (int c = 0; c < SessionSetup.Corners.Length; c++)
                {
                    AddFixedBox(SessionSetup.ColdPressure(SessionSetup.Corners[c]), 1, c + 1, written);
                    AddFixedBox(SessionSetup.HotPressure(SessionSetup.Corners[c]), 2, c + 1, written);
                }
            }
            else
            {
                // The file knows the pressures, and they are in the list of what it ran below.
                FixedGrid.RowDefinitions[0].Height = new GridLength(0);
            }
            // These rows are built in both branches. With the file's own setup the whole border is
            // collapsed, but the boxes are still registered through Watch, so temperatures or a
            // session kind saved earlier still go back through SheetToSave.
            AddFixedLabel("Air / track C", 3, 0);
            AddFixedBox("Air temp", 3, 1, written);
            AddFixedBox("Track temp", 3, 2, written);
            AddFixedLabel("Race / testing", 4, 0);
            // Spans the four value columns.
            AddFixedBox("Session", 4, 1, written, 4);

            if (_ownSetup)
            {
                // The setup was read off the car, so the dialog shows it rather than asking again.
                // Read with the same code the report uses, so the sheet and the report see the same set.
                FixedFields.Visibility = Visibility.Collapsed;
                // Only items whose Source is Recorded are listed here; items from any other
                // source are not shown in this list.
                var ran = SessionSetup.For(_session, _existing, null).Items.Where(i => i.Source == SetupSource.Recorded).ToList();
                SheetCaption.Text = ran.Count > 0
                    ? $"Read from the iRacing file - {ran.Count} settings. Add anything the file does not hold."
                    : "This file has no setup in it. Add what the car ran.";
                // Groups keep the order in which they first appear. Each group gets a heading
                // followed by its rows.
                foreach (var group in ran.GroupBy(i => i.Group))
                {
                    SheetRows.Children.Add(new TextBlock
                    {
                        Text = group.Key, FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(6, 8, 6, 2)
                    });
                    foreach (var item in group) SheetRows.Children.Add(ReadOnlyRow(item.Name, item.Value));
                }
                // Settings the note itself wrote, other than the fixed ones, become editable rows
                // under the read-only list, so they survive the next save.
                foreach (var (name, value) in written.Where(kv => !IsFixed(kv.Key)))
                    AddSettingRow(name, value);
            }
            else
            {
                SheetCaption.Text = _carried.Count > 0
                    ? "Starts from the last session on this kart - change only what changed. Grey values are carried over."
                    : "Nothing recorded for this kart yet. Fill in what it ran - the next session starts from here.";
                // The union of carried and saved names, minus the fixed ones, deduplicated without
                // regard to case and sorted alphabetically.
                var names = _carried.Keys.Concat(written.Keys)
                    .Where(n => !IsFixed(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
                foreach (var name in names)
                {
                    // Saved value first, then carried, then empty. For example, with Gearing
                    // carried as 11/82 and saved as 11/83, the box shows 11/83 and FlagCarried
                    // adds "was 11/82".
                    var value = written.TryGetValue(name, out var typed) ? typed
                        : _carried.TryGetValue(name, out var carried) ? carried
                        : "";
                    AddSettingRow(name, value);
                }
            }
        }

        /// <summary>Whether the setting has its own box in the fixed grid - a pressure, a
        /// temperature or the session kind.</summary>
        private static bool IsFixed(string name)
            => SessionSetup.Corners.Any(c => name.Equals(SessionSetup.ColdPressure(c), StringComparison.OrdinalIgnoreCase)
                                              || name.Equals(SessionSetup.HotPressure(c), StringComparison.OrdinalIgnoreCase))
            || name.Equals("Air temp", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Track temp", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Session", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Adds a muted caption to FixedGrid at the given row and column.
        /// </summary>
        private void AddFixedLabel(string text, int row, int column, bool centred = false)
        {
            var label = new TextBlock
            {
                Text = text, Style = (Style)FindResource("Caption"),
                Foreground = (Brush)FindResource("TextMutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = centred ? HorizontalAlignment.Center : HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 10, 2)
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            FixedGrid.Children.Add(label);
        }

        /// <summary>
        /// Registered through Watch, so it is saved like a list row. Its Tag is never set, so a
        /// fixed box only greys and never shows a "was" hint.
        /// </summary>
        private void AddFixedBox(string name, int row, int column, IReadOnlyDictionary<string, string> written, int columnSpan = 1)
        {
            // Pressures, temperatures and session flags belong to each session and are never
            // carried forward, so a missing value stays empty here.
            var value = written.TryGetValue(name, out var typed) ? typed
                : !SessionSetup.IsPerSession(name) && _carried.TryGetValue(name, out var carried) ? carried
                : "";
            var box = new TextBox
            {
                Text = value, Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(0, 3, 6, 3),
                HorizontalContentAlignment = HorizontalAlignment.Center, ToolTip = name
            };
            Watch(name, box);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, column);
            Grid.SetColumnSpan(box, columnSpan);
            FixedGrid.Children.Add(box);
        }

        /// <summary>
        /// Returns the new row so a fill can remove it later. It returns null when an existing box
        /// was updated, and UndoLastFill reads that null as "restore the old text". A name already
        /// in _boxes can belong to a fixed grid box, and then that box is the one updated.
        /// </summary>
        private UIElement? AddSettingRow(string name, string value)
        {
            // A setting the sheet already has is updated in place, not repeated - the sheet is
            // what would be written, and two rows writing the same name would be ambiguous.
            if (_boxes.TryGetValue(name, out var existing))
            {
                existing.Text = value;
                return null;
            }
            // Name stretches, value is 120 wide, and the "was" hint is 110 wide.
            var grid = new Grid { Margin = new Thickness(6, 3, 6, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });

            var label = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            var box = new TextBox { Text = value, Padding = new Thickness(8, 5, 8, 5) };
            var coaching = new TextBlock
            {
                Style = (Style)FindResource("Caption"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0), Foreground = (Brush)FindResource("AccentBrush")
            };
            // Lets FlagCarried find the hint that belongs to this box.
            box.Tag = coaching;
            Watch(name, box);

            Grid.SetColumn(box, 1);
            Grid.SetColumn(coaching, 2);
            grid.Children.Add(label);
            grid.Children.Add(box);
            grid.Children.Add(coaching);
            SheetRows.Children.Add(grid);
            return grid;
        }

        /// <summary>
        /// A setting read from the file, shown but not edited.
        /// </summary>
        private UIElement ReadOnlyRow(string name, string value)
        {
            var grid = new Grid { Margin = new Thickness(12, 1, 6, 1) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A row keeps only the last part of its name, under a list that is already grouped.
            int slash = name.LastIndexOf(" / ", StringComparison.Ordinal);
            grid.Children.Add(new TextBlock
            {
                Text = slash > 0 ? name[(slash + 3)..] : name, FontSize = 12,
                Foreground = (Brush)FindResource("TextSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis
            });
            var box = new TextBlock { Text = value, FontSize = 12, FontFamily = (FontFamily)FindResource("MonoFont") };
            Grid.SetColumn(box, 1);
            grid.Children.Add(box);
            return grid;
        }

        /// <summary>
        /// The indexer replaces any box already registered under the name. The first FlagCarried
        /// call gives the box its right colour before any edit.
        /// </summary>
        private void Watch(string name, TextBox box)
        {
            _boxes[name] = box;
            box.TextChanged += (_, _) => FlagCarried(name, box);
            FlagCarried(name, box);
        }

        /// <summary>
        /// Greys a value that is the same as what was carried over, and shows the carried value
        /// beside one that changed.
        /// </summary>
        private void FlagCarried(string name, TextBox box)
        {
            bool same = _carried.TryGetValue(name, out var carried)
                && string.Equals(box.Text.Trim(), carried, StringComparison.OrdinalIgnoreCase);
            box.Foreground = (Brush)FindResource(same ? "TextMutedBrush" : "TextBrush");
            if (box.Tag is TextBlock coaching)
                coaching.Text = carried is not null && !same && box.Text.Trim().Length > 0 ? $"was {carried}" : "";
        }

        private void OnAddSettingClick(object sender, RoutedEventArgs e) => AddSetting();

        /// <summary>
        /// Enter is marked handled so the key goes no further. In the name box with a value already
        /// typed, Enter adds straight away.
        /// </summary>
        private void OnAddKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Enter in the name box moves to the value; in the value box it adds.
            if (sender == NewSettingName && NewSettingValue.Text.Trim().Length == 0)
            {
                NewSettingValue.Focus();
                return;
            }
            AddSetting();
        }

        /// <summary>
        /// An empty name only refocuses the name box. An empty value still adds a row, which
        /// SheetToSave then skips. A name already on the sheet updates that row instead of adding
        /// one.
        /// </summary>
        private void AddSetting()
        {
            string name = NewSettingName.Text.Trim();
            string value = NewSettingValue.Text.Trim();
            if (name.Length == 0) { NewSettingName.Focus(); return; }
            AddSettingRow(name, value);
            NewSettingName.Text = "";
            NewSettingValue.Text = "";
            NewSettingName.Focus();
        }

        /// <summary>The setup written down: what the sheet says right now. A value that is the
        /// same as what was carried forward is dropped, unless the note already held it.</summary>
        private Dictionary<string, string> SheetToSave()
        {
            // Passes over every registered box, the fixed grid included.
            var written = _existing?.Setup ?? new();
            var setup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, box) in _boxes)
            {
                string value = box.Text.Trim();
                // Clearing a box drops that setting from the saved note.
                if (value.Length == 0) continue;
                string? carried = _carried.TryGetValue(name, out var c) ? c : null;
                // Kept if the note already held the name, nothing was carried for it, or the value
                // differs from the carried one. For example, with 11/82 carried and the box at
                // 11/82, the value is dropped unless the saved note already had Gearing.
                if (written.ContainsKey(name) || carried is null || !string.Equals(carried, value, StringComparison.OrdinalIgnoreCase))
                    setup[name] = value;
            }
            return setup;
        }

        /// <summary>
        /// A null name leaves the status unchanged; any exception is swallowed.
        /// </summary>
        private async Task ShowSignedInAsync()
        {
            // With LordeRa unavailable the button is hidden and there is nothing to show.
            if (FillButton.Visibility != Visibility.Visible) return;
            try
            {
                var who = await LordeRaAccount.SignedInAsAsync();
                if (who is not null)
                {
                    RsStatus.Text = $"Signed in to LordeRa as {who}.";
                    SignOutButton.Visibility = Visibility.Visible;
                }
            }
            catch { /* leave the status as it is */ }
        }

        /// <summary>
        /// The fastest lap the car did in this recording, in seconds. Prefers the lap time in the
        /// recording's cached session summary, and falls back to the laps held in the loaded file.
        /// </summary>
        private float? RecordingBestLap()
        {
            // The cached time is used only when it is above zero. Otherwise the result is the
            // smallest positive lap time in the file, or null when there is none.
            var cached = SessionSummaryCache.ByFileName(_sessionFileName)?.BestLapSeconds;
            if (cached is { } seconds && seconds > 0f) return seconds;
            var fromLaps = _session.Laps
                .Where(lap => lap.LapTimeSeconds is { } t && t > 0f)
                .Select(lap => lap.LapTimeSeconds!.Value)
                .ToList();
            return fromLaps.Count > 0 ? fromLaps.Min() : null;
        }

        private async void OnFillClick(object sender, RoutedEventArgs e)
        {
            // Disabled so a second load cannot start while one runs. The finally re-enables it,
            // including after the early returns.
            FillButton.IsEnabled = false;
            RsStatus.Text = "Reading your LordeRa sessions...";
            try
            {
                var data = await LordeRaData.LoadAsync(this);
                _lordeRa = data;
                // A null result is reported as not signed in.
                if (_lordeRa is null)
                {
                    RsStatus.Text = "Not signed in to LordeRa.";
                    return;
                }
                // Refreshes the signed-in line and shows Sign out when a name comes back.
                await ShowSignedInAsync();

                // The sessions near this recording come first.
                var candidates = LordeRaMatch.Candidates(_lordeRa, _recordedAt, _trackName, _session.Stats.CarName, RecordingBestLap());
                if (candidates.Count == 0)
                {
                    ShowEverything(WhyNothingMatched());
                    return;
                }
                ShowCandidates(candidates);

                // Four cases. A linked session still among the candidates is reselected without
                // filling. A linked session that is gone switches to the full list. With no link,
                // a first candidate marked Likely is selected and filled. Otherwise the driver is
                // asked to pick.
                if (_linkedSessionId is { } known
                    && candidates.FirstOrDefault(c => c.Session.SyncId == known) is { } again)
                {
                    // Shown again rather than quietly refilled.
                    SelectCandidate(again, fill: false);
                    RsStatus.Text = _linkSetByUser
                        ? "Linked to the session you picked. Choose another to change it."
                        : "Linked to this session already. Choose another to change it.";
                }
                else if (_linkedSessionId is not null)
                    ShowEverything("The session this was linked to is not near this recording any more.");
                else if (candidates[0].Likely)
                    SelectCandidate(candidates[0], fill: true);
                else
                    RsStatus.Text = "Pick the LordeRa session this recording came from, or press Show every session.";
            }
            catch (Exception ex)
            {
                // An InvalidOperationException's message is shown as it is; any other error gets a
                // prefix.
                RsStatus.Text = ex is InvalidOperationException
                    ? ex.Message : $"Couldn't read LordeRa: {ex.Message}";
            }
            finally
            {
                FillButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Emptying _everySession makes the search handler do nothing while only candidates are
        /// shown.
        /// </summary>
        private void ShowCandidates(IReadOnlyList<LordeRaCandidate> candidates)
        {
            _everySession = [];
            RsSessions.ItemsSource = candidates;
            RsPicker.Visibility = Visibility.Visible;
            RsSearchRow.Visibility = Visibility.Collapsed;
            ShowAllButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// With no account data loaded there is nothing to list. Otherwise the search row appears
        /// and the Show every session button hides, since it is already in effect.
        /// </summary>
        private void ShowEverything(string why)
        {
            if (_lordeRa is null) return;
            _everySession = LordeRaMatch.Everything(_lordeRa, _recordedAt);
            RsSessions.ItemsSource = _everySession;
            RsPicker.Visibility = Visibility.Visible;
            RsSearchRow.Visibility = Visibility.Visible;
            ShowAllButton.Visibility = Visibility.Collapsed;
            RsStatus.Text = _everySession.Count == 0
                ? $"{why} There are no sessions in your LordeRa account at all yet."
                : $"{why} Every session, newest first - pick the one this recording came from.";
        }

        /// <summary>
        /// The checks run in order: a sim car first, then a missing date, then the day-window
        /// message. The date is shown as abbreviated weekday, day and abbreviated month.
        /// </summary>
        private string WhyNothingMatched()
        {
            var kind = VehicleBook.KindFor(_session.Stats.CarName, _session.Source);
            if (kind.IsSim) return "LordeRa records real track days, so a sim session is not in it.";
            if (_recordedAt is not { } when) return "This recording does not say when it was made, so nothing could be matched to it.";
            return $"Nothing in LordeRa within a day of {when:ddd d MMM}.";
        }

        private void OnShowAllClick(object sender, RoutedEventArgs e) => ShowEverything("Showing everything.");

        /// <summary>
        /// Always filters the full list rather than the one on screen, so deleting characters
        /// widens the results again. The items are swapped under _selectingInCode, so any selection
        /// change this causes is not counted as the driver's choice.
        /// </summary>
        private void OnRsSearchChanged(object sender, TextChangedEventArgs e)
        {
            if (_everySession.Count == 0) return;
            var text = RsSearchBox.Text;
            var shown = _everySession.Where(c => LordeRaMatch.Mentions(c, text)).ToList();
            _selectingInCode = true;
            try { RsSessions.ItemsSource = shown; }
            finally { _selectingInCode = false; }
            if (shown.Count == 0) RsStatus.Text = $"No session mentions \"{text.Trim()}\".";
        }

        /// <summary>
        /// Setting SelectedItem raises SelectionChanged synchronously while both flags hold. The
        /// finally puts them back, so later clicks count as the driver's and fill.
        /// </summary>
        private void SelectCandidate(LordeRaCandidate candidate, bool fill)
        {
            _selectingInCode = true;
            _fillOnSelection = fill;
            try { RsSessions.SelectedItem = candidate; }
            finally
            {
                _selectingInCode = false;
                _fillOnSelection = true;
            }
        }

        /// <summary>
        /// An automatic selection never replaces a link the driver chose. For example, after the
        /// driver picks session A, a selection made in code leaves A linked, although the handler
        /// that called this still goes on to fill.
        /// </summary>
        private void RememberLink(LordeRaCandidate candidate, bool byUser)
        {
            if (_linkSetByUser && !byUser && _linkedSessionId is not null) return;
            _linkedSessionId = candidate.Session.SyncId;
            _linkedEventId = candidate.Event?.SyncId;
            _linkedAtUtc = DateTime.UtcNow;
            _linkSetByUser = byUser;
        }

        /// <summary>Take back what the last fill from LordeRa wrote, leaving anything the
        /// driver has typed since alone. A setting this dialog added is removed again; one that was
        /// already on the sheet gets its earlier value back.</summary>
        private void UndoLastFill()
        {
            foreach (var (name, filled) in _filled)
            {
                // A value edited since it was filled is left as it is.
                if (!_boxes.TryGetValue(name, out var box) || box.Text != filled.Wrote) continue;
                if (filled.Row is { } row)
                {
                    SheetRows.Children.Remove(row);
                    _boxes.Remove(name);
                }
                else box.Text = filled.Before ?? "";
            }
            _filled.Clear();
            // The two text boxes are cleared only when both still hold exactly what the fill
            // wrote.
            if (_lastFill is { } last && ChangesBox.Text == last.Changes && FeelBox.Text == last.Feel)
            {
                ChangesBox.Text = "";
                FeelBox.Text = "";
            }
            _lastFill = null;
        }

        private void OnRsSessionChosen(object sender, SelectionChangedEventArgs e)
        {
            // Ignores a selection cleared by swapping the list.
            if (_lordeRa is null || RsSessions.SelectedItem is not LordeRaCandidate candidate) return;
            // The link is recorded before the fill check, so a selection made with fill: false
            // still links.
            RememberLink(candidate, byUser: !_selectingInCode);
            if (!_fillOnSelection) return;

            var note = LordeRaMatch.ToNote(_lordeRa, candidate);

            // Choosing another session after filling puts back what this dialog itself wrote
            // before writing the new one. Anything the driver typed differently asks first.
            if ((ChangesBox.Text.Trim().Length > 0 || FeelBox.Text.Trim().Length > 0)
                && (_lastFill is not { } last || ChangesBox.Text != last.Changes || FeelBox.Text != last.Feel))
            {
                if (!AppDialog.Confirm(this, "Replace what's written?", "The boxes already have notes in them. Replace them with what LordeRa has for this session?", "Replace", "Keep mine")) return;
            }
            // Runs before the empty check, so an earlier fill is taken back even when the new
            // session has nothing to give.
            UndoLastFill();

            if (note.IsEmpty)
            {
                RsStatus.Text = "That session has no setup changes or feedback in LordeRa yet.";
                return;
            }
            // Records each box's text before the fill (null when there was no box) and the row, if
            // one was created, so UndoLastFill can reverse exactly this fill.
            foreach (var (name, value) in note.Setup ?? new Dictionary<string, string>())
            {
                _boxes.TryGetValue(name, out var before);
                UIElement? row = AddSettingRow(name, value);
                _filled[name] = new Filled(value, before?.Text, row);
            }
            ChangesBox.Text = note.Changes;
            FeelBox.Text = note.Feel;
            // Taken from the boxes after assignment, so later comparisons match exactly what they
            // hold.
            _lastFill = (ChangesBox.Text, FeelBox.Text);

            RsStatus.Text = "Filled from LordeRa - check it over, add anything it missed.";
        }

        /// <summary>
        /// Clearing _lordeRa makes the selection handler ignore the list. The link fields are left
        /// as they are, so a saved link is kept.
        /// </summary>
        private async void OnSignOutClick(object sender, RoutedEventArgs e)
        {
            await LordeRaAccount.SignOutAsync();
            _lordeRa = null;
            RsSessions.ItemsSource = null;
            RsPicker.Visibility = Visibility.Collapsed;
            SignOutButton.Visibility = Visibility.Collapsed;
            RsStatus.Text = "Signed out of LordeRa on this machine.";
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            var setup = SheetToSave();

            // The session name comes from the saved note and is null when there was none. The link
            // fields go into the note as they stand.
            var note = new TracksideNote(ChangesBox.Text.Trim(), FeelBox.Text.Trim(), DateTime.UtcNow,
                _session.Stats.CarName, _session.Stats.TrackName, _recordedAt, _existing?.SessionName, setup, _session.Driver,
                _linkedSessionId, _linkedEventId, _linkedAtUtc, _linkSetByUser);

            // Worth coming back to the report for only when something was actually written down,
            // the same as before there was a setup sheet to write into.
            var before = _existing?.Setup ?? new();
            // True when the setup gained, lost or changed a value, or either text changed. For
            // example, reopening a note and pressing Save with no edits saves it but gives false.
            bool changed = setup.Count != before.Count
                || setup.Any(kv => !before.TryGetValue(kv.Key, out var o) || o != kv.Value)
                || note.Changes != (_existing?.Changes ?? "") || note.Feel != (_existing?.Feel ?? "");
            try
            {
                TracksideNotes.Save(_sessionFileName, note);
            }
            catch (Exception ex)
            {
                // A failed save shows the error and keeps the dialog open, with nothing lost.
                AppDialog.Show(this, "Couldn't save the notes", ex.Message);
                return;
            }
            // Setting DialogResult also closes the window.
            DialogResult = changed;
        }

        /// <summary>
        /// Closes without saving. The layout marks this button IsCancel, so Escape does the same.
        /// </summary>
        private void OnSkipClick(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Wrote is the text the fill put in. Before is the box text before the fill, or null when
        /// the fill created the row. Row is that created row, or null when an existing box was
        /// updated.
        /// </summary>
        private sealed record Filled(string Wrote, string? Before, UIElement? Row);
    }
}
