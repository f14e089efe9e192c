/*
 * Turns a movie or series into one card record, combining year and rating into a single meta line;
 * the record then opens the matching detail page or becomes a favorite.
 */
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Domain;

namespace PelnoFen.App.Ui.Screens;

/// <summary>One movie or series, already turned into a card-ready shape.</summary>
public sealed record VodItem(
    ContentType Type, long Id, string Title, string? Image, string? Meta,
    string? CategoryId, string? Plot = null, string? Genre = null)
{
    public static VodItem Of(Movie m) => new(ContentType.Movie, m.StreamId, m.Name, m.Poster,
        MetaOf(m.Name, m.Year, m.Rating), m.CategoryId);

    /// <summary>
    /// The year is the first four characters of the release date, so "2019-05-01" gives "2019"; a
    /// date shorter than four characters gives no year.
    /// </summary>
    public static VodItem Of(Series s) => new(ContentType.Series, s.SeriesId, s.Name, s.Cover,
        MetaOf(s.Name, s.ReleaseDate is { Length: >= 4 } d ? d[..4] : null, s.Rating),
        s.CategoryId, s.Plot, s.Genre);

    static string? MetaOf(string name, string? year, double? rating)
    {
        var parts = new[] { Format.YearSubtitle(name, year), Format.Rating(rating) }
            .Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        // Blank parts are dropped; if none remain, the meta is null rather than an empty string.
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>Open the detail page, where the user decides whether to watch.</summary>
    public void Open()
    {
        // Any type other than Movie opens the series page.
        if (Type == ContentType.Movie) Go.Movie(Id);
        else Go.Series(Id);
    }

    public Favorite AsFavorite() => new(Type, Id, Title, Image, CategoryId);
}
