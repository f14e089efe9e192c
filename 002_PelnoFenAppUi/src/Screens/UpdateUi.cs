using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;
using PelnoFen.App.Ui.Player;
using PelnoFen.Core;
using PelnoFen.Core.Common;
using PelnoFen.Core.Net;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using System.Reactive.Linq;

namespace PelnoFen.App.Ui.Screens;

// UPDATE UI (auto-update): the offer once the portal announces a newer version,
// the dialog that carries the install, its progress surface, and the restart
// prompt.
//
// The offer passes the shared policy (declined version). It is then only shown
// while no dialog is open, no playback runs, the list isn't loading and the home
// or settings section is on screen at top level. The offer waits for the moment
// instead of being lost: re-evaluated every second until it lands or a new
// portal state arrives.
public static class UpdateUi {
    const string Tag = "Update";

    // After an update, one toast names the new version, shown a second later.
    static DispatcherQueueTimer? _toastTimer;

    // Retries a pending offer every second until the moment is right.
    static DispatcherQueueTimer? _offerTimer;
    static UpdateOffer? _pending;

    // The version whose dialog was already shown; it isn't offered again.
    static string? _offeredVersion;

    // True while a manual check runs.
    public static bool Checking { get; private set; }

    // Starts the post-update toast and follows portal and declined-version changes.
    public static void Attach(AppServices services, DispatcherQueue ui)
    {
        if (App.Updater.JustUpdatedTo is { } version)
        {
            _toastTimer = ui.CreateTimer();
            _toastTimer.Interval = TimeSpan.FromSeconds(1);
            _toastTimer.IsRepeating = false;
            _toastTimer.Tick += (_, _) => Toasts.Show(Dsl.S("win_updated", version), 5000);
            _toastTimer.Start();
        }
        _offerTimer = ui.CreateTimer();
        _offerTimer.Interval = TimeSpan.FromSeconds(1);
        _offerTimer.Tick += (timer, _) => { if (TryOfferPending()) timer.Stop(); };
        services.Portal.Config
            .Select(cfg => cfg?.Update)
            .DistinctUntilChanged()
            .CombineLatest(
                services.Prefs.Flow.Select(p => p.UpdateDeclinedVersion).DistinctUntilChanged(),
                (update, declined) => (update, declined))
            .On(SynchronizationContext.Current)
            .Subscribe(v => Consider(v.update, v.declined));
    }

    // New portal info or new declined mark.
    static void Consider(UpdateInfo? update, string? declined)
    {
        var offer = App.Updater.Offer(update);
        if (!UpdatePolicy.OfferAutomatically(offer, declined)
            || (_offeredVersion is { } shown && AppVersion.Same(offer.Version, shown)))
        {
            _pending = null;
            return;
        }
        _pending = offer;
        if (!TryOfferPending()) _offerTimer?.Start();
    }

    // Puts the pending offer in front once nothing blocks it; true when nothing
    // is left pending.
    static bool TryOfferPending()
    {
        if (_pending is not { } offer) return true;
        if (!Free()) return false;
        _pending = null;
        _offeredVersion = offer.Version;
        AppLog.I(Tag, "Ponuda nove verzije " + offer.DisplayVersion);
        ShowOffer(offer);
        return true;
    }

    // Right now no blocking situation is on stage.
    static bool Free() =>
        !Controls.Dialogs.AnyOpen
        && PlayerHost.Current?.IsOpen != true
        && App.Window?.LoadingList != true
        && App.Navigator is { Depth: 1 } nav && nav.CurrentSection is Section.Home or Section.Settings;

    // The "an update is ready" dialog. When the app can't install the offer
    // itself, the message points to the manual download instead.
    public static void ShowOffer(UpdateOffer offer)
    {
        var message = App.Updater.CanInstall(offer)
            ? Dsl.S("win_update_message", offer.DisplayVersion)
            : offer.Link is not null ? Dsl.S("win_update_message_manual", offer.DisplayVersion) : Dsl.S("update_unavailable");
        Controls.Dialogs.Confirm(
            Dsl.S("update_available_title", offer.DisplayVersion),
            Dsl.S("update_now"), Dsl.S("update_later"),
            () => Update(offer), () => Decline(offer),
            Join(message, WhatsNew(offer)));
    }

    // Direction of "Update now": install in place, open the download link, or
    // tell that no update is available.
    public static void Update(UpdateOffer offer)
    {
        if (App.Updater.CanInstall(offer)) ShowProgress(offer);
        else if (offer.Link is { } link) Shell.OpenUrl(link.AbsoluteUri);
        else Toasts.Show(Dsl.S("update_unavailable"), 4000);
    }

    // "Later" — remembers the declined version.
    static void Decline(UpdateOffer offer)
    {
        AppLog.I(Tag, "Nova verzija " + offer.DisplayVersion + ": kasnije");
        AppScope.Launch(_ => App.Services.Prefs.SetUpdateDeclined(offer.Version), Tag);
    }

    // The installing dialog. Return finishes an install that is ready, otherwise
    // it cancels the download.
    static void ShowProgress(UpdateOffer offer)
    {
        var (panel, stack, _) = Controls.Dialogs.Panel(Dsl.S("update_available_title", offer.DisplayVersion), 680);
        Controls.DialogHandle? handle = null;
        stack.Children.Add(new UpdateProgressView(offer, false, close: () => handle?.Close()));
        handle = Controls.Dialogs.Show(panel, () =>
        {
            if (App.Updater.Progress.Value is UpdateProgress.ReadyToInstall) App.Updater.FinishInstall();
            else App.Updater.Cancel();
        }, null, false);
        App.Updater.Install(offer, true);
    }

    // FEATURE: manual update search — checks the portal now, without waiting for
    // the auto-check. Refused while a check is still running or there is no window.
    public static bool Check(Action<UpdateCheck> onDone)
    {
        if (Checking || App.Window is not { } window) return false;
        Checking = true;
        var services = App.Services;
        var ui = window.DispatcherQueue;
        AppScope.Launch(async ct =>
        {
            UpdateCheck result;
            try { result = await services.Portal.CheckUpdate(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { result = new UpdateCheck.Failed(NetErrors.ToAppError(ex)); }
            ui.TryEnqueue(() => { Checking = false; onDone(result); });
        }, Tag);
        return true;
    }

    // Shows the outcome of a check: "up to date", the offer dialog (only when
    // `offer`), or the error.
    public static void ShowResult(UpdateCheck result, bool offer)
    {
        switch (result)
        {
            case UpdateCheck.Checked { Kind: UpdateKind.Latest }:
                Toasts.Show(Dsl.S("update_latest", AppConfig.VersionName), 3500);
                break;
            case UpdateCheck.Checked { Kind: UpdateKind.NewAvailable } c:
                if (offer) ShowOffer(App.Updater.Offer(c.Update));
                break;
            case UpdateCheck.Checked:
                break;
            case UpdateCheck.RateLimited:
                Toasts.Show(Dsl.S("win_update_rate_limited"), 3500);
                break;
            default:
                Toasts.Show(Dsl.S("update_check_failed"), 3500);
                break;
        }
    }

    // NOTES: "What's new:" heading over the release notes.
    public static string? WhatsNew(UpdateOffer offer) =>
        offer.Notes is { } notes ? Dsl.S("update_whats_new") + ":\n" + notes : null;

    // The offer's download page, else the portal's base address.
    public static string LinkOf(UpdateOffer offer) => offer.Link?.AbsoluteUri ?? AppConfig.PortalBaseUrl + "/";

    // Blank parts are left out, the rest separated by an empty line.
    public static string? Join(params string?[] parts) => string.Join("\n\n", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
}

// The progress of the install inside the update dialog: status line, bar and
// buttons, following the updater's progress while on screen.
public sealed class UpdateProgressView : StackPanel
{
    readonly UpdateOffer _offer;
    readonly bool _required;
    readonly Action? _close;
    readonly TextBlock _status;
    readonly Grid _bar;
    readonly StackPanel _buttons;
    IDisposable? _subscription;
    UpdateProgress? _shown;

    public UpdateProgressView(UpdateOffer offer, bool required, Action? close = null)
    {
        _offer = offer;
        _required = required;
        _close = close;

        var centered = required || Theme.Style == UiStyle.Mag; // required sheet and TV feel: center axis.
        Spacing = 14;
        MinWidth = 420;
        _status = Dsl.Text("", TextKind.BodyLarge, Theme.Colors.MutedStrong, 4);
        _status.TextAlignment = centered ? TextAlignment.Center : TextAlignment.Start;
        _status.HorizontalAlignment = centered ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        _bar = Media.ProgressLine(0, Theme.Colors.Primary, 6);
        _buttons = Dsl.HStack(12);
        _buttons.HorizontalAlignment = centered ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        Children.Add(_status); Children.Add(_bar); Children.Add(_buttons);

        // Follows the updater's progress while the view is loaded.
        Loaded += (_, _) => _subscription ??= App.Updater.Progress.On(SynchronizationContext.Current).Subscribe(Render);
        Unloaded += (_, _) => { _subscription?.Dispose(); _subscription = null; };
    }

    // Renders the current install state (downloading → ready → installing, or
    // failed); each change rebuilds the buttons of its branch.
    void Render(UpdateProgress state)
    {
        var palette = Theme.Colors;
        var updater = App.Updater;
        var previous = _shown;
        _shown = state;
        _status.Foreground = Theme.Brush(state is UpdateProgress.Failed ? palette.Warning : palette.MutedStrong);
        switch (state)
        {
            case UpdateProgress.Downloading { Fraction: var f }:
                SetBar(f);
                _status.Text = Dsl.S("update_downloading", (int)(f * 100));
                if (previous is not UpdateProgress.Downloading)
                {
                    if (_required) SetButtons([]);
                    else SetButtons([Buttons.Button(Dsl.S("action_cancel"), Cancel, null, TvButtonStyle.Secondary)]);
                }
                break;
            case UpdateProgress.ReadyToInstall:
                SetBar(1);
                _status.Text = UpdateUi.Join(Dsl.S("win_update_installing_now"), Dsl.S("win_update_restart_needed", App.State.Chrome.Value.AppName));
                SetButtons([Buttons.Button(Dsl.S("win_ok"), () => updater.FinishInstall(), null, TvButtonStyle.Primary)]);
                break;
            case UpdateProgress.Installing:
                SetBar(1);
                _status.Text = Dsl.S("win_update_installing");
                SetButtons([]);
                break;
            case UpdateProgress.Failed { Verification: var verification }:
                SetBar(null);
                _status.Text = Dsl.S(verification ? "update_verify_failed" : "win_update_failed");
                SetButtons([
                    Buttons.Button(Dsl.S("action_retry"), () => updater.Install(_offer, true), "\uE72C", TvButtonStyle.Primary),
                    Buttons.Button(Dsl.S("update_open_store"), () => Shell.OpenUrl(UpdateUi.LinkOf(_offer)), "\uE896", TvButtonStyle.Secondary),
                    _required ? CheckAgainButton() : Buttons.Button(Dsl.S("action_close"), () => _close?.Invoke(), null, TvButtonStyle.Ghost),
                ]);
                break;
            default:
                if (!_required)
                {
                    if (previous is not null) _close?.Invoke();
                }
                else if (updater.ShouldInstallAutomatically(_offer))
                {
                    SetBar(0);
                    _status.Text = Dsl.S("update_downloading", 0);
                    SetButtons([]);
                }
                else
                {
                    SetBar(null);
                    _status.Text = updater.FailedBefore(_offer) ? Dsl.S("win_update_install_failed") : "";
                    _status.Foreground = Theme.Brush(palette.Warning);
                    SetButtons([
                        Buttons.Button(Dsl.S("update_now"), () => updater.Install(_offer, true), "\uE896", TvButtonStyle.Primary),
                        Buttons.Button(Dsl.S("update_open_store"), () => Shell.OpenUrl(UpdateUi.LinkOf(_offer)), "\uE896", TvButtonStyle.Secondary),
                        CheckAgainButton(),
                    ]);
                }
                break;
        }
    }

    // "Check again": a manual update check whose result is shown without the
    // offer dialog.
    public static TvSurface CheckAgainButton() => Buttons.Button(Dsl.S("update_check_again"), () =>
    {
        if (UpdateUi.Check(result => UpdateUi.ShowResult(result, false)))
            Toasts.Show(Dsl.S("update_checking"), 2200);
    }, "\uE72C", TvButtonStyle.Ghost);

    void Cancel()
    {
        App.Updater.Cancel();
        _close?.Invoke();
    }

    // Progress bar width; hidden when there is no fraction.
    void SetBar(double? fraction)
    {
        _bar.Visibility = fraction is null ? Visibility.Collapsed : Visibility.Visible;
        if (fraction is not { } f) return;
        var width = Math.Clamp(f, 0, 1);
        _bar.ColumnDefinitions[0].Width = new GridLength(width, GridUnitType.Star);
        _bar.ColumnDefinitions[1].Width = new GridLength(1 - width, GridUnitType.Star);
    }

    void SetButtons(IReadOnlyList<TvSurface> buttons)
    {
        _buttons.Children.Clear();
        foreach (var b in buttons) _buttons.Children.Add(b);
        _buttons.Visibility = buttons.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (buttons.Count > 0) buttons[0].Loaded += (_, _) => buttons[0].Focus(FocusState.Programmatic);
    }
}
