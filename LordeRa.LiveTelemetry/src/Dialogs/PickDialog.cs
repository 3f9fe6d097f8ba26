/*
 * Asks the user to pick one name from a list; gives the name, or null when nothing was picked.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LordeRa.LiveTelemetry.Dialogs;

public static class PickDialog
{
    public static string? Show(Window owner, string title, string message, IReadOnlyList<string> names)
    {
        string? picked = null;
        var window = new Window
        {
            Title = title, Owner = owner, Width = 400, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
        };
        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        foreach (var name in names)
        {
            var button = new Button { Content = name, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 0, 6) };
            button.Click += (_, _) => { picked = name; window.Close(); };
            body.Children.Add(button);
        }
        window.Content = body;
        window.ShowDialog();
        return picked;
    }
}
