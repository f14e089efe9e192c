/*
 * Builds a scrolling column of episode tiles grouped under season headings, skipping any season
 * that has no episodes; clicking a tile passes its episode to pick. Each tile carries a collapsed
 * progress row, kept by episode id so SetProgress can fill or hide every row later without
 * rebuilding the list. The playing episode gets a check icon and the initial focus; when nothing
 * is playing, the first tile gets the focus.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;

namespace PelnoFen.App.Ui.Player;

/// <summary>
/// The player's list of all episodes of the playing series, season by season, with the playing
/// one checked and focused, and each episode's watch progress as it arrives.
/// </summary>
public sealed class EpisodesPanel : Border
{
    private readonly Dictionary<long, Grid> _progress = new();

    public EpisodesPanel(SeriesDetails series, Episode? current, Action<Episode> pick)
    {
        var c = Theme.Colors;
        var col = Dsl.VStack(8, Dsl.Text(series.Series.Name, TextKind.TitleMedium, maxLines: 2));
        TvSurface? focus = null;
        foreach (var season in series.Seasons)
        {
            if (!series.Episodes.TryGetValue(season.Number, out var episodes) || episodes.Count == 0) continue;
            // A season with a blank name shows the season_n string with its number in its place.
            var name = string.IsNullOrWhiteSpace(season.Name) ? Dsl.S("season_n", season.Number) : season.Name;
            col.Children.Add(Dsl.Margin(Dsl.Text(name, TextKind.LabelLarge, c.Muted), 0, 10, 0, 0));
            foreach (var episode in episodes)
            {
                var playing = episode.Id == current?.Id;
                var label = TextUtil.EpisodeCode(episode.Season, episode.EpisodeNum) + " " + episode.Title;
                var line = new Grid { Visibility = Visibility.Collapsed };
                // The key is the episode id; if an id appears twice, only the last tile's row gets
                // progress.
                _progress[episode.Id] = line;
                var content = Dsl.Grid("*,Auto", "*,Auto");
                Dsl.Add(content,
                    Dsl.At(Dsl.Align(Dsl.Text(label, TextKind.LabelLarge), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 0),
                    Dsl.At(line, 1, 0));
                if (playing) Dsl.Add(content, Dsl.At(Dsl.Center(Dsl.Icon("\uE73E", 20, c.Primary)), 0, 1));
                var tile = new TvSurface
                {
                    Click = () => pick(episode), Height = 52, FocusedScale = 1.02f, Glow = false,
                    Radius = Theme.Dimens.RadiusSmall, Content = Dsl.Margin(content, 14, 4),
                };
                AutomationProperties.SetName(tile, label);
                // The playing tile always wins. Because ??= only fills an empty slot, the first
                // tile is kept only until a playing one turns up, even if that tile comes later.
                if (playing) focus = tile;
                focus ??= tile;
                col.Children.Add(tile);
            }
        }
        Background = Theme.Brush(c.Surface, 0.97f);
        Child = new ScrollViewer
        {
            Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsTabStop = false, Padding = Dsl.Pad(24),
        };
        // Focus waits for Loaded because the tile cannot take focus until it is in the visual
        // tree.
        if (focus != null) Loaded += (_, _) => focus.Focus(FocusState.Programmatic);
    }

    /// <summary>Shows how far each episode was watched.</summary>
    public void SetProgress(IReadOnlyDictionary<long, WatchEntry> progress)
    {
        foreach (var (id, line) in _progress)
        {
            line.Children.Clear();
            // An episode that is missing or has zero progress leaves its row collapsed. Each row
            // is cleared first, so repeated calls never stack bars.
            var entry = progress.GetValueOrDefault(id) is { Progress: > 0 } e ? e : null;
            if (entry != null) line.Children.Add(Media.ProgressLine(entry.Progress, null, 2));
            line.Visibility = entry != null ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
