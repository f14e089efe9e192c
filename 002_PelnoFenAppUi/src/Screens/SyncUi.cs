/*
 * Builds the settings panel for device sync from one `SyncPanelState` snapshot, with each button
 * handing its click to a `SyncController` method. `Panel` is an iterator, so every enumeration
 * builds fresh elements. A linked device gets device rows, a loading spinner, and the add, sync
 * and leave actions. An unlinked device gets only the show-code and enter-code actions. Each
 * device row pairs a platform icon with the model name and a last-seen time worded as minutes,
 * hours or days ago.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Sync;

using Buttons = PelnoFen.App.Ui.Controls.Buttons;
using States = PelnoFen.App.Ui.Controls.States;

namespace PelnoFen.App.Ui.Screens;

/// <summary>The device-sync section of the settings.</summary>
public static class SyncUi
{
    /// <summary>The device-sync panel: the linked devices, the last error and the actions — "Add device",
    /// "Sync now" and "Leave" when this device is linked, "Show code" and "Enter code" when it is not.</summary>
    public static IEnumerable<FrameworkElement> Panel(SyncController sync, SyncPanelState state)
    {
        var palette = Theme.Colors;
        // Device rows appear only when linked; the spinner shows only while loading and no device
        // has arrived yet.
        if (state.Linked)
        {
            foreach (var device in state.Devices)
                yield return DeviceRow(device);
            if (state.Loading && state.Devices.Count == 0)
                yield return Dsl.Margin(Dsl.Align(States.Spinner(24), HorizontalAlignment.Left, VerticalAlignment.Stretch), 0, 8);
        }
        if (state.Error is { } error)
            yield return Dsl.Margin(Dsl.Text(ErrorText(error), TextKind.BodyMedium, color: palette.Warning, maxLines: 3), 0, 6);

        var actions = new WrapPanel { Margin = Dsl.Pad(0, 8, 0, 0) };
        // Whether linked or not, this first button keeps the automation id "sync.code" and calls
        // `ShowCode`; only its label and icon change.
        actions.Children.Add(Id("sync.code",
            Buttons.Button(Dsl.S(state.Linked ? "sync_add_device" : "sync_show_code"), sync.ShowCode,
                icon: state.Linked ? "\uE71B" : "\uE80A", style: TvButtonStyle.Primary)));
        if (state.Linked)
        {
            actions.Children.Add(Id("sync.now", Buttons.Button(Dsl.S("settings_sync_now"), sync.SyncNow, icon: "\uE895")));
            actions.Children.Add(Id("sync.leave", Buttons.Button(Dsl.S("sync_leave"), sync.ConfirmLeave, icon: "\uE711")));
        }
        else
            actions.Children.Add(Id("sync.join", Buttons.Button(Dsl.S("sync_enter_code"), sync.OpenJoin, icon: "\uE765")));
        // The busy spinner sits at the end of the action row.
        if (state.Busy)
            actions.Children.Add(States.Spinner());
        yield return actions;
        yield return SettingsParts.Note(Dsl.S("sync_footer"));
    }

    /// <summary>
    /// This sets the automation id and returns the same button, so it can wrap a button inline.
    /// </summary>
    private static TvSurface Id(string id, TvSurface button)
    {
        AutomationProperties.SetAutomationId(button, id);
        return button;
    }

    private static FrameworkElement DeviceRow(SyncDevice device)
    {
        var p = Theme.Colors;
        // The last-seen column shows the this-device label for `Self`, otherwise a relative age,
        // and an empty string when `LastSeen` is null.
        var seen = device.Self ? Dsl.S("sync_this_device")
            : device.LastSeen is { } t ? RelativeAgo(t, Clock.Now) : "";

        var row = Dsl.Grid("Auto,*,Auto");
        row.ColumnSpacing = 14;
        row.Margin = Dsl.Pad(0, 6);
        Dsl.Add(row,
            Dsl.At(Dsl.Center(Dsl.Icon(PlatformIcon(device.Platform), 22, p.Muted)), 0, 0),
            Dsl.At(Dsl.Align(Dsl.Text(string.IsNullOrWhiteSpace(device.Model) ? "—" : device.Model!, TextKind.BodyLarge),
                HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1),
            Dsl.At(Dsl.Align(Dsl.Text(seen, TextKind.BodyMedium, color: device.Self ? p.PrimaryBright : p.Muted),
                HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 2));
        return row;
    }

    // The three platforms have glyphs in the Segoe MDL2 range — the others
    // get the generic one rather than a missing-glyph box.
    private static string PlatformIcon(string? platform) => platform switch
    {
        "windows" or "macos" => "\uE7F8",
        "androidtv" => "\uE7F4",
        _ => "\uE7F8",
    };

    /// <summary>When the device was last seen, worded — "<c>50 minutes ago</c>", not a digit shown bare.</summary>
    private static string RelativeAgo(long thenMs, long nowMs)
    {
        // Minutes are floored by integer division and clamped at 0, so a future timestamp reads
        // "just now". For example, 3,000,000 ms is 50 minutes, 90 minutes gives 1 hour, and 3000
        // minutes gives 2 days.
        var minutes = System.Math.Max(0, (nowMs - thenMs) / 60_000);
        return minutes < 1 ? Dsl.S("win_just_now")
            : minutes < 60 ? Dsl.P("win_minutes_ago", (int)minutes, minutes)
            : minutes < 24 * 60 ? Dsl.P("win_hours_ago", (int)(minutes / 60), minutes / 60)
            : Dsl.P("win_days_ago", (int)(minutes / (24 * 60)), minutes / (24 * 60));
    }

    /// <summary>
    /// Any error not listed here falls back to the network message.
    /// </summary>
    public static string ErrorText(SyncError error) => Dsl.S(error switch
    {
        SyncError.InvalidCode => "sync_error_invalid_code",
        SyncError.CodeNotFound => "sync_error_code_not_found",
        SyncError.WrongCode => "sync_error_wrong_code",
        SyncError.RateLimited => "sync_error_rate_limited",
        SyncError.Unavailable => "sync_error_unavailable",
        _ => "sync_error_network",
    });
}
