using System;
using System.Collections.Generic;
using PelnoFen.Core.Sync;

namespace PelnoFen.App.Ui.Screens;

/// <summary>
/// Pure state for the sync panel UI.
/// </summary>
public sealed record SyncPanelState(
    bool Linked,
    IReadOnlyList<SyncDevice> Devices,
    bool Loading,
    SyncError? Error,
    bool Busy)
{
    public static readonly SyncPanelState Initial = new(false, Array.Empty<SyncDevice>(), false, null, false);
}
