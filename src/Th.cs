//------------------------------------------------------------------------------
// The wizard's theme: colours, DPI scaling, fonts, shapes and the shared
// backdrop that every control paints its part of.
//------------------------------------------------------------------------------
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal static class Th
{
    public static readonly Color Bg = Color.FromArgb(236, 243, 249);
    public static readonly Color Surface = Color.FromArgb(251, 253, 255);
    public static readonly Color Text = Color.FromArgb(22, 33, 48);
    public static readonly Color Dim = Color.FromArgb(68, 83, 102);
    public static readonly Color Faint = Color.FromArgb(118, 133, 150);
    public static readonly Color Border = Color.FromArgb(186, 201, 216);
    public static readonly Color Slate = Color.FromArgb(86, 111, 140);
    public static readonly Color White = Color.White;
    public static readonly Color Accent = Color.FromArgb(0, 117, 210);
    public static readonly Color AccentHover = Color.FromArgb(24, 136, 226);
    public static readonly Color AccentDown = Color.FromArgb(0, 92, 170);
    public static readonly Color Link = Color.FromArgb(0, 98, 180);
    public static readonly Color Band = Color.FromArgb(16, 58, 104);
    public static readonly Color HeadL = Color.FromArgb(9, 27, 54);
    public static readonly Color HeadR = Color.FromArgb(22, 90, 156);
    // The window's caption continues the hero beneath it.
    public static readonly Color Caption = HeadL;
    public static readonly Color Good = Color.FromArgb(18, 126, 68);
    public static readonly Color Warn = Color.FromArgb(184, 104, 0);
    public static readonly Color Bad = Color.FromArgb(196, 43, 28);

    // Screen pixels per design pixel: 1 at 96 DPI.
    public static readonly float Scale = ScreenDpi() / 96f;

    // The window's layout, which InstallerForm sets before creating any control.
    public static Size Client;
    public static int HeroH, RailW, FootY, FootH;

    static float ScreenDpi()
    {
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX;
    }

    public static int D(int v) { return (int)Math.Round(v * Scale); }

    // Each call makes a new Font, which the caller disposes.
    public static Font F(float size, FontStyle style = FontStyle.Regular) { return new Font("Segoe UI", size, style); }
    public static Font Semi(float size) { return new Font("Segoe UI Semibold", size); }

    // A label that shows the backdrop behind its text.
    public static Label Label(string text, Font font, Color colour, int x, int y, int w, int h)
    {
        return new Label { Text = text, Font = font, ForeColor = colour, BackColor = Color.Transparent, Bounds = new Rectangle(x, y, w, h) };
    }

    // A rectangle with fully rounded ends.
    public static GraphicsPath Pill(RectangleF r) { return Round(r, r.Height / 2f); }

    public static GraphicsPath Round(RectangleF r, float radius)
    {
        var path = new GraphicsPath();
        // The corners can't be wider than the rectangle; an empty one is left square.
        float d = Math.Min(2f * radius, Math.Min(r.Width, r.Height));
        if (d <= 0f) { path.AddRectangle(r); return path; }
        path.AddArc(r.X, r.Y, d, d, 180f, 90f);
        path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    // A check mark `size` wide, centred on (cx, cy).
    public static void Tick(Graphics g, Color colour, float cx, float cy, float size, float width)
    {
        float s = size / 2f;
        using (var pen = new Pen(colour, width))
        {
            pen.StartCap = pen.EndCap = LineCap.Round;
            pen.LineJoin = LineJoin.Round;
            g.DrawLines(pen, new[] { new PointF(cx - s, cy), new PointF(cx - s * 0.3f, cy + s * 0.7f), new PointF(cx + s, cy - s * 0.7f) });
        }
    }

    // Paints the window's backdrop as seen from the control: each control draws the part under
    // it, so the pieces join up as one picture.
    public static void Backdrop(Graphics g, Control control)
    {
        int x = 0, y = 0;
        for (Control c = control; c != null && !(c is Form); c = c.Parent) { x += c.Left; y += c.Top; }
        GraphicsState state = g.Save();
        g.TranslateTransform(-x, -y);
        int w = Client.Width, h = Client.Height;
        using (var body = new LinearGradientBrush(new Rectangle(0, 0, w, h + 1), Surface, Bg, 90f))
            g.FillRectangle(body, 0, 0, w, h);
        // The step rail is a frosted strip down the left of the body.
        using (var rail = new SolidBrush(Color.FromArgb(120, 255, 255, 255)))
            g.FillRectangle(rail, 0, HeroH, RailW, FootY - HeroH);
        using (var edge = new Pen(Color.FromArgb(120, Border)))
            g.DrawLine(edge, RailW - 1, HeroH, RailW - 1, FootY);
        using (var band = new SolidBrush(Band))
            g.FillRectangle(band, 0, FootY, w, FootH);
        g.Restore(state);
    }
}
