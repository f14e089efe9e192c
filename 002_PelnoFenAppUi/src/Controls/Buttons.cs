/*
 * Builds the app's focus-driven controls: buttons, an icon button, chips and table rows on
 * TvSurface, plus small pill-shaped labels. Each control reads the current Theme colors when it is
 * created. Focus changes come back through VisualFocusChanged, which recolors text and icons so
 * they stay readable on the focused fill. Controls that can be clicked also set an accessibility
 * name from their text or description.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.Core.I18n;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using System.Globalization;
using Color = Windows.UI.Color;

namespace PelnoFen.App.Ui.Controls;

/// <summary>Focus-first dugme i srodne kontrole, na jednom mestu.</summary>
public static class Buttons
{
    /// <summary>
    /// Glavni pravac (<see cref="TvButtonStyle.Primary"/>) nosi brend-boju (CTA).
    /// <paramref name="overVideo"/> na svetloj temi prebacuje dugme na tamnu paletu,
    /// jer je ispod njega video.
    /// </summary>
    public static TvSurface Button(
        string text,
        Action onClick,
        string? icon = null,
        TvButtonStyle style = TvButtonStyle.Primary,
        bool enabled = true,
        bool overVideo = false)
    {
        // Only the light theme needs switching; the dark palette already suits a video behind the
        // button.
        var lightUnderVideo = overVideo && Theme.Colors.IsLight;
        var palette = lightUnderVideo ? Palettes.Dark : Theme.Colors;
        // Edge and tint colors: white over video on a light theme, ink otherwise, at the given
        // alpha.
        Color Tint(float alpha) => lightUnderVideo ? Theme.White(alpha) : Theme.Ink(alpha);

        // Danger, and any style not listed, falls to the last arm: a faint 18% danger tint at rest
        // and full danger when focused.
        var (color, focusedColor) = style switch
        {
            TvButtonStyle.Primary => (palette.Cta, palette.CtaFocused),
            TvButtonStyle.Secondary => (Tint(0.06f), Tint(0.13f)),
            TvButtonStyle.Ghost => (Colors.Transparent, Tint(0.09f)),
            _ => (Palette.WithAlpha(palette.Danger, 0.18f), palette.Danger),
        };

        // Picks a color that contrasts with the CTA fill. It is used only as the focused border of
        // Primary and Danger buttons, while the label color comes from PaintFor.
        var focusedBorder = !palette.FromLook && (palette.IsLight || BrandColors.DarkTextOn(Palette.Argb(palette.Cta)))
            ? palette.PrimaryBright
            : Colors.White;

        var root = new TvSurface
        {
            Click = () => { if (enabled) onClick(); },
            Color = color,
            FocusedColor = focusedColor,
            FocusedBorderColor = style == TvButtonStyle.Primary || style == TvButtonStyle.Danger
                ? focusedBorder
                : lightUnderVideo ? Colors.White : (Color?)null,
            IdleBorderColor = Tint(0.12f),
            FocusedScale = 1.05f,
            IdleBorder = style == TvButtonStyle.Secondary,
            IdleGradient = false,
            Radius = Theme.Dimens.ButtonRadius,
            MinHeight = 46,
            IsEnabledSurface = enabled,
        };

        var label = Dsl.Text(text, TextKind.LabelLarge);
        var glyph = icon is null ? null : Dsl.Icon(icon, 18);

        void PaintFor(bool focused)
        {
            // Order matters: disabled wins over style. A Danger label is danger-colored on an
            // unfocused light theme and white otherwise, and a Ghost label is muted until focused.
            var fg = !enabled
                ? palette.Subtle
                : style == TvButtonStyle.Danger
                    ? (palette.IsLight && !focused ? palette.Danger : Colors.White)
                    : style == TvButtonStyle.Primary ? palette.ButtonText
                    : style == TvButtonStyle.Ghost && !focused ? palette.MutedStrong
                    : palette.Foreground;
            label.Foreground = Theme.Brush(fg);
            if (glyph is not null) glyph.Foreground = Theme.Brush(fg);
        }

        // Sets the idle colors before any focus event arrives.
        PaintFor(false);
        root.VisualFocusChanged += PaintFor;
        root.Content = Dsl.Margin(Dsl.Center(Dsl.HStack(9, glyph, label)), 22, 11);
        AutomationProperties.SetName(root, text);
        return root;
    }

    /// <summary>Okruglo dugme sa ikonom; opis ide u tooltip i u ime za pristupačnost.</summary>
    public static TvSurface IconButton(
        string glyph,
        string? description,
        Action onClick,
        double size = 52,
        Color? tint = null,
        bool overVideo = false)
    {
        var palette = Theme.Colors;
        var fg = overVideo ? Colors.White : palette.Foreground;
        var onFg = overVideo ? Colors.Black : palette.Background;

        // The icon takes 42% of the button size, e.g. 52 → 21.84.
        var icon = Dsl.Center(Dsl.Icon(glyph, size * 0.42, tint ?? fg));
        var root = new TvSurface
        {
            Click = onClick,
            Width = size,
            Height = size,
            Radius = size / 2,
            Color = overVideo ? Theme.White(0.10f) : Theme.Ink(0.10f),
            FocusedColor = fg,
            FocusedBorderColor = fg,
            FocusedScale = 1.10f,
            IdleBorder = false,
            IdleGradient = false,
            Content = icon,
        };
        // Focus fills the circle with fg, so the icon switches to the opposite color; on losing
        // focus it goes back to the tint, or to fg if there is none.
        root.VisualFocusChanged += f
            => icon.Foreground = Theme.Brush(f ? onFg : tint ?? fg);
        // With a null description the button has no accessible name and no tooltip.
        if (description is not null)
        {
            AutomationProperties.SetName(root, description);
            ToolTipService.SetToolTip(root, description);
        }
        return root;
    }

    /// <summary>Chip za vrste/redosled — istaknuto kad je izabran.</summary>
    public static TvSurface Chip(string text, bool selected, Action onClick, Color? focusedBorder = null)
    {
        var palette = Theme.Colors;
        var label = Dsl.Margin(Dsl.Text(
            text, TextKind.LabelLarge,
            selected ? palette.SelectionText : palette.Foreground,
            maxLines: 1), 18, 9);

        var surface = new TvSurface
        {
            Click = onClick,
            Radius = Theme.Dimens.ButtonRadius,
            Color = Theme.Ink(0.06f),
            FocusedColor = Theme.Ink(0.13f),
            FocusedBorderColor = focusedBorder ?? (Theme.Style == UiStyle.Classic ? palette.Highlight : (Color?)null),
            IdleBorderColor = Theme.Ink(0.12f),
            FocusedScale = 1.06f,
            IdleBorder = !selected,
            IdleGradient = false,
            Glow = false,
            Content = label,
            VerticalAlignment = VerticalAlignment.Center,
        };
        surface.SetSelected(selected);
        AutomationProperties.SetName(surface, text);
        return surface;
    }

    /// <summary>Red u klasičnom stilu tabele, sa okvirom u boji isticanja kad je u fokusu.</summary>
    public static TvSurface ClassicRow(Action onClick, UIElement content, Action? onLongClick = null)
    {
        var palette = Theme.Colors;
        return new TvSurface
        {
            Click = onClick,
            LongClick = onLongClick,
            Radius = Theme.Dimens.RadiusSmall,
            Color = palette.Card,
            FocusedColor = palette.Card,
            FocusedBorderColor = palette.Highlight,
            FocusedBorderWidth = 2,
            FocusedScale = 1,
            IdleBorder = false,
            IdleGradient = false,
            Glow = false,
            Content = content,
        };
    }

    /// <summary>Boja teksta u klasičnom redu, kad je izabran i kad nije.</summary>
    public static Color ClassicRowText(bool selected)
        => selected ? Theme.Colors.Highlight : Theme.Colors.SurfaceText;

    /// <summary>Pilula sa tonom (FHD / HDR / Rec.2020 / VOD) — formati se vide na prvi pogled.</summary>
    public static Border Pill(string text, Color color)
        => Dsl.Box(Dsl.Text(text, TextKind.LabelSmall, color), Palette.WithAlpha(color, 0.16f),
            radius: Dsl.PillRadius, padding: Dsl.Pad(10, 3));

    public static Border Eyebrow(string text, Color? color = null)
    {
        var p = Theme.Colors;
        var c = color ?? p.PrimaryBright;
        // Uppercased with the app's own culture so letter casing follows the chosen language.
        var label = Dsl.Text(text.ToUpper(Culture()), TextKind.LabelSmall, c);
        // XAML CharacterSpacing is in thousandths of an em, so this adds 0.13 em between letters.
        label.CharacterSpacing = 130;
        label.FontWeight = FontWeights.SemiBold;
        var pill = Dsl.Box(
            Dsl.HStack(8, Dsl.Center(Dsl.Dot(6, c)), label),
            Palette.WithAlpha(p.Primary, 0.10f), radius: Dsl.PillRadius,
            padding: Dsl.Pad(12, 5), border: Palette.WithAlpha(p.Primary, 0.25f));
        // Left alignment stops the pill from stretching to its parent's width.
        pill.HorizontalAlignment = HorizontalAlignment.Left;
        pill.VerticalAlignment = VerticalAlignment.Center;
        return pill;
    }

    public static Border LiveBadge(string? text = null)
    {
        var red = Theme.Colors.LiveText;
        // When no text is given, the label comes from Dsl.S("player_live") and is uppercased the
        // same way as Eyebrow.
        var label = Dsl.Bold(Dsl.Text((text ?? Dsl.S("player_live")).ToUpper(Culture()), TextKind.LabelSmall, red));
        label.CharacterSpacing = 100;
        var badge = Dsl.Box(
            Dsl.HStack(6, Dsl.Center(Dsl.Dot(6, red)), label),
            Theme.Colors.Live, radius: Dsl.PillRadius, padding: Dsl.Pad(9, 3));
        badge.HorizontalAlignment = HorizontalAlignment.Left;
        badge.VerticalAlignment = VerticalAlignment.Center;
        return badge;
    }

    public static Border IconTile(string glyph, double size = 56)
    {
        var p = Theme.Colors;
        // Icon and corner radius scale with size, e.g. 56 gives a 23.52 icon and a 15.68 radius.
        return Dsl.Size(
            Dsl.Box(Dsl.Center(Dsl.Icon(glyph, size * 0.42, p.PrimaryBright)),
                Palette.WithAlpha(p.Primary, 0.12f), size * 0.28,
                border: Palette.WithAlpha(p.Primary, 0.25f)),
            size, size);
    }

    /// <summary>Jezik servisa — vlastita postavka, ne jezik operativnog sistema.</summary>
    private static CultureInfo Culture() => PelnoFen.Core.I18n.Strings.Culture;
}
