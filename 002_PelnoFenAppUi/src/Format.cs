/*
 * Static helpers that turn Unix millisecond timestamps, playback positions, durations, years and
 * ratings into short display strings. Times and dates are first shifted to local time. Time, Clock
 * and Rating use fixed invariant formats, while Date and DayLabel follow Strings.Culture and
 * Duration builds its text from localized string keys. YearSubtitle, Duration and Rating return
 * null rather than an empty string, so a caller can hide the element.
 */
using System.Globalization;
using PelnoFen.Core.I18n;

namespace PelnoFen.App.Ui;

/// <summary>Zobrazovací formáty časů, dat a metadat.</summary>
public static class Format
{
    /// <summary>Čas (HH:mm) z Unix milisekund v lokálním času.</summary>
    public static string Time(long millis)
    {
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(millis);
        return dt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Datum (d. MMM yyyy) z Unix milisekund v lokálním času.</summary>
    public static string Date(long millis)
    {
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(millis);
        return dt.ToLocalTime().ToString("d. MMM yyyy", Strings.Culture);
    }

    /// <summary>
    /// Rok jako podnadpis položky — jen když není prázdný a v názvu se ještě nevyskytuje.
    /// </summary>
    public static string YearSubtitle(string name, string year)
    {
        var y = year?.Trim();
        // Trimmed year is dropped if it already appears in the name (ordinal, case-sensitive):
        // name "Dune 2021" with year " 2021 " gives null, while name "Dune" gives "2021".
        return string.IsNullOrEmpty(y) || name.Contains(y, StringComparison.Ordinal) ? null : y;
    }

    /// <summary>Uplynulý čas přehrávání (mm:ss, s hodinami h:mm:ss).</summary>
    public static string Clock(long millis)
    {
        // Negative input clamps to zero and partial seconds are truncated: 3725000 ms is 3725 s,
        // so h=1, m=2, s=5 and the result is "1:02:05"; 65000 ms gives "01:05".
        var total = Math.Max(0, millis / 1000);
        var h = total / 3600;
        var m = total % 3600 / 60;
        var s = total % 60;
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
    }

    /// <summary>
    /// Délka titulu slovy (minuty, od hodiny hodiny a minuty); bez kladné délky <c>null</c>.
    /// </summary>
    public static string Duration(int? seconds)
    {
        // Null, zero and negative all give null. Short titles round up to at least one minute (30
        // s shows 1); 5400 s is 90 minutes, so hours_minutes gets 1 and 30.
        if (seconds is not > 0) return null;
        var minutes = seconds.Value / 60;
        return minutes < 60
            ? Dsl.S("minutes_short", Math.Max(1, minutes))
            : Dsl.S("hours_minutes", minutes / 60, minutes % 60);
    }

    /// <summary>Hodnocení (★ 7.2).</summary>
    public static string Rating(double? rating) =>
        rating is > 0 ? "★ " + rating.Value.ToString("0.0", CultureInfo.InvariantCulture) : null;

    /// <summary>Popisek dne v předvolbě (Po 19.5.).</summary>
    public static string DayLabel(DateTime day) => day.ToString("ddd d.M.", Strings.Culture);
}
