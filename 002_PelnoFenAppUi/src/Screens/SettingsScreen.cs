/*
 * Builds the settings screen in one of two layouts, chosen once from the theme style, and redraws
 * it each time a combined stream of settings state emits. The constructor gives SettingsParts a
 * getter for the latest data, merges many observables into one SettingsData, and the watcher
 * stores that value and then calls Render followed by Refresh. Render rebuilds either the tv-box
 * panel or the card stack. It notes the focused control's id first and moves focus back to the
 * matching control afterwards. The parts' Rerender hook repeats the same render-then-refresh
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Xtream;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace PelnoFen.App.Ui.Screens;

/// <summary>Settings: the tv-box panel or the scrolling cards, fed by one combined view-model.</summary>
public sealed class SettingsScreen : Screen
{
    private readonly SettingsParts _parts;
    private readonly SyncController _sync;
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _cards = new() { Spacing = 16, Padding = new Thickness(0, 0, 0, 32) };
    private readonly ClassicSettingsLayout? _classic;
    /// <summary>
    /// Starts as an empty string and is replaced once the session store returns the install id,
    /// which makes the combined view-model emit again.
    /// </summary>
    private readonly MutableState<string> _installId = new("");
    private SettingsData? _data;

    public SettingsScreen()
    {
        var s = Services;
        _sync = new SyncController(s.Sync);
        // The getter lets the parts read whatever _data holds when they use it, which is null
        // until the first combined value arrives.
        _parts = new SettingsParts(s, _sync, () => _data);
        _parts.Rerender = () =>
        {
            Render();
            _parts.Refresh();
        };

        if (Theme.Style == UiStyle.Classic)
        {
            // tv-box settings is a single fixed-height panel, without a whole-screen scroll viewer.
            _classic = new ClassicSettingsLayout(_parts);
            Children.Add(_classic);
        }
        else
        {
            _cards.Margin = new Thickness(Theme.Dimens.ScreenPaddingH, 0, Theme.Dimens.ScreenPaddingH, 0);
            _scroll = new ScrollViewer
            {
                Content = _cards,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                IsTabStop = false,
                HorizontalScrollMode = ScrollMode.Disabled,
            };
            ScrollPivot.Attach(_scroll, _cards);
            Children.Add(new SectionScaffold(Section.Settings, Go.Section, _scroll));
        }

        Launch(async () => _installId.Value = await s.SessionStore.InstallId());
        // Probing is a genuine side effect, so it belongs to a screen (not a service constructor).
        AppScope.Launch(_ => s.ExternalPlayers.Refresh(), "Settings");

        // Only a change to the hidden set reaches the count computation, not every prefs change.
        var hidden = Observable.DistinctUntilChanged(s.Prefs.Flow.Select(p => p.HiddenCategories));
        // Counts, per content type, how many of that type's categories have their key in the
        // hidden set: three live categories with one key hidden gives Live = 1.
        var catCounts = Observable.CombineLatest(
            hidden, s.Catalog.Categories(ContentType.Live), s.Catalog.Categories(ContentType.Movie), s.Catalog.Categories(ContentType.Series),
            (h, live, movies, series) => new Dictionary<ContentType, int>
            {
                [ContentType.Live] = live.Count(c => h.Contains(HiddenCategory.Key(ContentType.Live, c.Id))),
                [ContentType.Movie] = movies.Count(c => h.Contains(HiddenCategory.Key(ContentType.Movie, c.Id))),
                [ContentType.Series] = series.Count(c => h.Contains(HiddenCategory.Key(ContentType.Series, c.Id))),
            } as IReadOnlyDictionary<ContentType, int>);

        // One combined view-model: prefs, stored config, signed-in account and auth, portal status,
        // installed players, hidden-category counts, style, sync state, install id and playlists
        // each repaint the panel when they change.
        var data = Observable.CombineLatest(
            Observable.CombineLatest(s.Prefs.Flow, s.Portal.Config, s.Current.Flow, s.Current.Auth, s.Portal.Status, s.ExternalPlayers.Installed,
                (prefs, config, account, auth, portal, players) => (prefs, config, account, auth, portal, players)),
            catCounts,
            App.State.Style,
            s.Sync.Enabled,
            _sync.State,
            _installId,
            s.Session.Playlists,
            (a, hidden, st, syncEnabled, sync, installId, playlists) =>
                new SettingsData(a.prefs, a.config, a.account, a.auth, a.portal, a.players, hidden, st, syncEnabled, sync, installId, playlists));
        // Under Rx CombineLatest semantics, this first fires only after every source has emitted
        // at least once, so the screen stays empty until then.
        Watch(data, d =>
        {
            _data = d;
            Render();
            _parts.Refresh();
        });
        // The sync account can also be linked elsewhere: when it arrives, refresh this control's device list.
        Watch(s.Sync.Linked.DistinctUntilChanged(), linked => { if (linked) _sync.RefreshDevices(); });
    }

    private void Render()
    {
        // Rerender can run before any data exists, and there is nothing to draw then.
        if (_data is null) return;
        if (_classic is not null)
        {
            // Tear down the fixed-height tv-box panel, then rebuild it from the new data.
            var focusedId = FocusedIdIn(_classic.TilesHost);
            // Focus is parked before the tiles are replaced, so it is not lost while they are
            // removed.
            ParkFocus(_classic.TilesHost);
            _classic.Render(_data);
            // Focus goes back to the tile with the same id if the rebuilt panel still has one,
            // otherwise the focus anchor is released.
            if (!string.IsNullOrEmpty(focusedId) && _classic.FindTile(focusedId) is { } tile)
                RestoreFocusTo(tile);
            else
                ReleaseFocusAnchor();
            return;
        }
        var focusedCardId = FocusedIdIn(_cards);
        ParkFocus(_cards);
        _cards.Children.Clear();
        foreach (var (title, content) in _parts.Cards(_data)) _cards.Children.Add(SettingsParts.Card(title, content));
        // An empty or missing id skips the lookup. An empty id still falls back to the first
        // focusable control, and only a null id releases the anchor.
        if (!string.IsNullOrEmpty(focusedCardId)
            && Dsl.Descendants(_cards).OfType<Control>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == focusedCardId) is { } refocus)
            RestoreFocusTo(refocus);
        else if (focusedCardId is not null && FocusManager.FindFirstFocusableElement(_cards) is Control fb)
            RestoreFocusTo(fb);
        else
            ReleaseFocusAnchor();
    }

    public override void FocusInitial()
    {
        // The tv-box panel chooses its own first tile, and the base behaviour runs only when it
        // reports nothing focusable.
        if (_classic is not null && _classic.FocusFirst()) return;
        base.FocusInitial();
    }

    /// <summary>
    /// Any sync dialogs still open are closed when the screen is hidden.
    /// </summary>
    protected override void OnHidden() => _sync.CloseDialogs();
}
