/*
 * Turns an Open-Meteo forecast response into a WeatherSnapshot, or throws WeatherSourceException
 * with a short reason code. Parse copies the UTF-8 bytes into a depth-limited JsonDocument and
 * requires an object root. It then reads the UTC offset, the current block, the daily arrays and
 * the hourly arrays through the Required* and Element* helpers, which check each value's JSON kind
 * and range. The first failed check aborts the whole parse. ReadDaily keeps the leading days, and
 * ReadHourly keeps the leading hours at or after the current local time.
 */
using System.Text.Json;

namespace Obsaria.Signage.Cloud.ClientCore.Weather;

/// <summary>
/// Strict parser for api.open-meteo.com/v1/forecast responses. Every value is field-gated and
/// range-checked; numbers must be finite. A missing required field rejects the whole payload.
/// </summary>
public static class OpenMeteoParser
{
    /// <summary>
    /// ReadDaily stops after this many days; OpenMeteoSource also requests this many forecast_days.
    /// </summary>
    public const int DailyDays = 5;
    public const int HourlyCount = 6;

    // Open-meteo local timestamps are "yyyy-MM-ddTHH:mm".
    private const string TimeFormat = "yyyy-MM-ddTHH:mm";
    private const string DateFormat = "yyyy-MM-dd";
    /// <summary>
    /// The same bounds apply whichever temperature unit was requested.
    /// </summary>
    private const double MinTemp = -200, MaxTemp = 200;

    /// <summary>Throws <see cref="WeatherSourceException"/> with a bounded reason code.</summary>
    public static WeatherSnapshot Parse(ReadOnlySpan<byte> utf8, WeatherUnits units, DateTimeOffset fetchedAt)
    {
        JsonDocument doc;
        try
        {
            // MaxDepth errors surface as JsonException, so deeply nested input also ends as
            // malformed_json.
            doc = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
        }
        catch (JsonException e)
        {
            throw new WeatherSourceException("malformed_json", e);
        }

        // Every JsonElement is read inside this block; the snapshot holds only copied numbers,
        // strings and times, so disposing the document afterwards is fine.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new WeatherSourceException("not_an_object");
            }

            // The range is checked on the double before the cast truncates it, e.g. 3600.9 becomes
            // 3600.
            var utcOffsetSeconds = (int)RequiredNumber(root, "utc_offset_seconds", -86_400, 86_400);

            var current = RequiredObject(root, "current");
            // This is a local wall-clock time with no offset attached, and it is the cutoff used
            // by ReadHourly.
            var currentTime = ParseTime(RequiredString(current, "time"));
            var now = new CurrentWeather(
                RequiredNumber(current, "temperature_2m", MinTemp, MaxTemp),
                RequiredNumber(current, "apparent_temperature", MinTemp, MaxTemp),
                RequiredCode(current, "weather_code"),
                RequiredNumber(current, "is_day", 0, 1) >= 0.5);

            var daily = ReadDaily(RequiredObject(root, "daily"));
            // An empty daily array passes the length checks, so it is rejected here instead.
            if (daily.Count == 0)
            {
                throw new WeatherSourceException("no_daily");
            }

            var hourly = ReadHourly(RequiredObject(root, "hourly"), currentTime);

            return new WeatherSnapshot(units, now, currentTime, utcOffsetSeconds, daily, hourly, fetchedAt);
        }
    }

    private static List<DailyForecast> ReadDaily(JsonElement daily)
    {
        var times = RequiredArray(daily, "time");
        var codes = RequiredArray(daily, "weather_code");
        var highs = RequiredArray(daily, "temperature_2m_max");
        var lows = RequiredArray(daily, "temperature_2m_min");
        var rain = RequiredArray(daily, "precipitation_probability_max");
        var n = times.GetArrayLength();
        // All five arrays must be the same length, at most 32; for example, 5 times and 4 rain
        // values give daily_length_mismatch.
        if (n > 32 || codes.GetArrayLength() != n || highs.GetArrayLength() != n
            || lows.GetArrayLength() != n || rain.GetArrayLength() != n)
        {
            throw new WeatherSourceException("daily_length_mismatch");
        }

        var days = new List<DailyForecast>();
        // Only the first DailyDays entries are validated; with n = 7, entries 5 and 6 are never
        // read.
        for (var i = 0; i < n && days.Count < DailyDays; i++)
        {
            if (!DateOnly.TryParseExact(ElementString(times[i]), DateFormat,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var date))
            {
                throw new WeatherSourceException("bad_daily_date");
            }

            days.Add(new DailyForecast(
                date,
                ElementCode(codes[i]),
                ElementNumber(highs[i], MinTemp, MaxTemp),
                ElementNumber(lows[i], MinTemp, MaxTemp),
                OptionalPercent(rain[i])));
        }

        return days;
    }

    private static List<HourlyForecast> ReadHourly(JsonElement hourly, DateTime localNow)
    {
        var times = RequiredArray(hourly, "time");
        var temp = RequiredArray(hourly, "temperature_2m");
        var codes = RequiredArray(hourly, "weather_code");
        var rain = RequiredArray(hourly, "precipitation_probability");
        var day = RequiredArray(hourly, "is_day");
        var n = times.GetArrayLength();
        // Same parallel-array rule as daily, with a cap of 400 entries.
        if (n > 400 || temp.GetArrayLength() != n || codes.GetArrayLength() != n
            || rain.GetArrayLength() != n || day.GetArrayLength() != n)
        {
            throw new WeatherSourceException("hourly_length_mismatch");
        }

        var next = new List<HourlyForecast>();
        for (var i = 0; i < n && next.Count < HourlyCount; i++)
        {
            var t = ParseTime(ElementString(times[i]));
            // Times are compared as local times, so when the current time is 14:15 the 14:00 entry
            // is dropped and 15:00 is kept. A skipped entry still has its time parsed, so a bad
            // timestamp throws, but its other values are not checked.
            if (t < localNow)
            {
                continue; // only the current and future hours
            }

            next.Add(new HourlyForecast(
                t,
                ElementNumber(temp[i], MinTemp, MaxTemp),
                ElementCode(codes[i]),
                ElementNumber(day[i], 0, 1) >= 0.5,
                OptionalPercent(rain[i])));
        }

        return next;
    }

    private static DateTime ParseTime(string s)
    {
        // The exact format has no seconds, so a timestamp with seconds fails as bad_time.
        if (!DateTime.TryParseExact(s, TimeFormat, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var t))
        {
            throw new WeatherSourceException("bad_time");
        }

        return t;
    }

    /// <summary>
    /// Reason codes from these helpers carry the field name but never the value.
    /// </summary>
    private static JsonElement RequiredObject(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object
            ? v
            : throw new WeatherSourceException("missing_object:" + name);

    private static JsonElement RequiredArray(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v
            : throw new WeatherSourceException("missing_array:" + name);

    private static string RequiredString(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()!
            : throw new WeatherSourceException("missing_string:" + name);

    /// <summary>
    /// Any JSON kind is passed on to ElementNumber, so a present but non-numeric field gives
    /// bad_number, not missing_number.
    /// </summary>
    private static double RequiredNumber(JsonElement parent, string name, double min, double max) =>
        parent.TryGetProperty(name, out var v) ? ElementNumber(v, min, max) : throw new WeatherSourceException("missing_number:" + name);

    private static int RequiredCode(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var v) ? ElementCode(v) : throw new WeatherSourceException("missing_code:" + name);

    private static string ElementString(JsonElement e) =>
        e.ValueKind == JsonValueKind.String ? e.GetString()! : throw new WeatherSourceException("expected_string");

    private static double ElementNumber(JsonElement e, double min, double max)
    {
        // The NaN and infinity checks guard the range comparisons, since NaN fails both d < min
        // and d > max.
        if (e.ValueKind != JsonValueKind.Number || !e.TryGetDouble(out var d)
            || double.IsNaN(d) || double.IsInfinity(d) || d < min || d > max)
        {
            throw new WeatherSourceException("bad_number");
        }

        return d;
    }

    private static int ElementCode(JsonElement e)
    {
        // The code must be a whole number from 0 to 99; 3.5 fails TryGetInt32 and is rejected.
        if (e.ValueKind != JsonValueKind.Number || !e.TryGetInt32(out var code) || code < 0 || code > 99)
        {
            throw new WeatherSourceException("bad_weather_code");
        }

        return code;
    }

    /// <summary>
    /// A JSON null yields no value; otherwise the percent must lie in 0–100 and is rounded away
    /// from zero, so 42.5 becomes 43.
    /// </summary>
    private static int? OptionalPercent(JsonElement e) =>
        e.ValueKind == JsonValueKind.Null ? null : (int)Math.Round(ElementNumber(e, 0, 100), MidpointRounding.AwayFromZero);
}
