/*
 * Defines the three outcomes a dialog reports: primary, secondary or cancel.
 */
using System.Windows;

namespace LordeRa.LiveTelemetry.Dialogs;

public enum AppDialogResult
{
    Primary,
    Secondary,
    Cancel,
}
