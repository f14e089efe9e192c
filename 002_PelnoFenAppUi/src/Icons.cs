/*
 * Names icons as one-character strings holding font codepoints, all in the Unicode Private Use
 * Area from U+E000 to U+F8FF, so text using them in the icon font draws a glyph. The members are
 * const, so callers compile the value in and must be rebuilt after a codepoint changes.
 */
namespace PelnoFen.App.Ui;

/// <summary>
/// Icons are font glyphs (Segoe Fluent Icons).
/// Codepoints sit in the Private Use Area to avoid emoji rendering.
/// </summary>
public static class Icons
{
    public const string Home = "\uE80F";
    public const string Search = "\uE721";
    public const string LiveTv = "\uE7F4";
    public const string Movie = "\uE8B2";
    public const string Series = "\uE8F1";
    /// <summary>
    /// Guide and Calendar share this codepoint, so they draw the same glyph.
    /// </summary>
    public const string Guide = "\uE787";
    public const string Catchup = "\uE81C";
    /// <summary>
    /// Radio and AudioTrack share this codepoint, so they draw the same glyph.
    /// </summary>
    public const string Radio = "\uE8D6";
    public const string Favorite = "\uEB51";
    public const string FavoriteOutline = "\uEB52";
    public const string History = "\uE823";
    public const string Settings = "\uE713";
    public const string Play = "\uE768";
    public const string Pause = "\uE769";
    public const string Stop = "\uE71A";
    public const string Back = "\uE72B";
    public const string Forward = "\uE72A";
    public const string Previous = "\uE892";
    public const string Next = "\uE893";
    public const string Rewind = "\uEB9E";
    public const string FastForward = "\uEB9D";
    public const string Volume = "\uE767";
    public const string Mute = "\uE74F";
    public const string FullScreen = "\uE740";
    public const string ExitFullScreen = "\uE73F";
    public const string Subtitles = "\uE7F0";
    /// <summary>
    /// Same codepoint as Radio.
    /// </summary>
    public const string AudioTrack = "\uE8D6";
    public const string Info = "\uE946";
    public const string Lock = "\uE72E";
    public const string Unlock = "\uE785";
    public const string Refresh = "\uE72C";
    public const string Sync = "\uE895";
    public const string Warning = "\uE7BA";
    public const string Error = "\uE783";
    public const string Close = "\uE711";
    public const string Check = "\uE73E";
    public const string Add = "\uE710";
    public const string Delete = "\uE74D";
    public const string Hide = "\uED1A";
    public const string Show = "\uE7B3";
    public const string Speed = "\uEC4A";
    public const string Device = "\uE7F8";
    public const string Keyboard = "\uE765";
    public const string ChevronUp = "\uE70E";
    public const string ChevronDown = "\uE70D";
    public const string ChevronLeft = "\uE76B";
    public const string ChevronRight = "\uE76C";
    public const string Offline = "\uF384";
    public const string Language = "\uF2B7";
    public const string Palette = "\uE790";
    public const string Account = "\uE77B";
    public const string Link = "\uE71B";
    public const string Grid = "\uE80A";
    public const string List = "\uE8FD";
    public const string Clock = "\uE916";
    /// <summary>
    /// Same codepoint as Guide.
    /// </summary>
    public const string Calendar = "\uE787";
    public const string Shield = "\uEA18";
    public const string Download = "\uE896";
    public const string Exit = "\uE8BB";
    public const string Mail = "\uE715";
    public const string Star = "\uE734";
    public const string AspectRatio = "\uE799";
    public const string Restore = "\uE777";
    public const string More = "\uE712";
    public const string Sort = "\uE8CB";
}
