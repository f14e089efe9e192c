/*
 * Builds two full-screen gate views: a startup view with the logo and a spinner, and an activation
 * view that shows a pairing code while a loop keeps syncing with the portal. ActivationScreen
 * keeps one body grid whose children ShowCode and ShowManualLogin clear and rebuild. The _manual
 * flag records which of the two is showing, so HandleBack can return from the login form to the
 * code view. Polling starts in OnShown and runs until VisibleToken is cancelled. _primary holds
 * the "check now" button so focus can land on it after a rebuild.
 */
namespace PelnoFen.App.Ui.Screens;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.I18n;
using PelnoFen.Core.Portal;

/// <summary>Startup: logo + spinner while the app figures out its state.</summary>
public sealed class StartupScreen : Screen
{
    public StartupScreen()
    {
        // The backdrop is added first so it renders behind the centred logo and spinner stack.
        Children.Add(Backdrop.Create());
        Children.Add(Dsl.Center(Dsl.VStack(28d, SectionScaffold.AppLogo(width: 320, height: 62), Dsl.Center(Controls.States.Spinner(36)))));
    }
}

/// <summary>Activation gate: shows the pairing code and keeps syncing with the portal until the device is linked.</summary>
public sealed class ActivationScreen : Screen
{
    /// <summary>
    /// Supplies the code, hint, URLs, error and manual-login permission, and is read again on every
    /// rebuild of the code view.
    /// </summary>
    private readonly AppGate.Activation _gate;
    /// <summary>
    /// The only container that gets swapped; the backdrop is its sibling, so clearing this grid
    /// leaves the backdrop in place.
    /// </summary>
    private readonly Grid _body = new();
    /// <summary>
    /// True while the manual login form is shown; HandleBack reads it to decide whether Back is
    /// consumed.
    /// </summary>
    private bool _manual;
    /// <summary>
    /// Set by ShowCode to the "check now" button, which FocusInitial prefers over the default focus
    /// target.
    /// </summary>
    private TvSurface? _primary;

    public ActivationScreen(AppGate.Activation gate)
    {
        _gate = gate;
        Children.Add(Backdrop.Create());
        Children.Add(_body);
        ShowCode();
    }

    /// <summary>
    /// Starts a new polling loop each time the screen is shown, bound to that showing's
    /// VisibleToken.
    /// </summary>
    protected override void OnShown() => Launch(PollPortal);

    private async Task PollPortal()
    {
        var token = VisibleToken;
        while (!token.IsCancellationRequested)
        {
            // Waits 15 s while the portal is offline and 5 s otherwise; once the token is
            // cancelled, Task.Delay throws, so the loop ends without one more sync.
            await Task.Delay(Services.Portal.Status.Value is PortalStatus.Offline ? 15_000 : 5000, token);
            await Services.Session.SyncNow();
        }
    }

    public override void FocusInitial()
    {
        // The early return keeps the base logic from moving focus somewhere else.
        if (_primary is not null) { FocusWhenReady(_primary); return; }
        base.FocusInitial();
    }

    public override bool HandleBack()
    {
        // Returning false lets the caller handle Back normally when the code view is already
        // showing.
        if (!_manual) return false;
        ShowCode();
        return true;
    }

    private void ShowCode()
    {
        _manual = false;
        _body.Children.Clear();
        var c = Theme.Colors;
        var gate = _gate; // locals captured by the closures below
        _body.Children.Add(Backdrop.LeftShade());
        var codeSide = Dsl.VStack(8,
            Dsl.Text(Dsl.S("activation_code_label").ToUpper(Strings.Culture), TextKind.LabelMedium, c.Muted));
        // Without a code there is nothing to display yet, so the card shows a "connecting" spinner
        // instead.
        if (gate.Code is not null)
        {
            var big = Dsl.Text(gate.Code, TextKind.DisplaySmall, c.PrimaryBright);
            // A monospace font keeps the characters aligned; CharacterSpacing is in thousandths of
            // an em, so 120 adds 0.12 em between characters.
            big.FontFamily = new("Cascadia Mono, Consolas"); big.FontSize = 48; big.FontWeight = FontWeights.Bold; big.CharacterSpacing = 120;
            codeSide.Children.Add(big);
            codeSide.Children.Add(Dsl.HStack(10, Dsl.Center(Controls.States.Spinner(16)), Dsl.Center(Dsl.Text(Dsl.S("activation_waiting"), TextKind.BodySmall, c.Muted, maxLines: 2))));
        }
        else
        {
            codeSide.Children.Add(Dsl.HStack(12, Dsl.Center(Controls.States.Spinner(24)), Dsl.Center(Dsl.Text(Dsl.S("activation_connecting"), TextKind.TitleMedium))));
        }
        var codeCard = new Border
        {
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Theme.Vertical((0, c.CardTop), (1, c.Card)),
            BorderBrush = Theme.Brush(c.Primary, 0.30f),
            BorderThickness = new(1),
            CornerRadius = new(Theme.Dimens.RadiusLarge),
            Padding = Dsl.Pad(24, 20),
            Child = codeSide
        };

        var errorText = Dsl.Text("", TextKind.BodyMedium, c.Warning, maxLines: 3);
        // The callback runs on every status change; an error on the gate wins, and the portal's
        // offline error is shown only when the gate has none; otherwise the text is collapsed.
        Binding.Bind(errorText, Services.Portal.Status, status =>
        {
            var err = gate.PortalError ?? (status as PortalStatus.Offline)?.Error;
            errorText.Text = err is null ? "" : Controls.States.ErrorText(err);
            errorText.Visibility = err is null ? Visibility.Collapsed : Visibility.Visible;
        });

        _primary = Controls.Buttons.Button(Dsl.S("activation_check_now"), () => App.State.RetryPortal(), "\uE72C");
        var primaryRow = Dsl.HStack(12, _primary);
        if (gate.AllowManualLogin)
            primaryRow.Children.Add(Controls.Buttons.Button(Dsl.S("activation_manual_login"), ShowManualLogin, "\uE77B", TvButtonStyle.Secondary));

        var deviceLabel = Dsl.Text("", TextKind.BodySmall, c.Subtle);
        // The device line is read when the label loads, not when the view is built.
        deviceLabel.Loaded += (_, _) => deviceLabel.Text = App.State.DeviceLine;

        var titleText = Dsl.Text(Dsl.S("activation_title"), TextKind.DisplaySmall, maxLines: 2);
        titleText.Foreground = Theme.Horizontal(
            (0, Microsoft.UI.Colors.White), (0.55, Palette.C(0xFFE0E0FFu)), (1, c.PrimaryBright));
        var left = Dsl.VStack(0,
            Dsl.Align(SectionScaffold.AppLogo(width: 180, height: 30), HorizontalAlignment.Left, VerticalAlignment.Stretch),
            Dsl.Margin(Controls.Buttons.Eyebrow(Dsl.S("activation_eyebrow")), 0, 20, 0, 0),
            Dsl.Margin(titleText, 0, 12, 0, 0),
            Dsl.Margin(Dsl.Text(gate.Hint ?? Dsl.S("activation_subtitle"), TextKind.BodyLarge, c.MutedStrong, maxLines: 3), 0, 8, 0, 0),
            Dsl.Margin(codeCard, 0, 20, 0, 0),
            Dsl.Margin(errorText, 0, 14, 0, 0),
            Dsl.Margin(primaryRow, 0, 18, 0, 0),
            Dsl.Margin(deviceLabel, 0, 14, 0, 0));
        left.Padding = Dsl.Pad(20d);

        // Two columns: status (left, scrollable) + QR guidance (right, vertically centred).
        var contentGrid = Dsl.Grid("*,Auto");
        contentGrid.ColumnSpacing = 48;
        contentGrid.Margin = new(36, 8, 56, 0);
        Dsl.Add(contentGrid, Dsl.At(new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsTabStop = false, VerticalAlignment = VerticalAlignment.Center }, 0, 0));

        if (gate.ActivateUrl is not null)
        {
            var prompt = Dsl.Text(Dsl.S("activation_or_visit", gate.PortalUrl.Replace("https://", "")), TextKind.BodySmall, c.Muted, maxLines: 2);
            prompt.TextAlignment = TextAlignment.Left;
            var qrSide = Dsl.VStack(12,
                Dsl.Center(Controls.Inputs.QrCode(gate.ActivateUrl, 220)),
                Dsl.Center(Dsl.Text(Dsl.S("activation_scan_qr"), TextKind.TitleSmall)),
                Dsl.Center(prompt));
            qrSide.Children.Add(Dsl.Center(Controls.Buttons.Button(Dsl.S("win_open_in_browser"), () => Shell.OpenUrl(gate.ActivateUrl), "\uE71B", TvButtonStyle.Ghost)));
            Dsl.Add(contentGrid, Dsl.At(Dsl.Align(qrSide, HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 1));
        }

        // Bottom strip: keep the legal pointer visible on this screen too.
        var outer = Dsl.Grid(null, "*,Auto");
        // Row 0 takes the remaining height and the footer row sizes to its content.
        Dsl.Add(outer, Dsl.At(contentGrid, 0, 0), Dsl.At(LegalFooter(), 1, 0));
        _body.Children.Add(outer);
        // During the constructor the screen is not loaded yet, so focus is set here only on a
        // later rebuild, such as returning from the login form.
        if (IsLoaded) FocusInitial();
    }

    /// <summary>Disclaimer plus a pointer to the privacy policy, in two lines.</summary>
    private static FrameworkElement LegalFooter()
    {
        var c = Theme.Colors;
        var disclaimer = Dsl.Text(Dsl.S("legal_disclaimer"), TextKind.BodySmall, c.MutedStrong, maxLines: 4);
        var policy = Dsl.Text(Dsl.S("legal_activation_privacy", PelnoFen.Core.Common.AppConfig.PrivacyPolicyUrl), TextKind.BodySmall, c.Muted, maxLines: 4);
        // The chained assignment left-aligns both lines.
        disclaimer.TextAlignment = policy.TextAlignment = TextAlignment.Left;
        var stamp = Dsl.VStack(2, disclaimer, policy);
        return new Border { Background = Theme.Brush(c.Scrim, 0.6f), Padding = Dsl.Pad(56, 10), Child = stamp };
    }

    private void ShowManualLogin()
    {
        // The flag is set before the code view is torn down, so Back returns here to ShowCode.
        _manual = true;
        _body.Children.Clear();
        var c = Theme.Colors;
        // ShowCode is passed as a callback, the same method HandleBack uses to restore the code
        // view, and FocusWhenReady is passed through for focusing.
        var form = new ManualLoginForm(Services, true, ShowCode, null, FocusWhenReady);
        var card = new Border
        {
            Width = 560,
            Background = Theme.Vertical((0, c.CardTop), (1, c.Card)),
            BorderBrush = Theme.Brush(c.Border),
            BorderThickness = new(1),
            CornerRadius = new(Theme.Dimens.RadiusLarge),
            Padding = Dsl.Pad(28d),
            Child = form.View
        };
        // Scrollable so the form never clips on small window heights.
        _body.Children.Add(new ScrollViewer { Content = Dsl.Margin(Dsl.Center(card), 0, 24), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsTabStop = false });
    }
}
