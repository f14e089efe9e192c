/*
 * Keeps the typed values in string fields, so switching between the Xtream and M3U modes rebuilds
 * the inputs without losing what was entered. Submit is reached from the button or from any
 * field's submit callback. It runs the matching SessionCoordinator login in AppScope, then posts
 * back through the dispatcher queue to show an error or call done. A busy flag ignores further
 * submits until the current one answers. ShowDialog puts the same form in a dialog whose back and
 * done actions both close it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;

namespace PelnoFen.App.Ui.Screens;

/// <summary>
/// Signing in by hand: an Xtream server with user name and password, or an M3U playlist URL with
/// an optional guide URL. A list that works is added and made the active one.
/// </summary>
public sealed class ManualLoginForm
{
    private readonly AppServices _s;
    private readonly Action? _done;
    private readonly StackPanel _fields = Dsl.VStack(12);
    private readonly StackPanel _modes = Dsl.HStack(10);
    private readonly TextBlock _error;
    private bool _m3u, _busy;
    private string _server = "", _user = "", _password = "", _playlist = "", _epg = "";

    public ManualLoginForm(AppServices services, bool inGate, Action? back, Action? done, Action<Control> focus)
    {
        _s = services;
        _done = done;
        _error = Dsl.Text("", TextKind.BodyMedium, Theme.Colors.Warning, maxLines: 3);
        var submit = Buttons.Button(Dsl.S("login_submit"), Submit, "\uE72A");
        var actions = Dsl.HStack(12, submit);
        if (back != null)
            actions.Children.Add(Buttons.Button(Dsl.S(inGate ? "action_back" : "action_cancel"), back, null, TvButtonStyle.Secondary));
        View = Dsl.VStack(16, Dsl.Text(Dsl.S("activation_manual_login"), TextKind.TitleLarge), _modes, _fields, _error, actions);
        Render();
        // Render has just built the Xtream fields, so the first control, the server input, is
        // offered focus.
        if (_fields.Children.FirstOrDefault() is Control first) focus(first);
    }

    public FrameworkElement View { get; }

    /// <summary>The form in a dialog (adding a list from the settings); it closes once the list is added.</summary>
    public static void ShowDialog(AppServices services)
    {
        DialogHandle? handle = null;
        // The lambdas capture handle, which is only assigned once Dialogs.Show returns; the ?.
        // covers a close that comes before then.
        var form = new ManualLoginForm(services, false, () => handle?.Close(), () => handle?.Close(), _ => { });
        var panel = new Border
        {
            Width = 560,
            Background = Theme.Brush(Theme.Colors.Card),
            CornerRadius = new(Theme.Dimens.RadiusLarge),
            Padding = Dsl.Pad(28d),
            Child = form.View,
        };
        handle = Dialogs.Show(panel, null, form._fields.Children.FirstOrDefault() as Control);
    }

    private void Render()
    {
        _modes.Children.Clear();
        _modes.Children.Add(Buttons.Chip(Dsl.S("login_mode_xtream"), !_m3u, () => SetMode(false)));
        _modes.Children.Add(Buttons.Chip(Dsl.S("login_mode_m3u"), _m3u, () => SetMode(true)));
        _fields.Children.Clear();
        if (_m3u)
        {
            _fields.Children.Add(Inputs.TextField(Dsl.S("login_playlist_url"), _playlist, v => _playlist = v, Submit, scope: InputScopeNameValue.Url));
            _fields.Children.Add(Inputs.TextField(Dsl.S("login_epg_url"), _epg, v => _epg = v, Submit, scope: InputScopeNameValue.Url));
        }
        else
        {
            _fields.Children.Add(Inputs.TextField(Dsl.S("login_server"), _server, v => _server = v, Submit, scope: InputScopeNameValue.Url));
            _fields.Children.Add(Inputs.TextField(Dsl.S("login_username"), _user, v => _user = v, Submit));
            var password = Inputs.PasswordField(Dsl.S("login_password"), v => _password = v, Submit);
            // The value is refilled from _password, so switching modes and back keeps it.
            password.Password = _password;
            _fields.Children.Add(password);
        }
    }

    private void SetMode(bool m3u)
    {
        // Picking the mode already shown does nothing and leaves any shown error in place.
        if (_m3u == m3u) return;
        _m3u = m3u;
        _error.Text = "";
        Render();
    }

    private void Submit()
    {
        if (_busy) return;
        _busy = true;
        _error.Text = Dsl.S("loading");
        // The queue is read here, on the UI thread, because the code after the await may run
        // elsewhere and must post back before it touches the controls.
        var ui = View.DispatcherQueue;
        AppScope.Launch(async _ =>
        {
            var outcome = _m3u
                ? await _s.Session.LoginWithPlaylist(_playlist, _epg)
                : await _s.Session.LoginManually(_server, _user, _password);
            ui.TryEnqueue(() =>
            {
                // _busy is cleared on both the error path and the success path, so a failed login
                // can be tried again.
                _busy = false;
                if (outcome.ErrorOrNull is { } error) { _error.Text = States.ErrorText(error); return; }
                _error.Text = "";
                _done?.Invoke();
            });
        }, "Login");
    }
}
