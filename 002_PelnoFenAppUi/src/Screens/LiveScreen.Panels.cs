using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.App.Ui.Controls;
using PelnoFen.App.Ui.Player;
using PelnoFen.Core.Domain;

namespace PelnoFen.App.Ui.Screens;

public sealed partial class LiveScreen
{
    /// Right-hand card: the preview slot (the channel logo while no preview plays), the name of the
    /// focused channel and its programme now and next. OK on the slot opens the previewed channel.
    private sealed class ChannelInfoPanel : Grid
    {
        private readonly Border _slot = new() { Height = 250 };
        private readonly Grid _logo = new();
        private readonly TextBlock _name = Dsl.Text("", TextKind.TitleMedium, maxLines: 2);
        private readonly StackPanel _programs = new() { Spacing = 6 };

        public ChannelInfoPanel(Action openFromPreview)
        {
            var p = Theme.Colors;
            Background = Theme.Brush(p.Surface, 0.85f);
            BorderBrush = Theme.Brush(p.Border);
            BorderThickness = new Thickness(1);
            Padding = Dsl.Pad(16);
            _slot.Background = Theme.Brush(Theme.Black(1f));
            _slot.CornerRadius = new CornerRadius(Theme.Dimens.RadiusSmall);
            _slot.Child = _logo;
            _slot.IsTabStop = true;
            _slot.Tapped += (_, _) => openFromPreview();
            _slot.KeyDown += (_, e) =>
            {
                if (e.Key is not (Windows.System.VirtualKey.Enter or Windows.System.VirtualKey.GamepadA)) return;
                e.Handled = true;
                openFromPreview();
            };
            Children.Add(Dsl.VStack(12, _slot, _name, _programs));
        }

        /// <summary>Where the player host places the preview video.</summary>
        public FrameworkElement Slot => _slot;

        public long? ChannelId { get; private set; }

        public void SetEpg(Channel? channel, IReadOnlyList<EpgProgram> epg)
        {
            ChannelId = channel?.StreamId;
            _name.Text = channel?.Name ?? "";
            _programs.Children.Clear();
            if (channel is null) return;
            if (epg.Count == 0)
            {
                _programs.Children.Add(Dsl.Text(Dsl.S("live_no_epg"), TextKind.BodySmall, Theme.Colors.Muted));
                return;
            }
            foreach (var (program, label) in epg.Take(2).Zip(new[] { "live_now", "live_next" }))
                _programs.Children.Add(Dsl.VStack(2,
                    Dsl.Text($"{Dsl.S(label)} · {Format.Time(program.Start)}–{Format.Time(program.End)}", TextKind.LabelMedium, Theme.Colors.Muted),
                    Dsl.Text(program.Title, TextKind.BodyMedium, maxLines: 2)));
        }

        /// <summary>Shows the focused channel's logo in the slot unless a preview is playing there.</summary>
        public void SetPreview(LivePreviewState? preview, Channel? focused)
        {
            _logo.Children.Clear();
            if (preview is { Showing: true }) return;
            if (focused is not null) _logo.Children.Add(Dsl.Center(Dsl.Size(new NetImage(focused.Logo, focused.Name), 120, 120)));
        }
    }

    /// MAG: the opened category's name and channel count above the single channel list;
    /// the arrows beside it switch category, the name opens the category list.
    private sealed class MagCategoryHeader : Grid
    {
        private readonly TextBlock _label = Dsl.Text("", TextKind.TitleMedium, Theme.Colors.Highlight);
        private readonly TextBlock _count = Dsl.Text("", TextKind.LabelMedium, Theme.Colors.Muted);

        public MagCategoryHeader(Action<int> switchCategory, Action pickCategory)
        {
            Padding = Dsl.Pad(4, 6);
            var name = new Button { Content = Dsl.HStack(8, _label, _count) };
            name.Click += (_, _) => pickCategory();
            Surface = name;
            var previous = new Button { Content = Dsl.Icon("\uE76B", 16) };
            previous.Click += (_, _) => switchCategory(-1);
            var next = new Button { Content = Dsl.Icon("\uE76C", 16) };
            next.Click += (_, _) => switchCategory(1);
            Children.Add(Dsl.HStack(8, previous, name, next));
        }

        /// <summary>The focusable part: the category name.</summary>
        public Control Surface { get; }

        public void Set(string label, int? count)
        {
            _label.Text = label;
            _count.Text = count?.ToString() ?? "";
        }
    }
}
