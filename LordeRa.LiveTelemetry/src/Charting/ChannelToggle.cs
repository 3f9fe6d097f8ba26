/*
 * Bindable on/off state for one channel in the channel list. Setting IsSelected raises
 * PropertyChanged, then SelectionChanged with the new value; setting IsAvailable raises change
 * notices for both IsAvailable and Visibility. Assigning the current value raises nothing. A
 * toggle starts available. HeadingVisibility is visible only for the NavBarSpacer channel.
 */
using System;
using System.ComponentModel;
using System.Windows;
using LordeRa.Core.Telemetry;

namespace LordeRa.LiveTelemetry.Charting;

public sealed class ChannelToggle : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _isAvailable;

    public ChannelToggle(TelemetryChannelInfo info, bool isSelected)
    {
        _isSelected = isSelected;
        Info = info;
        _isAvailable = true;
    }

    public TelemetryChannelInfo Info { get; }
    public string DisplayName => Info.DisplayName;

    public Visibility HeadingVisibility => Info.Channel == TelemetryChannel.NavBarSpacer
        ? Visibility.Visible
        : Visibility.Collapsed;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            // Fires after the binding notice, carrying the new selection state.
            SelectionChanged?.Invoke(this, value);
        }
    }

    public bool IsAvailable
    {
        get => _isAvailable;
        set
        {
            if (_isAvailable == value)
            {
                return;
            }

            _isAvailable = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAvailable)));
            // Visibility is derived from _isAvailable and has no setter, so its change is
            // announced here.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Visibility)));
        }
    }

    public Visibility Visibility => _isAvailable ? Visibility.Visible : Visibility.Collapsed;

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler<bool>? SelectionChanged;
}
