/*
 * Builds WinUI element trees in code. Static factories create text, icons, stacks, grids, boxes
 * and lines, and chainable extension modifiers set one group of properties and return the same
 * element, so whole layouts nest as expressions. Colors, fonts and brushes come from Theme, and
 * strings come from Core.I18n. InputMode is a separate global flag that records whether the last
 * input was keyboard-like. The traversal helpers walk parents and children through
 * VisualTreeHelper.
 */
using System.Globalization;
using PelnoFen.Core.Settings;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace PelnoFen.App.Ui;

/// <summary>Tracks the input modality and raises <see cref="Changed"/> when it flips.</summary>
public static class InputMode
{
    /// <summary>True while the last input was keyboard/pad/remote.</summary>
    public static bool Keyboard { get; private set; } = true;
    public static event Action? Changed;

    public static void UseKeyboard()
    {
        // The guard makes repeated keyboard input a no-op, so Changed fires only on a flip from
        // pointer to keyboard, after Keyboard already holds the new value.
        if (Keyboard) return;
        Keyboard = true;
        Changed?.Invoke();
    }

    public static void UsePointer()
    {
        // Mirrors UseKeyboard: Changed fires only when leaving keyboard mode.
        if (!Keyboard) return;
        Keyboard = false;
        Changed?.Invoke();
    }
}

/// <summary>
/// Tiny composition DSL over the WinUI tree: typed nodes, then styling by
/// extension.
/// </summary>
public static class Dsl
{
    /// <summary>Radius that marks a box as fully rounded: such a box keeps its
    /// corner radius at half its height as its size changes.</summary>
    public const double PillRadius = 999;

    /// <summary>
    /// A pass-through, so UI code can write S(key) instead of the full Core.I18n.Strings path.
    /// </summary>
    public static string S(string key, params object[] args) => Core.I18n.Strings.Get(key, args);

    /// <summary>Localised plural pick (<c>"{key}.one"</c> / <c>"{key}.other"</c>),
    /// with <paramref name="quantity"/> as the sole format argument when no args are passed.</summary>
    public static string P(string key, int quantity, params object[] args) => Core.I18n.Strings.Plural(key, quantity, args);

    /// <summary>
    /// Layout comes from maxLines and wrap together. With the defaults (1, false) the block is a
    /// single unwrapped line with LineHeight 0, which is WinUI's automatic height. maxLines 3 turns
    /// on whole-word wrapping and the theme line height. maxLines 0 or less removes the line limit,
    /// but without wrap the block stays NoWrap while still taking the theme line height.
    /// </summary>
    public static TextBlock Text(
        string text,
        TextKind kind = TextKind.BodyMedium,
        Color? color = null,
        int maxLines = 1,
        bool wrap = false,
        bool trim = true)
    {
        var spec = Theme.Text(kind);
        return new TextBlock
        {
            Text = text ?? "",
            FontSize = spec.Size,
            FontWeight = spec.Weight,
            FontFamily = spec.Family,
            LineHeight = wrap || maxLines != 1 ? spec.Line : 0,
            CharacterSpacing = (int)spec.Tracking,
            Foreground = Theme.Brush(color ?? Theme.Colors.Foreground),
            TextTrimming = trim ? TextTrimming.CharacterEllipsis : TextTrimming.None,
            TextWrapping = wrap || maxLines > 1 ? TextWrapping.WrapWholeWords : TextWrapping.NoWrap,
            MaxLines = maxLines <= 0 ? 0 : maxLines,
            IsTextScaleFactorEnabled = true,
        };
    }

    public static TextBlock Bold(this TextBlock block)
    {
        block.FontWeight = FontWeights.Bold;
        // This uses reference equality, so only the exact Theme.Inter instance in the Modern style
        // is swapped for the dedicated bold face; any other family just gets the Bold weight.
        if (Theme.Style == UiStyle.Modern && ReferenceEquals(block.FontFamily, Theme.Inter))
            block.FontFamily = Theme.InterBold;
        return block;
    }

    /// <summary>
    /// Icons opt out of text scaling, so the glyph keeps the given size when the system text size
    /// changes.
    /// </summary>
    public static FontIcon Icon(string glyph, double size = 20, Color? color = null) => new()
    {
        Glyph = glyph,
        FontFamily = Theme.IconFont,
        FontSize = size,
        Foreground = Theme.Brush(color ?? Theme.Colors.Foreground),
        IsTextScaleFactorEnabled = false,
    };

    // --- Layout primitives -------------------------------------------------

    public static StackPanel VStack(double spacing, params UIElement?[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        // Null children are skipped, so callers can pass conditional elements inline, such as cond
        // ? x : null.
        foreach (var child in children) if (child is not null) panel.Children.Add(child);
        return panel;
    }

    public static StackPanel HStack(double spacing, params UIElement?[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children) if (child is not null) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Specs are comma lists; for example "Auto,2*,48" gives an auto column, a column with two star
    /// shares and a fixed 48-pixel column. A null spec adds no definitions.
    /// </summary>
    public static Grid Grid(string? columns = null, string? rows = null)
    {
        var g = new Grid();
        if (columns is not null)
            foreach (var token in columns.Split(','))
                g.ColumnDefinitions.Add(new() { Width = Length(token) });
        if (rows is not null)
            foreach (var token in rows.Split(','))
                g.RowDefinitions.Add(new() { Height = Length(token) });
        return g;
    }

    /// <summary>
    /// Each token is trimmed. "Auto" is matched case-sensitively, a lone "*" means one star share,
    /// and everything else is parsed with the invariant culture, so "1.5*" works in any locale,
    /// while "auto" or an empty token throws FormatException.
    /// </summary>
    private static GridLength Length(string s)
    {
        s = s.Trim();
        if (s == "Auto") return GridLength.Auto;
        if (s.EndsWith('*'))
            return new(s.Length == 1 ? 1 : double.Parse(s[..^1], CultureInfo.InvariantCulture), GridUnitType.Star);
        return new(double.Parse(s, CultureInfo.InvariantCulture));
    }

    public static T At<T>(this T element, int row = 0, int column = 0, int rowSpan = 1, int columnSpan = 1)
        where T : FrameworkElement
    {
        Microsoft.UI.Xaml.Controls.Grid.SetRow(element, row);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(element, column);
        // Spans are written only when above 1, so calling At again with the defaults does not
        // reset a span set earlier, though row and column are always overwritten.
        if (rowSpan > 1) Microsoft.UI.Xaml.Controls.Grid.SetRowSpan(element, rowSpan);
        if (columnSpan > 1) Microsoft.UI.Xaml.Controls.Grid.SetColumnSpan(element, columnSpan);
        return element;
    }

    public static Grid Add(this Grid grid, params UIElement?[] children)
    {
        foreach (var child in children) if (child is not null) grid.Children.Add(child);
        return grid;
    }

    public static Grid Add(this Grid grid, UIElement child, int row, int column)
    {
        // Children that are not FrameworkElement are added without Row or Column and so sit in
        // cell 0,0.
        grid.Children.Add(child is FrameworkElement e ? e.At(row, column) : child);
        return grid;
    }

    // --- Modifiers ---------------------------------------------------------

    public static T Margin<T>(this T element, double all) where T : FrameworkElement
    {
        element.Margin = new(all);
        return element;
    }

    public static T Margin<T>(this T element, double horizontal, double vertical) where T : FrameworkElement
    {
        element.Margin = new(horizontal, vertical, horizontal, vertical);
        return element;
    }

    /// <summary>
    /// Two-argument calls resolve to the horizontal/vertical overload because it needs no defaults,
    /// so this overload is reached only with three or four arguments or with named ones.
    /// </summary>
    public static T Margin<T>(this T element, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : FrameworkElement
    {
        element.Margin = new(left, top, right, bottom);
        return element;
    }

    public static T Align<T>(this T element, HorizontalAlignment h = HorizontalAlignment.Stretch, VerticalAlignment v = VerticalAlignment.Stretch)
        where T : FrameworkElement
    {
        element.HorizontalAlignment = h;
        element.VerticalAlignment = v;
        return element;
    }

    public static T Center<T>(this T element) where T : FrameworkElement =>
        element.Align(HorizontalAlignment.Center, VerticalAlignment.Center);

    /// <summary>
    /// Both dimensions are always written, and NaN means auto size, so Size(width: 100) also clears
    /// any fixed height set before.
    /// </summary>
    public static T Size<T>(this T element, double width = double.NaN, double height = double.NaN) where T : FrameworkElement
    {
        element.Width = width;
        element.Height = height;
        return element;
    }

    public static T Visible<T>(this T element, bool visible) where T : UIElement
    {
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        return element;
    }

    /// <summary>Keep a border fully rounded as its height changes (pill buttons).</summary>
    public static Border AsPill(this Border border)
    {
        // The radius is recomputed on every resize, so a border 44 pixels high gets radius 22.
        // Each call adds another handler.
        border.SizeChanged += (_, e) => border.CornerRadius = new(e.NewSize.Height / 2);
        return border;
    }

    public static Border Box(
        UIElement? child = null,
        Color? background = null,
        double radius = 0,
        Thickness? padding = null,
        Color? border = null,
        double borderWidth = 1)
    {
        var b = new Border
        {
            Child = child,
            Background = background is { } bg ? Theme.Brush(bg) : null,
            CornerRadius = new(radius),
            Padding = padding ?? new(0),
            BorderBrush = border is { } bd ? Theme.Brush(bd) : null,
            BorderThickness = border is null ? new(0) : new(borderWidth),
        };
        // Any radius at or above PillRadius switches to the height-tracking radius, which replaces
        // 999 at the first SizeChanged.
        return radius >= PillRadius ? b.AsPill() : b;
    }

    public static Border Box(UIElement child, Brush background, double radius = 0, Thickness? padding = null)
    {
        var b = new Border { Child = child, Background = background, CornerRadius = new(radius), Padding = padding ?? new(0) };
        // The same pill rule as the Color overload, but with a caller-supplied brush and no
        // border.
        return radius >= PillRadius ? b.AsPill() : b;
    }

    public static Thickness Pad(double all) => new(all);
    public static Thickness Pad(double horizontal, double vertical) => new(horizontal, vertical, horizontal, vertical);
    public static Thickness Pad(double left, double top, double right, double bottom) => new(left, top, right, bottom);

    /// <summary>
    /// Small status dot: a plain filled circle with no stroke.
    /// </summary>
    public static Border Dot(double size, Color color) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new(size / 2),
        Background = Theme.Brush(color),
    };

    public static Border HLine(Color color, double thickness = 1) => new()
    {
        Height = thickness,
        Background = Theme.Brush(color),
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>
    /// Height defaults to NaN so the line stretches with its container; pass a height for a
    /// fixed-length divider.
    /// </summary>
    public static Border VLine(Color color, double thickness = 1, double height = double.NaN) => new()
    {
        Width = thickness,
        Height = height,
        Background = Theme.Brush(color),
        VerticalAlignment = VerticalAlignment.Stretch,
    };

    // --- Traversal ---------------------------------------------------------

    public static T? FindAncestor<T>(this DependencyObject element) where T : DependencyObject
    {
        // The walk starts at the parent, so the element itself is never returned even if it is a
        // T, and a null element yields null.
        var parent = element is null ? null : Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element);
        while (parent is not null && parent is not T)
            parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
        return parent as T;
    }

    /// <summary>
    /// A lazy depth-first pre-order walk: each child is yielded before its own subtree, through
    /// nested iterators as deep as the tree.
    /// </summary>
    public static IEnumerable<DependencyObject> Descendants(this DependencyObject root)
    {
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var grand in Descendants(child)) yield return grand;
        }
    }

    public static bool IsDescendantOf(this DependencyObject? element, DependencyObject ancestor)
    {
        // Unlike FindAncestor, this starts at the element itself, so an element counts as its own
        // descendant; a null element returns false.
        for (var p = element; p is not null; p = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(p))
            if (ReferenceEquals(p, ancestor)) return true;
        return false;
    }
}
