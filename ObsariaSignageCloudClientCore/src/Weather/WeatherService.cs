using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obsaria.Signage.Cloud.Protocol;

namespace Obsaria.Signage.Cloud.ClientCore.Weather;

/// <summary>
/// Holds the forecast of each query the weather zones ask for. <see cref="Request"/> answers at
/// once from memory (the painter calls it on the UI thread) and starts at most one background
/// refresh per query when the data is missing or old. The last good forecast of each query is
/// kept as a JSON file under the folder, so a start without network shows it, stale, until a
/// refresh succeeds. The service owns the source and disposes it with itself.
/// </summary>
public sealed class WeatherService : IDisposable
{
    /// <summary>Open-Meteo updates its models hourly; half an hour keeps a zone close to them.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);

    /// <summary>A failed refresh is tried again after this, not on every paint.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(5);

    private readonly IWeatherSource _source;
    private readonly TimeProvider _clock;
    private readonly string _dir;
    private readonly Action<string> _log;
    private readonly IUpdateFileSystem _fs = new PhysicalUpdateFileSystem();
    private readonly object _gate = new();
    private readonly Dictionary<WeatherQuery, Entry> _entries = new();
    // Cancelled on Dispose but not disposed itself: a refresh still unwinding may read its token.
    private readonly CancellationTokenSource _stop = new();
    private bool _disposed;

    public WeatherService(IWeatherSource source, TimeProvider? clock, string dir, Action<string> log)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _clock = clock ?? TimeProvider.System;
        _dir = dir ?? throw new ArgumentNullException(nameof(dir));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Raised on a background thread when what <see cref="Request"/> returns has changed: new
    /// data arrived, or a refresh failed and the data on screen became stale.
    /// </summary>
    public event Action? Updated;

    /// <summary>The view of the query's forecast now, or <see cref="WeatherView.Unavailable"/>.</summary>
    public WeatherView Request(WeatherQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        lock (_gate)
        {
            if (!_entries.TryGetValue(query, out var entry))
            {
                entry = new Entry { Data = Load(query) };
                // Kept data is from an earlier run: stale until this run refreshes it.
                entry.Failed = entry.Data is not null;
                _entries[query] = entry;
            }

            var now = _clock.GetUtcNow();
            if (!_disposed && !entry.Running
                && (entry.FailedAt is not { } failedAt || now - failedAt >= RetryAfterFailure)
                && (entry.Data is null || entry.Failed || entry.RefreshedAt is not { } at || now - at >= RefreshInterval))
            {
                entry.Running = true;
                _ = Task.Run(() => RefreshAsync(query, entry));
            }

            return entry.Data is null ? WeatherView.Unavailable : new WeatherView(entry.Data, entry.Failed);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        _stop.Cancel();
        (_source as IDisposable)?.Dispose();
    }

    private async Task RefreshAsync(WeatherQuery query, Entry entry)
    {
        WeatherSnapshot? fresh = null;
        string? failure = null;
        try
        {
            fresh = await _source.FetchAsync(query, _stop.Token).ConfigureAwait(false);
        }
        catch (WeatherSourceException e)
        {
            failure = e.Message;
        }
        catch (Exception e) when (!_stop.IsCancellationRequested)
        {
            // The last stop of a background task: anything the source throws is a failed refresh.
            failure = e.GetType().Name + ": " + e.Message;
        }
        catch (Exception)
        {
            // Disposed while fetching: nothing more to do.
        }

        bool changed;
        lock (_gate)
        {
            entry.Running = false;
            if (_disposed)
            {
                return;
            }

            if (fresh is not null)
            {
                entry.Data = fresh;
                entry.Failed = false;
                entry.FailedAt = null;
                entry.RefreshedAt = _clock.GetUtcNow();
                changed = true;
            }
            else
            {
                changed = entry.Data is not null && !entry.Failed;
                entry.Failed = true;
                entry.FailedAt = _clock.GetUtcNow();
            }
        }

        if (fresh is not null)
        {
            Save(query, fresh);
        }
        else
        {
            // The reason only: coordinates stay out of the log, as they stay out of the source's errors.
            _log("weather: refresh failed (" + failure + "), retry in " + RetryAfterFailure.TotalMinutes + " min");
        }

        if (changed)
        {
            Updated?.Invoke();
        }
    }

    private string PathOf(WeatherQuery q) => Path.Combine(_dir, string.Format(CultureInfo.InvariantCulture,
        "forecast_{0}_{1}_{2}.json", q.LatE6, q.LonE6, q.Units.ToString().ToLowerInvariant()));

    private void Save(WeatherQuery query, WeatherSnapshot s)
    {
        try
        {
            _fs.WriteAllTextAtomic(PathOf(query), SnapshotJson.Write(s));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log("weather: could not keep the forecast: " + e.Message);
        }
    }

    private WeatherSnapshot? Load(WeatherQuery query)
    {
        try
        {
            var text = _fs.ReadAllText(PathOf(query));
            return text is null ? null : SnapshotJson.Read(text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or FormatException or ProtocolException or ArgumentException)
        {
            _log("weather: kept forecast unreadable, ignored: " + e.Message);
            return null;
        }
    }

    /// <summary>What the service holds for one query; guarded by the service's lock.</summary>
    private sealed class Entry
    {
        public WeatherSnapshot? Data;
        /// <summary>The last refresh failed, or the data was loaded from an earlier run.</summary>
        public bool Failed;
        public bool Running;
        public DateTimeOffset? RefreshedAt;
        public DateTimeOffset? FailedAt;
    }

    /// <summary>The kept file: the snapshot's members as plain JSON, times in fixed invariant forms.</summary>
    private static class SnapshotJson
    {
        private const string LocalFormat = "yyyy-MM-ddTHH:mm";
        private const string DateFormat = "yyyy-MM-dd";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Write(WeatherSnapshot s)
        {
            var daily = new JsonArray();
            foreach (var d in s.Daily)
            {
                daily.Add(new JsonObject
                {
                    ["date"] = new DateTime(d.Date.Year, d.Date.Month, d.Date.Day).ToString(DateFormat, Inv),
                    ["weather_code"] = d.WeatherCode,
                    ["high"] = d.High,
                    ["low"] = d.Low,
                    ["precipitation_chance"] = d.PrecipitationChance,
                });
            }

            var hourly = new JsonArray();
            foreach (var h in s.Hourly)
            {
                hourly.Add(new JsonObject
                {
                    ["time"] = h.Time.ToString(LocalFormat, Inv),
                    ["temperature"] = h.Temperature,
                    ["weather_code"] = h.WeatherCode,
                    ["is_day"] = h.IsDay,
                    ["precipitation_chance"] = h.PrecipitationChance,
                });
            }

            return new JsonObject
            {
                ["units"] = s.Units.ToString(),
                ["current"] = new JsonObject
                {
                    ["temperature"] = s.Current.Temperature,
                    ["apparent_temperature"] = s.Current.ApparentTemperature,
                    ["weather_code"] = s.Current.WeatherCode,
                    ["is_day"] = s.Current.IsDay,
                },
                ["local_now"] = s.LocalNow.ToString(LocalFormat, Inv),
                ["utc_offset_seconds"] = s.UtcOffsetSeconds,
                ["daily"] = daily,
                ["hourly"] = hourly,
                ["fetched_at"] = Timestamps.Format(s.FetchedAt),
            }.ToJsonString();
        }

        public static WeatherSnapshot Read(string text)
        {
            var o = JsonNode.Parse(text)?.AsObject() ?? throw new FormatException("not an object");
            var units = (WeatherUnits)Enum.Parse(typeof(WeatherUnits), Get<string>(o, "units"));
            var c = Obj(o, "current");
            var daily = Arr(o, "daily").Select(n => n!.AsObject()).Select(d =>
            {
                var date = Local(Get<string>(d, "date"), DateFormat);
                return new DailyForecast(new DateOnly(date.Year, date.Month, date.Day), Get<int>(d, "weather_code"),
                    Get<double>(d, "high"), Get<double>(d, "low"), d["precipitation_chance"]?.GetValue<int>());
            }).ToList();
            var hourly = Arr(o, "hourly").Select(n => n!.AsObject()).Select(h => new HourlyForecast(
                Local(Get<string>(h, "time"), LocalFormat), Get<double>(h, "temperature"), Get<int>(h, "weather_code"),
                Get<bool>(h, "is_day"), h["precipitation_chance"]?.GetValue<int>())).ToList();
            return new WeatherSnapshot(units,
                new CurrentWeather(Get<double>(c, "temperature"), Get<double>(c, "apparent_temperature"),
                    Get<int>(c, "weather_code"), Get<bool>(c, "is_day")),
                Local(Get<string>(o, "local_now"), LocalFormat), Get<int>(o, "utc_offset_seconds"),
                daily, hourly, Timestamps.Parse(Get<string>(o, "fetched_at")));
        }

        private static T Get<T>(JsonObject o, string name) =>
            (o[name] ?? throw new FormatException("missing " + name)).GetValue<T>();

        private static JsonObject Obj(JsonObject o, string name) =>
            (o[name] ?? throw new FormatException("missing " + name)).AsObject();

        private static JsonArray Arr(JsonObject o, string name) =>
            (o[name] ?? throw new FormatException("missing " + name)).AsArray();

        private static DateTime Local(string s, string format) =>
            DateTime.ParseExact(s, format, Inv, DateTimeStyles.None);
    }
}
