/*
 * Holds the state of one dialog: its overlay grid, dismiss callback, the previous focus and the
 * anchor. The fields are internal, so only this assembly sets them. IsOpen is true while Layer is
 * set, and Close passes false to Dialogs.Close.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using WView = Microsoft.UI.Xaml.Controls.ContentControl;
using WGrid = Microsoft.UI.Xaml.Controls.Grid;

namespace PelnoFen.App.Ui.Controls;

/// <summary>A handle to a live dialog.</summary>
public sealed class DialogHandle
{
    internal WGrid? Layer;
    internal Action? OnDismiss;
    internal Control? PreviousFocus;
    internal string? PreviousFocusId;
    internal WView? Anchor;

    public bool IsOpen => Layer is not null;
    public void Close() => Dialogs.Close(this, false);
}
