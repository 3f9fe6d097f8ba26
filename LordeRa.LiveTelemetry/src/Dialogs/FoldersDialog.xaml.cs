/*
 * Lets the user edit the folders searched for recordings and whether subfolders are included. The
 * dialog works on a copy of the stored list; Add and Remove change only that copy and call Fill to
 * rebuild every row. Save reloads the settings, writes the list and the checkbox into them and
 * saves, while Cancel stores nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LordeRa.Core.Telemetry;

namespace LordeRa.LiveTelemetry.Dialogs;

/// <summary>
/// The folders searched for recordings, and whether their subfolders are searched too.
/// </summary>
public partial class FoldersDialog : Window
{
    /// <summary>
    /// Row order in FolderList matches this list, which OnRemoveClick relies on when removing by
    /// SelectedIndex.
    /// </summary>
    private readonly List<string> _folders;

    private FoldersDialog(AppSettings settings)
    {
        InitializeComponent();
        _folders = settings.FoldersOrDefault.ToList();
        SubfoldersBox.IsChecked = settings.IncludeSubfolders;
        Fill();
    }

    public static bool Show(Window owner) =>
        new FoldersDialog(AppSettings.Load()) { Owner = owner }.ShowDialog() == true;

    private void Fill()
    {
        // Rebuilds all rows and rescans each existing folder for its count; a folder that no
        // longer exists shows "not found" in the warning brush.
        FolderList.ItemsSource = _folders.Select(path => new FolderRow(
            new System.IO.DirectoryInfo(path).Name,
            path,
            System.IO.Directory.Exists(path) ? Count(path) : "not found",
            (System.Windows.Media.Brush)FindResource(System.IO.Directory.Exists(path) ? "TextSecondaryBrush" : "WarnBrush"))).ToList();
    }

    /// <summary>How many sessions the folder holds, as shown in its row.</summary>
    private string Count(string path)
    {
        try
        {
            // Any exception while scanning becomes "could not be read", so one unreadable folder
            // does not stop the list from being built.
            var n = SessionFiles.Enumerate(new[] { path }).Count;
            return n == 1 ? "1 session" : $"{n} sessions";
        }
        catch (System.Exception) { return "could not be read"; }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        RemoveButton.IsEnabled = FolderList.SelectedIndex >= 0;

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        var picker = new OpenFolderDialog
        {
            Title = "Add a telemetry folder"
        };

        // The picker opens at the first listed folder that still exists, or at its own default
        // when none does.
        var first = _folders.FirstOrDefault(System.IO.Directory.Exists);
        if (first is not null)
            picker.InitialDirectory = first;

        if (picker.ShowDialog(this) != true)
            return;

        // Paths are compared ignoring case, so adding a folder already listed with different
        // casing changes nothing.
        if (!_folders.Contains(picker.FolderName, System.StringComparer.OrdinalIgnoreCase))
        {
            _folders.Add(picker.FolderName);
            Fill();
        }
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        var i = FolderList.SelectedIndex;
        if (i >= 0 && i < _folders.Count)
        {
            _folders.RemoveAt(i);
            Fill();
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Reloading just before saving means only the folder list and the subfolder flag come from
        // this dialog; every other setting is whatever is on disk now.
        var settings = AppSettings.Load();
        settings.Folders           = _folders;
        settings.IncludeSubfolders = SubfoldersBox.IsChecked == true;
        settings.Save();
        DialogResult = true;
    }

    /// <summary>One row per configured folder. <c>Path</c> is the full name.</summary>
    public sealed record FolderRow(string Name, string Path, string Status, System.Windows.Media.Brush StatusBrush);
}
