/*
 * Wraps one LapTrace as a selectable list item with two flags: shown on the chart, and used as the
 * comparison reference. Changing a flag raises PropertyChanged for bindings and then a dedicated
 * event carrying the new value for the owning code. Setting a flag to its current value raises
 * nothing. Nothing here keeps the target flag exclusive across entries.
 */
using System.ComponentModel;
using LordeRa.Core.Telemetry;
using WpfMedia = System.Windows.Media;

namespace LordeRa.LiveTelemetry.Charting;

// A live lap that can be shown on the chart or used as the comparison reference.
public sealed class LapSelectionEntry : INotifyPropertyChanged
{
    private readonly string? _displayName;
    private bool _isVisible;
    private bool _isTarget;

    public LapSelectionEntry(LapTrace lap, string? displayName = null, WpfMedia.Brush? accent = null)
    {
        _displayName = displayName;
        Lap = lap;
        Accent = accent;
    }

    public LapTrace Lap { get; }
    public WpfMedia.Brush? Accent { get; }

    /// <summary>
    /// A given display name takes precedence. Otherwise lap 7 reads "Lap 7 - " followed by the
    /// formatted lap time, or just "Lap 7" when no lap time exists.
    /// </summary>
    public string DisplayName => _displayName ?? (Lap.LapTimeSeconds is { } seconds
        ? $"Lap {Lap.LapNumber} - {LapTimeFormatter.Format(seconds)}"
        : $"Lap {Lap.LapNumber}");

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            // Because of this guard, an owner handler that sets the flag back to the same value
            // does not re-enter itself.
            if (_isVisible == value) return;
            _isVisible = value;
            Raise(nameof(IsVisible));
            VisibilityChanged?.Invoke(this, value);
        }
    }

    public bool IsTarget
    {
        get => _isTarget;
        set
        {
            if (_isTarget == value) return;
            _isTarget = value;
            Raise(nameof(IsTarget));
            // The event passes the new value, so handlers need not read IsTarget back.
            TargetChanged?.Invoke(this, value);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<bool>? VisibilityChanged;
    public event EventHandler<bool>? TargetChanged;

    private void Raise(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
