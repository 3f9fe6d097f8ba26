/*
 * A window that shows one report: a header, a row of action buttons, the report text (plain or a
 * laid-out document with section links and headline tiles), a status line, a busy line while the
 * coach works, and an optional chat box whose text is handed to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace LordeRa.LiveTelemetry;

public partial class TextReportWindow : Window
{
    public sealed record Headline(string Label, string Value, Brush? Accent);

    public sealed record SectionLink(string Title, Block Target);

    private Func<string, Task>? _chat;

    public TextReportWindow(string title, string header, string body = "")
    {
        InitializeComponent();
        Title = title;
        SetHeader(header);
        SetBody(body);
    }

    public void SetHeader(string header) => HeaderText.Text = header;

    public void SetBody(string body)
    {
        Headlines.Children.Clear();
        Sections.Children.Clear();
        Questions.Children.Clear();
        Viewer.Document = new FlowDocument(new Paragraph(new Run(body))) { FontFamily = FontFamily };
    }

    public void SetReport(FlowDocument document, IReadOnlyList<SectionLink> sections,
        IReadOnlyList<Headline> headlines, IReadOnlyList<string> questions)
    {
        SetBody("");
        Viewer.Document = document;
        foreach (var headline in headlines)
        {
            var tile = new StackPanel { Margin = new Thickness(4, 4, 16, 4) };
            tile.Children.Add(new TextBlock { Text = headline.Label, Opacity = 0.7 });
            var value = new TextBlock { Text = headline.Value, FontSize = 18 };
            if (headline.Accent != null) value.Foreground = headline.Accent;
            tile.Children.Add(value);
            Headlines.Children.Add(tile);
        }
        foreach (var section in sections)
        {
            var link = new Button { Content = section.Title, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(2) };
            link.Click += (_, _) => section.Target.BringIntoView();
            Sections.Children.Add(link);
        }
        // A question goes into the chat box, ready to be answered or sent as it is.
        foreach (string question in questions)
        {
            var ask = new Button { Content = question, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(2) };
            ask.Click += (_, _) => { ChatBox.Text = question; ChatBox.Focus(); };
            Questions.Children.Add(ask);
        }
    }

    public void SetStatus(string status) => StatusText.Text = status;

    public void SetBusyMessage(string message) => BusyText.Text = message + "...";

    public void BeginBusy(string message)
    {
        SetBusyMessage(message);
        BusyText.Visibility = Visibility.Visible;
        Actions.IsEnabled = false;
        SendButton.IsEnabled = false;
    }

    public void EndBusy()
    {
        BusyText.Visibility = Visibility.Collapsed;
        Actions.IsEnabled = true;
        SendButton.IsEnabled = true;
    }

    public Button AddAction(string label, Action action) => AddButton(label, () => { action(); return Task.CompletedTask; });

    public Button AddAction(string label, Func<Task> action) => AddButton(label, action);

    private Button AddButton(string label, Func<Task> action)
    {
        var button = new Button { Content = label, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4, 0, 4, 0) };
        button.Click += async (_, _) => await action();
        Actions.Children.Add(button);
        return button;
    }

    public void EnableChat(Func<string, Task> chat)
    {
        _chat = chat;
        ChatPanel.Visibility = Visibility.Visible;
    }

    public void ScrollToEnd()
    {
        if (Viewer.Template.FindName("PART_ContentHost", Viewer) is ScrollViewer scroller) scroller.ScrollToEnd();
    }

    private async void OnSendClick(object sender, RoutedEventArgs e)
    {
        string message = ChatBox.Text.Trim();
        if (_chat == null || message.Length == 0) return;
        ChatBox.Clear();
        await _chat(message);
    }
}
