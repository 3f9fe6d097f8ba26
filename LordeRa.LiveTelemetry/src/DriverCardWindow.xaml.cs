/*
 * Shows a saved driver card in its own window. Show checks that the card has something on it,
 * renders it to a PNG in the app's cards folder, and only then builds the window. The window loads
 * that file as its preview and keeps the path, so Share and Save a copy work from the same file.
 * Render failures come back through a dialog and a false result, while copy failures appear in the
 * status line.
 */
using Microsoft.Win32;
using LordeRa.Core;
using LordeRa.Core.Analysis;
using LordeRa.LiveTelemetry.Dialogs;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace LordeRa.LiveTelemetry
{
    public partial class DriverCardWindow : Window
    {
        /// <summary>
        /// Path of the rendered PNG. Both buttons use this file rather than rendering the card
        /// again.
        /// </summary>
        private readonly string _path;

        /// <summary>
        /// Private, so every window comes through Show, which guarantees the file at path exists
        /// before the preview loads it.
        /// </summary>
        private DriverCardWindow(DriverCard card, string path)
        {
            InitializeComponent();
            _path = path;

            // Unlike the card itself, this line includes the year; blank parts are dropped.
            SubheadText.Text = string.Join("   ", new[] { card.Driver, card.Track, card.When?.ToString("ddd d MMM yyyy") }
                .Where(part => !string.IsNullOrWhiteSpace(part)));

            var preview = new BitmapImage();
            preview.BeginInit();
            // Without this the preview keeps the file open (and therefore locked) for as long as
            // the image is on screen, which then stops File.Copy from replacing it on a second run.
            preview.CacheOption = BitmapCacheOption.OnLoad;
            preview.UriSource = new Uri(path);
            preview.EndInit();
            Preview.Source = preview;

            StatusLine.Text = card.DrillLine == null
                ? "No drill on this one - a report has to set one first. Saved to " + path
                : "Saved to " + path;
        }

        /// <summary>Saves the card where everything else lives and opens it, without asking the
        /// driver where it should go.</summary>
        /// <returns>true only when the card was actually created and shown.</returns>
        public static bool Show(Window? owner, DriverCard card, string sessionFileName)
        {
            if (!card.HasAnything)
            {
                AppDialog.Show(owner, "Nothing to put on a card",
                    "This session's best lap was his best through every corner, so there is nothing to pick out as the three things to work on. That is a good session, not a problem.");
                return false;
            }

            string path;
            try
            {
                // For a session file name "monza-01" this writes "monza-01.card.png", replacing
                // any earlier card for the same session.
                path = DriverCardView.SavePng(card,
                    Path.Combine(LordeRaStorage.Folder("cards"), sessionFileName + ".card.png"));
            }
            catch (Exception ex)
            {
                AppDialog.Show(owner, "Could not make the card", ex.Message);
                return false;
            }

            // Non-modal, so Show returns true straight away; setting Owner lets the window centre
            // on the owner.
            new DriverCardWindow(card, path) { Owner = owner }.Show();
            return true;
        }

        private void OnShareClick(object sender, RoutedEventArgs e) => ShareSheet.ShareFiles(this, "Driver card", [_path]);

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save driver card",
                Filter = "PNG image (*.png)|*.png",
                FileName = Path.GetFileName(_path)
            };
            // ShowDialog returns null or false when cancelled, and either result leaves without
            // copying.
            if (dialog.ShowDialog(this) != true) return;

            try
            {
                // Overwrites any file already at the chosen location, while the copy in the cards
                // folder stays.
                File.Copy(_path, dialog.FileName, overwrite: true);
                StatusLine.Text = "Saved to " + dialog.FileName;
            }
            catch (Exception ex)
            {
                StatusLine.Text = "Could not save it: " + ex.Message;
            }
        }
    }
}
