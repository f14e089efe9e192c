using PelnoFen.App.Ui.Player;
using PelnoFen.App.Ui.Screens;
using PelnoFen.Core.Domain;

namespace PelnoFen.App.Ui;

/// <summary>Navigation intents: everything that moves between pages goes through here.</summary>
public static class Go
{
    private static Navigator Nav => App.Navigator;

    public static void Section(Section section) => Nav.Navigate(section);

    public static void Play(PlayerRequest request) => PlayerHost.Open(request);
    public static void Live(long channelId, string? categoryId = null) => Play(new("live", channelId, categoryId));

    /// <param name="replace">True to replace an open movie details screen instead of
    /// stacking another one.</param>
    public static void Movie(long streamId, bool replace = false)
    {
        var screen = new MovieDetailsScreen(streamId);
        if (replace && Nav.Top is MovieDetailsScreen) Nav.Replace(screen);
        else Nav.Push(screen);
    }

    public static void Series(long seriesId, bool replace = false)
    {
        var screen = new SeriesDetailsScreen(seriesId);
        if (replace && Nav.Top is SeriesDetailsScreen) Nav.Replace(screen);
        else Nav.Push(screen);
    }

    public static void Category(ContentType type, string categoryId, string title)
        => Nav.Push(new CategoryGridScreen(type, categoryId, title));

    public static void Back() => App.Window?.GoBack(chain: false);

    /// <summary>Open a list item of the given type: channels start playback, videos go to
    /// details or the player directly, stations play in the background.</summary>
    public static void Open(ContentType type, long itemId, long? seriesId = null, string? categoryId = null)
    {
        switch (type)
        {
            case ContentType.Live: Live(itemId, categoryId); break;
            case ContentType.Radio: RadioController.Current?.PlayStation(itemId); break;
            case ContentType.Movie: Movie(itemId); break;
            case ContentType.Series: Series(itemId); break;
            case ContentType.Episode: Play(new("episode", itemId, SeriesId: seriesId)); break;
        }
    }
}
