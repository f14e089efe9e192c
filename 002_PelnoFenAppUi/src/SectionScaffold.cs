using System.Globalization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using PelnoFen.Core.I18n;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using PelnoFen.App.Ui.Controls;

namespace PelnoFen.App.Ui;

/// <summary>
/// The common shell — background, header and sidebar — around a section's content. The header
/// depends on the UI style: a plain top bar, the classic nav bar with section tabs, or the
/// MAG bar with logo, title, status and clock.
///
/// The modern style adds the sidebar; the MAG style adds a hint bar listing the remote keys
/// at the bottom.
/// </summary>
public sealed class SectionScaffold : Grid
{
    public const double MagTopBarHeight = 64;

    readonly Grid _content = new();
    readonly Section _section;
    readonly Action<Section> _navigate;
    bool _userPressedKey;
    bool _focusedOnce;

    public SectionScaffold(Section section, Action<Section> navigate, UIElement content,
        string? title = null, IEnumerable<UIElement>? headerExtra = null,
        bool autoFocusContent = true, IReadOnlyList<MagHint>? magHints = null,
        Action? onBack = null)
    {
        _section = section;
        _navigate = navigate;
        var style = Theme.Style;
        var d = Theme.Dimens;
        var heading = title ?? Dsl.S(Sections.LabelKey(section));

        Children.Add(Backdrop.Create());
        _content.Children.Add(content);
        _content.TabFocusNavigation = KeyboardNavigationMode.Local;

        var host = Dsl.Grid(null, style == UiStyle.Mag ? "Auto,*,Auto" : "Auto,*");
        host.Margin = new Thickness(style == UiStyle.Modern ? d.SidebarCollapsed : 0, 0, 0, 0);
        var extras = headerExtra?.ToList() ?? new List<UIElement>();
        FrameworkElement header = style switch
        {
            UiStyle.Classic => ClassicTabBar(section, heading, navigate, extras, onBack),
            UiStyle.Mag => MagTopBar(heading, extras, onBack),
            _ => TopBar(heading, extras, onBack),
        };
        Dsl.Add(host,
            Dsl.At(header, 0, 0), Dsl.At(_content, 1, 0));
        if (style != UiStyle.Modern)
        {
            // Sections keep their own padding; the scaffold adds only a breathing gap.
            _content.Margin = new Thickness(0, 10, 0, 0);
        }
        if (style == UiStyle.Mag)
        {
            Dsl.Add(host, Dsl.At(MagHintBar(magHints ?? DefaultMagHints()), 2, 0));
        }

        Children.Add(host);
        if (style == UiStyle.Modern)
        {
            var sidebar = new Sidebar(section, navigate);
            Canvas.SetZIndex(sidebar, 2);
            Children.Add(sidebar);
        }

        // Track real key presses specifically, so the automatic focus move stops once the user acts.
        AddHandler(KeyDownEvent, new KeyEventHandler((_, _) => _userPressedKey = true), handledEventsToo: true);

        // Without this, opening a screen leaves no focused control and DPAD navigation is dead until a
        // manual mouse click. Retry briefly instead of trusting a single first-paint focus move.
        if (autoFocusContent) Loaded += (_, _) => FocusContentWithRetry();
    }

    private void FocusContentWithRetry()
    {
        if (_focusedOnce) return;

        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(200);
        var tries = 0;
        timer.Tick += (_, _) =>
        {
            tries++;
            var focused = XamlRoot is null ? null : FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
            if (_userPressedKey || tries > 150 || !IsLoaded ||
                (focused != null && Dsl.IsDescendantOf(focused, _content)))
            {
                _focusedOnce = focused != null && Dsl.IsDescendantOf(focused, _content) || _focusedOnce;
                timer.Stop();
                return;
            }
            if (FocusManager.FindFirstFocusableElement(_content) is Control first && first.Focus(FocusState.Programmatic))
            {
                _focusedOnce = true;
                timer.Stop();
            }
        };
        timer.Start();
    }

    public bool FocusContent() =>
        FocusManager.FindFirstFocusableElement(_content) is Control first && first.Focus(FocusState.Programmatic);

    /// Moves focus to the content now and, if that fails, retries briefly until it takes.
    public void FocusContentSoon()
    {
        _userPressedKey = false;
        _focusedOnce = FocusContent();
        if (!_focusedOnce) FocusContentWithRetry();
    }

    /// Default key hints for the TV style: Ok, arrows and back. A screen may pass its own list.
    public static IReadOnlyList<MagHint> DefaultMagHints() =>
        new[]
        {
            new MagHint(MagKey.Ok, Dsl.S("mag_hint_select")),
            new MagHint(MagKey.Arrows, Dsl.S("mag_hint_navigate")),
            new MagHint(MagKey.Back, Dsl.S("mag_hint_back")),
        };

    static FrameworkElement TopBar(string title, IReadOnlyList<UIElement> extras, Action? onBack)
    {
        var d = Theme.Dimens;
        int offset = onBack != null ? 1 : 0;

        var grid = Dsl.Grid(onBack == null ? "*,Auto,Auto" : "Auto,*,Auto,Auto");
        grid.Height = d.TopBarHeight;
        grid.Margin = new Thickness(onBack == null ? d.ScreenPaddingH : d.ScreenPaddingH - 8, 8, d.ScreenPaddingH, 0);
        grid.ColumnSpacing = 14;

        if (onBack != null)
        {
            Dsl.Add(grid,
                Dsl.At(Dsl.Align(HeaderBackButton(onBack), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 0));
        }

        var titleText = Dsl.Text(title, TextKind.TitleMedium);
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        Dsl.Add(grid,
            Dsl.At(Dsl.Align(titleText, HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, offset));
        var right = Dsl.HStack(14, Array.Empty<UIElement>());
        right.VerticalAlignment = VerticalAlignment.Center;
        foreach (var extra in extras) right.Children.Add(extra);
        right.Children.Add(Status(Theme.Colors.Muted, false));
        Dsl.Add(grid,
            Dsl.At(right, 0, offset + 1),
            Dsl.At(Dsl.Align(ClockText(withDate: false, Theme.Colors.Foreground), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, offset + 2));

        return Theme.Colors.TopBar is { } barColor
            ? new Border { Background = Theme.Brush(barColor), Child = grid }
            : grid;
    }

    /// Round back button for the top bars of screens that pass onBack.
    public static TvSurface HeaderBackButton(Action onClick)
    {
        var button = new TvSurface
        {
            Click = onClick, Width = 44, Height = 44, Radius = 22,
            Color = Theme.White(0.06f), FocusedColor = Theme.White(0.16f),
            IdleBorderColor = Theme.White(0.14f), IdleBorder = true, IdleGradient = false,
            Glow = false, FocusedScale = 1.06f, FocusOnPointer = false,
        };
        button.Content = Dsl.Center(Dsl.Icon("\uE72B", 20));
        AutomationProperties.SetName(button, Dsl.S("action_back"));
        ToolTipService.SetToolTip(button, Dsl.S("action_back"));
        return button;
    }

    /// Subscription and network status. In compact mode the subscription is shown only when it
    /// expires soon; an expiring subscription is drawn in the warning colour.
    public static FrameworkElement Status(Windows.UI.Color color, bool compact)
    {
        // Bound to App.State.Chrome so the status follows changes while the screen is up.
        var panel = Dsl.HStack(12);
        panel.VerticalAlignment = VerticalAlignment.Center;
        Binding.Bind(panel, App.State.Chrome, chrome =>
        {
            panel.Children.Clear();
            if (chrome.Offline) panel.Children.Add(Controls.States.OfflineBadge());
            var sub = chrome.Subscription;
            if (sub == null) return;
            if (compact && !sub.ExpiresSoon) return;
            string retext = sub.ExpiresAt is null
                ? Dsl.S("unlimited")
                : sub.ExpiresSoon ? Dsl.P("home_expires_soon", sub.DaysLeft ?? 0)
                    : Dsl.S("home_expires", Format.Date(sub.ExpiresAt.Value));
            panel.Children.Add(Dsl.Align(Dsl.Text(retext, TextKind.LabelMedium,
                sub.ExpiresSoon ? Theme.Colors.Warning : color), HorizontalAlignment.Stretch, VerticalAlignment.Center));
        });
        return panel;
    }

    /// <summary>A clock text in the given colour, with the date when asked, refreshed every
    /// 20 seconds while it is loaded.</summary>
    public static TextBlock ClockText(bool withDate, Windows.UI.Color color)
    {
        var text = Dsl.Text("", TextKind.TitleMedium, color);

        DispatcherQueueTimerHolder? holder = null;

        void Tick() => text.Text = DateTime.Now.ToString(
            withDate ? "ddd dd.MM.  HH:mm" : "HH:mm", Strings.Culture);

        Tick();

        text.Loaded += (_, _) =>
        {
            Tick();
            var t = text.DispatcherQueue.CreateTimer();
            t.Interval = TimeSpan.FromSeconds(20);
            t.Tick += (_, _) => Tick();
            t.Start();
            holder = new DispatcherQueueTimerHolder(t);
        };
        text.Unloaded += (_, _) => holder?.Timer.Stop();
        return text;
    }

    /// Cancels focus moves into the chrome that come without a navigation direction from an element
    /// outside the window's content, such as the framework's focus recovery.
    public static void RejectFocusRecovery(UIElement chrome)
    {
        chrome.GettingFocus += (_, args) =>
        {
            if (args.Direction != FocusNavigationDirection.None) return;
            var oldFocus = args.OldFocusedElement;
            if (oldFocus is null) return;
            if (chrome.XamlRoot?.Content is not { } windowContent || Dsl.IsDescendantOf(oldFocus, windowContent)) return;
            if (args.TryCancel()) args.Handled = true;
        };
    }

    /// The classic UI style's nav bar, flat and full-width with no pill background: every section
    /// label in sequence on the left behind small separators, the accent underlines the focused
    /// one, and the page's own title follows when no section is current.
    static FrameworkElement ClassicTabBar(Section current, string title, Action<Section> navigate,
        IReadOnlyList<UIElement> extras, Action? onBack)
    {
        var p = Theme.Colors;
        var d = Theme.Dimens;
        var features = App.State.Chrome.Value.Features;
        var sections = new[] { Section.Home, Section.Live, Section.Movies, Section.Series }
            .Where(s => Sections.Enabled(s, features)).ToList();

        var row = Dsl.HStack(0);
        row.VerticalAlignment = VerticalAlignment.Center;
        if (onBack != null)
        {
            row.Children.Add(Dsl.Margin(Dsl.Center(ClassicBackButton(onBack)), right: 8));
        }
        foreach (var section in sections)
        {
            row.Children.Add(ClassicTab(Dsl.S(Sections.LabelKey(section)), section == current,
                () => navigate(section)));
            row.Children.Add(Dsl.Center(Dsl.VLine(Theme.White(0.45f), thickness: 1, height: 30)));
        }
        // A page outside the bar's sections, other than Search, shows its own title as the active tab.
        if (!sections.Contains(current) && current != Section.Search)
        {
            row.Children.Add(ClassicTab(title, active: true, onClick: () => { }));
            row.Children.Add(Dsl.Center(Dsl.VLine(Theme.White(0.45f), thickness: 1, height: 30)));
        }
        row.Children.Add(Dsl.Margin(ClassicSearchField(current == Section.Search,
            () => { if (current != Section.Search) navigate(Section.Search); }), left: 36));

        var scroller = new ScrollViewer
        {
            Content = row, HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled, IsTabStop = false,
        };
        RejectFocusRecovery(scroller);

        var right = Dsl.HStack(16);
        right.VerticalAlignment = VerticalAlignment.Center;
        foreach (var extra in extras) right.Children.Add(extra);
        right.Children.Add(Status(p.Muted, compact: true));
        right.Children.Add(AppLogo(false, 52, 52));

        var grid = Dsl.Grid("*,Auto");
        grid.Height = 72;
        grid.Margin = new Thickness(d.ScreenPaddingH - 14, 0, d.ScreenPaddingH, 0);
        Dsl.Add(grid,
            Dsl.At(scroller, 0, 0),
            Dsl.At(Dsl.Margin(right, left: 12), 0, 1));

        var shell = Dsl.VStack(0, grid, Dsl.HLine(Theme.White(0.28f)));
        if (p.TopBar is { } barColor) shell.Background = Theme.Brush(barColor);
        return shell;
    }

    /// One nav label — off-white until focused or current, the accent once either; the underline
    /// under it shows while the tab is focused.
    static FrameworkElement ClassicTab(string label, bool active, Action onClick)
    {
        var p = Theme.Colors;
        var text = Dsl.Text(label, TextKind.TitleLarge, active ? p.Highlight : p.Foreground);
        text.FontWeight = FontWeights.Normal;
        // The underline stays laid out and is shown through its opacity.
        var underline = new Border { Height = 3, Background = Theme.Brush(p.Highlight),
            Margin = Dsl.Pad(0, 2, 0, 0), Opacity = 0 };
        var card = new TvSurface
        {
            Click = onClick, Color = Microsoft.UI.Colors.Transparent, FocusedColor = Microsoft.UI.Colors.Transparent,
            FocusedBorderColor = Microsoft.UI.Colors.Transparent, IdleBorder = false, IdleGradient = false,
            FocusedScale = 1, Glow = false, FocusOnPointer = false,
            Content = Dsl.Margin(Dsl.VStack(0, text, underline), 24, 8),
        };
        card.VisualFocusChanged += f =>
        {
            text.Foreground = Theme.Brush(active || f ? p.Highlight : p.Foreground);
            underline.Opacity = f ? 1 : 0;
        };
        AutomationProperties.SetName(card, label);
        return card;
    }

    /// The classic nav bar's search affordance — a pill bordered in the accent when it is the
    /// current section, faintly lit and gaining an accent border once focused.
    static FrameworkElement ClassicSearchField(bool active, Action onClick)
    {
        var p = Theme.Colors;
        var card = new TvSurface
        {
            Click = onClick, Width = 310, Height = 36, Radius = Dsl.PillRadius,
            Color = Microsoft.UI.Colors.Transparent,
            FocusedColor = Theme.White(0.08f),
            IdleBorderColor = active ? p.Highlight : Theme.White(0.70f),
            FocusedBorderColor = p.Highlight, FocusedBorderWidth = 2,
            FocusedScale = 1, Glow = false, IdleGradient = false, FocusOnPointer = false,
            Content = Dsl.Margin(Dsl.Align(Dsl.Icon("\uE721", 20), HorizontalAlignment.Left, VerticalAlignment.Center),
                left: 14, right: 0, top: 0, bottom: 0),
        };
        AutomationProperties.SetName(card, Dsl.S("nav_search"));
        return card;
    }

    /// The classic UI style's back button — a plain round arrow without a chip, lit once focused.
    public static TvSurface ClassicBackButton(Action onClick)
    {
        var button = new TvSurface
        {
            Click = onClick, Width = 52, Height = 52, Radius = 26,
            Color = Microsoft.UI.Colors.Transparent,
            FocusedColor = Theme.White(0.14f),
            IdleBorder = false, IdleGradient = false, Glow = false, FocusOnPointer = false,
        };
        button.Content = Dsl.Center(Dsl.Icon("\uE72B", 28));
        AutomationProperties.SetName(button, Dsl.S("action_back"));
        return button;
    }

    public static FrameworkElement MagTopBar(string title, IReadOnlyList<UIElement>? extras = null,
        Action? onBack = null)
    {
        var p = Theme.Colors;
        var d = Theme.Dimens;
        int offset = onBack != null ? 1 : 0;

        var grid = Dsl.Grid(onBack == null
            ? "Auto,Auto,*,Auto,Auto,Auto"
            : "Auto,Auto,Auto,*,Auto,Auto,Auto");
        grid.Height = 62;
        grid.ColumnSpacing = 16;
        grid.Padding = Dsl.Pad(onBack == null ? d.ScreenPaddingH : d.ScreenPaddingH - 12, 0, d.ScreenPaddingH, 0);
        grid.Background = Theme.Vertical((0, p.Bar), (1, p.BarDeep));

        var line = Dsl.VLine(p.BorderStrong, thickness: 1, height: 28);
        var heading = Dsl.Align(Dsl.Bold(Dsl.Text(title.ToUpper(Strings.Culture), TextKind.TitleLarge)),
            HorizontalAlignment.Stretch, VerticalAlignment.Center);

        // Screen-specific header actions sit between the title and the status.
        var right = Dsl.HStack(16);
        right.VerticalAlignment = VerticalAlignment.Center;
        foreach (var extra in extras ?? Array.Empty<UIElement>()) right.Children.Add(extra);

        if (onBack != null)
        {
            Dsl.Add(grid, Dsl.At(Dsl.Align(HeaderBackButton(onBack), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, 0));
        }

        Dsl.Add(grid,
            Dsl.At(Dsl.Align(AppLogo(true, 150, 30), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, offset),
            Dsl.At(Dsl.Center(line), 0, offset + 1),
            Dsl.At(heading, 0, offset + 2),
            Dsl.At(right, 0, offset + 3),
            Dsl.At(Status(p.MutedStrong, false), 0, offset + 4),
            Dsl.At(Dsl.Align(ClockText(withDate: true, p.Foreground), HorizontalAlignment.Stretch, VerticalAlignment.Center), 0, offset + 5));

        var underline = new Border { Height = 2 };
        underline.Background = Theme.Horizontal(
            (0, p.Highlight), (0.5, p.Primary), (1, Microsoft.UI.Colors.Transparent));
        return Dsl.VStack(0, grid, underline);
    }

    /// The MAG style's key hint bar: each hint is a coloured dot or a key cap with its label
    /// beside it. Only the screen's <see cref="MagHint"/> list varies.
    public static FrameworkElement MagHintBar(IReadOnlyList<MagHint> hints)
    {
        var p = Theme.Colors;
        var row = Dsl.HStack(28);
        row.VerticalAlignment = VerticalAlignment.Center;
        foreach (var hint in hints)
        {
            FrameworkElement indicator = hint.Key switch
            {
                MagKey.Red => Dsl.Dot(14, Palette.C(0xFFE53935)),
                MagKey.Green => Dsl.Dot(14, Palette.C(0xFF43A047)),
                MagKey.Yellow => Dsl.Dot(14, Palette.C(0xFFFDD835)),
                MagKey.Blue => Dsl.Dot(14, Palette.C(0xFF1E88E5)),
                _ => Dsl.Box(Dsl.Text(hint.Key switch
                {
                    MagKey.Ok => "Enter",
                    MagKey.Back => "Esc",
                    MagKey.Arrows => "← ↑ ↓ →",
                    _ => "Menu",
                }, TextKind.LabelSmall, p.Background),
                    background: p.MutedStrong, radius: 3, padding: Dsl.Pad(6, 1), borderWidth: 1),
            };
            row.Children.Add(Dsl.HStack(8,
                Dsl.Center(indicator),
                Dsl.Center(Dsl.Text(hint.Label, TextKind.LabelMedium, p.MutedStrong))));
        }
        return new Border
        {
            Height = 44, Padding = Dsl.Pad(Theme.Dimens.ScreenPaddingH, 0),
            Background = Theme.Vertical((0, Palette.Lerp(p.BarDeep, Microsoft.UI.Colors.Black, 0.25f)),
                (1, Palette.Lerp(p.BarDeep, Microsoft.UI.Colors.Black, 0.55f))),
            Child = row,
        };
    }

    /// The full wordmark or the brand's icon. A brand without a usable image gets its name set as
    /// text (wordmark) or its initial (icon); one without an own name and logo gets the bundled
    /// logo. A wide logo without an icon is not squeezed into a mark smaller than the top bar.
    public static FrameworkElement AppLogo(bool wordmark = true, double width = 150, double height = 30)
    {
        var brand = Theme.Brand;
        var file = wordmark ? brand.LogoFile : brand.IconFile ?? brand.LogoFile;
        if (!wordmark && brand.IconFile == null && brand.WideLogo && Math.Min(width, height) < MagTopBarHeight)
        {
            file = null;
        }

        FrameworkElement mark;
        if (file == null)
        {
            mark = !brand.HasOwnName && brand.LogoFile == null
                ? new Image { Source = new BitmapImage(new Uri($"ms-appx:///Assets/Images/{(wordmark ? "logo_wordmark" : "logo_mark")}.png")), Stretch = Stretch.Uniform }
                : wordmark ? NameMark(brand.AppName, height) : InitialMark(brand.AppName, Math.Min(width, height));
        }
        else
        {
            mark = new Image { Source = new BitmapImage(new Uri(file)), Stretch = Stretch.Uniform };
        }
        mark.Width = width;
        mark.Height = height;
        AutomationProperties.SetName(mark, brand.AppName);
        return mark;
    }

    static FrameworkElement NameMark(string name, double height)
    {
        var text = Dsl.Bold(Dsl.Text(name, TextKind.TitleLarge));
        text.FontSize = Math.Max(14, height * 0.62);
        text.LineHeight = 0;
        var box = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = text };
        var host = new Grid();
        host.Children.Add(box);
        // A Viewbox centers its content unless asked otherwise, which left a left-aligned name mark
        // floating in the middle of its slot. The host's own alignment is only final once the host is
        // loaded, so pick it up then instead of guessing at construction.
        host.Loaded += (_, _) => box.HorizontalAlignment =
            host.HorizontalAlignment == HorizontalAlignment.Left ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        return host;
    }

    static FrameworkElement InitialMark(string name, double size)
    {
        var p = Theme.Colors;
        var text = Dsl.Bold(Dsl.Text(StringInfo.GetNextTextElement(name.Trim()).ToUpper(Strings.Culture),
            TextKind.TitleLarge, p.OnPrimary));
        text.FontSize = Math.Max(12, size * 0.5);
        return new Border
        {
            Background = Theme.Brush(p.Cta), CornerRadius = new CornerRadius(size * 0.26),
            Child = Dsl.Center(text),
        };
    }

    /// Holds the clock's timer so it can be stopped when the clock unloads.
    private sealed record DispatcherQueueTimerHolder(DispatcherQueueTimer Timer);
}
