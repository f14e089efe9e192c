/*
 * Resolves interface text by key for the active language. Per-language tables are parsed once from
 * embedded Android-style XML resources. Get and Plural look in the active language's table and
 * fall back to English, then take RemoteStrings text only when Accept returns non-null. JavaFormat
 * then fills placeholders using the active language's culture. Plural asks PluralRules first which
 * quantity form applies. Parsing collapses whitespace, strips one pair of enclosing quotes and
 * undoes backslash escapes before a text is stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace PelnoFen.Core.I18n;

/// <summary>
/// Lokalizaciona logika sa dva sloja:
///
///  1. <b>ugrađeni prevodi</b> iz Resources/strings/values[_xx]/ — shipuju se uz aplikaciju
///     i važe uvijek,
///  2. <b>udaljeni prevodi</b> (<c>RemoteStrings</c>) — preklapaju prvi sloj kada ih
///     <c>RemoteStrings.Accept</c> prihvati.
///
/// Ako ključ ne postoji u aktivnom jeziku, koristi se engleski.
/// </summary>
public static partial class Strings
{
    /// <summary>Jezici koje aplikacija ima.</summary>
    public static readonly string[] Languages = { "en", "bs", "hr", "sr" };

    /// <summary>Aktivni jezik — šifra kojom se biraju prevodi.</summary>
    public static string Language { get; private set; } = AppLanguageOf(CultureInfo.CurrentUICulture.Name);

    /// <summary>
    /// Postavlja aktivni jezik; ako jezik nije jedan od <see cref="Languages"/>, uzima se
    /// jezik tekuće kulture.
    /// </summary>
    public static void SetLanguage(string language)
    {
        // Only an exact code from Languages is kept, so "HR" or "sr-Latn" is not taken as given;
        // null or any other value re-derives the language from the current UI culture.
        Language = language != null && Languages.Contains(language) ? language : AppLanguageOf(CultureInfo.CurrentUICulture.Name);
    }

    /// <summary>
    /// Dozvoljena aplikacijska šifra jezika (en, bs, hr, sr) za bilo koju jezičnu oznaku,
    /// engleski za sve ostalo.
    /// </summary>
    public static string AppLanguageOf(string? tag)
    {
        // The part before the first '-' or '_' decides, lower-cased: "sr-Latn-RS" gives "sr",
        // "HR_hr" gives "hr", "de-DE" gives "en"; null becomes an empty tag and so "en".
        string prefix = (tag ?? "").Split('-', '_')[0].ToLowerInvariant();
        return prefix is "bs" or "hr" or "sr" ? prefix : "en";
    }

    /// <summary>
    /// Kultura za formatiranje brojeva (%s/%d/%f) aktivnog jezika.
    /// </summary>
    public static CultureInfo Culture => Language switch
    {
        "hr" => CultureInfo.GetCultureInfo("hr-HR"),
        "bs" => CultureInfo.GetCultureInfo("bs-Latn-BA"),
        "sr" => CultureInfo.GetCultureInfo("sr-Latn-RS"),
        _ => CultureInfo.GetCultureInfo("en-US"),
    };

    /// <summary>
    /// Rezultujući tekst jednog ključa: prihvaćeni udaljeni prevod ako postoji, inače
    /// ugrađeni, potom formatiranje sa argumentima. Nepoznat ključ se vraća takav kakav jeste.
    /// </summary>
    public static string Get(string key, params object[] args)
    {
        // A key absent from both the active and the English built-in table comes back as the key
        // itself, and no remote text is looked up for it.
        string? built_in = BuiltIn(key);
        if (built_in is null)
        {
            return key;
        }
        // The built-in text is the reference handed to Accept; if the remote lookup or Accept
        // yields null, the built-in text stays.
        string text = RemoteStrings.Text(Language, key) is { } remote
            && RemoteStrings.Accept(Language, key, remote, built_in) is { } ok ? ok : built_in;
        // Without arguments the text is returned as stored, so its placeholders and %% are left
        // untouched.
        return args.Length > 0 ? JavaFormat.Format(text, Culture, args) : NoArgs(text);
    }

    /// <summary>
    /// Plural oblik ključa za datu količinu: oblik koji <see cref="PluralRules.Select"/> bira,
    /// inače <c>other</c>, inače prvi postojeći; prihvaćeni udaljeni oblik ima prednost.
    /// Bez argumenata se formatira sama količina. Nepoznat ključ se vraća takav kakav jeste.
    /// </summary>
    public static string Plural(string key, int quantity, params object[] args)
    {
        string quantity_name = PluralRules.Select(Language, quantity);
        // The forms come whole from one table: the active language's entry if present, else the
        // English entry, never mixed per form.
        Dictionary<string, string>? forms = Lookup(t => t.Plurals!.GetValueOrDefault(key));
        if (forms is null)
        {
            return key;
        }
        // A table lacking the selected name, such as "few" asked of an English entry, falls to
        // "other"; an entry with no items makes First throw InvalidOperationException.
        string template = forms.GetValueOrDefault(quantity_name) ?? forms.GetValueOrDefault("other") ?? forms.Values.First();
        string? remote = RemoteStrings.Plural(Language, key)?.GetValueOrDefault(quantity_name);
        // The remote form is looked up by the selected name even when the template fell back to
        // another form, and Accept gets the key as "key|quantity", e.g. "songs|few".
        string plural = remote is not null && RemoteStrings.Accept(Language, key + "|" + quantity_name, remote, template) is { } ok ? ok : template;
        // With no arguments the quantity is the sole argument, so "%d songs" with 3 gives "3
        // songs"; supplied arguments replace it entirely.
        return JavaFormat.Format(plural, Culture, args.Length > 0 ? args : new object[] { quantity });
    }

    /// <summary>Tekst iz ugrađenih prevoda, engleski kao rezerva ako ključ iz aktivnog jezika ne postoji.</summary>
    public static string? BuiltIn(string key) => Lookup(t => t.Texts!.GetValueOrDefault(key));

    /// <summary>Da li ključ postoji u ugrađenim prevodima.</summary>
    public static bool Has(string key) => BuiltIn(key) is not null;

    // Skup prevoda za svaki jezik, učitava se jednom.
    private static readonly Lazy<Dictionary<string, Table>> Tables = new(LoadAll);

    /// <summary>
    /// Tries the active language first and uses the English table whenever the picked value is
    /// null; Tables.Value runs LoadAll once on first use.
    /// </summary>
    private static T? Lookup<T>(System.Func<Table, T?> pick) where T : class
    {
        Dictionary<string, Table> tables = Tables.Value;
        if (tables.TryGetValue(Language, out Table? primary) && pick(primary) is { } value)
        {
            return value;
        }
        return tables.TryGetValue("en", out Table? fallback) ? pick(fallback) : null;
    }

    private static string NoArgs(string text) => text;

    /// <summary>Učitava ugrađene prevode sva četiri jezika.</summary>
    private static Dictionary<string, Table> LoadAll()
    {
        var tables = new Dictionary<string, Table>();
        foreach (string language in Languages)
        {
            // English lives in "values", the others in "values_xx", giving names like
            // PelnoFen.Core.Resources.strings.values_hr.strings.xml.
            string folder = language == "en" ? "values" : "values_" + language;
            var table = new Table(new Dictionary<string, string>(), new Dictionary<string, Dictionary<string, string>>());
            // Both files fill the same table in this order, so a key repeated in
            // strings_windows.xml overwrites the one from strings.xml.
            foreach (string file in new[] { "strings.xml", "strings_windows.xml" })
            {
                using Stream? stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("PelnoFen.Core.Resources.strings." + folder + "." + file);
                // A missing resource is skipped; a language without resources still gets an empty
                // table, and Lookup then falls back to English.
                if (stream is not null)
                {
                    Parse(stream, table.Texts, table.Plurals);
                }
            }
            tables[language] = table;
        }
        return tables;
    }

    /// <summary>Jedna učitana tabela prevoda jednog jezika: obični ključevi i ključevi sa pluralima.</summary>
    private sealed record Table(Dictionary<string, string> Texts, Dictionary<string, Dictionary<string, string>> Plurals);

    /// <summary>
    /// Čita Android resursni XML: elemente <c>string</c> i <c>plurals</c>/<c>item</c>.
    /// </summary>
    internal static void Parse(Stream stream, Dictionary<string, string> texts, Dictionary<string, Dictionary<string, string>> plurals)
    {
        using XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { IgnoreComments = true, DtdProcessing = DtdProcessing.Ignore });
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                continue;
            }
            if (reader.Name == "string" && reader.GetAttribute("name") is { } name)
            {
                // ReadInner leaves the reader on the element's end tag; a later string with the
                // same name overwrites the earlier one.
                texts[name] = Clean(ReadInner(reader));
            }
            else if (reader.Name == "plurals" && reader.GetAttribute("name") is { } plural_name)
            {
                var forms = new Dictionary<string, string>();
                // The plurals start tag's depth identifies its own end tag, where the inner loop
                // stops and the outer loop resumes.
                int depth = reader.Depth;
                while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
                {
                    // Items are read only here, inside plurals; one without a quantity attribute
                    // is ignored, and a repeated quantity keeps the last text.
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "item" && reader.GetAttribute("quantity") is { } quantity)
                    {
                        forms[quantity] = Clean(ReadInner(reader));
                    }
                }
                plurals[plural_name] = forms;
            }
        }
    }

    /// <summary>
    /// Tekstualni sadržaj elementa: tekst, CDATA i razmaci, bez oznaka ugniježdenih elemenata.
    /// </summary>
    private static string ReadInner(XmlReader reader)
    {
        // An empty element has no end tag to wait for, so the loop below would run past it.
        if (reader.IsEmptyElement)
        {
            return "";
        }
        var sb = new StringBuilder();
        int depth = reader.Depth;
        while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
        {
            // Nested elements contribute text but not tags: "Hi <b>you</b>" yields "Hi you".
            if (reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace or XmlNodeType.Whitespace)
            {
                sb.Append(reader.Value);
            }
        }
        return sb.ToString();
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    private static string Clean(string raw)
    {
        // Whitespace runs, XML line breaks included, become one space and the ends are trimmed.
        string text = Spaces().Replace(raw, " ").Trim();
        // One enclosing pair of double quotes is removed after trimming, so a space just inside
        // the quotes survives.
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
        {
            text = text[1..^1];
        }
        // Escapes are undone last, so an escaped \n becomes a real line break that the collapsing
        // above cannot flatten.
        return UnescapeAndroid(text);
    }

    /// <summary>
    /// Android eskejpi: <c>\n</c> i <c>\t</c> postaju pravi kontrolni karakteri, <c>\uHHHH</c>
    /// postaje taj karakter, a kod svih ostalih se kosa crta uklanja i ostaje sljedeći karakter.
    /// Kosa crta na samom kraju ostaje.
    /// </summary>
    public static string UnescapeAndroid(string input)
    {
        if (!input.Contains('\\'))
        {
            return input;
        }
        var sb = new StringBuilder(input.Length);
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            // A backslash as the last character has nothing to escape and is copied as is.
            if (c != '\\' || i == input.Length - 1)
            {
                sb.Append(c);
                continue;
            }
            char next = input[i + 1];
            switch (next)
            {
                case 'n':
                    sb.Append('\n');
                    break;
                case 't':
                    sb.Append('\t');
                    break;
                case 'u' when i + 5 < input.Length
                    && int.TryParse(input.AsSpan(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code):
                    sb.Append((char)code);
                    // With the loop's own increment this passes all six characters of the escape;
                    // continue skips the i++ below.
                    i += 5;
                    continue;
                // Any other escaped character is kept without its backslash, so \' gives ' and \\
                // gives one backslash.
                default:
                    sb.Append(next);
                    break;
            }
            i++;
        }
        return sb.ToString();
    }
}
