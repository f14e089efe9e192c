/*
 * Turns Unix-millisecond timestamps, second counts and ratings into short display strings. Times
 * and ratings use invariant culture, while dates and day labels follow Strings.Culture.
 * YearSubtitle, Duration and Rating return null when there is nothing to show.
 */
using System.Globalization;
using PelnoFen.Core.I18n;

namespace PelnoFen.App.Ui;

/// <summary>Display formatters for times, dates, durations and ratings.</summary>
public static class Format
{
    public static string Time(long millis)
        => DateTimeOffset.FromUnixTimeMilliseconds(millis).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);

    public static string Date(long millis)
        => DateTimeOffset.FromUnixTimeMilliseconds(millis).ToLocalTime().ToString("d. MMM yyyy", Strings.Culture);

    /// <summary>
    /// Returns the trimmed year only when the name doesn't already contain it: name "Film (1999)"
    /// with year " 1999" gives null, and with "2001" gives "2001".
    /// </summary>
    public static string? YearSubtitle(string name, string? year)
        => !string.IsNullOrWhiteSpace(year) && !name.Contains(year.Trim(), StringComparison.Ordinal) ? year.Trim() : null;

    public static string Clock(long millis)
    {
        var s = Math.Max(0, millis / 1000);
        var h = s / 3600;
        var m = s % 3600 / 60;
        var sec = s % 60;
        // Negative input clamps to "00:00". For 3725000 ms, s=3725, h=1, m=2 and sec=5, giving
        // "1:02:05"; 65000 ms gives "01:05".
        return h > 0 ? $"{h}:{m:00}:{sec:00}" : $"{m:00}:{sec:00}";
    }

    public static string? Duration(int? seconds)
    {
        if (seconds is null || seconds <= 0) return null;
        var minutes = seconds.Value / 60;
        // Seconds below a minute still show 1 minute. 3700 s gives 61 minutes, which reads as 1
        // hour 1 minute.
        return minutes < 60 ? Dsl.S("minutes_short", Math.Max(1, minutes)) : Dsl.S("hours_minutes", minutes / 60, minutes % 60);
    }

    public static string? Rating(double? rating)
        => rating is > 0 ? "★ " + rating.Value.ToString("0.0", CultureInfo.InvariantCulture) : null;

    public static string DayLabel(DateTime day) => day.ToString("ddd d.M.", Strings.Culture);
}
