/*
 * Three owner-drawn controls derived from Painted, each painting itself in OnPaint with sizes,
 * colors, fonts and shapes from Th. StageList draws a vertical list of steps with a circle marker
 * per row. Bar draws a pill-shaped progress track with a gradient fill and a moving sheen. Badge
 * draws a gradient circle with a tick. Callers set the public fields, and Pulse and Phase are
 * counters that are read only at paint time.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class StageList : Painted
{
    public string[] Items = new string[0];
    public int Current;
    public bool Failed;
    public int Pulse;
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        for (int i = 0; i < Items.Length; i++)
        {
            // Each row is Th.D(34) tall, with the marker centered at half that height; cx = r + 1
            // keeps the circle's left edge one pixel inside the control.
            int y = i * Th.D(34);
            float r = Th.D(9), cx = r + 1, cy = y + Th.D(17);
            RectangleF circle = new RectangleF(cx - r, cy - r, r * 2, r * 2);
            // Rows before Current are done, the row at Current is active, and later rows are
            // pending; if Current is past the last item, every row shows done, and Failed only
            // changes the active row.
            bool done = i < Current, active = i == Current;
            Color textColor = Th.Faint;
            if (done)
            {
                using (SolidBrush b = new SolidBrush(Th.Slate)) g.FillEllipse(b, circle);
                Th.Tick(g, Th.White, cx, cy, r, Th.Scale * 1.9f);
                textColor = Th.Dim;
            }
            else if (active && Failed)
            {
                using (SolidBrush b = new SolidBrush(Th.Bad)) g.FillEllipse(b, circle);
                using (Pen p = new Pen(Th.White, Th.Scale * 1.9f))
                {
                    float d = r * 0.38f;
                    g.DrawLine(p, cx - d, cy - d, cx + d, cy + d);
                    g.DrawLine(p, cx - d, cy + d, cx + d, cy - d);
                }
                textColor = Th.Bad;
            }
            else if (active)
            {
                using (Pen p = new Pen(Th.Accent, Th.Scale * 1.8f)) g.DrawEllipse(p, circle);
                // Alpha swings between 0 and 220; Pulse 0 gives 110, and Pulse 6 gives 110 +
                // (int)(110 × sin 1.5) = 219.
                int a = 110 + (int)(110 * Math.Sin(Pulse * 0.25));
                float s = r * 0.48f;
                using (SolidBrush b = new SolidBrush(Color.FromArgb(a, Th.Band))) g.FillEllipse(b, cx - s, cy - s, s * 2, s * 2);
                textColor = Th.Text;
            }
            else
            {
                using (Pen p = new Pen(Color.FromArgb(150, Th.Faint), Th.Scale * 1.6f)) g.DrawEllipse(p, circle);
            }
            // The label starts at Th.D(32), right of the marker, and is vertically centered in the
            // row.
            using (Font f = active ? Th.Semi(10.5f) : Th.F(10.5f)) TextRenderer.DrawText(g, Items[i], f, new Rectangle(Th.D(32), y, Width - Th.D(32), Th.D(34)), textColor, TextFormatFlags.VerticalCenter);
        }
    }
}

internal class Bar : Painted
{
    public float Value;
    public bool Failed;
    public int Phase;
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float h = Height - 1;
        using (GraphicsPath track = Th.Pill(new RectangleF(0, 0, Width - 1, h)))
        using (SolidBrush b = new SolidBrush(Color.FromArgb(170, 255, 255, 255))) g.FillPath(b, track);
        // Value is capped at 1, and the width never drops below h, so even a tiny value draws a
        // full round-ended pill.
        float w = Math.Max(h, (Width - 1) * Math.Min(1.0f, Value));
        // A Value of zero or less leaves only the empty track.
        if (Value <= 0) return;
        using (GraphicsPath fill = Th.Pill(new RectangleF(0, 0, w, h)))
        {
            if (Failed)
            {
                using (SolidBrush b = new SolidBrush(Th.Bad)) g.FillPath(b, fill);
                return;
            }
            using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(0, 0, w + 1, h), Th.Accent, Th.Band, 0f)) g.FillPath(lg, fill);
            if (Value >= 1) return;
            float sw = Th.D(140);
            // Each Phase step moves the sheen Th.D(7) pixels, and the modulo wraps it from -sw to
            // w; with steps of 7, sw 140 and w 100, Phase 20 gives 140 % 240 - 140 = 0.
            float sx = ((Phase * Th.D(7)) % (w + sw)) - sw;
            // Clipping to the fill path keeps the sheen inside the filled part.
            g.SetClip(fill);
            using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(sx, 0, sw, h), Color.Transparent, Color.Transparent, 0f))
            {
                ColorBlend blend = new ColorBlend(3);
                // Transparent white rises to alpha 120 in the middle and fades back, giving a soft
                // highlight band.
                blend.Colors = new Color[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(120, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) };
                blend.Positions = new float[] { 0f, 0.5f, 1f };
                lg.InterpolationColors = blend;
                g.FillRectangle(lg, sx, 0, sw, h);
            }
            g.ResetClip();
        }
    }
}

internal class Badge : Painted
{
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The one-pixel inset keeps the antialiased edge inside the control's bounds.
        RectangleF r = new RectangleF(1, 1, Width - 3, Height - 3);
        using (LinearGradientBrush b = new LinearGradientBrush(r, Th.Band, Th.Accent, 60f)) g.FillEllipse(b, r);
        Th.Tick(g, Th.White, Width / 2f, Height / 2f, Width * 0.42f, Th.Scale * 3.2f);
    }
}
