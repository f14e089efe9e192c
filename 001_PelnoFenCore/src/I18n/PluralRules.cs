/*
 * Maps a quantity to the plural form name used to choose a translation, with one rule shared by
 * Bosnian, Croatian and Serbian.
 */
using System;

namespace PelnoFen.Core.I18n;

/// <summary>
/// Plural pravila: bosanski, hrvatski i srpski imaju oblike <c>one</c>, <c>few</c> i
/// <c>other</c>, ostali jezici <c>one</c> i <c>other</c>.
/// </summary>
public static class PluralRules
{
    /// <summary>
    /// Ime plural oblika za količinu <paramref name="n"/> (uzima se njena apsolutna vrijednost):
    /// za BCS <c>one</c> kad se završava na 1 osim 11, <c>few</c> kad se završava na 2–4 osim
    /// 12–14, inače <c>other</c>; za ostale <c>one</c> samo za 1.
    /// </summary>
    public static string Select(string language, int n)
    {
        // Math.Abs throws OverflowException for int.MinValue.
        int count = Math.Abs(n);
        if (language is "bs" or "hr" or "sr")
        {
            // 1 and 21 give "one", but 11 gives "other".
            if (count % 10 == 1 && count % 100 != 11)
            {
                return "one";
            }
            int last = count % 10;
            int tail = count % 100;
            // 3 and 24 give "few"; 13, 5 and 0 give "other".
            if (last >= 2 && last <= 4 && (tail < 12 || tail > 14))
            {
                return "few";
            }
            return "other";
        }
        return count == 1 ? "one" : "other";
    }
}
