using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// Strict JSON validation for protocol envelopes. Rejects oversize input, duplicate keys,
/// trailing commas, comments, trailing data, nesting beyond <see cref="MaxDepth"/>, non-integer
/// numbers, and integers outside the safe range (+/- <see cref="MaxSafeInteger"/>).
/// </summary>
public static class StrictJson
{
    /// <summary>Maximum nesting depth for envelopes.</summary>
    public const int MaxDepth = 24;

    /// <summary>JSON numbers decode exactly only below +/- 2^53.</summary>
    public const long MaxSafeInteger = 9_007_199_254_740_991L;

    /// <summary>Parse and apply the strict rules in one pass (size, depth, duplicate keys,
    /// trailing data, integer-only numbers).</summary>
    public static JsonNode Parse(ReadOnlySpan<byte> utf8, int maxBytes)
    {
        // The size limit is checked before the BOM is stripped, so a BOM counts toward maxBytes.
        if (utf8.Length > maxBytes) throw new ProtocolException("body_too_large");
        if (utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF)
            utf8 = utf8[3..]; // tolerate a UTF-8 BOM

        // Utf8JsonReader already rejects comments, trailing commas and depth beyond MaxDepth;
        // ReadValue adds duplicate-key and number rules on top.
        var options = new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Disallow,
            AllowTrailingCommas = false,
            MaxDepth = MaxDepth,
        };
        var reader = new Utf8JsonReader(utf8, options);
        JsonNode node;
        try
        {
            if (!reader.Read()) throw new ProtocolException("json_empty");
            // The reader is positioned on the first token before ReadValue, which expects the
            // current token to be the value's start.
            node = ReadValue(ref reader, depth: 0);
            // Anything after the root value, even a second complete document, is rejected.
            if (reader.Read()) throw new ProtocolException("json_trailing_data");
        }
        catch (JsonException) { throw new ProtocolException("json_malformed"); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException)
        {
            throw new ProtocolException("json_malformed");
        }
        return node;
    }

    /// <summary>Extract an exact integer from a node, rejecting anything that is not an
    /// integer value with a stable ProtocolException.</summary>
    public static long Int64(JsonNode? node)
    {
        if (node is not JsonValue value) throw new ProtocolException("expected_integer");

        // Parsed numbers are stored as long, so this path serves this parser's output; the int and
        // JsonElement paths serve nodes built elsewhere.
        if (value.TryGetValue<long>(out var longValue)) return longValue;
        if (value.TryGetValue<int>(out var intValue)) return intValue;
        // A number held as a JsonElement passes only if it fits in Int64 exactly; a fraction such
        // as 1.5 fails TryGetInt64 and falls through to the throw.
        if (value.TryGetValue<JsonElement>(out var element) && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out var narrowed))
            return narrowed;
        throw new ProtocolException("expected_integer");
    }

    /// <summary>Read an integer field off a JsonObject by name, applying the same
    /// <see cref="Int64(JsonNode?)"/> checks.</summary>
    public static long Int64(JsonObject obj, string name)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // Both an absent key and an explicit JSON null end up as missing_field, because the
        // indexer returns null for each.
        return Int64(obj[name] ?? throw new ProtocolException("missing_field:" + name));
    }

    /// <summary>Parse and return the root <see cref="JsonObject"/> — envelopes are always
    /// JSON objects, so this is the common entry point.</summary>
    public static JsonObject ParseObject(ReadOnlySpan<byte> utf8, int maxBytes)
    {
        return Parse(utf8, maxBytes) as JsonObject ?? throw new ProtocolException("json_not_an_object");
    }

    private static JsonNode ReadValue(ref Utf8JsonReader reader, int depth)
    {
        // Depth counts container levels from the root, which is 0; this guard duplicates the
        // reader's own MaxDepth limit.
        if (depth > MaxDepth) throw new ProtocolException("json_too_deep");
        switch (reader.TokenType)
        {
            case JsonTokenType.StartObject:
            {
                var obj = new JsonObject();
                while (true)
                {
                    if (!reader.Read()) throw new ProtocolException("json_truncated");
                    if (reader.TokenType == JsonTokenType.EndObject) return obj;
                    if (reader.TokenType != JsonTokenType.PropertyName) throw new ProtocolException("json_malformed");
                    var key = reader.GetString() ?? throw new ProtocolException("json_malformed");
                    if (obj.ContainsKey(key)) throw new ProtocolException("json_duplicate_key");
                    if (!reader.Read()) throw new ProtocolException("json_truncated");
                    obj[key] = ReadValue(ref reader, depth + 1);
                }
            }
            case JsonTokenType.StartArray:
            {
                var array = new JsonArray();
                while (true)
                {
                    if (!reader.Read()) throw new ProtocolException("json_truncated");
                    if (reader.TokenType == JsonTokenType.EndArray) return array;
                    array.Add(ReadValue(ref reader, depth + 1));
                }
            }
            case JsonTokenType.String:
                return JsonValue.Create(reader.GetString())!;
            case JsonTokenType.True:
                return JsonValue.Create(true)!;
            case JsonTokenType.False:
                return JsonValue.Create(false)!;
            case JsonTokenType.Null:
                // A JSON null becomes a JsonValue node rather than a C# null, so nested nulls are
                // kept in the tree.
                return JsonValue.Create<object?>(null)!;
            case JsonTokenType.Number:
                // Numbers must be safe-range integers; ReadInteger rejects everything else.
                return JsonValue.Create(ReadInteger(ref reader))!;
            default:
                throw new ProtocolException("json_malformed");
        }
    }

    /// <summary>Reads a JSON number's source text and rejects a value that isn't a plain base-10
    /// integer within MaxSafeInteger's range.</summary>
    private static long ReadInteger(ref Utf8JsonReader reader)
    {
        // A token split across buffer segments is copied to an array before decoding; a single
        // span is decoded in place.
        var text = Encoding.UTF8.GetString(reader.HasValueSequence
            ? reader.ValueSequence.ToArray()
            : reader.ValueSpan);
        // Any fraction or exponent is rejected, even one with an integer value: "1.0" and "1e3"
        // both fail.
        if (text.AsSpan().IndexOfAny('.', 'e', 'E') >= 0) throw new ProtocolException("json_float_on_the_wire");
        // Only a leading sign is allowed; values that overflow long fail here and get the same
        // code as values past the safe range.
        if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
            throw new ProtocolException("json_integer_out_of_range");
        if (value > MaxSafeInteger || value < -MaxSafeInteger)
            throw new ProtocolException("json_integer_out_of_range");
        // Reject leading zeros ("00", "0" + digits) — not a canonical integer.
        var digits = text.StartsWith('-') ? text[1..] : text;
        // After the sign is removed, "0" and "-0" pass but "007" or "-01" fail.
        if (digits.Length > 1 && digits[0] == '0') throw new ProtocolException("json_non_canonical_number");
        return value;
    }
}
