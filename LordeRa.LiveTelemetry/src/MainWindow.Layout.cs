/*
 * Builds the main window's visual tree in code and handles lap-distance interaction on its charts.
 * InitializeComponent creates the navigation bars, banners, day-runs pane, action bar, sidebar
 * with track map, tiles and the Laps and channel lists, chart area and stacked pages, and wires
 * each control to a handler. The
 * fixed delta chart and every chart made from the channel template get the same four mouse
 * handlers. A press on any of them starts one shared drag state: start and end fractions, a width
 * flag, and the chart holding mouse capture. UpdateDrag extends that state and EndDrag turns it
 * into a segment window. Lap distance is a 0–1 fraction that maps to chart X values of 0–100, and
 * the cursor and selection overlays are placed from that mapping on each chart in the overlay
 * lists.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using LordeRa.LiveTelemetry.Charting;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LiveChartsCore.Drawing;
using LiveChartsCore.SkiaSharpView.WPF;
using LordeRa.Core.Analysis;
using LordeRa.Core.Telemetry;
using SVappsLAB.iRacingTelemetrySDK;
using SkiaSharp;
using Velopack;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace LordeRa.LiveTelemetry;

public partial class MainWindow : Window
{
    private static readonly TelemetryChannel[] LiveChannels =
    {
        TelemetryChannel.Throttle,
        TelemetryChannel.Brake,
        TelemetryChannel.Speed,
        TelemetryChannel.Gear
    };

    private static readonly TelemetryChannel[] DefaultReviewChannels =
    {
        TelemetryChannel.Throttle,
        TelemetryChannel.Brake,
        TelemetryChannel.Speed,
        TelemetryChannel.Gear
    };

    private static readonly TelemetryChannel[] DefaultKartChannels =
    {
        TelemetryChannel.Throttle,
        TelemetryChannel.Rpm,
        TelemetryChannel.SteeringAngle,
        TelemetryChannel.SteeringAngle
    };

    /// <summary>
    /// Four colours for comparison laps; the first entry has the same RGB values as ComparisonBlue.
    /// </summary>
    private static readonly SKColor[] ComparisonColors =
    {
        new SKColor(74, 168, 232),
        new SKColor(240, 111, 168),
        new SKColor(240, 180, 41),
        new SKColor(61, 232, 196)
    };

    private static readonly TimeSpan StreamRenderInterval = TimeSpan.FromMilliseconds(150);
    private static readonly SKColor BestLapGreen = new(60, 208, 126);
    private static readonly SKColor ComparisonBlue = new(74, 168, 232);

    /// <summary>
    /// Set on the first InitializeComponent call, so a second call returns at once instead of
    /// building a second tree and attaching every handler twice.
    /// </summary>
    private bool _contentLoaded;

    internal Border TopBar = null!;
    internal Button ArenaSim = null!;
    internal Button ArenaTrack = null!;
    internal Button NavSessions = null!;
    internal Button NavHistory = null!;
    internal Button NavSetups = null!;
    internal Button SettingsButton = null!;
    internal MenuItem ReportAccessItem = null!;
    internal MenuItem UpdatesItem = null!;
    internal Border SubNav = null!;
    internal DockPanel SessionsBar = null!;
    internal Button DayPrevButton = null!;
    internal ComboBox DayBox = null!;
    internal Button DayNextButton = null!;
    internal Button FindButton = null!;
    internal Button SubSession = null!;
    internal Button SubCharts = null!;
    internal Button SubDay = null!;
    internal TextBlock DayStatus = null!;
    internal StackPanel HistoryBar = null!;
    internal Button SubProgress = null!;
    internal Button SubReports = null!;
    internal Border UpdateBanner = null!;
    internal TextBlock UpdateText = null!;
    internal Border NewRunBanner = null!;
    internal TextBlock NewRunText = null!;
    internal Border DayRunsPane = null!;
    internal TextBlock DayRunsHint = null!;
    internal ListBox DayRunsList = null!;
    internal TextBlock ViewTitle = null!;
    internal TextBlock ViewSubtitle = null!;
    internal TextBlock ConnectionStatus = null!;
    internal Border ActionBar = null!;
    internal TextBlock ReferenceStatus = null!;
    internal Button NotesButton = null!;
    internal Button CornersButton = null!;
    internal Button LoggerButton = null!;
    internal Button SetupButton = null!;
    internal Button DampersButton = null!;
    internal Button ReportButton = null!;
    internal Button BackToLiveButton = null!;
    internal Button MoreButton = null!;
    internal ContextMenu MoreMenu = null!;
    internal MenuItem TeamMateMenu = null!;
    internal MenuItem ClearComparisonsItem = null!;
    internal Grid ChartsView = null!;
    internal Border Sidebar = null!;
    internal CheckBox ShowOptimalCheck = null!;
    internal Grid MapPanel = null!;
    internal TrackMapControl MainTrackMap = null!;
    internal WrapPanel TilesPanel = null!;
    internal TextBlock TileBestLap = null!;
    internal TextBlock TileOptimal = null!;
    internal TextBlock TileCar = null!;
    internal TextBlock TileTrack = null!;
    internal TextBlock TileAirTrack = null!;
    internal TextBlock TileLaps = null!;
    internal Border TileFuelCard = null!;
    internal TextBlock TileFuel = null!;
    internal Border TileBiasCard = null!;
    internal TextBlock TileBias = null!;
    internal Grid DeltaChartHost = null!;
    internal ItemsControl ChannelChartHost = null!;
    internal SessionPage SessionPageView = null!;
    internal SessionsPage SessionsPageView = null!;
    internal DayPage DayPageView = null!;
    internal SetupBookPage SetupBookPageView = null!;
    internal ProgressPage ProgressPageView = null!;
    internal ReportsPage ReportsPageView = null!;

    /// <summary>
    /// All layout is created here rather than loaded from markup; the fields above stay null until
    /// this runs.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }
        _contentLoaded = true;

        // Top bar: arenas, main navigation and the settings menu.
        ArenaSim = NavButton("Sim", OnArenaSimClick);
        ArenaTrack = NavButton("Track", OnArenaTrackClick);
        NavSessions = NavButton("Sessions", OnNavSessionsClick);
        NavHistory = NavButton("History", OnRailProgressClick);
        NavSetups = NavButton("Setups", OnRailSetupBookClick);
        SettingsButton = NavButton("Settings", OnMoreClick);
        ReportAccessItem = MenuEntry("Report access", OnReportAccessClick);
        UpdatesItem = MenuEntry("Check for updates", OnCheckForUpdatesClick);
        SettingsButton.ContextMenu = new ContextMenu
        {
            Items =
            {
                MenuEntry("Folders", OnRailFoldersClick),
                MenuEntry("Tracks", OnRailTracksClick),
                MenuEntry("Vehicles", OnRailVehiclesClick),
                ReportAccessItem,
                MenuEntry("How to use", OnHowToUseClick),
                UpdatesItem
            }
        };
        TopBar = new Border
        {
            Padding = new Thickness(8, 4, 8, 4),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { ArenaSim, ArenaTrack, NavSessions, NavHistory, NavSetups, SettingsButton }
            }
        };

        // Sub navigation: sessions bar and history bar.
        DayPrevButton = NavButton("<", OnDayPrevClick);
        DayBox = new ComboBox { MinWidth = 160, Margin = new Thickness(2) };
        DayBox.SelectionChanged += OnDayChosen;
        DayNextButton = NavButton(">", OnDayNextClick);
        FindButton = NavButton("Find", OnRailSessionsClick);
        SubSession = NavButton("Session", OnRailSessionClick);
        SubCharts = NavButton("Charts", OnRailChartsClick);
        SubDay = NavButton("Day", OnRailDayClick);
        DayStatus = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        SessionsBar = new DockPanel
        {
            Children = { DayPrevButton, DayBox, DayNextButton, FindButton, SubSession, SubCharts, SubDay, DayStatus }
        };
        SubProgress = NavButton("Progress", OnRailProgressClick);
        SubReports = NavButton("Reports", OnRailReportsClick);
        HistoryBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { SubProgress, SubReports }
        };
        SubNav = new Border
        {
            Padding = new Thickness(8, 2, 8, 2),
            Child = new Grid { Children = { SessionsBar, HistoryBar } }
        };

        // Banners.
        UpdateText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        UpdateBanner = new Border
        {
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(8, 4, 8, 4),
            Child = new DockPanel
            {
                Children =
                {
                    Docked(NavButton("Later", OnUpdateLaterClick), Dock.Right),
                    Docked(NavButton("Restart", OnUpdateRestartClick), Dock.Right),
                    UpdateText
                }
            }
        };
        NewRunText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        NewRunBanner = new Border
        {
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(8, 4, 8, 4),
            Child = new DockPanel
            {
                Children =
                {
                    Docked(NavButton("Dismiss", OnNewRunDismissClick), Dock.Right),
                    Docked(NavButton("Open", OnNewRunOpenClick), Dock.Right),
                    NewRunText
                }
            }
        };

        // Runs of the chosen day.
        DayRunsHint = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
        DayRunsList = new ListBox();
        DayRunsList.SelectionChanged += OnDayRunChosen;
        DayRunsPane = new Border
        {
            Width = 240,
            Child = new DockPanel { Children = { Docked(DayRunsHint, Dock.Top), DayRunsList } }
        };

        // View header.
        ViewTitle = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold };
        ViewSubtitle = new TextBlock { Opacity = 0.7 };
        ConnectionStatus = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var header = new DockPanel
        {
            Margin = new Thickness(12, 8, 12, 4),
            Children =
            {
                Docked(ConnectionStatus, Dock.Right),
                new StackPanel { Children = { ViewTitle, ViewSubtitle } }
            }
        };

        // Action bar with the more menu.
        ReferenceStatus = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        NotesButton = NavButton("Notes", OnNotesClick);
        CornersButton = NavButton("Corners", OnCornerAnalysisClick);
        LoggerButton = NavButton("Logger", OnLoggerClick);
        SetupButton = NavButton("Setup", OnSetupClick);
        DampersButton = NavButton("Dampers", OnDampersClick);
        ReportButton = NavButton("Report", OnDriverReportClick);
        BackToLiveButton = NavButton("Back to live", OnBackToLiveClick);
        MoreButton = NavButton("More", OnMoreClick);
        TeamMateMenu = new MenuItem { Header = "Team mate" };
        ClearComparisonsItem = MenuEntry("Clear comparisons", OnClearComparisonsClick);
        MoreMenu = new ContextMenu
        {
            Items =
            {
                MenuEntry("Driver card", OnDriverCardClick),
                TeamMateMenu,
                MenuEntry("Compare session", OnCompareSessionClick),
                ClearComparisonsItem,
                MenuEntry("Save target", OnSaveTargetClick),
                MenuEntry("Load target", OnLoadTargetClick),
                MenuEntry("Clear reference lap", OnClearReferenceLapClick)
            }
        };
        MoreButton.ContextMenu = MoreMenu;
        ActionBar = new Border
        {
            Padding = new Thickness(12, 4, 12, 4),
            Child = new DockPanel
            {
                Children =
                {
                    Docked(new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            NotesButton, CornersButton, LoggerButton, SetupButton,
                            DampersButton, ReportButton, BackToLiveButton, MoreButton
                        }
                    }, Dock.Right),
                    ReferenceStatus
                }
            }
        };

        // Sidebar with the track map and tiles.
        ShowOptimalCheck = new CheckBox { Content = "Show optimal lap", Margin = new Thickness(8) };
        ShowOptimalCheck.Checked += OnShowOptimalChanged;
        ShowOptimalCheck.Unchecked += OnShowOptimalChanged;
        MainTrackMap = new TrackMapControl { Height = 220 };
        var mapSegmentButtons = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            ItemTemplate = MapSegmentButtonTemplate()
        };
        mapSegmentButtons.SetBinding(ItemsControl.ItemsSourceProperty, nameof(SegmentEntries));
        MapPanel = new Grid { Margin = new Thickness(8), Children = { MainTrackMap, mapSegmentButtons } };
        TileBestLap = TileValue();
        TileOptimal = TileValue();
        TileCar = TileValue();
        TileTrack = TileValue();
        TileAirTrack = TileValue();
        TileLaps = TileValue();
        TileFuel = TileValue();
        TileFuelCard = Tile("Fuel", TileFuel);
        TileBias = TileValue();
        TileBiasCard = Tile("Brake bias", TileBias);
        TilesPanel = new WrapPanel
        {
            Children =
            {
                Tile("Best lap", TileBestLap),
                Tile("Optimal", TileOptimal),
                Tile("Car", TileCar),
                Tile("Track", TileTrack),
                Tile("Air / track", TileAirTrack),
                Tile("Laps", TileLaps),
                TileFuelCard,
                TileBiasCard
            }
        };
        // The Laps list ticks the laps shown and picks the target; the channel list the charts.
        var lapsList = new ItemsControl { ItemTemplate = LapEntryTemplate() };
        lapsList.SetBinding(ItemsControl.ItemsSourceProperty, nameof(SessionLaps));
        var channelList = new ItemsControl { ItemTemplate = ChannelToggleTemplate() };
        channelList.SetBinding(ItemsControl.ItemsSourceProperty, nameof(ChannelToggles));
        Sidebar = new Border
        {
            Width = 300,
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new StackPanel
                {
                    Children =
                    {
                        ShowOptimalCheck, MapPanel, TilesPanel,
                        SidebarHeading("Laps"), lapsList, SidebarHeading("Channels"), channelList
                    }
                }
            }
        };

        // Charts.
        var deltaChart = new CartesianChart { Height = 140 };
        HookChart(deltaChart);
        deltaChart.SetBinding(CartesianChart.SeriesProperty, nameof(DeltaRow) + "." + nameof(DeltaChartRow.Series));
        deltaChart.SetBinding(CartesianChart.XAxesProperty, nameof(DeltaRow) + "." + nameof(DeltaChartRow.XAxes));
        deltaChart.SetBinding(CartesianChart.YAxesProperty, nameof(DeltaRow) + "." + nameof(DeltaChartRow.YAxes));
        DeltaChartHost = new Grid { Children = { deltaChart, NewSelectionBand(), NewCursorLine() } };
        ChannelChartHost = new ItemsControl { ItemTemplate = ChannelChartTemplate() };
        ChannelChartHost.SetBinding(ItemsControl.ItemsSourceProperty, nameof(VisibleRows));
        var chartArea = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel { Children = { DeltaChartHost, ChannelChartHost } }
        };
        Grid.SetColumn(chartArea, 1);
        ChartsView = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            },
            Children = { Sidebar, chartArea }
        };

        // Pages.
        SessionPageView = new SessionPage { Visibility = Visibility.Collapsed };
        SessionsPageView = new SessionsPage { Visibility = Visibility.Collapsed };
        DayPageView = new DayPage { Visibility = Visibility.Collapsed };
        SetupBookPageView = new SetupBookPage { Visibility = Visibility.Collapsed };
        ProgressPageView = new ProgressPage { Visibility = Visibility.Collapsed };
        ReportsPageView = new ReportsPage { Visibility = Visibility.Collapsed };
        var views = new Grid
        {
            Children =
            {
                ChartsView, SessionPageView, SessionsPageView, DayPageView,
                SetupBookPageView, ProgressPageView, ReportsPageView
            }
        };

        Grid.SetRow(ActionBar, 1);
        Grid.SetRow(views, 2);
        var content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
            },
            Children = { header, ActionBar, views }
        };

        Content = new DockPanel
        {
            Children =
            {
                Docked(TopBar, Dock.Top),
                Docked(SubNav, Dock.Top),
                Docked(UpdateBanner, Dock.Top),
                Docked(NewRunBanner, Dock.Top),
                Docked(DayRunsPane, Dock.Left),
                content
            }
        };
    }

    /// <summary>
    /// Every button built here differs only in label and click handler; margin and padding are
    /// shared.
    /// </summary>
    private static Button NavButton(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, Margin = new Thickness(2), Padding = new Thickness(10, 4, 10, 4) };
        button.Click += click;
        return button;
    }

    private static MenuItem MenuEntry(string header, RoutedEventHandler click)
    {
        var item = new MenuItem { Header = header };
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Sets the attached Dock value and returns the same element so it can be placed inline in a
    /// Children initializer. Any DockPanel child not passed through this docks Left by default, and
    /// each panel's last child fills the remaining space.
    /// </summary>
    private static T Docked<T>(T element, Dock dock) where T : UIElement
    {
        DockPanel.SetDock(element, dock);
        return element;
    }

    private static TextBlock TileValue() => new() { FontSize = 16, FontWeight = FontWeights.SemiBold };

    /// <summary>
    /// A label above a value; the value TextBlock is passed in so callers keep a field for updating
    /// it, and the Fuel and Brake bias cards also keep their Border.
    /// </summary>
    private static Border Tile(string label, TextBlock value) => new()
    {
        Margin = new Thickness(4),
        Padding = new Thickness(8),
        MinWidth = 120,
        Child = new StackPanel
        {
            Children = { new TextBlock { Text = label, Opacity = 0.7 }, value }
        }
    };

    /// <summary>
    /// Same four handlers that ChannelChartTemplate attaches through the factory, so dragging and
    /// the cursor behave identically on the delta chart and on channel charts.
    /// </summary>
    private void HookChart(CartesianChart chart)
    {
        chart.MouseMove += OnChartPointerMoved;
        chart.MouseLeave += OnChartPointerLeft;
        chart.MouseLeftButtonDown += OnChartDragStart;
        chart.MouseLeftButtonUp += OnChartDragEnd;
    }

    /// <summary>
    /// Hit testing is off so presses pass through to the chart underneath; the band starts
    /// collapsed and is shown only while a drag is wide enough. The alpha of 48 makes it a faint
    /// tint over the traces.
    /// </summary>
    private Rectangle NewSelectionBand()
    {
        var band = new Rectangle
        {
            Fill = new SolidColorBrush(Color.FromArgb(48, 74, 168, 232)),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        band.Loaded += OnSelectionBandLoaded;
        band.Unloaded += OnSelectionBandUnloaded;
        return band;
    }

    /// <summary>
    /// A 1-pixel line placed only through its left margin, so its X position is the whole cursor
    /// state; it also ignores hit testing.
    /// </summary>
    private Rectangle NewCursorLine()
    {
        var line = new Rectangle
        {
            Width = 1,
            Fill = Brushes.White,
            Opacity = 0.6,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        line.Loaded += OnCursorOverlayLoaded;
        line.Unloaded += OnCursorOverlayUnloaded;
        return line;
    }

    /// <summary>
    /// The empty Binding makes each button's content the data item itself; every button shares one
    /// click handler.
    /// </summary>
    private DataTemplate MapSegmentButtonTemplate()
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetBinding(ContentControl.ContentProperty, new Binding());
        button.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
        button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnMapSegmentButtonClick));
        return new DataTemplate { VisualTree = button };
    }

    /// <summary>
    /// Builds a Grid holding the chart with a selection band and a cursor line on top, mirroring
    /// DeltaChartHost, so each generated channel chart gets the same overlays and the same Loaded
    /// and Unloaded handlers as the fixed delta chart.
    /// </summary>
    private DataTemplate ChannelChartTemplate()
    {
        var chart = new FrameworkElementFactory(typeof(CartesianChart));
        chart.SetValue(FrameworkElement.HeightProperty, 140d);
        chart.SetBinding(CartesianChart.SeriesProperty, new Binding(nameof(ChannelChartRow.Series)));
        chart.SetBinding(CartesianChart.XAxesProperty, new Binding(nameof(ChannelChartRow.XAxes)));
        chart.SetBinding(CartesianChart.YAxesProperty, new Binding(nameof(ChannelChartRow.YAxes)));
        chart.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler(OnChartPointerMoved));
        chart.AddHandler(UIElement.MouseLeaveEvent, new MouseEventHandler(OnChartPointerLeft));
        chart.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnChartDragStart));
        chart.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnChartDragEnd));

        var band = new FrameworkElementFactory(typeof(Rectangle));
        band.SetValue(Shape_FillProperty, new SolidColorBrush(Color.FromArgb(48, 74, 168, 232)));
        band.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        band.SetValue(UIElement.IsHitTestVisibleProperty, false);
        band.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        band.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(OnSelectionBandLoaded));
        band.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(OnSelectionBandUnloaded));

        var cursor = new FrameworkElementFactory(typeof(Rectangle));
        cursor.SetValue(FrameworkElement.WidthProperty, 1d);
        cursor.SetValue(Shape_FillProperty, Brushes.White);
        cursor.SetValue(UIElement.OpacityProperty, 0.6);
        cursor.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        cursor.SetValue(UIElement.IsHitTestVisibleProperty, false);
        cursor.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        cursor.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(OnCursorOverlayLoaded));
        cursor.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler(OnCursorOverlayUnloaded));

        var root = new FrameworkElementFactory(typeof(Grid));
        root.AppendChild(chart);
        root.AppendChild(band);
        root.AppendChild(cursor);
        return new DataTemplate { VisualTree = root };
    }

    private static TextBlock SidebarHeading(string text) =>
        new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 8, 8, 2) };

    /// <summary>
    /// One Laps list row: the tick shows the lap, the round choice makes it the target, and the
    /// swatch carries the lap's accent. Both choices bind two-way, so the entry raises its events.
    /// </summary>
    private static DataTemplate LapEntryTemplate()
    {
        var shown = new FrameworkElementFactory(typeof(CheckBox));
        shown.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(LapSelectionEntry.IsVisible)));
        var target = new FrameworkElementFactory(typeof(RadioButton));
        target.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(LapSelectionEntry.IsTarget)));
        target.SetValue(FrameworkElement.ToolTipProperty, "Target lap");
        var swatch = new FrameworkElementFactory(typeof(Rectangle));
        swatch.SetValue(FrameworkElement.WidthProperty, 10d);
        swatch.SetValue(FrameworkElement.HeightProperty, 10d);
        swatch.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 4, 0));
        swatch.SetBinding(Shape_FillProperty, new Binding(nameof(LapSelectionEntry.Accent)));
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(LapSelectionEntry.DisplayName)));

        var root = new FrameworkElementFactory(typeof(StackPanel));
        root.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        root.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 1, 8, 1));
        root.AppendChild(shown);
        root.AppendChild(target);
        root.AppendChild(swatch);
        root.AppendChild(name);
        return new DataTemplate { VisualTree = root };
    }

    /// <summary>
    /// One channel list row: a heading where the toggle is one, and a tick that turns the channel
    /// on and off; an unavailable channel's row is collapsed.
    /// </summary>
    private static DataTemplate ChannelToggleTemplate()
    {
        var heading = new FrameworkElementFactory(typeof(TextBlock));
        heading.SetBinding(TextBlock.TextProperty, new Binding(nameof(ChannelToggle.DisplayName)));
        heading.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(ChannelToggle.HeadingVisibility)));
        heading.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        var tick = new FrameworkElementFactory(typeof(CheckBox));
        tick.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ChannelToggle.DisplayName)));
        tick.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ChannelToggle.IsSelected)));

        var root = new FrameworkElementFactory(typeof(StackPanel));
        root.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 1, 8, 1));
        root.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(ChannelToggle.Visibility)));
        root.AppendChild(heading);
        root.AppendChild(tick);
        return new DataTemplate { VisualTree = root };
    }

    /// <summary>
    /// Alias used by the factory SetValue calls above.
    /// </summary>
    private static readonly DependencyProperty Shape_FillProperty = System.Windows.Shapes.Shape.FillProperty;

    /// <summary>
    /// Converts a pixel X to a lap fraction, for example a data X of 37.5 gives 0.375. The result
    /// is not clamped, and null is returned when the chart throws IndexOutOfRangeException during
    /// scaling.
    /// </summary>
    private static float? PctAt(CartesianChart chart, double pixelX)
    {
        try
        {
            var point = chart.ScalePixelsToData(new LvcPointD(pixelX, 0d));
            return (float)(point.X / 100d);
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// A drag starts only while reviewing a session that has a target lap and when the press maps
    /// to a lap position. The start is clamped to 0–1, and end equals start, so an immediate
    /// release is never wide.
    /// </summary>
    private void OnChartDragStart(object sender, MouseButtonEventArgs e)
    {
        var chart = (CartesianChart)sender;
        if (_viewMode != ViewMode.SessionReview || TargetSessionLap() is null)
        {
            return;
        }
        if (PctAt(chart, e.GetPosition(chart).X) is not float pct)
        {
            return;
        }
        _dragChart = chart;
        _dragFromPct = Math.Clamp(pct, 0f, 1f);
        _dragToPct = _dragFromPct;
        _dragIsWide = false;
        // Capture keeps mouse events flowing to this chart while the pointer moves outside it, so
        // the release still reaches OnChartDragEnd.
        chart.CaptureMouse();
    }

    /// <summary>
    /// A null position keeps the previous end, so a move the chart cannot scale does not shrink the
    /// selection.
    /// </summary>
    private void UpdateDrag(float? pct)
    {
        if (pct is float value)
        {
            _dragToPct = Math.Clamp(value, 0f, 1f);
        }
        _dragIsWide = Math.Abs(_dragToPct - _dragFromPct) >= MinimumDragPct;
        if (!_dragIsWide)
        {
            HideSelectionBands();
            return;
        }
        // The cursor is cleared while a band is shown so the two overlays do not compete.
        SetGlobalCursor(null);
        // Ordering the ends lets a right-to-left drag draw the same band as a left-to-right one.
        var from = Math.Min(_dragFromPct, _dragToPct);
        var to = Math.Max(_dragFromPct, _dragToPct);
        foreach (var (chart, band) in _bandOverlays)
        {
            if (chart.ActualWidth <= 0d || PixelAt(chart, from) is not double left || PixelAt(chart, to) is not double right)
            {
                band.Visibility = Visibility.Collapsed;
                continue;
            }
            // Clamped to the plot width: with pixels 100 and 250 on a 200-wide chart the band gets
            // margin 100 and width 100, and a span wholly off one side collapses to width 0 and is
            // hidden.
            var x0 = Math.Clamp(left, 0d, chart.ActualWidth);
            var x1 = Math.Clamp(right, 0d, chart.ActualWidth);
            band.Margin = new Thickness(x0, 0d, 0d, 0d);
            band.Width = Math.Max(0d, x1 - x0);
            band.Visibility = band.Width > 0d ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Inverse of PctAt: fraction 0.25 is data X 25, and null comes back when scaling throws.
    /// </summary>
    private static double? PixelAt(CartesianChart chart, float pct)
    {
        try
        {
            return chart.ScaleDataToPixels(new LvcPointD(pct * 100d, 0d)).X;
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    private void HideSelectionBands()
    {
        foreach (var (_, band) in _bandOverlays)
        {
            band.Visibility = Visibility.Collapsed;
        }
    }

    private void OnChartDragEnd(object sender, MouseButtonEventArgs e) => EndDrag();

    /// <summary>
    /// Does nothing unless a drag is active. Capture is released and the drag chart cleared before
    /// the segment window opens, so a short drag, which is treated as a click, leaves no band and
    /// no capture behind.
    /// </summary>
    private void EndDrag()
    {
        var chart = _dragChart;
        if (chart is null)
        {
            return;
        }
        chart.ReleaseMouseCapture();
        _dragChart = null;
        HideSelectionBands();
        if (!_dragIsWide)
        {
            return;
        }
        var from = Math.Min(_dragFromPct, _dragToPct);
        var to = Math.Max(_dragFromPct, _dragToPct);
        _dragIsWide = false;
        OpenDraggedSegment(from, to);
    }

    /// <summary>
    /// The apex is the slowest sample inside the range; when the target lap has no sample there it
    /// falls back to the midpoint, for example 0.2 to 0.3 gives 0.25. Only visible laps with
    /// samples and the selected channels are passed to the detail window.
    /// </summary>
    private void OpenDraggedSegment(float fromPct, float toPct)
    {
        var lap = TargetSessionLap();
        if (lap is null)
        {
            return;
        }
        var apexPct = SlowestPct(lap, fromPct, toPct) ?? (fromPct + toPct) / 2f;
        var segment = new CornerSegment(0, fromPct, apexPct, toPct);
        var laps = VisibleSessionLaps().Where(l => l.Samples.Count > 0).ToList();
        var channels = ChannelToggles.Where(t => t.IsSelected).Select(t => t.Info).ToList();
        new SegmentDetailWindow(segment, lap, laps, channels, _sessionFileName, "Dragged") { Owner = this }.Show();
    }

    /// <summary>
    /// Both ends are inclusive. The strict comparison keeps the first sample of equal lowest speed,
    /// and null comes back when no sample lies in the range.
    /// </summary>
    private static float? SlowestPct(LapTrace lap, float fromPct, float toPct)
    {
        float? slowestPct = null;
        var slowestSpeed = float.MaxValue;
        foreach (var sample in lap.Samples)
        {
            if (sample.DistancePct < fromPct || sample.DistancePct > toPct || sample.Speed >= slowestSpeed)
            {
                continue;
            }
            slowestSpeed = sample.Speed;
            slowestPct = sample.DistancePct;
        }
        return slowestPct;
    }

    /// <summary>
    /// Rounds to steps of 1/400 of a lap, so 0.12345 becomes 49/400 = 0.1225. An unchanged rounded
    /// value returns early, which skips repositioning every overlay on small mouse moves; null
    /// hides the cursor everywhere.
    /// </summary>
    private void SetGlobalCursor(float? distancePct)
    {
        float? rounded = distancePct is float pct ? MathF.Round(pct * 400f) / 400f : null;
        if (rounded == _lastCursorPct)
        {
            return;
        }
        _lastCursorPct = rounded;
        MainTrackMap.SetCursor(rounded);
        foreach (var (chart, line) in _cursorOverlays)
        {
            // A line is shown only when the chart has a width, scaling succeeds and the X lies
            // inside the chart; every other case falls through to collapsing it.
            if (rounded is float value && chart.ActualWidth > 0d)
            {
                double x;
                try
                {
                    x = chart.ScaleDataToPixels(new LvcPointD(value * 100d, 0d)).X;
                }
                catch (IndexOutOfRangeException)
                {
                    line.Visibility = Visibility.Collapsed;
                    continue;
                }
                if (x >= 0d && x <= chart.ActualWidth)
                {
                    line.Margin = new Thickness(x, 0d, 0d, 0d);
                    line.Visibility = Visibility.Visible;
                    continue;
                }
            }
            line.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Only session-best mode yields a lap, taken as a snapshot from the lap buffer; every other
    /// mode gives null.
    /// </summary>
    private LapTrace? CurrentReferenceLap() =>
        _referenceMode == ReferenceMode.SessionBest ? _lapBuffer.BestLapSnapshot() : null;

    /// <summary>
    /// Each visible row and the delta row get the same lap, which may be null, and the status text
    /// is set in the same call.
    /// </summary>
    private void ApplyReferenceLap(LapTrace? lap, string statusText)
    {
        foreach (var row in VisibleRows)
        {
            row.SetReferenceLap(lap);
        }
        DeltaRow.SetReferenceLap(lap);
        ReferenceStatus.Text = statusText;
    }

    private static string DescribeReferenceLap(string sourceLabel, LapTrace lap) =>
        "Reference: " + sourceLabel + " - " + DescribeLap(lap);

    /// <summary>
    /// A lap without a recorded time shows "?" in place of a formatted time.
    /// </summary>
    private static string DescribeLap(LapTrace lap)
    {
        var time = lap.LapTimeSeconds is float seconds ? LapTimeFormatter.Format(seconds) : "?";
        return $"Lap {LapLabels.Format(lap.LapNumber)} ({time})";
    }

    private void NotesChanged(object? sender, bool e) => RefreshSessionView();

    /// <summary>
    /// Only comparison laps get a colour, taken from ComparisonColor by lap number; other laps
    /// return null.
    /// </summary>
    private SKColor? NoteColourFor(LapTrace lap) =>
        LapLabels.IsComparison(lap.LapNumber) ? ComparisonColor(lap.LapNumber) : null;
}
