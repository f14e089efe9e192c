/*
 * Holds the Magazine-style detail panel shown beside the title list. SetMagList builds one panel,
 * and the list's focus changes call Show, which rebuilds the panel's contents for the focused
 * title.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using PelnoFen.App.Ui.Controls;

namespace PelnoFen.App.Ui.Screens;

public sealed partial class VodPaneLayout
{
    /// What the Magazine list of movies and series has on the right: poster, then title,
    /// meta line, genre and the plot of the focused title.
    private sealed class MagInfoPanel : Grid
    {
        /// <summary>
        /// A single centred column that Show clears and refills.
        /// </summary>
        private readonly StackPanel _column = new() { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };

        public MagInfoPanel()
        {
            var p = Theme.Colors;
            // This matches the background of the card around the title list in SetMagList, so the
            // two panels look alike.
            Background = p.FromLook ? Theme.Brush(p.Card) : Theme.Brush(p.Surface, 0.85f);
            BorderBrush = Theme.Brush(p.Border);
            BorderThickness = new Thickness(1);
            Padding = Dsl.Pad(18);
            Children.Add(_column);
        }

        public void Show(VodItem item)
        {
            var palette = Theme.Colors;
            // Each call clears everything first, so only the latest title is ever shown.
            _column.Children.Clear();
            _column.Children.Add(Dsl.Margin(Dsl.Size(new NetImage(item.Image, item.Title, radius: Theme.Dimens.RadiusSmall), 200, 300), 0, 0, 0, 12));

            var title = Dsl.Text(item.Title, TextKind.TitleMedium, palette.Highlight, maxLines: 2);
            title.TextAlignment = TextAlignment.Center;
            _column.Children.Add(title);
            // Meta comes before genre, and each line appears only when it is not blank.
            foreach (var line in new[] { item.Meta, item.Genre }.Where(l => !string.IsNullOrWhiteSpace(l)))
                _column.Children.Add(Dsl.Center(Dsl.Text(line!, TextKind.BodySmall, palette.MutedStrong)));
            // The plot is capped at six lines and set off by a top margin; a blank plot adds
            // nothing.
            if (!string.IsNullOrWhiteSpace(item.Plot))
                _column.Children.Add(Dsl.Margin(Dsl.Text(item.Plot!, TextKind.BodySmall, palette.Muted, maxLines: 6), 0, 10, 0, 0));
        }
    }
}
