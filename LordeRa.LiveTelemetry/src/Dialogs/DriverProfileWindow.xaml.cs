/*
 * Edits the plain-text driver profile file for one vehicle kind in a modal window. _saved holds
 * the text last read or written, and every test for unsaved changes compares the box with it: the
 * Save button, the status line and the prompt on closing. Save writes the whole box to the file
 * and moves _saved forward only when the write succeeds, so a failed write still counts as
 * unsaved.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using LordeRa.Core.Analysis;

namespace LordeRa.LiveTelemetry.Dialogs;

/// <summary>
/// A short note the coach reads before every report - who the driver is and what their stats mean. Kept per vehicle kind.
/// </summary>
public partial class DriverProfileWindow : Window
{
    private readonly string _path;
    private string _saved = string.Empty;
    private string _readError = string.Empty;

    private DriverProfileWindow(VehicleKind kind)
    {
        InitializeComponent();

        _path = DriverProfile.FilePathFor(kind);

        if (kind.IsKart)
            TitleText.Text = "Kart driver profile";

        // The file is made before it's read, so a first open doesn't start from nothing.
        DriverProfile.EnsureExists(kind);

        try
        {
            _saved = File.Exists(_path) ? File.ReadAllText(_path) : string.Empty;
        }
        catch (Exception ex)
        {
            _saved = string.Empty;
            _readError = "Couldn't read the profile: " + ex.Message;
            Say(_readError);
            NotesBox.IsReadOnly = true;
        }

        // Assigning the text raises TextChanged, but because it equals _saved the Save button
        // stays disabled.
        NotesBox.Text = _saved;

        Loaded += (_, _) =>
        {
            NotesBox.Focus();
            NotesBox.CaretIndex = NotesBox.Text.Length;
            ShowCount();
        };

        // Unchanged text closes without asking. When the prompt returns true the text is saved,
        // and a failed write cancels the close so the edit stays in the box; otherwise the window
        // closes and the edit is dropped.
        Closing += (_, e) =>
        {
            if (NotesBox.Text == _saved)
                return;

            if (AppDialog.Confirm(this, "Save your changes?", "You have edited the profile. Save before closing?", "Save", "Discard"))
                e.Cancel = !Save();
        };
    }

    public static void Show(Window owner, VehicleKind kind)
    {
        var window = new DriverProfileWindow(kind);

        // Without a loaded owner the window is centred on the screen instead of on an owner.
        if (owner is not null && owner.IsLoaded)
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        window.ShowDialog();
    }

    private void OnNotesChanged(object sender, RoutedEventArgs e)
    {
        SaveButton.IsEnabled = NotesBox.Text != _saved;
        ShowCount();
    }

    private void ShowCount()
    {
        if (_readError.Length > 0)
        {
            Say(_readError);
            return;
        }
        // Only lines whose first non-space character is '-' count as notes. Example: "- brakes
        // late\n  - smooth hands\nLikes oversteer" gives 2.
        var count = NotesBox.Text.Split('\n').Count(line => line.TrimStart().StartsWith('-'));
        var unsaved = NotesBox.Text != _saved ? "  -  unsaved changes" : string.Empty;

        Say(count switch
        {
            0 => "No notes yet. The coach reads this before every report." + unsaved,
            1 => "1 note. The coach reads this before every report." + unsaved,
            _ => $"{count} notes. The coach reads these before every report." + unsaved
        });
    }

    /// <summary>
    /// Returns whether the write succeeded so the Closing handler can keep the window open on
    /// failure.
    /// </summary>
    private bool Save()
    {
        try
        {
            File.WriteAllText(_path, NotesBox.Text);
            _saved = NotesBox.Text;
            SaveButton.IsEnabled = false;
            ShowCount();
            return true;
        }
        catch (Exception ex)
        {
            Say("Couldn't save: " + ex.Message);
            return false;
        }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e) => Save();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnRevealClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Explorer's /select switch opens the containing folder with the profile file
            // highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_path}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Say("Couldn't open the folder: " + ex.Message);
        }
    }

    private void Say(string message) => StatusText.Text = message;
}
