using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// RFC 8785 JSON Canonicalization Scheme: the one byte form every signature in the protocol is
/// computed over. Members are sorted by their UTF-16 code units, strings are escaped as
/// ECMAScript's JSON.stringify escapes them, and numbers take ECMAScript's shortest form.
/// </summary>
public static class Jcs
{
    /// <summary>The canonical UTF-8 bytes of <paramref name="node"/>.</summary>
    public static byte[] CanonicalBytes(JsonNode? node)
    {
        var sb = new StringBuilder();
        Write(sb, node);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>The lower-case hex SHA-256 of the canonical bytes.</summary>
    public static string Sha256Hex(JsonNode? node) =>
        Convert.ToHexStringLower(SHA256.HashData(CanonicalBytes(node)));

    private static void Write(StringBuilder sb, JsonNode? node)
    {
        switch (node)
        {
            case null:
                sb.Append("null");
                break;
            case JsonObject obj:
                sb.Append('{');
                bool first = true;
                // Ordinal comparison of .NET strings is comparison of UTF-16 code units, which is
                // the order RFC 8785 section 3.2.3 prescribes.
                foreach (var member in obj.OrderBy(m => m.Key, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, member.Key);
                    sb.Append(':');
                    Write(sb, member.Value);
                }
                sb.Append('}');
                break;
            case JsonArray array:
                sb.Append('[');
                for (int i = 0; i < array.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Write(sb, array[i]);
                }
                sb.Append(']');
                break;
            default:
                WriteValue(sb, (JsonValue)node);
                break;
        }
    }

    private static void WriteValue(StringBuilder sb, JsonValue value)
    {
        switch (value.GetValueKind())
        {
            case JsonValueKind.String:
                WriteString(sb, value.GetValue<string>());
                break;
            case JsonValueKind.True:
                sb.Append("true");
                break;
            case JsonValueKind.False:
                sb.Append("false");
                break;
            case JsonValueKind.Null:
                sb.Append("null");
                break;
            case JsonValueKind.Number:
                // Integers print as their digits; anything else goes through the double form.
                if (value.TryGetValue<long>(out long l)) sb.Append(l.ToString(CultureInfo.InvariantCulture));
                else if (value.TryGetValue<int>(out int i)) sb.Append(i.ToString(CultureInfo.InvariantCulture));
                else sb.Append(FormatNumber(value.TryGetValue<double>(out double d) ? d
                    : value.GetValue<JsonElement>().GetDouble()));
                break;
            default:
                throw new ProtocolException("jcs_unsupported_value");
        }
    }

    private static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>ECMAScript Number.prototype.toString for a finite double (RFC 8785 section 3.2.2.3).</summary>
    public static string FormatNumber(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new ProtocolException("jcs_non_finite_number");
        if (value == 0) return "0";
        // The shortest digit string that reads back as the same double; .NET Framework's "R" is
        // not always the shortest, so the precision is searched.
        string e = "";
        for (int p = 1; p <= 17; p++)
        {
            e = value.ToString("E" + (p - 1), CultureInfo.InvariantCulture);
            if (double.Parse(e, CultureInfo.InvariantCulture) == value) break;
        }
        bool negative = e[0] == '-';
        if (negative) e = e.Substring(1);
        int ePos = e.IndexOf('E');
        string digits = e.Substring(0, ePos).Replace(".", "").TrimEnd('0');
        if (digits.Length == 0) digits = "0";
        int exp = int.Parse(e.Substring(ePos + 1), CultureInfo.InvariantCulture);
        int k = digits.Length, n = exp + 1;
        string text;
        if (k <= n && n <= 21) text = digits + new string('0', n - k);
        else if (0 < n && n <= 21) text = digits.Substring(0, n) + "." + digits.Substring(n);
        else if (-6 < n && n <= 0) text = "0." + new string('0', -n) + digits;
        else
        {
            string sign = n - 1 < 0 ? "-" : "+";
            text = (k == 1 ? digits : digits.Substring(0, 1) + "." + digits.Substring(1))
                   + "e" + sign + Math.Abs(n - 1).ToString(CultureInfo.InvariantCulture);
        }
        return negative ? "-" + text : text;
    }
}
