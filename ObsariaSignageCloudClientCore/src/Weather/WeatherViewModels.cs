/*
 * Holds the weather data the renderer reads and the color arithmetic used to draw it.
 * WeatherSnapshot is one source's immutable reading, and WeatherView pairs the snapshot on screen
 * with whether the last refresh failed. WeatherPalette picks sky gradient endpoints by condition
 * and time of day. It also blends colors into opaque results and measures luminance and contrast
 * between them.
 */
namespace Obsaria.Signage.Cloud.ClientCore.Weather;

/// <summary>
/// Everything the renderer knows about the weather, from whichever
/// source answered. Immutable. <see cref="Units"/> travels with the
/// numbers.
/// </summary>
public sealed record WeatherSnapshot(
    WeatherUnits Units,
    CurrentWeather Current,
    DateTime LocalNow,         // the source's local day and minute
    int UtcOffsetSeconds,
    IReadOnlyList<DailyForecast> Daily,
    IReadOnlyList<HourlyForecast> Hourly,
    DateTimeOffset FetchedAt)  // when these numbers were taken
{
    /// <summary>Daily[0], or null when the source sent no days.</summary>
    public DailyForecast? Today => Daily.Count > 0 ? Daily[0] : null;
}

/// <summary>The snapshot on screen, and whether the last refresh failed.</summary>
public sealed record WeatherView(WeatherSnapshot? Data, bool LastRefreshFailed)
{
    /// <summary>
    /// Stale means old data is still shown after a failed refresh. A failure with no data at all is
    /// not stale but unavailable.
    /// </summary>
    public bool IsStale => Data is not null && LastRefreshFailed;

    /// <summary>
    /// Shared instance with no data and a failed refresh, so its IsStale is false.
    /// </summary>
    public static WeatherView Unavailable { get; } = new(null, true);
}

public sealed class WeatherSourceException(string reason, Exception? inner = null) : Exception(reason, inner);

/// <summary>
/// The palette, and the light arithmetic that keeps it legible.
/// </summary>
public static class WeatherPalette
{
    public static (Rgba Top, Rgba Bottom) Sky(WeatherCondition condition, bool isDay)
    {
        // Each condition has one day pair and one night pair. In every pair each channel of the
        // top color is lower than the matching bottom channel, so the sky darkens upward. Any
        // condition value not listed falls back to the night storm pair.
        var (topHex, bottomHex) = (condition, isDay) switch
        {
            (WeatherCondition.Clear, true) => (0x1A5CB0, 0x3F8AD4),
            (WeatherCondition.PartlyCloudy, true) => (0x2A5F9E, 0x5E8CB6),
            (WeatherCondition.Cloudy, true) => (0x4B5766, 0x6A7685),
            (WeatherCondition.Fog, true) => (0x57626E, 0x78838E),
            (WeatherCondition.Rain, true) => (0x2E3B49, 0x4D5F72),
            (WeatherCondition.Snow, true) => (0x4B6B8B, 0x6C8CAA),
            (WeatherCondition.Storm, true) => (0x1E2632, 0x3A4757),
            (WeatherCondition.Clear, false) => (0x060B1F, 0x1B2E63),
            (WeatherCondition.PartlyCloudy, false) => (0x0A1226, 0x26385E),
            (WeatherCondition.Cloudy, false) => (0x161C28, 0x2E3846),
            (WeatherCondition.Fog, false) => (0x1C232C, 0x3A444F),
            (WeatherCondition.Rain, false) => (0x10171F, 0x2B3949),
            (WeatherCondition.Snow, false) => (0x1C2838, 0x3C506A),
            (WeatherCondition.Storm, false) => (0x0C1018, 0x232C3A),
            _ => (0x0C1018, 0x232C3A),
        };
        // Hex is called without an alpha, so both endpoints are opaque.
        return (Rgba.Hex(topHex), Rgba.Hex(bottomHex));
    }

    /// <summary>
    /// Each channel moves linearly from a at t = 0 to b at t = 1, and the result is always opaque
    /// whatever the inputs' alpha. For example, R from 0 to 255 at t = 0.5 gives 127.5, which
    /// rounds to 128.
    /// </summary>
    public static Rgba Lerp(Rgba a, Rgba b, double t) =>
        new(
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t),
            255);

    /// <summary>Source-over onto an opaque background.</summary>
    public static Rgba Over(Rgba fg, Rgba bg)
    {
        // The foreground alpha becomes a 0 to 1 weight, and the background's alpha is ignored. For
        // example, StripShade (alpha 107, t ≈ 0.4196) over a channel of 200 gives 200 × 0.5804 ≈
        // 116.08, which rounds to 116.
        var t = fg.A / 255d;
        return new Rgba(
            (byte)Math.Round(fg.R * t + bg.R * (1d - t)),
            (byte)Math.Round(fg.G * t + bg.G * (1d - t)),
            (byte)Math.Round(fg.B * t + bg.B * (1d - t)),
            255);
    }

    /// <summary>Relative luminance of the sRGB channels.</summary>
    public static double Luminance(Rgba c)
    {
        static double Channel(byte v)
        {
            var s = v / 255d;
            // Converts an sRGB channel to linear light. Small values are scaled straight by
            // 1/12.92 and the rest follow the 2.4 power curve.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }

        // Green carries most of the weight. Black gives 0 and white gives 1.
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    /// <summary>Contrast ratio between two colors, 1 to 21.</summary>
    public static double Contrast(Rgba a, Rgba b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        // The ratio does not depend on argument order. Black against white gives 1.05 / 0.05 = 21,
        // and two equal colors give 1.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>
    /// These come from Hex with its default alpha, so all are opaque.
    /// </summary>
    public static readonly Rgba Ink = Rgba.Hex(0x0B1218);
    public static readonly Rgba InkLow = Rgba.Hex(0x15202B);
    public static readonly Rgba Panel = Rgba.Hex(0x1A2631);
    public static readonly Rgba Text = Rgba.Hex(0xF4F7FA);
    public static readonly Rgba Muted = Rgba.Hex(0xAAB8C6);
    public static readonly Rgba Warm = Rgba.Hex(0xFFB26B);
    public static readonly Rgba Cool = Rgba.Hex(0x7CC4FF);
    public static readonly Rgba White = Rgba.Hex(0xFFFFFF);

    public static readonly Rgba SunFill = Rgba.Hex(0xFFC233);
    public static readonly Rgba MoonFill = Rgba.Hex(0xE3EAF7);
    public static readonly Rgba CloudFill = Rgba.Hex(0xE8EEF4);
    public static readonly Rgba CloudShade = Rgba.Hex(0xB4C0CD);
    public static readonly Rgba RainFill = Rgba.Hex(0x56B4FF);
    public static readonly Rgba SnowFill = Rgba.Hex(0xFFFFFF);
    public static readonly Rgba BoltFill = Rgba.Hex(0xFFD23F);
    public static readonly Rgba FogFill = Rgba.Hex(0xC3CDD8);

    // 0.42 alpha, 107 rounded.
    public static readonly Rgba StripShade = new(0, 0, 0, 107);
}
