/*
 * Lists every vehicle name found in the recorded sessions, lets the user join names into one
 * vehicle or split them again, and sets what kind of machine a single name is and whether it is
 * simulated. Fill reads the session folders through the index cache, collects run count, last use
 * and source per name, and rebuilds _rows from scratch. Keeper and Remember both read _rows. Every
 * change is written through VehicleAliases or VehicleBook, sets _changed, and then calls Fill so
 * the list matches what is stored. Show returns _changed once the modal window closes.
 */
using System.Windows;
using System.Windows.Controls;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;

namespace LordeRa.LiveTelemetry.Dialogs;

/// <summary>
/// The vehicles - their names, and what each one is.
///
/// One vehicle can go by several names. <see cref="VehicleAliases"/> is the single place a vehicle is
/// written. Ctrl-click the names in this dialog that are the same vehicle and from then on they count
/// as one. Separate them again and each name is its own vehicle once more.
///
/// The other thing is what a name is - see <see cref="VehicleBook"/>: the kind of machine, and whether
/// it is driven in a simulator. This dialog is where that is answered.
/// </summary>
public partial class VehiclesDialog : Window
{
    /// <summary>
    /// Set by any join, separate or kind change, and returned by Show whatever way the window was
    /// closed.
    /// </summary>
    private bool _changed;
    private bool _settingKind;                                  // so setting the check box does not write the kind back

    /// <summary>
    /// Replaced by each Fill, most recently used first; Keeper relies on this order to choose the
    /// name a joined vehicle keeps.
    /// </summary>
    private List<VehicleRow> _rows = new();

    /// <summary>
    /// Reached only through Show. Fill runs after InitializeComponent because it writes to
    /// VehicleList and StatusLine.
    /// </summary>
    private VehiclesDialog()
    {
        InitializeComponent();
        Fill();
    }

    public static bool Show(Window owner)
    {
        var dialog = new VehiclesDialog { Owner = owner };
        dialog.ShowDialog();
        return dialog._changed;
    }

    // ---------------------------------------------------------------------------------------- the list

    private void Fill()
    {
        var settings = AppSettings.Load();
        // Case-insensitive keys, so "Kart" and "kart" are one name; updating an existing key keeps
        // the spelling seen first.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var lastSeen = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var sources = new Dictionary<string, SessionSource>(StringComparer.OrdinalIgnoreCase);  // what records as each name

        foreach (var file in SessionFiles.Enumerate(settings.FoldersOrDefault))
        {
            var cached = SessionIndexCache.Get(file.FullName, file.Length);
            // Skips files the cache gives nothing for, or whose vehicle name is null or empty;
            // only the second part of the cached pair is used. A name of only spaces counts as
            // empty and is skipped too.
            if (cached is not var (_, car) || string.IsNullOrWhiteSpace(car)) continue;

            car = car.Trim();
            counts[car] = counts.GetValueOrDefault(car) + 1;
            // The last file read for a name decides its source, so a name recorded by both sources
            // takes whichever file is enumerated later.
            sources[car] = SessionFiles.IsMyChron(file.FullName) ? SessionSource.MyChron : SessionSource.IRacing;

            // The recorded start time is used when StartedAt has one; otherwise the file's last
            // write time stands in.
            var when = SessionFiles.StartedAt(file.FullName) ?? file.LastWriteTime;
            if (!lastSeen.TryGetValue(car, out var seen) || when > seen) lastSeen[car] = when;
        }

        // Keys are names counted as another vehicle; values are the names they are counted as.
        var aliases = VehicleAliases.All();

        // every name there is: the ones that ran, and the ones that do not but are taken to be the
        // same vehicle as one that does
        _rows = counts.Keys.Concat(aliases.Keys).Concat(aliases.Values).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(name => lastSeen.GetValueOrDefault(name))
            .ThenBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Select(name => Row(name, counts, lastSeen, aliases, sources))
            .ToList();

        // A new ItemsSource clears the selection, which is why Remember selects its row again
        // afterwards.
        VehicleList.ItemsSource = _rows;
        StatusLine.Text = _rows.Count switch
        {
            0 => "No vehicles yet - open the session list once so the recordings are read.",
            1 => "One vehicle. Nothing to join up.",
            _ => $"{_rows.Count} names across your recordings.",
        };
    }

    private static VehicleRow Row(string name, Dictionary<string, int> counts, Dictionary<string, DateTime> lastSeen,
        IReadOnlyDictionary<string, string> aliases, Dictionary<string, SessionSource> sources)
    {
        // 0 for names with no recording, which shows as "0 runs".
        var runs = counts.GetValueOrDefault(name);
        var last = lastSeen.TryGetValue(name, out var seen) ? $"last used {seen:d MMM yyyy}" : "not in any recording";
        // An alias row reads "Counted as <kept name>" followed by the last-used text.
        var detail = aliases.TryGetValue(name, out var kept) ? $"Counted as {kept}   -   {last}" : last;
        // A name with no recording is looked up as if it came from MyChron.
        var kind = VehicleBook.KindFor(name, sources.GetValueOrDefault(name, SessionSource.MyChron));

        return new VehicleRow(name, detail, runs == 1 ? "1 run" : $"{runs} runs", aliases.ContainsKey(name), kind, !VehicleBook.IsKnown(name));
    }

    // ---------------------------------------------------------------------------------------- the kind of vehicle

    private void ShowKind()
    {
        var picked = VehicleList.SelectedItems.Cast<VehicleRow>().ToList();
        // Several selected rows could have different kinds, so the panel is shown only for exactly
        // one.
        if (picked.Count != 1)
        {
            KindPanel.Visibility = Visibility.Collapsed;        // nothing to be - or several - so nothing to say
            return;
        }

        var row = picked[0];
        var kind = row.Kind;

        KindPanel.Visibility = Visibility.Visible;
        KindLabel.Text = row.KindIsGuess ? $"{row.Name.ToUpperInvariant()} - GUESSED FROM THE FILE" : row.Name.ToUpperInvariant();
        MachineList.ItemsSource = VehicleBook.Machines.Select(machine => new MachineChoice(
            machine,
            VehicleBook.Describe(machine),
            (Style)FindResource(machine == kind.Machine ? "ChipButtonCurrent" : "ChipButton"))).ToList();

        _settingKind = true;
        SimBox.IsChecked = kind.IsSim;
        _settingKind = false;
    }

    private void OnMachineClick(object sender, RoutedEventArgs e)
    {
        if (VehicleList.SelectedItem is not VehicleRow row || sender is not Button { Tag: MachineKind machine }) return;
        // Changes only the machine and keeps the row's arena. The button's Tag is bound to its
        // MachineChoice.Machine.
        Remember(row, new VehicleKind(machine, row.Kind.Arena));
    }

    private void OnSimClick(object sender, RoutedEventArgs e)
    {
        if (_settingKind || VehicleList.SelectedItem is not VehicleRow row) return;
        // An unset (null) check box counts as a real track.
        Remember(row, new VehicleKind(row.Kind.Machine, SimBox.IsChecked == true ? Arena.Simulator : Arena.Real));
    }

    private void Remember(VehicleRow row, VehicleKind kind)
    {
        VehicleBook.Set(row.Name, kind);
        _changed = true;

        var name = row.Name;                                    // Fill() is about to throw every row away
        Fill();
        // Fill made new row objects, so the row is found again by name. Selecting it fires
        // OnSelectionChanged, which redraws the kind panel.
        var again = _rows.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        if (again is not null) VehicleList.SelectedItem = again;

        // Written after Fill so it replaces the row-count message that Fill writes.
        StatusLine.Text = kind.IsSim
            ? $"\"{name}\" is a {VehicleBook.Describe(kind.Machine).ToLowerInvariant()} driven in a simulator."
            : $"\"{name}\" is a {VehicleBook.Describe(kind.Machine).ToLowerInvariant()} on a real track.";
    }

    // ---------------------------------------------------------------------------------------- joining

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var picked = VehicleList.SelectedItems.Cast<VehicleRow>().ToList();
        // Joining needs at least two names. Separating needs at least one selected name that is
        // already an alias.
        JoinButton.IsEnabled = picked.Count > 1;
        SeparateButton.IsEnabled = picked.Any(r => r.IsAlias);
        ShowKind();

        // With three rows picked, for example, this reads: These 3 are all "<the one highest in
        // the list>".
        SameAsLabel.Text = picked.Count switch
        {
            0 => "Ctrl-click two names to say they are the same vehicle.",
            1 => $"Ctrl-click another name to say it is the same vehicle as \"{picked[0].Name}\".",
            _ => $"These {picked.Count} are all \"{Keeper(picked).Name}\".",
        };
    }

    /// <summary>The name the joined vehicle wears - the one highest in the list, which is the most recently used.</summary>
    private VehicleRow Keeper(IEnumerable<VehicleRow> picked) => picked.OrderBy(r => _rows.IndexOf(r)).First();

    private void OnJoinClick(object sender, RoutedEventArgs e)
    {
        var picked = VehicleList.SelectedItems.Cast<VehicleRow>().ToList();
        if (picked.Count < 2) { StatusLine.Text = "Ctrl-click the names that are the same vehicle."; return; }

        var keeper = Keeper(picked);
        // Each picked name other than the keeper is pointed at the keeper's name.
        foreach (var row in picked.Where(r => r != keeper)) VehicleAliases.Rename(row.Name, keeper.Name);

        _changed = true;
        var joined = string.Join(", ", picked.Where(r => r != keeper).Select(r => $"\"{r.Name}\""));
        Fill();
        // Set after Fill; Fill's own message would otherwise replace it.
        StatusLine.Text = $"{joined} now counts as \"{keeper.Name}\" - its runs, its setup sheets, and its tyre and engine mileage with it.";
    }

    private void OnSeparateClick(object sender, RoutedEventArgs e)
    {
        // Rows that are not aliases are ignored, so a mixed selection separates only its alias
        // rows.
        var picked = VehicleList.SelectedItems.Cast<VehicleRow>().Where(r => r.IsAlias).ToList();
        if (picked.Count == 0) return;

        // A null target is what this dialog passes to make a name its own vehicle again.
        foreach (var row in picked) VehicleAliases.Rename(row.Name, null);

        _changed = true;
        var split = string.Join(", ", picked.Select(r => $"\"{r.Name}\""));
        Fill();
        StatusLine.Text = $"{split} {(picked.Count == 1 ? "is its own vehicle" : "are their own vehicles")} again.";
    }

    // ---------------------------------------------------------------------------------------- other

    private void OnDoneClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A record, so Keeper's IndexOf matches rows by value. Names in _rows are distinct, so no two
    /// rows compare equal.
    /// </summary>
    public sealed record VehicleRow(string Name, string Detail, string Runs, bool IsAlias, VehicleKind Kind, bool KindIsGuess);

    /// <summary>
    /// Bound by the chip template: Label is the content, Machine goes into Tag for OnMachineClick,
    /// and ChipStyle marks the current machine.
    /// </summary>
    public sealed record MachineChoice(MachineKind Machine, string Label, Style ChipStyle);
}
