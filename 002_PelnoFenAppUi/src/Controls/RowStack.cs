using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace PelnoFen.App.Ui.Controls;

public sealed class RowStack : StackPanel
{
    // Key + index to refocus once the target row's list fires Loaded. Tracks the item, not the
    // reference, so it survives a row being rebuilt.
    private (string Key, int Index)? _pendingFocus;

    public RowStack()
    {
        Spacing = 16;
        Padding = new Thickness(0, 0, 0, 32);
    }

    private readonly Dictionary<string, Row> _rows = new();
    private readonly List<UIElement> _header = new();

    // Screen-level content above the rows, always kept first.
    public void SetHeader(params UIElement[] elements)
    {
        _header.Clear();
        foreach (var element in elements)
        {
            if (element is not null)
            {
                _header.Add(element);
            }
        }

        Sync(_rows.Values.Select(row => row.View).ToList());
    }

    public void Set(params IReadOnlyList<RowSpec> specs)
    {
        // Find the row whose list holds focus, and the index to hand back once a replacement
        // instance lands.
        var held = _rows.FirstOrDefault(kv => kv.Value.List is not null && FocusIn(kv.Value.View)).Key;
        var heldFocus = held is null ? -1 : _rows[held].List!.FocusedIndexOr(_rows[held].List!.LastFocusedIndex);
        // A held row with no focused index falls back to its first item.
        if (held is not null && heldFocus < 0) { heldFocus = 0; }
        var pending = _pendingFocus;
        if (held is null && pending is { } previous) { (held, heldFocus) = previous; }
        _pendingFocus = null;

        var fresh = new Dictionary<string, Row>();
        var ordered = new List<UIElement>();

        foreach (var spec in specs)
        {
            // A loaded row with no items is left out entirely.
            if (spec.Items is { Count: 0 })
            {
                continue;
            }

            if (_rows.TryGetValue(spec.Key, out var row) && Same(row.Spec, spec))
            {
                fresh[spec.Key] = row;
                ordered.Add(row.View);
                // A reused row keeps a refocus that is still waiting for its list's Loaded.
                if (pending is { } waiting && waiting.Key == spec.Key)
                {
                    _pendingFocus = waiting;
                }
            }
            else
            {
                var built = Build(spec);
                fresh[spec.Key] = built;
                ordered.Add(built.View);

                // Re-attach only the row that held focus; steering every new row would move
                // focus the user did not ask for.
                if (spec.Key == held && heldFocus >= 0)
                {
                    var host = built.List;
                    if (host is null)
                    {
                        // A skeleton row has no list yet; keep the refocus pending for the next update.
                        _pendingFocus = (spec.Key, heldFocus);
                        continue;
                    }

                    host.Remember(Math.Min(heldFocus, host.Items.Count - 1));
                    _pendingFocus = (spec.Key, heldFocus);
                    RoutedEventHandler? onLoaded = null;
                    onLoaded = (_, _) =>
                    {
                        host.Loaded -= onLoaded;
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            if (_pendingFocus?.Key != spec.Key) { return; }
                            if (!_rows.TryGetValue(spec.Key, out var current) || current.List != host)
                            {
                                return;
                            }

                            _pendingFocus = null;
                            host.FocusRemembered();
                        });
                    };
                    host.Loaded += onLoaded;
                }
            }
        }

        _rows.Clear();
        foreach (var (key, row) in fresh)
        {
            _rows[key] = row;
        }

        Sync(ordered);

        // The row that held focus is gone entirely; move focus to the first row that has items.
        if (held is not null && !fresh.ContainsKey(held))
        {
            // Enqueued so the new children are in place first.
            DispatcherQueue.TryEnqueue(() => FocusFirst());
        }
    }

    /// <summary>Focuses the first item row that holds items, walking down from the top.</summary>
    public bool FocusFirst()
    {
        foreach (var child in Children)
        {
            var list = _rows.Values.FirstOrDefault(r => r.View == child)?.List;
            if (list is not null && list.Items.Count > 0)
            {
                return list.FocusRemembered();
            }
        }

        return false;
    }

    private static bool Same(RowSpec a, RowSpec b) =>
        (ReferenceEquals(a.Items, b.Items) ||
            (a.Items is not null && b.Items is not null && a.Items.SequenceEqual(b.Items))) &&
        Equals(a.Version, b.Version) &&
        a.Title == b.Title &&
        a.Trailing == b.Trailing;

    /// <summary>
    /// True when <paramref name="element"/> contains the focused element.
    /// </summary>
    private bool FocusIn(DependencyObject element)
    {
        if (XamlRoot is null) { return false; }
        if (FocusManager.GetFocusedElement(XamlRoot) is not DependencyObject focused) { return false; }
        return focused.IsDescendantOf(element);
    }

    private void Sync(IReadOnlyList<UIElement> rows)
    {
        var all = new List<UIElement>(_header);
        all.AddRange(rows);
        var wanted = new HashSet<UIElement>(all);

        // Drop children the new snapshot no longer carries.
        for (var i = Children.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(Children[i]))
            {
                Children.RemoveAt(i);
            }
        }

        // Walk the target order and move each misplaced child into place — new ones are
        // inserted directly, existing ones move — so unchanged children stay mounted.
        for (var i = 0; i < all.Count; i++)
        {
            if (i >= Children.Count || Children[i] != all[i])
            {
                var existing = Children.IndexOf(all[i]);
                if (existing >= 0)
                {
                    Children.Move((uint)existing, (uint)i);
                }
                else
                {
                    Children.Insert(i, all[i]);
                }
            }
        }
    }

    private static Row Build(RowSpec spec)
    {
        var dim = Theme.Dimens;
        var header = Header(spec);
        if (spec.Items is null)
        {
            // Initial load: shimmering tiles of poster width, not a spinner.
            var loading = Dsl.HStack(dim.RowSpacing);
            loading.Margin = Dsl.Pad(dim.ScreenPaddingH, 10);
            for (var i = 0; i < 9; i++)
            {
                loading.Children.Add(States.Skeleton(dim.PosterWidth, dim.PosterWidth * 1.5));
            }

            return new Row(spec, Dsl.VStack(0, header, loading), null);
        }

        var list = new FocusList<object>(
            ListKind.Horizontal,
            (_, item) => spec.Card!(item),
            dim.RowSpacing,
            160,
            280,
            Dsl.Pad(dim.ScreenPaddingH, 10))
        {
            Items = spec.Items
        };
        var view = Dsl.VStack(0, header, list);

        ScrollPivot.SetWholeIntoView(view, true);
        return new Row(spec, view, list);
    }

    /// <summary>
    /// A row that carries a destination gets a clickable heading pill whose "see all" hint
    /// shows on focus. Rows without one keep the plain heading.
    /// </summary>
    private static FrameworkElement Header(RowSpec spec)
    {
        var dim = Theme.Dimens;
        if (spec.Open is null)
        {
            var label = States.SectionTitle(spec.Title, spec.Trailing);
            label.Margin = new Thickness(dim.ScreenPaddingH, 0, dim.ScreenPaddingH, 0);
            return label;
        }

        var palette = Theme.Colors;
        var title = Dsl.Text(spec.Title, TextKind.TitleLarge);
        var total = spec.Trailing is null
            ? null
            : Dsl.Text(spec.Trailing, TextKind.BodySmall, palette.Muted).Align(v: VerticalAlignment.Bottom).Margin(0, 0, 0, 3);
        var hint = Dsl.Text(Dsl.S("action_see_all"), TextKind.LabelLarge, palette.PrimaryBright)
            .Align(v: VerticalAlignment.Center)
            .Visible(false);
        var chevron = Dsl.Icon("\uE76C", 16, palette.Muted).Align(v: VerticalAlignment.Center).Margin(0, 3, 0, 0);
        var content = Dsl.HStack(10, title, total, Dsl.HStack(6, hint, chevron).Align(v: VerticalAlignment.Center));

        var pill = new TvSurface
        {
            Click = spec.Open,
            Color = Microsoft.UI.Colors.Transparent,
            FocusedColor = Theme.White(0.06f),
            // Transparent keeps the focus cue a band of color rather than a hard white outline.
            FocusedBorderColor = Microsoft.UI.Colors.Transparent,
            FocusedBorderWidth = 1,
            FocusedScale = 1,
            IdleBorder = false,
            IdleGradient = false,
            Glow = false,
            Radius = dim.RadiusSmall,
            InnerPadding = Dsl.Pad(10, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(dim.ScreenPaddingH - 10, 0, dim.ScreenPaddingH, 0),
            Content = content,
            IsTabStop = false,
            FocusOnPointer = false,
        };

        pill.VisualFocusChanged += hovered =>
        {
            title.Foreground = Theme.Brush(hovered ? palette.PrimaryBright : palette.Foreground);
            chevron.Foreground = Theme.Brush(hovered ? palette.PrimaryBright : palette.Muted);
            hint.Visibility = hovered.ToVisibility();
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(pill, spec.Title);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(pill, "row-title:" + spec.Key);
        return pill;
    }

    private sealed class Row
    {
        public Row(RowSpec spec, FrameworkElement view, FocusList<object>? list)
        {
            Spec = spec;
            View = view;
            List = list;
        }

        public RowSpec Spec { get; set; }

        public FrameworkElement View { get; }

        public FocusList<object>? List { get; }
    }
}

/// <summary>
/// Shared loading, empty and error states.
/// </summary>
public static class States
{
    /// <summary>The app's default busy indicator — a plain spinner at the primary colour.</summary>
    public static ProgressRing Spinner(double size = 36) => new()
    {
        IsActive = true,
        Width = size,
        Height = size,
        Foreground = Theme.Brush(Theme.Colors.Primary),
        Background = null,
    };

    public static FrameworkElement Loading(string? message = null)
    {
        var text = message is null ? null : Dsl.Text(message, TextKind.BodyMedium, Theme.Colors.Muted, 3);
        if (text is not null)
        {
            text.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
            text.MaxWidth = 420;
        }

        return Dsl.Center(Dsl.VStack(16,
            Dsl.Center(Spinner()),
            text));
    }

    /// <summary>A friendly empty state; `action` is an already-built focusable control.</summary>
    public static FrameworkElement Empty(string title, string? message = null, string? icon = null, FrameworkElement? action = null)
    {
        var heading = Dsl.Text(title, TextKind.TitleMedium, null, 3);
        heading.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
        var body = message is null ? null : Dsl.Text(message, TextKind.BodyMedium, Theme.Colors.Muted, 6);
        if (body is not null)
        {
            body.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
            body.MaxWidth = 460;
        }

        var column = Dsl.VStack(
            0,
            icon is null ? null : Buttons.IconTile(icon, 64).Margin(0, 0, 0, 16),
            heading,
            body?.Margin(0, 6, 0, 0),
            action?.Margin(0, 18, 0, 0));
        foreach (var child in column.Children.OfType<FrameworkElement>())
        {
            child.HorizontalAlignment = HorizontalAlignment.Center;
        }

        return Dsl.Margin(Dsl.Center(column), 24);
    }

    /// <summary>A typed error with recovery. Focus lands on Retry once it is in the tree.</summary>
    public static FrameworkElement Error(Core.Common.AppError error, Action? onRetry)
    {
        var icon = error switch
        {
            Core.Common.AppError.NoInternet => "\uF384",
            Core.Common.AppError.PortalUnavailable
                or Core.Common.AppError.ServerUnavailable
                or Core.Common.AppError.Timeout => "\uF384",
            _ => "\uE783",
        };

        var retry = onRetry is null ? null : Buttons.Button(Dsl.S("action_retry"), onRetry, "\uE72C");
        var state = Empty(ErrorText(error), null, icon, retry);
        if (retry is not null)
        {
            retry.Loaded += (_, _) => retry.Focus(FocusState.Programmatic);
        }

        return state;
    }

    public static string ErrorText(Core.Common.AppError error) => Dsl.S(error.MessageKey);

    /// <summary>"Offline · showing cached data" pill.</summary>
    public static Border OfflineBadge()
    {
        var warning = Theme.Colors.Warning;
        var badge = Dsl.Box(Dsl.HStack(6,
            Dsl.Center(Dsl.Icon("\uF384", 14, warning)),
            Dsl.Center(Dsl.Text(Dsl.S("offline_cached"), TextKind.LabelSmall, warning))),
            Palette.WithAlpha(warning, 0.15f), Dsl.PillRadius, Dsl.Pad(12, 5));
        badge.VerticalAlignment = VerticalAlignment.Center;
        return badge;
    }

    /// <summary>Shimmering placeholder block.</summary>
    public static Border Skeleton(double width, double height)
    {
        var block = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(Theme.Dimens.Radius),
            Background = Theme.Brush(Theme.Colors.SurfaceVariant),
        };
        var animation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            From = 0.35,
            To = 0.75,
            Duration = TimeSpan.FromMilliseconds(900),
            AutoReverse = true,
            RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever,
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(animation, block);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(animation, "Opacity");
        var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        storyboard.Children.Add(animation);
        // Loaded/Unloaded, not IsLoaded at build time: most builders run before Attach, so
        // the element isn't in the tree yet and the animation would never start and never stop.
        block.Loaded += (_, _) => storyboard.Begin();
        block.Unloaded += (_, _) => storyboard.Stop();
        return block;
    }

    public static FrameworkElement PosterRowsSkeleton(int rows = 2)
    {
        var dim = Theme.Dimens;
        var panel = Dsl.VStack(28);
        for (var r = 0; r < rows; r++)
        {
            var row = Dsl.HStack(dim.RowSpacing);
            for (var i = 0; i < 9; i++)
            {
                row.Children.Add(Skeleton(dim.PosterWidth, dim.PosterWidth * 1.5));
            }
            panel.Children.Add(Dsl.VStack(12, Skeleton(180, 20), row));
        }
        return panel.Margin(dim.ScreenPaddingH, 0);
    }

    public static FrameworkElement ListSkeleton(int items = 8, double itemHeight = 64)
    {
        var panel = Dsl.VStack(8);
        for (var i = 0; i < items; i++)
        {
            var block = Skeleton(double.NaN, itemHeight);
            block.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.Children.Add(block);
        }
        return panel;
    }

    public static FrameworkElement SectionTitle(string text, string? trailing = null) => Dsl.HStack(10,
        Dsl.Text(text, TextKind.TitleLarge),
        trailing is null ? null : Dsl.Text(trailing, TextKind.BodySmall, Theme.Colors.Muted)
            .Align(v: VerticalAlignment.Bottom).Margin(0, 0, 0, 3));
}
