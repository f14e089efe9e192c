/*
 * Holds four ready-made colour palettes as static fields and maps a theme setting to one of them.
 * Blue takes its colours straight from Palette's own initial values. Dark, Light and Magenta each
 * override a chosen set of properties with object initializers, and any property a palette omits
 * keeps that same initial value. Every colour literal goes through the private helper C, which
 * forwards to Palette.C. Callers reach the palettes through For, which hands back one of these
 * shared instances.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using PelnoFen.Core.Settings;
using Windows.UI;

namespace PelnoFen.App.Ui;

/// <summary>
/// The static fields are built once, when the class is first used, and For only returns them
/// without constructing a new Palette.
/// </summary>
public static class Palettes
{
    /// <summary>
    /// Sets no property, so every colour here is whatever Palette starts with. For also returns
    /// this palette for any theme without its own arm.
    /// </summary>
    public static readonly Palette Blue = new();

    /// <summary>
    /// Does not set IsLight, Ink, Success, Warning or Danger, so those keep Palette's initial
    /// values.
    /// </summary>
    public static readonly Palette Dark = new()
    {
        Background = C(0xFF0C0C10),
        Sidebar = C(0xFF101015),
        Surface = C(0xFF141419),
        Card = C(0xFF141419),
        CardTop = C(0xFF1C1C22),
        CardFocused = C(0xFF2A2A33),
        SurfaceVariant = C(0xFF1C1C22),
        Border = C(0xFF25252D),
        BorderStrong = C(0xFF33333D),
        Foreground = C(0xFFF5F5F7),
        MutedStrong = C(0xFFC7C7CF),
        Muted = C(0xFF9D9DA9),
        Subtle = C(0xFF7C7C88),
        Primary = C(0xFF8585FF),
        PrimaryBright = C(0xFFA5A5FF),
        PrimaryDeep = C(0xFF4343F0),
        Cta = C(0xFFF5F5F7),
        CtaFocused = C(0xFFFFFFFF),
        Violet = C(0xFFA5A5FF),
        OnPrimary = C(0xFF111114),
        Scrim = C(0xE60C0C10),
        Highlight = C(0xFFA5A5FF),
        Tile = C(0xB3141419),
        Bar = C(0xFF1C1C22),
        BarDeep = C(0xFF101015),
        SurfaceText = C(0xFFF5F5F7),
        Selection = C(0xFF8585FF),
        SelectionText = C(0xFF111114),
        MenuPanel = C(0xD8141419),
        MenuText = C(0xFF9D9DA9),
        MenuActive = C(0x248585FF),
        MenuActiveText = C(0xFFA5A5FF),
        MenuActiveLabel = C(0xFFF5F5F7),
        MenuFocus = C(0xFF8585FF),
        MenuFocusText = C(0xFF111114),
        ButtonText = C(0xFF111114),
        Live = C(0xFF8585FF),
        LiveText = C(0xFF111114),
        Progress = C(0xFF8585FF),
        EpgNow = C(0x298585FF),
        EpgNowText = C(0xFFF5F5F7),
        HeroFrom = C(0xFF24245C),
        HeroMid = C(0xFF17172F),
        HeroTo = C(0xFF141419)
    };

    /// <summary>
    /// The only palette here that sets IsLight, Ink, Success, Warning and Danger. When adding a
    /// property to Palette, the other three palettes get its initial value unless they are given
    /// one as well.
    /// </summary>
    public static readonly Palette Light = new()
    {
        IsLight = true,
        Ink = C(0xFF000000),
        Background = C(0xFFFBFAF8),
        Sidebar = C(0xFFFFFFFF),
        Surface = C(0xFFFFFFFF),
        Card = C(0xFFFFFFFF),
        CardTop = C(0xFFFFFFFF),
        CardFocused = C(0xFFF5F3F1),
        SurfaceVariant = C(0xFFF5F3F1),
        Border = C(0xFFEBE8E5),
        BorderStrong = C(0xFFDCD8D4),
        Foreground = C(0xFF111114),
        MutedStrong = C(0xFF45454F),
        Muted = C(0xFF6B6B76),
        Subtle = C(0xFF8A8A96),
        Primary = C(0xFF4343F0),
        PrimaryBright = C(0xFF2F2FD2),
        PrimaryDeep = C(0xFF2C2CB4),
        Cta = C(0xFF111114),
        CtaFocused = C(0xFF2A2A31),
        Violet = C(0xFF4343F0),
        OnPrimary = C(0xFFFFFFFF),
        Success = C(0xFF067647),
        Warning = C(0xFFB54708),
        Danger = C(0xFFB42318),
        Scrim = C(0xE6FBFAF8),
        Highlight = C(0xFF2F2FD2),
        Tile = C(0xE6FFFFFF),
        Bar = C(0xFFFFFFFF),
        BarDeep = C(0xFFF5F3F1),
        SurfaceText = C(0xFF111114),
        Selection = C(0xFF4343F0),
        SelectionText = C(0xFFFFFFFF),
        MenuPanel = C(0xF2FFFFFF),
        MenuText = C(0xFF4A4A55),
        MenuActive = C(0xFFEFF0FF),
        MenuActiveText = C(0xFF2F2FD2),
        MenuActiveLabel = C(0xFF111114),
        MenuFocus = C(0xFF4343F0),
        MenuFocusText = C(0xFFFFFFFF),
        ButtonText = C(0xFFFFFFFF),
        Live = C(0xFF4343F0),
        LiveText = C(0xFFFFFFFF),
        Progress = C(0xFF4343F0),
        EpgNow = C(0xFFEFF0FF),
        EpgNowText = C(0xFF111114),
        HeroFrom = C(0xFFE6E7FF),
        HeroMid = C(0xFFF4F4FF),
        HeroTo = C(0xFFFFFFFF)
    };

    /// <summary>
    /// Sets far fewer properties than Dark or Light. IsLight, Ink, OnPrimary, Success, Warning,
    /// Danger, SurfaceText, SelectionText, MenuActiveLabel, MenuFocusText, ButtonText, LiveText,
    /// EpgNowText and the three Hero colours all keep Palette's initial values. That makes those
    /// parts of the Magenta theme match Blue.
    /// </summary>
    public static readonly Palette Magenta = new()
    {
        Background = C(0xFF2A0617),
        Sidebar = C(0xFF1E0512),
        Surface = C(0xFF221A20),
        Card = C(0x667B7284),
        CardTop = C(0x6E857C8E),
        CardFocused = C(0x80908AA0),
        SurfaceVariant = C(0xFF3C353D),
        Border = C(0x33FFFFFF),
        BorderStrong = C(0x66FFFFFF),
        Foreground = C(0xFFFFFFFF),
        MutedStrong = C(0xFFF1EBF3),
        Muted = C(0xFFDDD3E0),
        Subtle = C(0xFFB9ADBF),
        Primary = C(0xFFE91E63),
        PrimaryBright = C(0xFFFF5C93),
        PrimaryDeep = C(0xFFAD1457),
        Cta = C(0xFFD81B60),
        CtaFocused = C(0xFFEC407A),
        Violet = C(0xFF8E24AA),
        Scrim = C(0xE61E0512),
        Highlight = C(0xFFFFE34D),
        Tile = C(0x951E1518),
        Bar = C(0xFF5C0F33),
        BarDeep = C(0xFF2A0617),
        Selection = C(0xFFD81B60),
        MenuPanel = C(0xB31E0512),
        MenuText = C(0xFFDDD3E0),
        MenuActive = C(0x21E91E63),
        MenuActiveText = C(0xFFFF5C93),
        MenuFocus = C(0xFFD81B60),
        Live = C(0xFFD81B60),
        Progress = C(0xFFE91E63),
        EpgNow = C(0x24E91E63)
    };

    /// <summary>
    /// Shorthand that keeps each initializer entry to a single call; it adds nothing to Palette.C.
    /// </summary>
    private static Color C(uint argb) => Palette.C(argb);

    /// <summary>
    /// Example: For(UiTheme.Magenta) returns the Magenta field itself. Any value without its own
    /// arm falls to the discard and gets Blue, including an integer cast to UiTheme that names no
    /// member. This means the method never throws and never returns null.
    /// </summary>
    public static Palette For(UiTheme theme) => theme switch
    {
        UiTheme.Dark => Dark,
        UiTheme.Light => Light,
        UiTheme.Magenta => Magenta,
        _ => Blue
    };
}
