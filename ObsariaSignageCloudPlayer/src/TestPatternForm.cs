using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Obsaria.Signage.Cloud.ClientCore;
using Obsaria.Signage.Cloud.ClientCore.Rendering;

namespace Obsaria.Signage.Cloud.Player;

/// <summary>
/// A verification pattern, and nothing else. Someone needs to point a
/// camera at it and read the code back, so it has to be the code, bold, on a
/// flat dark field, with no animation and no motion. No content plays behind it.
///
/// Borderless and topmost for the same reason the output window is: a camera
/// looking at a finished display does not want window chrome and a taskbar in the
/// picture, and an ordinary window would leave the content visibly behind it.
///
/// The layout comes from the placement: the code and its label in the middle,
/// registration marks, seam tokens in the accent colour, and a continuity rail.
/// </summary>
public sealed class TestPatternForm : Form
{
    private static readonly Color Field = Color.FromArgb(8, 9, 11);
    private static readonly Color Ink = Color.FromArgb(245, 247, 244);
    // A green a camera cannot mistake for the dark field around it.
    private static readonly Color Accent = Color.FromArgb(22, 163, 74);

    private readonly TestPatternPlacement _placement;
    private readonly Font _codeFont;
    private readonly Font _labelFont;
    private readonly Font _seamFont;

    /// <summary>The output this pattern is drawn on, for asserting placement in the native
    /// per-display verification.</summary>
    public string OutputKey => _placement.OutputKey;

    public TestPatternForm(TestPatternPlacement placement, OutputInfo output)
    {
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(output);
        _placement = placement;
        // Sized to the output. Letter height in pixels.
        _codeFont = new Font("Consolas", placement.CodeGlyphHeightPx, FontStyle.Bold, GraphicsUnit.Pixel);
        // The label font takes the label box height as its pixel size, never below 12, so a box 8
        // px tall still gets a 12 px font.
        _labelFont = new Font("Segoe UI", Math.Max(12, placement.LabelBox.HPx), GraphicsUnit.Pixel);
        // Seam tokens are two thirds of the code height, never below 16: a 90 px code gives 60 px,
        // an 18 px code gives 16 rather than 12.
        _seamFont = new Font("Consolas", Math.Max(16, placement.CodeGlyphHeightPx * 2 / 3), FontStyle.Bold, GraphicsUnit.Pixel);

        Text = "Obsaria Digital Signage Verification";
        FormBorderStyle = FormBorderStyle.None;
        // Manual start position is what makes Windows honour the Bounds below instead of choosing
        // its own location.
        StartPosition = FormStartPosition.Manual;
        // The output's origin is its position on the virtual desktop, so the form lands on that
        // display and covers it exactly.
        Bounds = new Rectangle(output.Vx, output.Vy, output.WidthPx, output.HeightPx);
        BackColor = Field;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        // With all painting done in WM_PAINT and no background erase, the only thing drawn is
        // OnPaint's output, which starts by clearing to the field.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void Dispose(bool disposing)
    {
        // The fonts belong to this form and are released only on an explicit dispose, not from the
        // finalizer.
        if (disposing)
        {
            _codeFont.Dispose();
            _labelFont.Dispose();
            _seamFont.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The window's own background stays untouched, the field is drawn with the
        // content so a stale frame never flashes through.
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // The background pass is skipped, so this clear is the only thing that lays down the
        // field.
        g.Clear(Field);

        using var ink = new SolidBrush(Ink);
        using var accent = new SolidBrush(Accent);
        using var pen = new Pen(Accent, 4);

        // The continuity rail goes down first, so everything else is drawn over it.
        g.FillRectangle(accent, Rect(_placement.ContinuityRail));

        // Each mark gets a frame as well as the diagonals, so it is easy to locate
        // in a dim photo. All in the accent colour.
        foreach (var mark in _placement.RegistrationMarks)
        {
            var r = Rect(mark.Box);
            // A 4 px pen is centred on the edge, so the frame reaches 2 px outside the mark box on
            // each side.
            g.DrawRectangle(pen, r);
            g.DrawLine(pen, r.Left, r.Top, r.Right, r.Bottom);
            g.DrawLine(pen, r.Right, r.Top, r.Left, r.Bottom);
        }

        using var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(_placement.Code, _codeFont, ink, Rect(_placement.CodeBox), centred);
        g.DrawString(_placement.Label, _labelFont, ink, Rect(_placement.LabelBox), centred);
        foreach (var seam in _placement.SeamTokens)
        {
            g.DrawString(seam.Text, _seamFont, accent, Rect(seam.Box), centred);
        }
    }

    private static Rectangle Rect(PixelRect r) => new(r.XPx, r.YPx, r.WPx, r.HPx);
}
