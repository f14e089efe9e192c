/*
 * Holds server-supplied interface texts per language in a map that is only ever swapped whole,
 * loaded from one JSON file per language and layered over the built-in texts. Init fills the map
 * from disk. Save, Remove and ClearAll change both the files and the map, and each swap clears the
 * acceptance cache so earlier decisions are made again against the new texts. Text and Plural read
 * raw entries, while Accept decides per language and key whether an override may replace the
 * built-in text and remembers that outcome.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelnoFen.Core.I18n;

/// Prevodi iz mreže, sloj POVRH Strings: kad prevoda nema, ostaje ono što je apk imao;
/// prevod se uzima samo ako potpis formata odgovara ugrađenom tekstu.
public static class RemoteStrings {
    /// <summary>
    /// Maps a language code (the file name without extension) to key to value. It is volatile so
    /// readers on other threads see the newest map after a swap.
    /// </summary>
    private static volatile Dictionary<string, Dictionary<string, Value>> _byLang = new();

    /// <summary>
    /// Counts languages, not entries.
    /// </summary>
    public static bool IsEmpty => _byLang.Count == 0;

    public static void Init(string dir) {
        // Builds a fresh map and swaps it in at the end. A missing directory gives an empty map,
        // and files that cannot be read are skipped.
        var loaded = new Dictionary<string, Dictionary<string, Value>>();
        if ( Directory.Exists(dir) ) {
            foreach ( var file in Directory.GetFiles(dir, "*.json") ) {
                var stored = ReadFile(file);
                // A null from ReadFile means the file is missing or corrupt, so that language
                // keeps its built-in texts.
                if ( stored != null )
                    loaded[Path.GetFileNameWithoutExtension(file)] = Parse(stored.Strings);
            }
        }
        _byLang = loaded;
        // Cleared after the swap because the cached decisions were made against the previous
        // texts.
        Accepted = new();
    }

    public static string? Text(string lang, string key) {
        // Returns null when the language or key is absent, or when the key holds plural forms
        // instead of plain text.
        if ( _byLang.TryGetValue(lang, out var table)
            && table.TryGetValue(key, out var value) && value is Value.Text t )
            return t.Content;
        return null;
    }

    public static IReadOnlyDictionary<string, string>? Plural(string lang, string key) {
        // Mirrors Text for plural entries, so a plain text under the key yields null.
        if ( _byLang.TryGetValue(lang, out var table)
            && table.TryGetValue(key, out var value) && value is Value.PluralForms p )
            return p.Forms;
        return null;
    }

    // Odluka o prihvatanju se pamti po jeziku i ključu.
    private static volatile ConcurrentDictionary<string, object> Accepted = new();
    /// <summary>
    /// Shared marker compared by reference, so a rejection is cached as well and not computed
    /// again.
    /// </summary>
    private static readonly object Rejected = new();

    /// Prihvata prevod samo ako mu format odgovara ugrađenom; ključ keša ima oblik "jezik|cacheKey".
    public static string? Accept(string lang, string cacheKey, string? overrideText, string builtIn) {
        // For example, lang "de" and cacheKey "play_title" give "de|play_title".
        var key = lang + "|" + cacheKey;
        var cache = Accepted;
        if ( cache.TryGetValue(key, out var cached) )
            return ReferenceEquals(cached, Rejected) ? null : (string)cached;
        // A blank override is rejected without a format check. Otherwise JavaFormat.Compatible
        // decides against the built-in text.
        var accepted = !string.IsNullOrWhiteSpace(overrideText)
            && JavaFormat.Compatible(overrideText!, builtIn);
        // The first decision for a key stands until Init, Replace or ClearAll clears the cache,
        // even if a later call passes different texts.
        cache[key] = accepted ? overrideText! : Rejected;
        return accepted ? overrideText : null;
    }

    public static Stored? StoredFor(string dir, string lang) {
        // Only the version and ETag are returned and the strings are dropped. A missing or corrupt
        // file yields null.
        var stored = ReadFile(Path.Combine(dir, lang + ".json"));
        return stored == null ? null : new Stored(stored.Version, stored.Etag);
    }

    public static void Save(string dir, string lang, int version, string? etag, Dictionary<string, JsonElement> strings) {
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, lang + ".json");
        // prvo u .tmp, pa premjesti: fajl nema transakciju
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(
            new StoredFile { Version = version, Etag = etag, Strings = strings }, Json));
        // Overwriting by move means an interrupted write leaves the .tmp file, not a half-written
        // .json.
        File.Move(temp, file, overwrite: true);
        // The map is updated after the file, from the same strings. If nothing usable parses, the
        // language is removed instead.
        Replace(lang, Parse(strings));
    }

    /// 304: podaci ostaju, mijenja se samo verzija.
    public static void TouchVersion(string dir, string lang, int version) {
        var file = Path.Combine(dir, lang + ".json");
        var stored = ReadFile(file);
        if ( stored == null ) return;   // nestao u međuvremenu
        // Rewrites in place, keeping the ETag and strings. The map needs no change because the
        // texts are the same.
        File.WriteAllText(file, JsonSerializer.Serialize(stored with { Version = version }, Json));
    }

    /// 404, nema prevoda za taj jezik: vrati se na ono što je apk imao.
    public static void Remove(string dir, string lang) {
        TryDelete(Path.Combine(dir, lang + ".json"));
        // Replaces the map only when the language is present, so the acceptance cache is not
        // cleared needlessly.
        if ( _byLang.ContainsKey(lang) )
            Replace(lang, null);
    }

    public static void ClearAll(string dir) {
        try {
            // If deletion fails with an IOException, the map and cache are still emptied.
            if ( Directory.Exists(dir) )
                Directory.Delete(dir, recursive: true);
        }
        catch (IOException) { }
        _byLang = new();
        Accepted = new();
    }

    /// Mapa se mijenja cijela novim Dictionary-em, pa čitači ne trebaju zaključavanje.
    private static void Replace(string lang, Dictionary<string, Value>? values) {
        // Copies only the outer map; the inner tables are shared because none of the shown code
        // changes them after Parse.
        var next = new Dictionary<string, Dictionary<string, Value>>(_byLang);
        if ( values == null || values.Count == 0 )
            next.Remove(lang);
        else
            next[lang] = values;
        _byLang = next;
        Accepted = new();
    }

    private static StoredFile? ReadFile(string file) {
        if ( !File.Exists(file) ) return null;
        try {
            return JsonSerializer.Deserialize<StoredFile>(File.ReadAllText(file), Json);
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException) {
            return null;        // oštećen fajl: ostaje ono što je apk imao
        }
    }

    private static void TryDelete(string file) {
        try {
            File.Delete(file);
        }
        catch (IOException) { }
    }

    /// Jedna vrijednost JSON-a je ili string ili objekat gdje oblik plurala dolazi kao ključ
    /// ("one", "other"...). Sve drugo se preskače.
    public static Dictionary<string, Value> Parse(IReadOnlyDictionary<string, JsonElement> strings) {
        var map = new Dictionary<string, Value>(strings.Count);
        foreach ( var (key, value) in strings ) {
            // Keys with this prefix are never taken from the server.
            if ( key.StartsWith("legal_", StringComparison.Ordinal) )
                continue;
            // Other kinds, such as numbers, arrays or null, add nothing.
            switch ( value.ValueKind ) {
                case JsonValueKind.Object:
                    var forms = new Dictionary<string, string>();
                    // Non-string forms and forms left blank after UnescapeAndroid are dropped, and
                    // an object with no forms left adds no key. For example, {"one":"1
                    // song","other":""} keeps only "one".
                    foreach ( var form in value.EnumerateObject() )
                        if ( form.Value.ValueKind == JsonValueKind.String ) {
                            var text = Strings.UnescapeAndroid(form.Value.GetString());
                            if ( !string.IsNullOrWhiteSpace(text) )
                                forms[form.Name] = text!;
                        }
                    if ( forms.Count > 0 )
                        map[key] = new Value.PluralForms(forms);
                    break;
                case JsonValueKind.String:
                    var plain = Strings.UnescapeAndroid(value.GetString());
                    if ( !string.IsNullOrWhiteSpace(plain) )
                        map[key] = new Value.Text(plain!);
                    break;
            }
        }
        return map;
    }

    /// <summary>
    /// The camelCase policy stores the fields as version, etag and strings, and a null ETag is left
    /// out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed record StoredFile {
        public int Version { get; init; }
        public string? Etag { get; init; }
        public Dictionary<string, JsonElement> Strings { get; init; } = new();
    }

    public abstract record Value {
        /// <summary>
        /// The private constructor means only the two nested records can derive from Value.
        /// </summary>
        private Value() { }

        public sealed record Text(string Content) : Value;
        public sealed record PluralForms(IReadOnlyDictionary<string, string> Forms) : Value {
            /// <summary>
            /// Compares the forms by content rather than by dictionary reference. The hash uses
            /// only the count, so equal form sets always hash alike.
            /// </summary>
            public bool Equals(PluralForms? other) =>
                other != null && Forms.Count == other.Forms.Count
                    && Forms.All(kv => other.Forms.TryGetValue(kv.Key, out var v) && v == kv.Value);
            public override int GetHashCode() => Forms.Count;
        }
    }

    /// Verzija i ETag sačuvanog prevoda.
    public sealed record Stored(int Version, string? Etag);
}
