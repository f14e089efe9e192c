using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Data;
using PelnoFen.Core.Domain;

namespace PelnoFen.App.Ui.Screens;

/// <summary>The card every movie / series shelf uses: built once, so a tap on the star means the
/// same thing wherever the card shows.</summary>
public static class VodCards
{
    public static TvSurface Poster(VodItem item, bool favorite, double? width = null)
        => Media.PosterCard(item.Title, item.Image, item.Open, width, item.Meta,
            isFavorite: favorite, onLongClick: () => ToggleFavorite(item, favorite));

    public static void ToggleFavorite(VodItem item, bool wasFavorite)
    {
        var s = App.Services;
        AppScope.Launch(_ => s.Favorites.Toggle(item.AsFavorite()), "Vod");
        Toasts.Show(Dsl.S(wasFavorite ? "win_favorite_removed" : "win_favorite_added"));
    }

    /// <summary>A "continue watching" entry: a wide card that resumes exactly where the user stopped.</summary>
    public static TvSurface Continue(WatchEntry entry, double? width = null)
        => Media.LandscapeCard(entry.Name, entry.Image, () => Resume(entry), width, progress: entry.Progress);

    public static void Resume(WatchEntry entry)
    {
        if (entry.Type == ContentType.Episode)
            Go.Play(new PlayerRequest("episode", entry.ItemId, SeriesId: entry.SeriesId));
        else
            Go.Play(new PlayerRequest("movie", entry.ItemId));
    }

    /// <summary>Ends a shelf: its width and shape match the cards beside it, so "see all" reads as
    /// the last tile of the row rather than a button the eye has to hunt for.</summary>
    public static TvSurface SeeAll(Action onClick)
    {
        var dimens = Theme.Dimens;

        var label = Dsl.Text(Dsl.S("action_see_all"), TextKind.LabelLarge);
        label.TextAlignment = TextAlignment.Center;

        var surface = new TvSurface
        {
            Click    = onClick,
            Width    = dimens.PosterWidth,
            Height   = dimens.PosterWidth * 1.5,   // same ratio as the posters it stands next to
            Radius   = dimens.Radius,
            Content  = Dsl.Center(Dsl.VStack(6, Dsl.Center(Dsl.Icon("\uE76C", 36, Theme.Colors.Primary)), Dsl.Center(label)))
        };
        AutomationProperties.SetName(surface, Dsl.S("action_see_all"));
        return surface;
    }

    /// <summary>A poster that stands in for one the parent locked: the grid keeps its shape, but
    /// there is nothing to open behind it until the PIN is entered.</summary>
    public static TvSurface Locked(Action onUnlock)
    {
        var dimens = Theme.Dimens;

        var label = Dsl.Text(Dsl.S("parental_enter_pin"), TextKind.LabelMedium);
        label.TextAlignment = TextAlignment.Center;

        var surface = new TvSurface
        {
            Click   = onUnlock,
            Width   = dimens.PosterWidth,
            Height  = dimens.PosterWidth * 1.5,
            Radius  = dimens.Radius,
            Content = Dsl.Center(Dsl.VStack(8, Dsl.Center(Dsl.Icon("\uE72E", 32, Theme.Colors.Warning)), Dsl.Center(label)))
        };
        AutomationProperties.SetName(surface, Dsl.S("parental_enter_pin"));
        return surface;
    }

    /// <summary>The shared PIN prompt: once the PIN is accepted, <paramref name="onUnlocked"/> runs
    /// on the window's thread.</summary>
    public static void AskPin(Action onUnlocked)
    {
        var parental = App.Services.ParentalSession;
        Dialogs.Pin(Dsl.S("parental_enter_pin"), pin =>
        {
            var ok = parental.Unlock(pin);
            if (ok) App.Window?.DispatcherQueue.TryEnqueue(() => onUnlocked());
            return Task.FromResult(ok);
        }, null, 4, 8, parental.PinLength.Value);
    }
}
