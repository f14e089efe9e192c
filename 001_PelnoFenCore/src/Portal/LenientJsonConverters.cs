/*
 * Lets the portal's JSON be read without one bad field or entry failing the whole document. The
 * scalar converters accept numbers sent as strings or strings sent as numbers and return null for
 * anything they cannot use. The object and list converters parse a value in isolation and turn
 * decode errors into null or a dropped row. Writing emits plain JSON with no leniency.
 */
using PelnoFen.Core.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelnoFen.Core.Portal;

/// Tolerant number converters: the portal sometimes emits numbers as strings.
public sealed class LenientLongConverter : JsonConverter<long?>
{
    public override long? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            // Strings are parsed as integers only, with optional sign and surrounding whitespace,
            // so "42" gives 42 and "3.7" gives null.
            case JsonTokenType.String:
                return long.TryParse(reader.GetString(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;
            case JsonTokenType.Number:
                if (reader.TryGetInt64(out var integer)) return integer;
                // A fractional number truncates toward zero, 3.7 giving 3; the 9e18 bound keeps
                // the cast inside the long range, so larger or non-finite values give null.
                if (reader.TryGetDouble(out var real) && double.IsFinite(real) && Math.Abs(real) < 9e18)
                    return (long)real;
                return null;
            default:
                // Skip moves past whole arrays and objects so the reader stays positioned for the
                // next property.
                reader.Skip();
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, long? value, JsonSerializerOptions options)
    {
        if (value is { } number) writer.WriteNumberValue(number);
        else writer.WriteNullValue();
    }
}

public sealed class LenientDoubleConverter : JsonConverter<double?>
{
    public override double? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                // Float style allows a decimal point, exponent and sign; non-finite results become
                // null.
                return double.TryParse(reader.GetString(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
                    ? value : null;
            case JsonTokenType.Number:
                return reader.TryGetDouble(out var number) && double.IsFinite(number) ? number : null;
            default:
                reader.Skip();
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, double? value, JsonSerializerOptions options)
    {
        if (value is { } number) writer.WriteNumberValue(number);
        else writer.WriteNullValue();
    }
}

public sealed class LenientStringConverter : JsonConverter<string?>
{
    // JSON null ostaje null bez poziva konvertera.
    public override bool HandleNull => false;

    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.Number:
                // Whole numbers keep their integer text, so 12 becomes "12", and others use
                // invariant double text, so 1.5 becomes "1.5".
                return reader.TryGetInt64(out var integer)
                    ? integer.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
            case JsonTokenType.True:
                return "true";
            case JsonTokenType.False:
                return "false";
            default:
                // Arrays and objects are skipped and read as null.
                reader.Skip();
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        if (value is null) writer.WriteNullValue();
        else writer.WriteStringValue(value);
    }
}

/// Tolerant single object: if the payload is not the expected type, decode to null instead of
/// failing the whole document.
public sealed class TolerantObjectConverter<T> : JsonConverter<T?> where T : class
{
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            reader.Skip();
            return null;
        }

        // Parsing into a document first consumes the whole object from the reader, so a failed
        // decode below still leaves the reader past the value.
        using var document = JsonDocument.ParseValue(ref reader);
        try
        {
            // Only these three exception types are absorbed; any other propagates.
            return document.RootElement.Deserialize<T>(options);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, T? value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, options);
}

/// Tolerant list: decodes the entries it can, drops the rest.
public sealed class TolerantListConverter<T> : JsonConverter<List<T>?> where T : class
{
    public override List<T>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            reader.Skip();
            return null;
        }

        using var document = JsonDocument.ParseValue(ref reader);
        var result = new List<T>();
        foreach (var element in document.RootElement.EnumerateArray())
        {
            // Non-object entries such as numbers or nulls are dropped without an attempt to decode
            // them.
            if (element.ValueKind != JsonValueKind.Object) continue;
            try
            {
                var item = element.Deserialize<T>(options);
                // A row that decodes to null is dropped too, so the result holds only real items.
                if (item is not null) result.Add(item);
            }
            catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
            {
                // drop the malformed row
            }
        }
        // A non-array value gives null, but an array with no usable rows gives an empty list.
        return result;
    }

    public override void Write(Utf8JsonWriter writer, List<T>? value, JsonSerializerOptions options)
        => JsonSerializer.Serialize(writer, value, options);
}
