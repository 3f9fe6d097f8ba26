/*
 * Lists every track name found in the recorded sessions and lets the user join names that are the
 * same track, or split them again, through TrackAliases. Show is true when anything changed.
 */
using System.Windows;
using System.Windows.Controls;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;

namespace LordeRa.LiveTelemetry.Dialogs;

public static class TracksDialog
{
    public static bool Show(Window owner)
    {
        bool changed = false;
        var window = new Window
        {
            Title = "Tracks", Owner = owner, Width = 520, Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var list = new ListBox { SelectionMode = SelectionMode.Extended };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        void Fill()
        {
            var names = SessionFiles.Enumerate(AppSettings.Load().FoldersOrDefault)
                .Select(f => SessionIndexCache.Get(f.FullName, f.Length)?.Track)
                .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!.Trim());
            var aliases = TrackAliases.All();
            list.ItemsSource = names.Concat(aliases.Keys).Concat(aliases.Values)
                .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)
                .Select(n => aliases.TryGetValue(n, out var kept) ? $"{n}  (counted as {kept})" : n).ToList();
        }
        string Name(object item) => ((string)item).Split("  (counted as ")[0];

        var join = new Button { Content = "Same track", Padding = new Thickness(12, 4, 12, 4) };
        join.Click += (_, _) =>
        {
            var picked = list.SelectedItems.Cast<object>().Select(Name).ToList();
            if (picked.Count < 2) { status.Text = "Ctrl-click the names that are the same track."; return; }
            foreach (var name in picked.Skip(1)) TrackAliases.Rename(name, picked[0]);
            changed = true;
            Fill();
            status.Text = $"{string.Join(", ", picked.Skip(1))} now counts as \"{picked[0]}\".";
        };
        var separate = new Button { Content = "Separate", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
        separate.Click += (_, _) =>
        {
            // Renaming a name to nothing makes it its own track again.
            foreach (var name in list.SelectedItems.Cast<object>().Select(Name).ToList()) TrackAliases.Rename(name, "");
            changed = true;
            Fill();
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(join);
        buttons.Children.Add(separate);
        var body = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(status, Dock.Bottom);
        DockPanel.SetDock(buttons, Dock.Bottom);
        body.Children.Add(status);
        body.Children.Add(buttons);
        body.Children.Add(list);
        window.Content = body;
        Fill();
        window.ShowDialog();
        return changed;
    }
}
