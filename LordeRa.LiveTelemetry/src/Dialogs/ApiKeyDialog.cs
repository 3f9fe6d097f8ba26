/*
 * Where the coach's access code and API key are typed in. Each box starts with the stored value;
 * Save writes what is typed and clears a box left empty. Show is true when Save was pressed.
 */
using System.Windows;
using System.Windows.Controls;
using LordeRa.LiveTelemetry.Analysis;

namespace LordeRa.LiveTelemetry.Dialogs;

public static class ApiKeyDialog
{
    public static bool Show(Window owner)
    {
        bool saved = false;
        var window = new Window
        {
            Title = "Report access", Owner = owner, Width = 480, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
        };
        var code = new TextBox { Text = AccessCodeStore.Load() ?? "", Margin = new Thickness(0, 4, 0, 12) };
        var key = new PasswordBox { Password = ApiKeyStore.Load() ?? "", Margin = new Thickness(0, 4, 0, 12) };
        var save = new Button { Content = "Save", Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
        save.Click += (_, _) =>
        {
            if (code.Text.Trim() is { Length: > 0 } c) AccessCodeStore.Save(c); else AccessCodeStore.Clear();
            if (key.Password.Trim() is { Length: > 0 } k) ApiKeyStore.Save(k); else ApiKeyStore.Clear();
            saved = true;
            window.Close();
        };
        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(new TextBlock { Text = "Access code (from your coach)" });
        body.Children.Add(code);
        body.Children.Add(new TextBlock { Text = "Or your own API key" });
        body.Children.Add(key);
        body.Children.Add(save);
        window.Content = body;
        window.ShowDialog();
        return saved;
    }
}
