// A plain stand-in for the Microsoft WebView2 WinForms control (Microsoft.Web.WebView2.WinForms.WebView2
// of the Microsoft.Web.WebView2 package), for builds not on Windows. It renders no HTML: it paints the
// address it shows, the local answer the player gave for it (status and size), and the virtual host
// mappings, over its background colour. Only the members the player calls are here.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>Stand-in of the WinForms browser control.</summary>
public class WebView2 : Control
{
    private ShownPage? _page;

    public WebView2()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
    }

    /// <summary>Null until <see cref="EnsureCoreWebView2Async"/> ran.</summary>
    public CoreWebView2? CoreWebView2 { get; private set; }

    /// <summary>The colour shown where no page paints; the control's background.</summary>
    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public bool AllowExternalDrop { get; set; } = true;

    /// <summary>Creates the browser on the calling thread, whose synchronization context then runs
    /// its navigations, as the real control's events arrive on the UI thread.</summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(environment ?? new CoreWebView2Environment(null),
            SynchronizationContext.Current, page =>
            {
                _page = page;
                Invalidate();
            });
        return Task.CompletedTask;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (_page is null || _page.Uri == "about:blank")
        {
            return;
        }

        // Ink that reads on the background, whichever it is.
        var ink = BackColor.GetBrightness() < 0.5f ? Color.FromArgb(230, 230, 230) : Color.FromArgb(30, 30, 30);
        var lines = new List<string> { "WebView2 stand-in (no HTML rendered)", _page.Uri };
        if (_page.Answer is { } answer)
        {
            string size = answer.Content is { CanSeek: true } content ? content.Length + " bytes" : "no body";
            lines.Add("answered locally: " + answer.StatusCode + " " + answer.ReasonPhrase + ", " + size);
        }
        lines.AddRange(_page.HostMappings.Select(m => "host mapping: " + m));

        using var font = new Font(FontFamily.GenericSansSerif, Math.Max(9f, Math.Min(18f, Height / 20f)), GraphicsUnit.Pixel);
        using var brush = new SolidBrush(ink);
        g.DrawString(string.Join(Environment.NewLine, lines), font, brush,
            new RectangleF(8, 8, Math.Max(0, Width - 16), Math.Max(0, Height - 16)));
    }
}
