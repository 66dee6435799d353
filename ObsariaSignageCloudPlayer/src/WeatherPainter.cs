using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using Obsaria.Signage.Cloud.ClientCore;
using Obsaria.Signage.Cloud.ClientCore.Weather;

namespace Obsaria.Signage.Cloud.Player;

/// <summary>
/// Paints a weather zone on the software surface: a <see cref="WeatherSnapshot"/> →
/// <see cref="WeatherScenes.Build"/> (point geometry, font intent) → GDI+. Rendered bitmaps are memoised
/// per (snapshot, style, size) so repaints don't redraw; switching location or units misses the cache and
/// builds a fresh scene.
/// </summary>
public sealed class WeatherPainter : IDisposable
{
    /// <summary>
    /// Eviction is oldest-first: adding a fifth entry disposes and drops the entry at index 0. A
    /// cache hit does not move its entry, so this is insertion order, not recency.
    /// </summary>
    private const int MaxCached = 4;

    private readonly WeatherService _service;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed "font:bold", e.g. "Numeric:False". Numeric ignores the bold flag when choosing faces,
    /// but the two keys still get separate entries.
    /// </summary>
    private readonly Dictionary<string, FontFamily> _families = new(StringComparer.Ordinal);
    private readonly List<CacheEntry> _cache = new();

    /// <summary>Every family this machine has, resolved once; <c>null</c> until first needed.</summary>
    private HashSet<string>? _installed;

    // Display numerals prefer Bahnschrift; Segoe UI Semibold is what an install without it gets.
    private static readonly string[] NumericFaces = ["Bahnschrift", "Segoe UI Semibold", "Segoe UI", "Arial"];
    private static readonly string[] BodyFaces = ["Segoe UI Variable Text", "Segoe UI Variable Display", "Segoe UI", "Arial"];
    private static readonly string[] BoldBodyFaces = ["Segoe UI Semibold", "Segoe UI Variable Text", "Segoe UI", "Arial"];

    public WeatherPainter(WeatherService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    /// <summary>
    /// Draw the zone into <paramref name="box"/> (device pixels), using whatever view the service has for
    /// the item's location and units.
    /// </summary>
    public void Paint(Graphics g, Rectangle box, PlaylistWeather item)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(item);
        if (box.Width <= 0 || box.Height <= 0)
        {
            return;
        }

        var query = new WeatherQuery(item.LatE6, item.LonE6, item.Units);
        var view = _service.Request(query);
        // The bitmap belongs to the cache, which disposes it on eviction or Dispose, so it is
        // drawn here and not kept. It is already box-sized, so it is drawn unscaled.
        var bmp = Render(view, item.Style, box.Width, box.Height, item.Place);
        g.DrawImageUnscaled(bmp, box.Location);
    }

    private Bitmap Render(WeatherView view, WeatherStyle style, int w, int h, string place)
    {
        lock (_gate)
        {
            foreach (var e in _cache)
            {
                // Data is matched by reference. Stale and Place are compared separately because
                // the same snapshot renders differently when stale or under another place name.
                if (ReferenceEquals(e.Data, view.Data) && e.Stale == view.IsStale
                    && e.Style == style && e.W == w && e.H == h && e.Place == place)
                {
                    return e.Bitmap;
                }
            }

            var scene = WeatherScenes.Build(view, style, w, h, place);
            var bmp = new Bitmap(w, h);
            using (var bg = Graphics.FromImage(bmp))
            {
                Draw(bg, scene);
            }

            _cache.Add(new CacheEntry(view.Data, view.IsStale, style, w, h, bmp, place));
            // This runs after the Add, so the entry just rendered is never the one evicted.
            while (_cache.Count > MaxCached)
            {
                _cache[0].Bitmap.Dispose();
                _cache.RemoveAt(0);
            }
            return bmp;
        }
    }

    /// <summary>Release cached bitmaps and fonts. Call once the surface is torn down.</summary>
    public void Dispose()
    {
        // Takes the same lock as Render, so no bitmap is disposed while a render holds the cache.
        lock (_gate)
        {
            foreach (var e in _cache)
            {
                e.Bitmap.Dispose();
            }
            _cache.Clear();
            foreach (var f in _families.Values)
            {
                f.Dispose();
            }
            _families.Clear();
        }
    }

    /// <summary>Execute the scene's painter's-order op list on <paramref name="g"/>.</summary>
    private void Draw(Graphics g, WeatherScene scene)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        foreach (var op in scene.Ops)
        {
            switch (op)
            {
                case GradientRectOp gr:
                    // The brush rectangle takes the fill's width unchanged, and a zero-width
                    // rectangle makes the LinearGradientBrush constructor throw.
                    if (gr.W <= 0 || gr.H <= 0)
                    {
                        break;
                    }
                    // Brush bounds half a pixel beyond the fill on each edge, so the gradient's end colors
                    // reach the rectangle's edges.
                    var r = new RectangleF(gr.X, gr.Y, gr.W, gr.H);
                    using (var brush = new LinearGradientBrush(
                        new RectangleF(r.X, r.Y - 0.5f, r.Width, r.Height + 1f), Col(gr.Top), Col(gr.Bottom), LinearGradientMode.Vertical))
                    {
                        g.FillRectangle(brush, r);
                    }
                    break;

                case RoundRectOp rr:
                    if (rr.W <= 0 || rr.H <= 0)
                    {
                        break;
                    }
                    using (var path = RoundedPath(rr.X, rr.Y, rr.W, rr.H, rr.Radius))
                    using (var brush = new SolidBrush(Col(rr.Fill)))
                    {
                        g.FillPath(brush, path);
                    }
                    break;

                case CircleOp c:
                    if (c.R <= 0)
                    {
                        break;
                    }
                    using (var brush = new SolidBrush(Col(c.Fill)))
                    {
                        g.FillEllipse(brush, c.Cx - c.R, c.Cy - c.R, c.R * 2, c.R * 2);
                    }
                    break;

                case LineOp ln:
                    if (ln.Width <= 0)
                    {
                        break;
                    }
                    using (var pen = new Pen(Col(ln.Color), ln.Width) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        g.DrawLine(pen, ln.X1, ln.Y1, ln.X2, ln.Y2);
                    }
                    break;

                case PolygonOp pg:
                    // Fewer than three points enclose no area to fill.
                    if (pg.Points.Count < 3)
                    {
                        break;
                    }
                    using (var brush = new SolidBrush(Col(pg.Fill)))
                    {
                        g.FillPolygon(
                            brush,
                            pg.Points.Select(pt => new PointF(pt.X, pt.Y)).ToArray());
                    }
                    break;

                case TextOp t:
                    DrawText(g, t);
                    break;
            }
        }
    }

    /// <summary>
    /// The first installed face for the font intent and weight, resolved once per (font, bold) and cached.
    /// </summary>
    private FontFamily Resolve(SceneFont font, bool bold)
    {
        var faces = font == SceneFont.Numeric ? NumericFaces : bold ? BoldBodyFaces : BodyFaces;
        var key = $"{font}:{bold}";
        if (_families.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // Case-insensitive, so a listed face matches regardless of how the system cases its name.
        _installed ??= new HashSet<string>(
            FontFamily.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        // If no listed face is installed, Arial is still tried, and the catch below covers its
        // absence.
        var chosen = faces.FirstOrDefault(_installed.Contains) ?? "Arial";
        FontFamily family;
        try
        {
            family = new FontFamily(chosen);
        }
        catch (ArgumentException)
        {
            // The chosen face could not be created: the generic family always resolves.
            family = FontFamily.GenericSansSerif;
        }
        _families[key] = family;
        return family;
    }

    /// <summary>
    /// The bold weight goes through the family's Bold style when the resolved face is not itself a semibold
    /// cut; text wider than its maximum width is shrunk to fit.
    /// </summary>
    private void DrawText(Graphics g, TextOp t)
    {
        if (string.IsNullOrEmpty(t.Text) || t.Size <= 0)
        {
            return;
        }

        var family = Resolve(t.Font, t.Bold);
        // A face named Semibold is already heavy, so bold text in it is drawn Regular rather than
        // emboldened again.
        var style = t.Bold && !IsSemibold(family) && family.IsStyleAvailable(FontStyle.Bold)
            ? FontStyle.Bold : FontStyle.Regular;
        if (!family.IsStyleAvailable(style))
        {
            style = FontStyle.Regular;
        }

        // A family offering neither the chosen style nor Regular cannot build the font, so the
        // text is skipped.
        if (!family.IsStyleAvailable(style))
        {
            return;
        }

        // Typographic measurement: GenericDefault pads the measured width, which would shift right- and
        // center-anchored runs off their anchor.
        using var fmt = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces };
        var size = t.Size;
        float width;
        using (var cell = new Font(family, size, style, GraphicsUnit.Pixel))
        {
            width = g.MeasureString(t.Text, cell, PointF.Empty, fmt).Width;
        }
        if (t.MaxWidth > 0 && width > t.MaxWidth)
        {
            // The size scales by the width overflow with a 4 px floor. Example: size 40 measuring
            // 300 px against MaxWidth 240 gives 40 × 240 / 300 = 32. The result is measured again,
            // and that width drives the alignment below.
            size = Math.Max(4f, size * t.MaxWidth / width);
            using var fit = new Font(family, size, style, GraphicsUnit.Pixel);
            width = g.MeasureString(t.Text, fit, PointF.Empty, fmt).Width;
        }

        using var font = new Font(family, size, style, GraphicsUnit.Pixel);
        // This is the distance from the cell top to the baseline in pixels. Example: size 32 with
        // an ascent of 0.9 em gives 28.8.
        var ascent = size * family.GetCellAscent(style) / family.GetEmHeight(style);
        var left = t.Align switch
        {
            SceneAlign.Center => t.X - width / 2f,
            SceneAlign.Right => t.X - width,
            _ => t.X,
        };
        using var brush = new SolidBrush(Col(t.Color));
        // DrawString places the cell's top-left corner, so subtracting the ascent puts the glyphs
        // on t.Baseline.
        g.DrawString(t.Text, font, brush, left, t.Baseline - ascent, fmt);
    }

    private bool IsSemibold(FontFamily family)
        => family.Name.Contains("Semibold", StringComparison.OrdinalIgnoreCase);

    private static Color Col(Rgba c) => Color.FromArgb(c.A, c.R, c.G, c.B);

    private static GraphicsPath RoundedPath(float x, float y, float w, float h, float radius)
    {
        // The radius is clamped to [0, half the shorter side]. Example: w 100, h 40, radius 30
        // becomes 20, so the short ends are semicircles.
        var r = Math.Max(0f, Math.Min(radius, Math.Min(w, h) / 2f));
        var path = new GraphicsPath();
        // Below half a pixel the corner arcs would be invisible, so a plain rectangle is used.
        if (r < 0.5f)
        {
            path.AddRectangle(new RectangleF(x, y, w, h));
            return path;
        }
        var d = r * 2f;
        // Corners run clockwise from the top-left. AddArc joins each arc to the previous one with
        // a straight edge, which forms the sides.
        path.AddArc(x, y, d, d, 180f, 90f);
        path.AddArc(x + w - d, y, d, d, 270f, 90f);
        path.AddArc(x + w - d, y + h - d, d, d, 0f, 90f);
        path.AddArc(x, y + h - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>Identity is the data's identity: the same <see cref="WeatherSnapshot"/> retained, not an equal one.</summary>
    private sealed record CacheEntry(WeatherSnapshot Data, bool Stale, WeatherStyle Style, int W, int H, Bitmap Bitmap, string Place);
}
