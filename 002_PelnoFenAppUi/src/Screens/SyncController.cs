/*
 * Drives the account-sync settings panel and its two dialogs: one shows a pair code for another
 * device to join, the other takes a typed code. Panel data lives in one
 * MutableState<SyncPanelState>, which the UI reads through State. RefreshDevices, SyncNow and
 * Leave update that state from SyncManager calls run on separate UiJob instances. ShowCode creates
 * a code, redraws it every second, and polls status until the device count rises, the code expires
 * or the job is cancelled. OpenJoin formats what the user types and calls Join. Both dialog
 * openers first call CloseDialogs, and the open dialog's handle is kept in _dialog.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Sync;

namespace PelnoFen.App.Ui.Screens;

/// <summary>
/// Account sync (Settings): linking status + unlink/sync, the sign-in dialog
/// (show a pair code and wait for another device to join), and the manual-entry fallback.
/// </summary>
public sealed class SyncController
{
    /// <summary>
    /// Delay in milliseconds between status polls while a pair code is shown.
    /// </summary>
    private const int StatusPollMs = 3000;
    /// <summary>
    /// How long the "linked" confirmation stays visible before the dialog closes, in both ShowCode
    /// and OpenJoin.
    /// </summary>
    private const int LinkedCloseMs = 2000;

    private readonly SyncManager _sync;
    private readonly MutableState<SyncPanelState> _state = new(SyncPanelState.Initial);
    /// <summary>
    /// Separate jobs for the device refresh, the pair-code polling and user actions, so each can be
    /// launched or cancelled on its own.
    /// </summary>
    private readonly UiJob _devicesJob = new("Sync");
    private readonly UiJob _codeJob = new("Sync");
    private readonly UiJob _actionJob = new("Sync");
    /// <summary>
    /// Handle of the sync dialog that is open now, or null; set by ShowCode and OpenJoin and
    /// cleared whenever a dialog is closed.
    /// </summary>
    private DialogHandle? _dialog;

    public SyncController(SyncManager sync)
    {
        _sync = sync;
        // Seeds Linked from the current value, so the panel is right before the first change
        // notification arrives.
        _state.Value = _state.Value with { Linked = sync.Linked.Value };
        // Changes are posted to the window's dispatcher queue before the state is touched; if
        // App.Window is null the update is dropped.
        sync.Linked.Subscribe(linked => App.Window?.DispatcherQueue.TryEnqueue(() =>
            _state.Update(s => s with { Linked = linked })));
    }

    public IState<SyncPanelState> State => _state;

    public void RefreshDevices() => _devicesJob.Launch(async ct =>
    {
        // Clears any earlier error while the new request is in flight.
        _state.Update(s => s with { Loading = true, Error = null });
        var status = await _sync.Status();
        // Results that arrive after cancellation are discarded.
        ct.ThrowIfCancellationRequested();
        // On success, devices are kept only when a GroupId exists and are otherwise emptied. On
        // failure the previous list stays and Error is set.
        _state.Update(s => status.IsOk
            ? s with
            {
                Devices = status.Value.GroupId is not null ? status.Value.Devices : [],
                Loading = false,
            }
            : s with { Loading = false, Error = status.Error });
    });

    public void SyncNow()
    {
        // Returns early while an action is marked Busy.
        if (_state.Value.Busy) return;
        _actionJob.Launch(async _ =>
        {
            _state.Update(s => s with { Busy = true });
            await _sync.SyncNow();
            _state.Update(s => s with { Busy = false });
            // Reloads the device list once the sync has finished.
            RefreshDevices();
        });
    }

    /// <summary>
    /// The title and the confirm button share the "sync_leave" text; Leave runs only on confirm.
    /// </summary>
    public void ConfirmLeave() => Dialogs.Confirm(
        Dsl.S("sync_leave"),
        Dsl.S("sync_leave"),
        Dsl.S("action_cancel"),
        onConfirm: Leave,
        message: Dsl.S("sync_leave_message"));

    private void Leave()
    {
        if (_state.Value.Busy) return;
        _actionJob.Launch(async _ =>
        {
            _state.Update(s => s with { Busy = true });
            await _sync.Leave();
            // After leaving, the panel shows no devices.
            _state.Update(s => s with { Busy = false, Devices = [] });
        });
    }

    /// <summary>Cancels background work and dismisses the sync dialogs.</summary>
    public void CloseDialogs()
    {
        // Cancelling first stops the pair-code polling before the dialog goes away.
        _codeJob.Cancel();
        _dialog?.Close();
        _dialog = null;
    }

    /// <summary>
    /// States of the pair-code dialog; Render picks its content by switching on them.
    /// </summary>
    private abstract record CodeState
    {
        public sealed record Creating : CodeState;
        public sealed record Shown(ShownCode Code) : CodeState;
        public sealed record Expired : CodeState;
        public sealed record Linked : CodeState;
        public sealed record Failed(SyncError Error) : CodeState;
    }

    public void ShowCode()
    {
        // Closes any open sync dialog so at most one is shown.
        CloseDialogs();
        bool mag = Theme.Style == UiStyle.Mag;
        var (overlay, content, row) = Dialogs.Panel(Dsl.S("sync_code_title"), 680);
        var body = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Stretch };
        var buttons = Dsl.HStack(14);
        buttons.HorizontalAlignment = mag ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        buttons.Margin = Dsl.Pad(0, 20, 0, 0);
        content.Children.Add(body);
        content.Children.Add(buttons);
        // Ticks every second on this thread's dispatcher queue to redraw the countdown; it is
        // stopped when the overlay unloads.
        var countdown = DispatcherQueue.GetForCurrentThread().CreateTimer();
        countdown.Interval = TimeSpan.FromSeconds(1);
        // Shared by Render and the job below; the job replaces it and then calls Render.
        var state = (CodeState)new CodeState.Creating();

        // Rebuilds the body and buttons from scratch on every call.
        void Render()
        {
            var c = Theme.Colors;
            body.Children.Clear();
            buttons.Children.Clear();
            switch (state)
            {
                case CodeState.Creating:
                    body.Children.Add(Dsl.Margin(Dsl.Center(States.Spinner(40)), 0, 16));
                    break;
                case CodeState.Shown { Code: var code }:
                    var codeText = Dsl.Text(code.Code.Display, TextKind.DisplaySmall, maxLines: 1);
                    codeText.FontFamily = new FontFamily("Cascadia Mono, Consolas");
                    codeText.FontSize = 54;
                    codeText.CharacterSpacing = 160;
                    codeText.HorizontalAlignment = HorizontalAlignment.Center;
                    codeText.IsTextSelectionEnabled = true;
                    body.Children.Add(Dsl.Margin(codeText, 0, 10));
                    // Milliseconds left. Polling is every three seconds, so the Shown state can
                    // briefly reach zero and show the expired line before the loop switches to
                    // Expired.
                    long remaining = code.ExpiresAt - Clock.Now;
                    if (remaining > 0)
                    {
                        body.Children.Add(CodeLine(Dsl.S("sync_code_expires", Countdown(remaining)), TextKind.BodyLarge, c.Muted));
                        var waitingRow = Dsl.HStack(10,
                            Dsl.Center(States.Spinner(18)),
                            Dsl.Center(Dsl.Text(Dsl.S("sync_waiting"), TextKind.BodyLarge)));
                        waitingRow.HorizontalAlignment = HorizontalAlignment.Center;
                        body.Children.Add(Dsl.Margin(waitingRow, 0, 6));
                    }
                    else
                    {
                        body.Children.Add(CodeLine(Dsl.S("sync_code_expired"), TextKind.BodyLarge, c.Warning));
                    }
                    body.Children.Add(CodeLine(Dsl.S("sync_code_hint"), TextKind.BodyMedium, c.Muted));
                    break;
                case CodeState.Expired:
                    body.Children.Add(CodeLine(Dsl.S("sync_code_expired"), TextKind.BodyLarge, c.Warning));
                    break;
                case CodeState.Failed { Error: var error }:
                    body.Children.Add(CodeLine(SyncUi.ErrorText(error), TextKind.BodyLarge, c.Warning));
                    break;
                case CodeState.Linked:
                    body.Children.Add(Dsl.Center(Dsl.Size(Dsl.Box(
                        Dsl.Center(Dsl.Icon("\uE73E", 28, Colors.White)), c.Success, 24), 48, 48)));
                    body.Children.Add(CodeLine(Dsl.S("sync_linked"), TextKind.TitleMedium));
                    break;
            }
            // Expired and Failed offer a "new code" button that reruns ShowCode, and Close becomes
            // secondary. Focus goes to the first button once it loads.
            bool finished = state is CodeState.Expired or CodeState.Failed;
            TvSurface? primary = null;
            if (finished)
            {
                primary = Buttons.Button(Dsl.S("sync_new_code"), ShowCode);
                buttons.Children.Add(primary);
            }
            var closeButton = Buttons.Button(Dsl.S("action_close"), CloseCode,
                style: finished ? TvButtonStyle.Secondary : TvButtonStyle.Primary);
            buttons.Children.Add(closeButton);
            (primary ?? closeButton).Loaded += (_, _) => (primary ?? closeButton).Focus(FocusState.Programmatic);
        }

        // Only the Shown state has a countdown that needs redrawing.
        countdown.Tick += (_, _) =>
        {
            if (state is CodeState.Shown)
                Render();
        };
        overlay.Unloaded += (_, _) => countdown.Stop();

        Render();
        // Dismissing the dialog runs CloseCode, which cancels polling and refreshes devices.
        _dialog = Dialogs.Show(overlay, CloseCode);
        countdown.Start();

        _codeJob.Launch(async ct =>
        {
            var initial = await _sync.Status();
            // Baseline is the device count before the code exists, at least 1. Example: 0 devices
            // gives baseline 1, so a join is seen once the count reaches 2. If this status call
            // fails, the baseline is taken from the first successful poll.
            int? baseline = initial.IsOk ? Math.Max(1, initial.Value!.Devices.Count) : null;
            var created = await _sync.CreateCode();
            ct.ThrowIfCancellationRequested();
            if (!created.IsOk)
            {
                state = new CodeState.Failed(created.Error!.Value);
                Render();
                return;
            }
            var shown = created.Value!;
            state = new CodeState.Shown(shown);
            Render();
            while (!ct.IsCancellationRequested)
            {
                // Passing ct makes the delay throw on cancellation, which ends the job.
                await Task.Delay(StatusPollMs, ct);
                // Expiry is checked before each poll, so no status call is made for a dead code.
                if (Clock.Now >= shown.ExpiresAt)
                {
                    state = new CodeState.Expired();
                    Render();
                    break;
                }
                var status = await _sync.Status();
                ct.ThrowIfCancellationRequested();
                // ??= sets the baseline only the first time.
                if (status.IsOk) baseline ??= Math.Max(1, status.Value!.Devices.Count);
                if (status.IsOk && status.Value!.Devices.Count > baseline)
                {
                    state = new CodeState.Linked();
                    // Passes the new device list to the panel as well as the dialog.
                    _state.Update(s => s with { Devices = status.Value.Devices });
                    Render();
                    await Task.Delay(LinkedCloseMs, ct);
                    // CloseCode cancels this same job, so the loop is left with break right after.
                    CloseCode();
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Unlike CloseDialogs, this also reloads the device list.
    /// </summary>
    private void CloseCode()
    {
        _codeJob.Cancel();
        _dialog?.Close();
        _dialog = null;
        RefreshDevices();
    }

    private static string Countdown(long ms)
    {
        // Rounds up to whole seconds. Examples: 1 ms gives "0:01", 60000 gives "1:00", 61001 gives
        // "1:02".
        long totalSeconds = (ms + 999) / 1000;
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0}:{1:00}", totalSeconds / 60, totalSeconds % 60);
    }

    /// <summary>
    /// Centered text line, up to four lines, with an optional color.
    /// </summary>
    private static TextBlock CodeLine(string text, TextKind kind, Windows.UI.Color? color = null)
    {
        var line = Dsl.Text(text, kind, color, maxLines: 4);
        line.TextAlignment = TextAlignment.Center;
        line.HorizontalAlignment = HorizontalAlignment.Center;
        return line;
    }

    // ------------------------------------------------------------------ join (fallback)

    public void OpenJoin()
    {
        CloseDialogs();
        bool mag = Theme.Style == UiStyle.Mag;
        var (overlay, content, _) = Dialogs.Panel(Dsl.S("sync_join_title"), 680);
        // busy blocks a second submit while Join runs; done blocks any submit after a successful
        // join.
        bool busy = false;
        bool done = false;
        var field = Inputs.TextField(Dsl.S("sync_code_title"), scope: InputScopeNameValue.AlphanumericFullWidth);
        field.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        field.FontSize = 24;
        field.CharacterSpacing = 80;
        field.MaxLength = 20;
        // Guards against the handler re-entering when it sets field.Text itself.
        bool formatting = false;
        field.TextChanged += (_, _) =>
        {
            if (formatting) return;
            // Strips everything but letters and digits, then lets SyncCrypto.FormatCodeInput lay
            // out the code.
            string formatted = SyncCrypto.FormatCodeInput(new string(field.Text.Where(char.IsLetterOrDigit).ToArray()));
            // Stops here when the text is already formatted, which also ends the TextChanged
            // cycle.
            if (formatted == field.Text) return;
            formatting = true;
            field.Text = formatted;
            // Moves the caret to the end after rewriting the text.
            field.SelectionStart = formatted.Length;
            formatting = false;
        };
        // Hidden until a join fails.
        var error = Dsl.Visible(Dsl.Text("", TextKind.BodyMedium, Theme.Colors.Warning, maxLines: 3), false);
        // Receives the linked indicator after a successful join.
        var status = new Grid();
        var spinner = Dsl.Visible(States.Spinner(24), false);
        Action submit = () =>
        {
            if (busy || done) return;
            busy = true;
            spinner.Visibility = Visibility.Visible;
            error.Visibility = Visibility.Collapsed;
            // Takes the text before the job starts, so later edits don't change what is sent.
            string input = field.Text;
            _actionJob.Launch(async _ =>
            {
                var err = await _sync.Join(input);
                // Resets busy and the spinner for both success and failure.
                busy = false;
                spinner.Visibility = Visibility.Collapsed;
                // Join returns an error on failure, shown under the field so the user can retry,
                // or null on success.
                if (err is { } problem)
                {
                    error.Text = SyncUi.ErrorText(problem);
                    error.Visibility = Visibility.Visible;
                    return;
                }
                done = true;
                status.Children.Add(Dsl.HStack(10,
                    Dsl.Size(Dsl.Box(Dsl.Center(Dsl.Icon("\uE73E", 18, Colors.White)), Theme.Colors.Success, 14), 28, 28),
                    Dsl.Center(Dsl.Text(Dsl.S("sync_linked"), TextKind.TitleMedium))));
                RefreshDevices();
                // This wait has no cancellation token, so the dialog is closed once LinkedCloseMs
                // has passed.
                await Task.Delay(LinkedCloseMs);
                _dialog?.Close();
                _dialog = null;
            });
        };
        // Enter submits just like the join button, and the key is marked handled.
        field.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            submit();
        };
        var buttons = Dsl.HStack(14,
            Buttons.Button(Dsl.S("sync_join_action"), submit, icon: "\uE71B"),
            Buttons.Button(Dsl.S("action_cancel"), () =>
            {
                _dialog?.Close();
                _dialog = null;
            }, style: TvButtonStyle.Secondary),
            Dsl.Center(spinner));
        buttons.HorizontalAlignment = mag ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        content.Children.Add(Dsl.Text(Dsl.S("sync_join_hint"), TextKind.BodyMedium, Theme.Colors.Muted, maxLines: 4));
        content.Children.Add(Dsl.Margin(field, 0, 6, 0, 0));
        content.Children.Add(error);
        content.Children.Add(status);
        content.Children.Add(Dsl.Margin(buttons, 0, 14, 0, 0));
        // No dismiss callback is given; focus starts in the code field.
        _dialog = Dialogs.Show(overlay, null, initialFocus: field);
    }
}
