using System.Globalization;

namespace Obsaria.Signage.Cloud.ClientCore.Weather;

/// <summary>
/// Lays a weather view out as scene ops in painter's order, inside a box of the zone's pixel
/// size: the sky, the condition's icon, the current temperature and feels-like, the place, and
/// the strip the style asks for. Every text op carries a maximum width so the painter shrinks it
/// to stay in the box.
/// </summary>
public static class WeatherScenes
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static WeatherScene Build(WeatherView view, WeatherStyle style, int width, int height, string place)
    {
        ArgumentNullException.ThrowIfNull(view);
        var ops = new List<SceneOp>();
        float w = width, h = height;
        var pad = Math.Min(w, h) * 0.06f;
        place ??= "";

        if (view.Data is not { } data)
        {
            // No data at all: a plain night-cloud sky and the message, nothing that could pass for a forecast.
            var (top, bottom) = WeatherPalette.Sky(WeatherCondition.Cloudy, false);
            ops.Add(new GradientRectOp(0, 0, w, h, top, bottom));
            var ink = Legible(top, bottom);
            if (place.Length > 0)
            {
                ops.Add(new TextOp(place, w / 2, h * 0.4f, h * 0.12f, SceneFont.Body, true, SceneAlign.Center, ink, w - 2 * pad));
            }

            ops.Add(new TextOp("Weather unavailable", w / 2, h * 0.6f, h * 0.1f, SceneFont.Body, false, SceneAlign.Center, ink, w - 2 * pad));
            return new WeatherScene(width, height, ops);
        }

        var now = data.Current;
        var sky = WeatherPalette.Sky(now.Condition, now.IsDay);
        ops.Add(new GradientRectOp(0, 0, w, h, sky.Top, sky.Bottom));

        var strip = style switch
        {
            WeatherStyle.Daily => data.Daily.Select(d => new Cell(DayName(d.Date, data.LocalNow), d.Condition, true, Deg(d.High), Deg(d.Low))).ToList(),
            WeatherStyle.Hourly => data.Hourly.Select(hour => new Cell(hour.Time.ToString("HH:mm", Inv), hour.Condition, hour.IsDay, Deg(hour.Temperature), null)).ToList(),
            _ => new List<Cell>(),
        };
        var topH = strip.Count > 0 ? h * 0.58f : h;

        // The text over the sky: whichever of light and dark ink reads better at both ends of the gradient.
        var text = Legible(sky.Top, Shade(sky, topH / h));
        var soft = Soft(text, sky.Top, Shade(sky, topH / h));

        var icon = Math.Max(0f, Math.Min(topH - 2 * pad, w * 0.35f));
        Icon(ops, now.Condition, now.IsDay, pad, (topH - icon) / 2, icon);

        var x = pad + icon + pad;
        var col = Math.Max(1f, w - x - pad);
        var unit = data.Units == WeatherUnits.Imperial ? "F" : "C";
        var y = pad + topH * 0.13f;
        if (place.Length > 0)
        {
            ops.Add(new TextOp(place, x, y, topH * 0.13f, SceneFont.Body, true, SceneAlign.Left, text, col));
        }

        y += topH * 0.38f;
        ops.Add(new TextOp(Deg(now.Temperature) + unit, x, y, topH * 0.36f, SceneFont.Numeric, true, SceneAlign.Left, text, col));
        y += topH * 0.16f;
        ops.Add(new TextOp("Feels like " + Deg(now.ApparentTemperature) + unit, x, y, topH * 0.12f, SceneFont.Body, false, SceneAlign.Left, soft, col));
        if (view.IsStale)
        {
            // Shown in the place's own clock, as the forecast's times are.
            var at = data.FetchedAt.ToOffset(TimeSpan.FromSeconds(data.UtcOffsetSeconds));
            y += topH * 0.13f;
            ops.Add(new TextOp("Not current — last updated " + at.ToString("HH:mm", Inv), x, y, topH * 0.09f, SceneFont.Body, false, SceneAlign.Left, text, col));
        }

        if (strip.Count > 0)
        {
            Strip(ops, strip, sky, pad, topH, w - 2 * pad, h - topH - pad, h);
        }

        return new WeatherScene(width, height, ops);
    }

    /// <summary>One column of a strip: a label, an icon and one or two temperatures.</summary>
    private sealed record Cell(string Label, WeatherCondition Condition, bool IsDay, string Temp, string? Low);

    private static void Strip(List<SceneOp> ops, List<Cell> cells, (Rgba Top, Rgba Bottom) sky, float x, float y, float w, float h, float sceneH)
    {
        if (w <= 0 || h <= 0)
        {
            return;
        }

        ops.Add(new RoundRectOp(x, y, w, h, h * 0.12f, WeatherPalette.StripShade));
        // The strip is translucent, so its text is judged against the shade over the sky behind it.
        var top = WeatherPalette.Over(WeatherPalette.StripShade, Shade(sky, y / sceneH));
        var bottom = WeatherPalette.Over(WeatherPalette.StripShade, Shade(sky, (y + h) / sceneH));
        var text = Legible(top, bottom);
        var soft = Soft(text, top, bottom);
        var cw = w / cells.Count;
        var size = h * 0.16f;
        var icon = Math.Min(cw * 0.55f, h * 0.4f);
        for (var i = 0; i < cells.Count; i++)
        {
            var c = cells[i];
            var cx = x + cw * (i + 0.5f);
            ops.Add(new TextOp(c.Label, cx, y + h * 0.24f, size, SceneFont.Body, true, SceneAlign.Center, text, cw * 0.9f));
            Icon(ops, c.Condition, c.IsDay, cx - icon / 2, y + h * 0.3f, icon);
            var baseline = y + h * 0.9f;
            if (c.Low is null)
            {
                ops.Add(new TextOp(c.Temp, cx, baseline, size * 1.1f, SceneFont.Numeric, true, SceneAlign.Center, text, cw * 0.9f));
            }
            else
            {
                var gap = cw * 0.04f;
                ops.Add(new TextOp(c.Temp, cx - gap, baseline, size * 1.1f, SceneFont.Numeric, true, SceneAlign.Right, text, cw * 0.4f));
                ops.Add(new TextOp(c.Low, cx + gap, baseline, size * 1.1f, SceneFont.Numeric, false, SceneAlign.Left, soft, cw * 0.4f));
            }
        }
    }

    /// <summary>The condition's icon inside the square at (x, y) of side s.</summary>
    private static void Icon(List<SceneOp> ops, WeatherCondition condition, bool isDay, float x, float y, float s)
    {
        if (s <= 0)
        {
            return;
        }

        switch (condition)
        {
            case WeatherCondition.Clear:
                Orb(ops, isDay, x + s / 2, y + s / 2, s);
                break;
            case WeatherCondition.PartlyCloudy:
                Orb(ops, isDay, x + s * 0.38f, y + s * 0.36f, s * 0.7f);
                Cloud(ops, x + s * 0.2f, y + s * 0.38f, s * 0.78f, WeatherPalette.CloudFill);
                break;
            case WeatherCondition.Cloudy:
                Cloud(ops, x + s * 0.02f, y + s * 0.12f, s * 0.7f, WeatherPalette.CloudShade);
                Cloud(ops, x + s * 0.16f, y + s * 0.3f, s * 0.82f, WeatherPalette.CloudFill);
                break;
            case WeatherCondition.Fog:
                for (var i = 0; i < 4; i++)
                {
                    var ly = y + s * (0.3f + i * 0.14f);
                    var inset = s * (i % 2 == 0 ? 0.1f : 0.2f);
                    ops.Add(new LineOp(x + inset, ly, x + s - inset, ly, s * 0.06f, WeatherPalette.FogFill));
                }

                break;
            case WeatherCondition.Rain:
                Cloud(ops, x + s * 0.08f, y + s * 0.08f, s * 0.84f, WeatherPalette.CloudFill);
                for (var i = 0; i < 3; i++)
                {
                    var lx = x + s * (0.3f + i * 0.2f);
                    ops.Add(new LineOp(lx, y + s * 0.68f, lx - s * 0.07f, y + s * 0.9f, s * 0.05f, WeatherPalette.RainFill));
                }

                break;
            case WeatherCondition.Snow:
                Cloud(ops, x + s * 0.08f, y + s * 0.08f, s * 0.84f, WeatherPalette.CloudFill);
                for (var i = 0; i < 3; i++)
                {
                    ops.Add(new CircleOp(x + s * (0.3f + i * 0.2f), y + s * (i % 2 == 0 ? 0.76f : 0.86f), s * 0.045f, WeatherPalette.SnowFill));
                }

                break;
            default:
                Cloud(ops, x + s * 0.08f, y + s * 0.04f, s * 0.84f, WeatherPalette.CloudShade);
                ops.Add(new PolygonOp(new[]
                {
                    new ScenePoint(x + s * 0.54f, y + s * 0.5f), new ScenePoint(x + s * 0.36f, y + s * 0.76f),
                    new ScenePoint(x + s * 0.5f, y + s * 0.76f), new ScenePoint(x + s * 0.42f, y + s * 0.96f),
                    new ScenePoint(x + s * 0.66f, y + s * 0.68f), new ScenePoint(x + s * 0.52f, y + s * 0.68f),
                    new ScenePoint(x + s * 0.62f, y + s * 0.5f),
                }, WeatherPalette.BoltFill));
                break;
        }
    }

    /// <summary>The sun with its rays by day, a crescent moon by night, centred on (cx, cy) in a square of side s.</summary>
    private static void Orb(List<SceneOp> ops, bool isDay, float cx, float cy, float s)
    {
        if (isDay)
        {
            ops.Add(new CircleOp(cx, cy, s * 0.22f, WeatherPalette.SunFill));
            for (var i = 0; i < 8; i++)
            {
                var a = i * Math.PI / 4;
                float dx = (float)Math.Cos(a), dy = (float)Math.Sin(a);
                ops.Add(new LineOp(cx + dx * s * 0.3f, cy + dy * s * 0.3f, cx + dx * s * 0.42f, cy + dy * s * 0.42f, s * 0.05f, WeatherPalette.SunFill));
            }

            return;
        }

        // The crescent is the moon's disc less an equal disc shifted right by d: the outer arc round
        // the left, then the inner disc's arc back between the two points where the discs cross.
        var r = s * 0.32f;
        var d = r * 0.6f;
        var phi = Math.Acos(d / 2 / r);
        var points = new List<ScenePoint>();
        for (var i = 0; i <= 16; i++)
        {
            var a = phi + (2 * Math.PI - 2 * phi) * i / 16;
            points.Add(new ScenePoint(cx + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a)));
        }

        for (var i = 0; i <= 12; i++)
        {
            var a = Math.PI + phi - 2 * phi * i / 12;
            points.Add(new ScenePoint(cx + d + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a)));
        }

        ops.Add(new PolygonOp(points, WeatherPalette.MoonFill));
    }

    /// <summary>A cloud whose bounds start at (x, y) and are w wide and 0.62 w high.</summary>
    private static void Cloud(List<SceneOp> ops, float x, float y, float w, Rgba fill)
    {
        ops.Add(new CircleOp(x + w * 0.32f, y + w * 0.34f, w * 0.2f, fill));
        ops.Add(new CircleOp(x + w * 0.6f, y + w * 0.28f, w * 0.26f, fill));
        ops.Add(new RoundRectOp(x, y + w * 0.3f, w, w * 0.32f, w * 0.16f, fill));
    }

    /// <summary>The sky's colour at fraction t of the scene's height.</summary>
    private static Rgba Shade((Rgba Top, Rgba Bottom) sky, float t) =>
        WeatherPalette.Lerp(sky.Top, sky.Bottom, Math.Max(0f, Math.Min(1f, t)));

    /// <summary>Light or dark ink, whichever has the better worst contrast over a background running from a to b.</summary>
    private static Rgba Legible(Rgba a, Rgba b) =>
        Worst(WeatherPalette.Text, a, b) >= Worst(WeatherPalette.Ink, a, b) ? WeatherPalette.Text : WeatherPalette.Ink;

    /// <summary>The muted tone for secondary text where it still reads (4.5:1), else the main ink.</summary>
    private static Rgba Soft(Rgba ink, Rgba a, Rgba b) =>
        ink == WeatherPalette.Text && Worst(WeatherPalette.Muted, a, b) >= 4.5 ? WeatherPalette.Muted : ink;

    private static double Worst(Rgba ink, Rgba a, Rgba b) =>
        Math.Min(WeatherPalette.Contrast(ink, a), WeatherPalette.Contrast(ink, b));

    private static string Deg(double t) =>
        ((int)Math.Round(t, MidpointRounding.AwayFromZero)).ToString(Inv) + "°";

    /// <summary>"Today" for the source's own day, else the short English day name, as the other texts are English.</summary>
    private static string DayName(DateOnly date, DateTime localNow) =>
        date.Year == localNow.Year && date.Month == localNow.Month && date.Day == localNow.Day
            ? "Today"
            : Inv.DateTimeFormat.GetAbbreviatedDayName(date.DayOfWeek);
}
