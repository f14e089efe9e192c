/*
 * Shows the viewing history as up to three rows: resumable entries, recently watched live channels
 * and recent radio stations. The constructor combines three history streams, each filtered against
 * the parental "not in history" lock set, so a change to any of them re-renders the screen. Render
 * switches the host between an empty-state view and the scrolling row stack. _hostKey tracks which
 * one is showing, so the host is only rebuilt when that choice changes. Long-pressing a card
 * starts removal of its entry in the background.
 */
using System.Reactive.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using static PelnoFen.App.Ui.Dsl;

namespace PelnoFen.App.Ui.Screens;

public sealed class HistoryScreen : Screen
{
    private readonly RowStack _rows = new();
    private readonly ScrollViewer _scroll;
    private readonly Grid _host = new();
    /// <summary>
    /// Holds "empty" or "rows" for whatever the host currently contains; null before the first
    /// render.
    /// </summary>
    private object? _hostKey;

    public HistoryScreen()
    {
        _scroll = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, IsTabStop = false, HorizontalScrollMode = ScrollMode.Disabled };
        ScrollPivot.Attach(_scroll, _rows);

        var s = Services;
        Children.Add(new SectionScaffold(Section.History, Go.Section, _host));
        // CombineLatest emits once each filtered stream has produced a value, then on every later
        // change; the limits are 60, 60 and 30 entries.
        Watch(Hide(s.History.ContinueWatching(60))
            .CombineLatest(Hide(s.History.Recent(ContentType.Live, 60)),
                Hide(s.History.Recent(ContentType.Radio, 30)),
                (cw, channels, radio) => (ContinueWatching: cw, ChannelsAgain: channels, RadioAgain: radio)),
            v => Render(v.ContinueWatching, v.ChannelsAgain, v.RadioAgain));

        // Pairs a history list with the latest lock set and drops entries whose type, item or
        // series is locked, so each row reacts to history and lock changes alike.
        IObservable<IReadOnlyList<WatchEntry>> Hide(IObservable<IReadOnlyList<WatchEntry>> source) =>
            source.CombineLatest(s.Parental.NotInHistory,
                (list, hidden) => (IReadOnlyList<WatchEntry>)list.Where(e => !hidden.IsLocked(e.Type, e.ItemId, e.SeriesId)).ToList());
    }

    private void Render(
        IReadOnlyList<WatchEntry> continueWatching,
        IReadOnlyList<WatchEntry> channels,
        IReadOnlyList<WatchEntry> radio)
    {
        if (continueWatching.Count == 0 && channels.Count == 0 && radio.Count == 0)
        {
            // The empty state is already on screen, so nothing is rebuilt.
            if (Equals(_hostKey, "empty")) return;
            _hostKey = "empty"; _host.Children.Clear();
            _host.Children.Add(States.Empty(S("empty_title"), S("empty_history"), "\uE823"));
            return;
        }
        if (!Equals(_hostKey, "rows"))
        {
            _hostKey = "rows"; _host.Children.Clear();
            _host.Children.Add(_scroll);
        }
        // The rows are reset on every emission, even when the host already shows the scroller.
        _rows.Set(
            new RowSpec("continue", S("history_continue"), null, continueWatching.Cast<object>().ToList(),
                o => { var e = (WatchEntry)o; return Media.LandscapeCard(e.Name, e.Image, () => VodCards.Resume(e), progress: e.Progress, onLongClick: () => Remove(e)); }),
            new RowSpec("channels", S("history_channels"), null, channels.Cast<object>().ToList(),
                o => { var e = (WatchEntry)o; return Media.ChannelTile(e.Name, e.Image, () => Go.Live(e.ItemId), onLongClick: () => Remove(e)); }),
            new RowSpec("radio", S("nav_radio"), null, radio.Cast<object>().ToList(),
                o => { var e = (WatchEntry)o; return Media.ChannelTile(e.Name, e.Image, () => Player.RadioController.Current?.PlayStation(e.ItemId), onLongClick: () => Remove(e)); }));
    }

    private static void Remove(WatchEntry entry)
    {
        var s = App.Services;
        // Runs as a background job tagged "History"; the card is not touched here.
        AppScope.Launch(_ => s.History.Remove(entry.Type, entry.ItemId), "History");
    }

    /// <summary>
    /// Falls back to the base focus when no row can take focus, as in the empty state.
    /// </summary>
    public override void FocusInitial() { if (!_rows.FocusFirst()) base.FocusInitial(); }
}
