/*
 * Lists the telemetry recordings found in the configured folders and lets the user open one or act
 * on a selection of them. RefreshFileList cancels any earlier scan and enumerates the files on a
 * background thread. It then fills _all newest first, shows the list through ApplyFilter, starts
 * one watcher per folder, and finally reads each file's details in the background. Watchers feed
 * new recordings into the front of _all through OnSessionArrived. ApplyFilter is the single place
 * that narrows _all into the visible list, rebuilds the chip row and rewrites the status line.
 * Loading goes through the MainWindow given to Attach, and Stop cancels the scan and disposes the
 * watchers.
 */
using Microsoft.Win32;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace LordeRa.LiveTelemetry
{
    /// <summary>
    /// The Telemetry page: a picker for the sessions already on disk, and the
    /// way to open one.
    /// </summary>
    public partial class SessionsPage : UserControl
    {
        /// <summary>
        /// Null until Attach is called; every use is null-guarded, so the open, day, setup and team
        /// actions do nothing before then.
        /// </summary>
        private MainWindow? _main;
        /// <summary>
        /// Reloaded on every Refresh; it supplies the folder list and the subfolder flag, and
        /// OnSubfoldersClick writes the flag back.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Belongs to the most recent RefreshFileList run; a new refresh, Unloaded or Stop cancels
        /// it.
        /// </summary>
        private CancellationTokenSource? _scanCts;
        /// <summary>
        /// Path of the most recent arrival, which LatestButton opens; it stays null until a watcher
        /// reports a file.
        /// </summary>
        private string? _latestArrival;
        /// <summary>
        /// Cleared by pressing the vehicle chip or the Not counted chip, and replaced on every
        /// Refresh.
        /// </summary>
        private VehicleKind? _onlyKind;       // opened from the home screen: show just that vehicle
        /// <summary>
        /// Set only by the folder chips and matched case-insensitively against each entry's Folder.
        /// </summary>
        private string? _onlyFolder;          // null = every folder

        /// <summary>The arena the list is narrowed to. Null leaves every session in the list.</summary>
        public Arena? Arena { get; set; }

        /// <summary>
        /// Switches the list between counted and not-counted recordings; ApplyFilter turns it off
        /// once nothing is ignored.
        /// </summary>
        private bool _showingIgnored;

        /// <summary>
        /// Every entry from the last scan plus later arrivals. Filtering never removes anything
        /// from it; only a rescan clears it.
        /// </summary>
        private readonly List<SessionFileEntry> _all = new();
        /// <summary>
        /// One watcher for each folder whose watcher could be created; folders that failed have
        /// none.
        /// </summary>
        private readonly List<NewSessionWatcher> _watchers = new();

        /// <summary>
        /// Raised with the file path after the new entry has been inserted, filtered and selected.
        /// </summary>
        public event EventHandler<string>? SessionArrived;

        public SessionsPage()
        {
            InitializeComponent();
            _settings = AppSettings.Load();
            SubfoldersBox.IsChecked = _settings.IncludeSubfolders;
            // Cancels only the scan in progress; the watchers stay until Stop or the next
            // StartWatching replaces them.
            Unloaded += (_, _) => _scanCts?.Cancel();
        }

        public void Attach(MainWindow main) => _main = main;

        /// <summary>Show the folder for this kind of vehicle.</summary>
        public void Refresh(VehicleKind? onlyKind = null)
        {
            // The folder choice is reset on every refresh, and calling with no argument also
            // clears the vehicle narrowing.
            _onlyFolder = null;
            _onlyKind = onlyKind;
            // Settings are read again so that folders or the subfolder flag saved since the last
            // load take effect in this scan.
            _settings = AppSettings.Load();
            SubfoldersBox.IsChecked = _settings.IncludeSubfolders;
            RefreshFileList();
        }

        /// <summary>Stop watching. Called on the way out of the app, so that shutting down part
        /// way through a folder scan does not then call back into a dispatcher that is gone.</summary>
        public void Stop()
        {
            _scanCts?.Cancel();
            foreach (var watcher in _watchers) watcher.Dispose();
            _watchers.Clear();
        }

        /// <summary>
        /// Replaces every watcher. Each old one is unsubscribed before it is disposed, so it can no
        /// longer reach OnSessionArrived.
        /// </summary>
        private void StartWatching(IEnumerable<string> directories)
        {
            foreach (var watcher in _watchers)
            {
                watcher.SessionArrived -= OnSessionArrived;
                watcher.Dispose();
            }
            _watchers.Clear();

            // The folders WE know already are never something that "arrived".
            var known = _all.Select(e => e.FilePath);
            foreach (string folder in directories)
            {
                try
                {
                    // If creating a watcher throws, only that folder is skipped; the other folders
                    // still get watchers.
                    var watcher = new NewSessionWatcher(folder, _settings.IncludeSubfolders, known);
                    watcher.SessionArrived += OnSessionArrived;
                    _watchers.Add(watcher);
                }
                catch (Exception)
                {
                    // A folder we cannot watch is still a folder we can list.
                }
            }
        }

        private void OnSessionArrived(object? sender, string path)
        {
            FileInfo info;
            try { info = new FileInfo(path); }
            catch (Exception) { return; }   // it was already somewhere else again

            // The owning folder is worked out by the same longest-match rule the scan uses, so
            // folder chips count arrivals too.
            var entry = new SessionFileEntry(info) { IsNew = true, Folder = OwningFolder(info.FullName, _settings.FoldersOrDefault) };
            // Details are read here, on this call, so TrackText is ready for the button label
            // below.
            entry.ResolveDetails();
            // Inserting at the front keeps the list newest first without sorting again.
            _all.Insert(0, entry);
            _latestArrival = path;

            LatestButton.Visibility = Visibility.Visible;
            string track = Shorten(entry.TrackText);
            LatestButton.Content = track.Length > 0 ? $"Open {track}" : "Open latest";

            // ApplyFilter replaces ItemsSource, so the selection has to come after it. If the
            // current filters hide the entry, it is not in the list and the selection does not
            // take.
            ApplyFilter();
            FilesList.SelectedItem = entry;
            FilesList.ScrollIntoView(entry);
            StatusLine.Text = $"Just landed: {entry.FileName} - press Enter or Open to look at it";

            SessionArrived?.Invoke(this, path);
        }

        /// <summary>
        /// Placeholder track texts give an empty result, so the button falls back to "Open latest".
        /// A longer name is cut to 18 characters and trimmed, so "Mount Panorama Circuit" becomes
        /// "Mount Panorama Cir".
        /// </summary>
        private static string Shorten(string track) =>
            track == "Unknown track" || track == "Reading..."
                ? string.Empty
                : track.Length > 18 ? track[..18].Trim() : track;

        private async void OnLatestClick(object sender, RoutedEventArgs e)
        {
            // Opens the remembered path even if the current filters no longer show it.
            if (_latestArrival is { } path) await LoadAndClose(path);
        }

        private void OnSubfoldersClick(object sender, RoutedEventArgs e)
        {
            // The flag is saved at once, and then a full rescan runs because both enumeration and
            // the watchers depend on it.
            _settings.IncludeSubfolders = SubfoldersBox.IsChecked == true;
            _settings.Save();
            RefreshFileList();
        }

        /// <summary>
        /// Applied on either side of the chosen recording, so one run can span up to 40 minutes.
        /// </summary>
        private static readonly TimeSpan SameRunWindow = TimeSpan.FromMinutes(20);

        /// <summary>
        /// Selects every recording on the same track within twenty minutes of the
        /// chosen one, and says how many drivers are named in them.
        /// </summary>
        private void OnSameRunClick(object sender, RoutedEventArgs e)
        {
            // Only the visible list is searched, so recordings hidden by the filters are never
            // added to the run.
            if (FilesList.SelectedItem is not SessionFileEntry chosen
                || FilesList.ItemsSource is not IEnumerable<SessionFileEntry> current) return;

            // Duration makes the gap absolute. With the chosen recording at 14:00, recordings at
            // 13:45 and 14:15 qualify and one at 14:25 does not; the chosen recording matches
            // itself.
            var sameRun = current.Where(s => string.Equals(s.Track, chosen.Track, StringComparison.OrdinalIgnoreCase)
                && (s.Date - chosen.Date).Duration() <= SameRunWindow).ToList();

            // Changing the selection raises OnSelectionChanged, which enables Team and Debrief
            // once two or more recordings are selected.
            FilesList.SelectedItems.Clear();
            foreach (var s in sameRun) FilesList.SelectedItems.Add(s);

            // Blank names are skipped, and names that differ only in case count once.
            int driverCount = sameRun.Select(s => s.Driver).Where(d => !string.IsNullOrWhiteSpace(d))
                                     .Distinct(StringComparer.OrdinalIgnoreCase).Count();
            StatusLine.Text = $"{sameRun.Count} recordings from the same run ({driverCount} drivers named in them)";
        }

        /// <summary>
        /// The first configured folder that exists, otherwise the default folder; it is used only
        /// as the open dialog's starting folder.
        /// </summary>
        private string CurrentDirectory =>
            _settings.FoldersOrDefault.FirstOrDefault(Directory.Exists) ?? AppSettings.DefaultTelemetryDirectory;

        // ---- Opening a recording --------------------------------------

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Day, setup history and same run need exactly one recording, team and debrief need
            // two or more, and ignore or count again need at least one.
            int count = FilesList.SelectedItems.Count;
            DayButton.IsEnabled = count == 1;
            SetupHistoryButton.IsEnabled = count == 1;
            SameRunButton.IsEnabled = count == 1;
            TeamButton.IsEnabled = count >= 2;
            TeamButton.Content = count >= 2 ? $"Team session ({count})..." : "Team session...";
            DebriefButton.IsEnabled = count >= 2;
            DebriefButton.Content = count >= 2 ? $"Test day debrief ({count})..." : "Test day debrief...";
            IgnoreButton.IsEnabled = count >= 1;
            CountAgainButton.IsEnabled = count >= 1;
        }

        private void OnDayClick(object sender, RoutedEventArgs e)
        {
            if (FilesList.SelectedItem is not SessionFileEntry entry) return;
            // Car and track are read from the file itself, and the list's Track is used only when
            // the file gives no track.
            var (carModel, track) = SessionFiles.ReadCarAndTrack(entry.FilePath);
            _main?.ShowDayFor(entry.FilePath, track ?? entry.Track, carModel, entry.Date);
        }

        private void OnSetupHistoryClick(object sender, RoutedEventArgs e)
        {
            if (FilesList.SelectedItem is not SessionFileEntry entry)
                return;

            // Item1 of the returned pair is the car model, which is all the setup book needs.
            string car = SessionFiles.ReadCarAndTrack(entry.FilePath).Item1;
            _main?.ShowSetupBookFor(car);
        }

        private async void OnTeamClick(object sender, RoutedEventArgs e)
        {
            // Paths come in the order SelectedItems holds them, and the guard matches the button's
            // enable rule.
            var paths = FilesList.SelectedItems.OfType<SessionFileEntry>().Select(s => s.FilePath).ToList();
            if (paths.Count >= 2)
                await TeamSessionFlow.RunAsync(_main, paths);
        }

        private async void OnDebriefClick(object sender, RoutedEventArgs e)
        {
            var paths = FilesList.SelectedItems.OfType<SessionFileEntry>().Select(s => s.FilePath).ToList();
            if (paths.Count >= 2)
                await TestDayDebriefFlow.RunAsync(_main, paths);
        }

        /// <summary>
        /// The initial folder is set only when it exists, because CurrentDirectory can fall back to
        /// a default folder that is missing.
        /// </summary>
        private async void OnOpenFileClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Load session",
                Filter = "Telemetry (*.ibt, *.xrk)|*.ibt;*.xrk|iRacing telemetry (*.ibt)|*.ibt|MyChron (*.xrk)|*.xrk|All files (*.*)|*.*"
            };
            if (Directory.Exists(CurrentDirectory)) dialog.InitialDirectory = CurrentDirectory;

            // ShowDialog returns true only when a file was confirmed; cancelling leaves everything
            // unchanged.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
                await LoadAndClose(dialog.FileName);
        }

        private async void OnFileDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (FilesList.SelectedItem is SessionFileEntry entry)
                await LoadAndClose(entry.FilePath);
        }

        private async void OnFileListKeyDown(object sender, KeyEventArgs e)
        {
            // Other keys are left unhandled so the list keeps its normal keyboard navigation.
            if (e.Key != Key.Enter) return;
            if (FilesList.SelectedItem is SessionFileEntry entry)
                await LoadAndClose(entry.FilePath);
        }

        /// <summary>
        /// Only loads through the main window; nothing in this method closes the page, and without
        /// Attach it does nothing.
        /// </summary>
        private async Task LoadAndClose(string path)
        {
            if (_main is not null) await _main.LoadSessionFromFileAsync(path);
        }

        // --- The list ------------------------------------------------

        private async void RefreshFileList()
        {
            // The new source is also kept in a local, so an older run that resumes after its await
            // checks its own cancelled token and stops instead of adding to _all.
            _scanCts?.Cancel();
            var cts = _scanCts = new CancellationTokenSource();

            var directories = _settings.FoldersOrDefault;

            // One folder, say where it is. Several folders cannot share one line of header.
            FolderText.Text = directories.Count == 1 ? directories[0] : string.Empty;
            FolderText.Visibility = directories.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
            FolderText.ToolTip = string.Join(Environment.NewLine, directories);

            // The list stays empty until the enumeration below returns.
            _all.Clear();
            FilesList.ItemsSource = null;

            // The scan is skipped only when none of the folders exist; a mix of present and
            // missing folders still scans.
            if (!directories.Any(Directory.Exists))
            {
                StatusLine.Text = "None of the telemetry folders could be found. iRacing saves to Documents\\iRacing\\telemetry, and Race Studio saves wherever it was pointed - add them under Folders...";
                return;
            }

            StatusLine.Text = "Scanning...";
            List<FileInfo> files;
            try
            {
                // Enumeration runs on the thread pool, and any exception is shown in the status
                // line instead of filling the list.
                files = await Task.Run(() => SessionFiles.Enumerate(directories));
            }
            catch (Exception e)
            {
                StatusLine.Text = "Could not read the folders (" + e.Message + ")";
                return;
            }

            // A newer refresh or Unloaded has taken over, so this run stops without touching _all,
            // which the newer run now owns.
            if (cts.Token.IsCancellationRequested) return;

            // Which folder owns each file is the longest of them that contains it.
            foreach (var info in files)
                _all.Add(new SessionFileEntry(info) { Folder = OwningFolder(info.FullName, directories) });

            _all.Sort((a, b) => b.Date.CompareTo(a.Date));      // newest first: what the user came for

            ApplyFilter();
            // Watching starts only after _all is filled, so the known paths given to the watchers
            // include every scanned file.
            StartWatching(directories);

            // Reading the tracks and drivers is what costs: each file has to be opened to be read.
            // So it runs behind the list, file by file, and stops as soon as the page goes.
            var pending = _all.ToList();
            try
            {
                // The token stops the loop between files. If it is already cancelled before the
                // task starts, Task.Run throws OperationCanceledException, which is caught below.
                await Task.Run(() =>
                {
                    foreach (var entry in pending)
                    {
                        if (cts.Token.IsCancellationRequested) return;
                        entry.ResolveDetails();
                    }
                }, cts.Token);
            }
            catch (OperationCanceledException) { /* the user went elsewhere */ }

            // What was read goes to disk, so it does not have to be read again.
            SessionIndexCache.Save();
        }

        /// <summary>
        /// Files are marked by file name rather than full path, so two files with the same name in
        /// different folders share one flag.
        /// </summary>
        private void OnIgnoreClick(object sender, RoutedEventArgs e)
        {
            var chosen = FilesList.SelectedItems.Cast<SessionFileEntry>().ToList();
            if (chosen.Count == 0) return;

            foreach (var entry in chosen)
                IgnoredSessions.Set(entry.FileName, true);

            // The main window is told before the list is refreshed, and ApplyFilter then drops the
            // marked files from the counted view.
            _main?.SessionsChanged();
            ApplyFilter();
            StatusLine.Text = chosen.Count == 1
                ? chosen[0].FileName + " is not counted any more. It is still there - press Not counted to bring it back."
                : $"{chosen.Count} recordings are not counted any more. Press Not counted to bring them back.";
        }

        /// <summary>
        /// The mirror image of OnIgnoreClick, shown while the not-counted view is open.
        /// </summary>
        private void OnCountAgainClick(object sender, RoutedEventArgs e)
        {
            var chosen = FilesList.SelectedItems.Cast<SessionFileEntry>().ToList();
            if (chosen.Count == 0) return;

            foreach (var entry in chosen)
                IgnoredSessions.Set(entry.FileName, false);

            _main?.SessionsChanged();
            ApplyFilter();
            StatusLine.Text = chosen.Count == 1
                ? chosen[0].FileName + " counts again."
                : $"{chosen.Count} recordings count again.";
        }

        /// <summary>
        /// Every keystroke refilters the list.
        /// </summary>
        private void OnFilterChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        /// <summary>
        /// Which of the chosen folders owns this file - the longest one, so that a folder inside
        /// another is not also counted for the outer one. Falls back to the file's own folder,
        /// which is what the page showed before more than one folder was possible.
        /// </summary>
        private static string OwningFolder(string path, IReadOnlyList<string> directories) =>
            directories.Where(directory => path.StartsWith(WithSeparator(directory), StringComparison.OrdinalIgnoreCase))
                       .OrderByDescending(directory => directory.Length)
                       .FirstOrDefault() ?? Path.GetDirectoryName(path) ?? string.Empty;

        /// <summary>
        /// The trailing separator stops C:\Tel from matching C:\Telemetry\a.ibt as if it were the
        /// owning folder.
        /// </summary>
        private static string WithSeparator(string folder) =>
            folder.EndsWith(Path.DirectorySeparatorChar) ? folder : folder + Path.DirectorySeparatorChar;

        /// <summary>
        /// The name a folder goes by when a chip has to say which one this is. A path
        /// written far enough up says nothing at the end of a chip, so a folder called
        /// <c>telemetry</c> is spoken as the folder holding it as well.
        /// </summary>
        private static string ChipName(string folder)
        {
            // For example, ...\Documents\iRacing\telemetry is shown as iRacing\telemetry, while an
            // unremarkable last name is shown alone.
            var current = new DirectoryInfo(folder);
            return VagueFolderNames.Contains(current.Name) && current.Parent is { } parent
                ? parent.Name + Path.DirectorySeparatorChar + current.Name
                : current.Name;
        }

        /// <summary>
        /// Case-insensitive, so Telemetry or LOGS count as vague too.
        /// </summary>
        private static readonly HashSet<string> VagueFolderNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "telemetry", "data", "logs", "log", "exports", "export", "downloads", "documents", "sessions"
        };

        /// <summary>
        /// The filter row. A chip only appears once there is something to choose between -
        /// a single folder, no vehicle narrowing and nothing left out
        /// leaves the page exactly as it was, and exactly as short.
        /// </summary>
        private void BuildChips(IReadOnlyList<SessionFileEntry> pool)
        {
            // pool has the ignored, arena and vehicle filters applied but not the folder one, so
            // every folder chip counts against the same set.
            var directories = _settings.FoldersOrDefault;
            bool manyFolders = directories.Count > 1;

            ChipRow.Children.Clear();
            // With one folder, no vehicle narrowing and nothing ignored, no chip row is shown.
            if (!manyFolders && _onlyKind is null && IgnoredSessions.Count == 0)
            {
                ChipRow.Visibility = Visibility.Collapsed;
                return;
            }

            ChipRow.Visibility = Visibility.Visible;

            if (manyFolders)
            {
                // All counts the whole pool, and selecting it clears the folder choice.
                ChipRow.Children.Add(Chip("All", pool.Count, _onlyFolder is null, null, () => _onlyFolder = null));

                foreach (string folder in directories)
                {
                    string chosen = folder;
                    // Entries whose Folder fell back to their own directory count under a chip
                    // only when it names that same folder.
                    int count = pool.Count(entry => string.Equals(entry.Folder, folder, StringComparison.OrdinalIgnoreCase));
                    bool current = string.Equals(_onlyFolder, folder, StringComparison.OrdinalIgnoreCase);
                    ChipRow.Children.Add(Chip(ChipName(folder), count, current, folder, () => _onlyFolder = chosen));
                }
            }

            if (_onlyKind is { } kind)
            {
                // The vehicle chip carries no count and is always shown as current; pressing it
                // clears the vehicle narrowing.
                var chip = Chip(VehicleBook.Describe(kind) + " only  ×", null, true,
                                "Opened from the home screen - press to show every vehicle", () => _onlyKind = null);
                // The extra left margin separates it from the folder chips, but only when those
                // are present.
                chip.Margin = new Thickness(manyFolders ? 14 : 0, 0, 7, 0);
                ChipRow.Children.Add(chip);
            }

            int ignored = IgnoredSessions.Count;
            if (ignored > 0)
            {
                // The count is every ignored name, not just those in this list. Toggling also
                // clears the vehicle and folder narrowing, so every ignored recording can be seen.
                var chip = Chip("Not counted", ignored, _showingIgnored,
                                "Recordings left out of every count - press to see them and bring one back",
                                () => { _showingIgnored = !_showingIgnored; _onlyKind = null; _onlyFolder = null; });
                chip.Margin = new Thickness(14, 0, 7, 0);
                ChipRow.Children.Add(chip);
            }
        }

        private Button Chip(string text, int? count, bool current, string? tip, Action choose)
        {
            // The count follows the text after three spaces, and the same label becomes the
            // automation name.
            string label = count is { } c ? $"{text}   {c}" : text;
            var button = new Button { Content = label };
            button.Style = (Style)FindResource(current ? "ChipButtonCurrent" : "ChipButton");
            button.ToolTip = tip;
            AutomationProperties.SetName(button, label);

            // ApplyFilter rebuilds the whole chip row, so the chip styles always reflect the
            // choice just made.
            button.Click += (_, _) => { choose(); ApplyFilter(); };
            return button;
        }

        /// <summary>
        /// Every question this page asks goes through here: the kind, the folder, the
        /// filter box. The home shortcut arrives here too - picking a kind carries that
        /// folder with it instead of replacing it, which is the whole point of having both.
        /// </summary>
        private void ApplyFilter()
        {
            // Trimmed, so a filter box holding only spaces counts as no filter.
            string filter = FilterBox.Text.Trim();

            if (_showingIgnored && IgnoredSessions.Count == 0)
                _showingIgnored = false;        // nothing left to show, so the button must not say it is

            // The order of steps is counted or not, then arena, then vehicle into pool, then
            // folder, then the text filter.
            var ourSeries = _all.Where(entry => IgnoredSessions.IsIgnored(entry.FileName) == _showingIgnored);
            if (Arena is { } arena)
                ourSeries = ourSeries.Where(entry => entry.Kind.Arena == arena);

            var pool = (_onlyKind is { } kind ? ourSeries.Where(entry => entry.Kind == kind) : ourSeries).ToList();
            BuildChips(pool);

            string? folder = _onlyFolder;
            // The folder filter runs after the chips are built, so choosing a folder does not
            // change the other chips' counts.
            var inFolder = folder is null ? pool : pool.Where(entry => string.Equals(entry.Folder, folder, StringComparison.OrdinalIgnoreCase)).ToList();
            var visible = filter.Length == 0 ? inFolder.ToList() : inFolder.Where(entry => entry.Matches(filter)).ToList();
            FilesList.ItemsSource = visible;

            IgnoreButton.Visibility = _showingIgnored ? Visibility.Collapsed : Visibility.Visible;
            CountAgainButton.Visibility = _showingIgnored ? Visibility.Visible : Visibility.Collapsed;
            // Lowercased with a trailing space so that it slots straight in front of "sessions".
            string kindName = _onlyKind is { } k ? VehicleBook.Describe(k).ToLowerInvariant() + " " : string.Empty;
            string location = _onlyFolder is null ? string.Empty : " in " + ChipName(_onlyFolder);

            if (_showingIgnored)
            {
                // The not-counted status counts everything in the folder and leaves out the text
                // filter.
                StatusLine.Text = inFolder.Count == 1
                    ? "1 recording is not being counted. Pick it and press Count it again to bring it back."
                    : $"{inFolder.Count} recordings are not being counted. Pick them and press Count it again to bring them back.";
                return;
            }

            // With a filter the status shows visible against total, for example "3 of 12
            // sessions"; without one it shows only the total.
            StatusLine.Text = filter.Length == 0
                ? $"{inFolder.Count} {kindName}sessions{location} - double-click one to open it, or Ctrl-click several for a test day debrief"
                : $"{visible.Count} of {inFolder.Count} {kindName}sessions{location} - double-click one to open it, or Ctrl-click several for a test day debrief";
        }
    }
}
