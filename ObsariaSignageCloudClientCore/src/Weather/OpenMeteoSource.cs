using System.Globalization;
using System.Net;

namespace Obsaria.Signage.Cloud.ClientCore.Weather;

/// <summary>
/// Weather source. GETs only api.open-meteo.com/v1/forecast over HTTPS with a 10 s cap, no
/// redirects (an Open-Meteo redirect means the request shape changed and must be visible, not
/// followed), and a 256 KB response cap. Failures are <see cref="WeatherSourceException"/>s with
/// a reason code.
/// </summary>
public sealed class OpenMeteoSource : IWeatherSource, IDisposable
{
    public const string Host = "api.open-meteo.com";
    public const string ForecastPath = "/v1/forecast";
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    public const int MaxBodyBytes = 256 * 1024;
    /// <summary>
    /// One client per source instance, disposed with it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _clock;

    public OpenMeteoSource(HttpMessageHandler? handler = null, Func<DateTimeOffset>? clock = null)
    {
        _http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false, // surfaced as redirect_refused, never followed
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            ConnectTimeout = Timeout,
        })
        {
            // The 10 s cap is applied per request in FetchAsync and covers connect, send, headers
            // and the bounded body read as one budget, so the client itself has no timeout.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>The exact open-meteo URL this source issues.</summary>
    public static Uri BuildUri(WeatherQuery q)
    {
        // Coordinates never echo the input or include object details in any error.
        if (q.LatE6 is < -90_000_000 or > 90_000_000 || q.LonE6 is < -180_000_000 or > 180_000_000)
        {
            throw new WeatherSourceException("coordinates_out_of_range");
        }

        // Microdegrees to six decimal places, e.g. 51507400 becomes "51.507400".
        var lat = (q.LatE6 / 1e6).ToString("F6", CultureInfo.InvariantCulture);
        var lon = (q.LonE6 / 1e6).ToString("F6", CultureInfo.InvariantCulture);
        var imperial = q.Units == WeatherUnits.Imperial;

        // Fixed field lists only — no user text, no free URLs.
        var query =
            $"latitude={lat}&longitude={lon}"
            + "&current=temperature_2m,apparent_temperature,weather_code,is_day"
            + "&hourly=temperature_2m,weather_code,precipitation_probability,is_day"
            + "&daily=weather_code,temperature_2m_max,temperature_2m_min,precipitation_probability_max"
            + "&temperature_unit=" + (imperial ? "fahrenheit" : "celsius")
            + "&wind_speed_unit=" + (imperial ? "mph" : "kmh")
            + "&timezone=auto"
            + "&forecast_days=" + OpenMeteoParser.DailyDays.ToString(CultureInfo.InvariantCulture);

        return new UriBuilder(Uri.UriSchemeHttps, Host) { Path = ForecastPath, Query = query }.Uri;
    }

    public async Task<WeatherSnapshot> FetchAsync(WeatherQuery query, CancellationToken ct)
    {
        var uri = BuildUri(query);

        // One deadline for the whole exchange; the caller's cancellation and the 10 s cap both cancel it.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The whole exchange shares 10 s, including the body read, not just connect.
        budget.CancelAfter(Timeout);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.ParseAdd("application/json");
            // Headers first, so the declared length and the read cap apply before the body is
            // buffered.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, budget.Token)
                .ConfigureAwait(false);

            // Checked before the 200 test so a redirect reports its own reason.
            if ((int)response.StatusCode is >= 300 and < 400)
            {
                throw new WeatherSourceException("redirect_refused");
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new WeatherSourceException("http_" + (int)response.StatusCode);
            }

            // A missing Content-Length is allowed; the capped read below still applies.
            if (response.Content.Headers.ContentLength is { } length && length > MaxBodyBytes)
            {
                throw new WeatherSourceException("body_too_large");
            }

            var body = await ReadCappedAsync(response.Content, budget.Token).ConfigureAwait(false);
            return OpenMeteoParser.Parse(body, query.Units, _clock());
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new WeatherSourceException("timeout");
        }
        catch (HttpRequestException e)
        {
            throw new WeatherSourceException("network", e);
        }
    }

    private static async Task<byte[]> ReadCappedAsync(HttpContent content, CancellationToken ct)
    {
        using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            // Checked before writing, so the buffer never exceeds 256 KB; a body of exactly that
            // size is accepted.
            if (ms.Length + read > MaxBodyBytes)
            {
                throw new WeatherSourceException("body_too_large");
            }

            ms.Write(buffer, 0, read);
        }

        return ms.ToArray();
    }
}
