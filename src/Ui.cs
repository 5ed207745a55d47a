//------------------------------------------------------------------------------
// Custom-drawn controls for the wizard.
//------------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

// An underlined, coloured sentence link, measured as text so it can sit inside
// a paragraph and wrap onto several lines.
internal class Link : Painted
{
    /// <summary>
    /// NoPrefix keeps '&amp;' as a literal character, SingleLine measures each run as one line, and
    /// NoPadding drops the padding TextRenderer would add to each side, so widths measured here can
    /// be added together to place adjacent pieces.
    /// </summary>
    const TextFormatFlags Flags = TextFormatFlags.NoPrefix |
                                  TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

    public Color LinkColor = Th.Link;
    public Color ActiveLinkColor = Th.Accent;
    /// <summary>
    /// Only HoverUnderline and NeverUnderline change the result in OnPaint; every other value,
    /// SystemDefault included, draws the underline all the time.
    /// </summary>
    public LinkBehavior LinkBehavior = LinkBehavior.AlwaysUnderline;
    /// <summary>
    /// Only TopRight changes the layout, by right-aligning each wrapped line; every other value
    /// draws lines from the left edge, and the vertical part of the alignment is never used.
    /// </summary>
    public ContentAlignment TextAlign = ContentAlignment.TopLeft;

    // Character range that is clickable. -1 extends to the end of the text.
    public LinkArea LinkArea = new LinkArea(0, -1);

    /// <summary>
    /// Raised only for a left click that lands inside one of the link rectangles recorded by the
    /// last paint.
    /// </summary>
    public event EventHandler LinkClicked;

    /// <summary>
    /// True while the pointer is over a link rectangle; it selects ActiveLinkColor and, under
    /// HoverUnderline, turns the underline on.
    /// </summary>
    private bool hover;
    /// <summary>
    /// Rectangles of the link pieces as last drawn, rebuilt on every paint, so hit testing follows
    /// the current wrap and finds nothing before the first paint.
    /// </summary>
    readonly List<Rectangle> hits = new List<Rectangle>();

    /// <summary>
    /// ForeColor is used for the text outside LinkArea; the link part takes LinkColor or
    /// ActiveLinkColor.
    /// </summary>
    public Link() { ForeColor = Th.Faint; }

    /// <summary>
    /// Setting AutoSize refits straight away, so switching it on sizes the control without waiting
    /// for a text or font change.
    /// </summary>
    public override bool AutoSize
    {
        get { return base.AutoSize; }
        set
        {
            base.AutoSize = value;
            Fit();
        }
    }

    /// <summary>
    /// The size depends on the text, so it is refitted before the repaint is requested.
    /// </summary>
    protected override void OnTextChanged(EventArgs e)
    {
        Fit();
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        Fit();
        Invalidate();
        base.OnFontChanged(e);
    }

    /// <summary>
    /// With AutoSize on, the control is sized from the one-line width of the whole text and one
    /// font height, plus Th.D(2) each way; with it off, the size set by the layout decides where
    /// Lines wraps.
    /// </summary>
    void Fit()
    {
        if (!AutoSize) return;
        Size = new Size(Measure(Text) + Th.D(2), Font.Height + Th.D(2));
    }

    // Width of a run of text on one line at this control's font.
    int Measure(string t)
    {
        // An unbounded proposed size means the width is never limited, so the result is the
        // natural one-line width.
        return TextRenderer.MeasureText(t, Font,
            new Size(int.MaxValue, int.MaxValue), Flags).Width;
    }

    // Width that adding a character to the end of `t` gives, without the side
    // bearing that would otherwise stop consecutive pieces meeting.
    int Advance(string t)
    {
        // Measuring with a '|' appended and then taking away the width of '|' alone gives the
        // distance to where a following piece starts. For example, if "ab|" measures 17 and "|"
        // measures 4, "ab" advances by 13. Empty text advances 0 without any measuring.
        return t.Length == 0 ? 0 : Measure(t + "|") - Measure("|");
    }

    // Greedy wrap into {start, length} pairs.
    List<KeyValuePair<int, int>> Lines()
    {
        var lines = new List<KeyValuePair<int, int>>();
        int start = 0;
        while (start < Text.Length)
        {
            // The next space is searched from end + 1, so a space at the start of a line is never
            // taken as a break that would give an empty line.
            int end = start, next = Text.IndexOf(' ', end + 1);
            while (true)
            {
                int candidate = next < 0 ? Text.Length : next;
                // The end > start test always accepts the first word, even one wider than Width,
                // so a long word overflows the line and the loop still moves on. For "one two
                // three" where only "one two" fits, the word ends at 3, then 7, then the test
                // fails at 13, giving the pair (0, 7).
                if (end > start && Measure(Text.Substring(start, candidate - start)) > Width) break;
                end = candidate;
                if (next < 0) break;
                next = Text.IndexOf(' ', next + 1);
            }
            lines.Add(new KeyValuePair<int, int>(start, end - start));
            // Skipping one character drops the space the line broke at. With "one two three", the
            // next line starts at 8 and becomes (8, 5); after the last line, start passes
            // Text.Length and the loop ends. Empty text gives no lines.
            start = end + 1;
        }
        return lines;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Hits are cleared first so that they describe only this paint's layout.
        hits.Clear();
        // HoverUnderline draws the underline only while the pointer is over the link, and
        // NeverUnderline never draws it.
        bool underline = LinkBehavior == LinkBehavior.HoverUnderline ? hover : LinkBehavior != LinkBehavior.NeverUnderline;
        // Start and end of the link range; a negative length runs the link to the end of Text.
        int s = LinkArea.Start, en = LinkArea.Length < 0 ? Text.Length : LinkArea.Start + LinkArea.Length;

        int y = 0;
        foreach (var pair in Lines())
        {
            int ls = pair.Key, le = pair.Key + pair.Value;
            // ms and me clamp the link range into this line, with ls ≤ ms ≤ me ≤ le. For the line
            // (8, 13) and a link 0..10, ms = 8 and me = 10, so the line splits into an empty
            // piece, the link piece 8..10 and plain text 10..13.
            int ms = Math.Max(ls, Math.Min(s, le));
            int me = Math.Max(ms, Math.Min(en, le));

            // For TopRight, each line is shifted so that its own width ends at the control's right
            // edge.
            int leftEdge = TextAlign == ContentAlignment.TopRight
                ? Width - Measure(Text.Substring(ls, le - ls)) : 0;

            // Each piece is {from, to, kind}, where kind 0 is the text before the link, 1 is the
            // link and 2 is the text after it.
            int[][] parts = { new[]{ls, ms, 0}, new[]{ms, me, 1}, new[]{me, le, 2} };
            foreach (var part in parts)
            {
                // Pieces of zero length, such as a line with no link in it, draw nothing.
                if (part[1] <= part[0]) continue;

                string text = Text.Substring(part[0], part[1] - part[0]);
                // x is the advance of the line's text before this piece, so the pieces meet with
                // no gap or overlap.
                int x = leftEdge + Advance(Text.Substring(ls, part[0] - ls));
                // Width is the advance up to the end of the piece minus the advance before it,
                // which is what the hit rectangle and the underline use.
                int width = Advance(Text.Substring(ls, part[1] - ls)) - (x - leftEdge);
                Color c = part[2] == 1 ? (hover ? ActiveLinkColor : LinkColor) : ForeColor;

                TextRenderer.DrawText(g, text, Font, new Point(x, y), c, Flags);

                // Only the link piece gets a hit rectangle and an underline.
                if (part[2] != 1) continue;
                hits.Add(new Rectangle(x, y, width, Font.Height));

                // The pen is never thinner than 1, and the underline sits Th.D(3) above the bottom
                // of the line.
                if (underline)
                    using (var pen = new Pen(c, Math.Max(1f, Th.Scale)))
                        g.DrawLine(pen, x, y + Font.Height - Th.D(3), x + width,
                            y + Font.Height - Th.D(3));
            }
            // Lines are stacked one font height apart, with no extra leading.
            y += Font.Height;
        }
    }

    /// <summary>
    /// Tests the point against the rectangles from the last paint.
    /// </summary>
    private bool Over(Point p)
    {
        foreach (var r in hits) if (r.Contains(p)) return true;
        return false;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool h = Over(e.Location);
        // The repaint and cursor change happen only when hover flips, not on every mouse move.
        if (h != hover)
        {
            hover = h;
            Cursor = h ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        if (hover) { hover = false; Cursor = Cursors.Default; Invalidate(); }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && Over(e.Location) && LinkClicked != null)
            LinkClicked(this, EventArgs.Empty);
        base.OnMouseClick(e);
    }
}

// Panel painted with the shared backdrop.
internal class Sky : Panel
{
    public Sky()
    {
        // Double buffering with ResizeRedraw repaints the whole backdrop on each resize.
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Th.Backdrop(e.Graphics, this);
    }
}

// Base of the custom controls: user-painted, double-buffered, on the shared backdrop.
internal class Painted : Control
{
    public Painted()
    {
        // ResizeRedraw repaints in full on resize, as the drawings scale with the size.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>
    /// With AllPaintingInWmPaint, the backdrop and each subclass's OnPaint are drawn in the same
    /// paint pass, and OnPaint draws on top of the backdrop.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Th.Backdrop(e.Graphics, this);
    }
}

// Splash art: gradient, soft light blob, and the SSX wordmark.
internal class Hero : Painted
{
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        float w = Width, h = Height;

        // A gradient at angle 0 runs left to right, from HeadL to HeadR.
        using (var sky = new LinearGradientBrush(new RectangleF(0, 0, w, h), Th.HeadL, Th.HeadR, 0f))
            g.FillRectangle(sky, 0, 0, w, h);

        using (var path = new GraphicsPath())
        {
            // The ellipse is centred at 90% of the width and 10% of the height above the top edge,
            // so only its lower left part shows inside the control.
            path.AddEllipse(w * 0.55f, -h * 1.2f, w * 0.7f, h * 2.2f);
            using (var pgb = new PathGradientBrush(path))
            {
                // Alpha 46 white at the centre fades to fully transparent white at the ellipse
                // edge.
                pgb.CenterColor = Color.FromArgb(46, 255, 255, 255);
                pgb.SurroundColors = new[] { Color.FromArgb(0, 255, 255, 255) };
                g.FillPath(pgb, path);
            }
        }

        using (var title = Th.Semi(30f))
        using (var badge = Th.Semi(9f))
        using (var small = Th.F(10.5f))
        using (var shadow = new SolidBrush(Color.FromArgb(77, 0, 0, 0)))
        using (var fill = new SolidBrush(Th.White))
        using (var lineBrush = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
        {
            float x = Th.D(40), y = Th.D(14);
            // The shadow copy is drawn first, offset by Th.D(2), so the white text covers all of
            // it except the offset edge.
            g.DrawString("• SSX 3", title, shadow, x + Th.D(2), y + Th.D(2));
            g.DrawString("• SSX 3", title, fill, x, y);

            SizeF ts = g.MeasureString("• SSX 3", title);
            SizeF bs = g.MeasureString("PC PORT", badge);
            // mid is the line that the pill and the rule to its right are centred on.
            float mid = y + ts.Height * 0.56f;
            // The pill starts Th.D(4) past the title's measured width and is the badge text size
            // plus Th.D(14) by Th.D(6), centred vertically on mid.
            var pill = new RectangleF(x + ts.Width + Th.D(4), mid - (bs.Height + Th.D(6)) / 2,
                                      bs.Width + Th.D(14), bs.Height + Th.D(6));
            using (var p = Th.Pill(pill))
            using (var pen = new Pen(Th.White, Th.Scale * 1.4f))
                g.DrawPath(pen, p);
            g.DrawString("PC PORT", badge, fill, pill.X + Th.D(7), pill.Y + Th.D(3));

            // The rule runs from Th.D(16) past the pill to the right edge and is Th.D(2) thick,
            // centred on mid.
            g.FillRectangle(lineBrush, pill.Right + Th.D(16), mid - Th.D(1), w - pill.Right - Th.D(16), Th.D(2));

            g.DrawString("Native Windows version, recompiled on your PC from your own original Xbox disc",
                small, lineBrush, x + Th.D(3), y + ts.Height + Th.D(2));
        }
    }
}

// Step rail: numbered circles joined by a pen.
internal class StepRail : Painted
{
    /// <summary>
    /// Steps before Current are drawn as done, the step at Current as active, and later steps as
    /// pending; a Current of Items.Length or more marks every step done.
    /// </summary>
    public string[] Items = new string[0];
    public int Current;

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var font = Th.Semi(8f))
        {
            TextRenderer.DrawText(g, "SETUP", font, new Point(Th.D(42), Th.D(28)), Th.Faint);
        }

        // Circle i is centred at (cx, Th.D(80) + i * gap).
        float cx = Th.D(56), r = Th.D(13), gap = Th.D(58);
        for (int i = 0; i < Items.Length; i++)
        {
            float cy = Th.D(80) + i * gap;
            bool done = i < Current, active = i == Current;
            // The connector below each step except the last leaves Th.D(6) clear of both circles
            // and turns Slate once that step is done.
            if (i < Items.Length - 1)
                using (var pen = new Pen(done ? Th.Slate : Color.FromArgb(110, Th.Faint), Th.D(2)))
                    g.DrawLine(pen, cx, cy + r + Th.D(6), cx, cy + gap - r - Th.D(6));

            // The active highlight runs from just left of the circle to Th.D(18) short of the
            // right edge, and is filled before the ring so the ring is drawn on top of it.
            if (active)
                using (var pill = Th.Pill(new RectangleF(cx - r - Th.D(5), cy - r - Th.D(5),
                                                          Width - Th.D(18) - (cx - r - Th.D(5)), 2 * r + Th.D(10))))
                using (var brush = new SolidBrush(Th.Accent))
                    g.FillPath(brush, pill);

            var ring = new RectangleF(cx - r, cy - r, 2 * r, 2 * r);
            // Done steps get a filled circle with a tick; other steps get an outlined ring with
            // their number counted from 1.
            if (done)
            {
                using (var brush = new SolidBrush(Th.Slate))
                    g.FillEllipse(brush, ring);
                Th.Tick(g, Th.White, cx, cy, r * 0.95f, Th.Scale * 2.2f);
            }
            else
            {
                using (var pen = new Pen(active ? Th.White : Th.Faint, Th.Scale * 1.8f))
                    g.DrawEllipse(pen, ring);
                using (var num = Th.Semi(9f))
                    TextRenderer.DrawText(g, (i + 1).ToString(), num, Rectangle.Round(ring),
                        active ? Th.White : Th.Faint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            // Each label is given a box as tall as the circle and centred on it vertically; the
            // active step uses the semibold font.
            using (var label = active ? Th.Semi(10.5f) : Th.F(10.5f, FontStyle.Regular))
                TextRenderer.DrawText(g, Items[i], label, new Rectangle(Th.D(82), (int)(cy - r), Width - Th.D(100), (int)(2 * r)),
                    active ? Th.White : (done ? Th.Dim : Th.Faint), TextFormatFlags.VerticalCenter);
        }
    }
}

// Rounded button: accent pill for the primary action, frosted ghost otherwise.
internal class FlatButton : Button
{
    public bool Primary;
    private bool hover, down;

    public FlatButton(string text, bool primary)
    {
        Text = text;
        Primary = primary;
        // UserPaint hands all drawing to OnPaint in place of the standard Button look.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        Font = Th.Semi(10f);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears down, so a press dragged off the button does not stay drawn as pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The backdrop is painted first so that the corners outside the pill match the surface
        // behind the button.
        Th.Backdrop(g, this);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        Color fill, edge, text;
        // Disabled takes priority over Primary; the ghost style applies only to an enabled,
        // non-primary button.
        if (!Enabled)
        {
            fill = Color.FromArgb(90, 255, 255, 255);
            edge = Color.FromArgb(120, 255, 255, 255);
            text = Th.Faint;
        }
        else if (Primary)
        {
            fill = down ? Th.AccentDown : (hover ? Th.AccentHover : Th.Accent);
            edge = fill;
            text = Th.White;
        }
        else
        {
            fill = down ? Color.FromArgb(200, 230, 240) :
                   (hover ? Th.White : Color.FromArgb(225, 255, 255, 255));
            edge = hover ? Th.Accent : Color.FromArgb(160, Th.Border);
            text = Th.Text;
        }

        // The half-pixel offset and the 1.5 shrink keep the antialiased outline inside the client
        // area.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using (var path = Th.Pill(rect))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(edge, Th.Scale))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }

        // The inner focus ring, Th.D(3) inside the outline, appears only when the button has focus
        // and Windows is showing focus cues.
        if (Focused && ShowFocusCues)
        {
            var ring = RectangleF.Inflate(rect, -Th.D(3), -Th.D(3));
            using (var path = Th.Pill(ring))
            using (var pen = new Pen(Primary ? Color.FromArgb(170, Th.White) : Color.FromArgb(150, Th.Accent), Th.Scale))
                g.DrawPath(pen, path);
        }

        TextRenderer.DrawText(g, Text, Font, ClientRectangle, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

// Checkbox drawn as a rounded rect with an accent fill when ticked.
internal class Check : CheckBox
{
    private bool hover;

    public Check(string text)
    {
        Text = text;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        Font = Th.F(10.5f);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Repainting on every change keeps the drawn box in step with Checked, whether it changes by
    /// click or by code.
    /// </summary>
    protected override void OnCheckedChanged(EventArgs e) { Invalidate(); base.OnCheckedChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Th.Backdrop(g, this);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The box is Th.D(20) square, one pixel from the left and centred vertically.
        float box = Th.D(20);
        var rect = new RectangleF(1, (Height - box) / 2, box, box);

        using (var path = Th.Round(rect, Th.D(5)))
        using (var fill = new SolidBrush(Checked ? Th.Accent : Th.White))
        using (var pen = new Pen(Checked || hover || Focused ? Th.Accent : Th.Border, Th.Scale * 1.4f))
        {
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }

        if (Checked)
            Th.Tick(g, Th.White, rect.X + box / 2, rect.Y + box / 2, box * 0.62f, Th.Scale * 2.2f);

        // The label starts Th.D(12) past the box, and WordBreak lets long labels wrap within the
        // control's height.
        int tx = (int)box + Th.D(12);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(tx, 0, Width - tx, Height),
            Th.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}

// Rounded text field. BorderStyle.None on the inner box is fine: it sits
// inside a panel that paints its own outline.
internal class Field : Panel
{
    /// <summary>
    /// Box is public, so callers read and set the text through it.
    /// </summary>
    public readonly TextBox Box = new TextBox();

    public Field()
    {
        DoubleBuffered = true;
        BackColor = Th.Surface;
        // The box's background matches the pill's Surface fill, so only the panel's outline shows.
        Box.BorderStyle = BorderStyle.None;
        Box.BackColor = Th.Surface;
        Box.ForeColor = Th.Text;
        Box.Font = Th.F(10.5f);
        Controls.Add(Box);
        // The panel draws the border, so it must repaint when the inner box gains or loses focus.
        Box.GotFocus += delegate { Invalidate(); };
        Box.LostFocus += delegate { Invalidate(); };
        Cursor = Cursors.IBeam;
    }

    /// <summary>
    /// A click on the padding around the box moves focus into it.
    /// </summary>
    protected override void OnClick(EventArgs e) { Box.Focus(); base.OnClick(e); }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int pad = Th.D(16);
        // The box keeps the height that comes from its font; it is centred vertically with
        // Th.D(16) on each side.
        Box.Location = new Point(pad, (Height - Box.Height) / 2);
        Box.Width = Width - 2 * pad;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Th.Backdrop(e.Graphics, this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var path = Th.Pill(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f)))
        using (var fill = new SolidBrush(Th.Surface))
        using (var pen = new Pen(Box.Focused ? Th.Accent : Th.Border, Th.Scale * (Box.Focused ? 1.8f : 1.2f)))
        {
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }
    }
}

// Rounded card with a colour keyline down its left edge.
internal class Card : Painted
{
    public string Title = "";
    public string Body = "";
    /// <summary>
    /// When Items is null, the card draws Body as one paragraph; otherwise it draws Items as a
    /// bulleted list.
    /// </summary>
    public string[] Items;
    public Color Tone = Th.Accent;
    /// <summary>
    /// The fonts are created once and kept for the card's lifetime, so every paint and FitHeight
    /// call measure with the same fonts.
    /// </summary>
    private readonly Font titleFont = Th.Semi(10.5f);
    private readonly Font bodyFont = Th.F(10f);

    /// <summary>
    /// Returns the height that OnPaint needs at the given width, so any change to the layout in
    /// OnPaint has to be made here as well.
    /// </summary>
    public int FitHeight(int width)
    {
        int inner = width - Th.D(44);
        int th = TextRenderer.MeasureText(Title, titleFont, new Size(inner, 1000), TextFormatFlags.WordBreak).Height;
        return Th.D(18) + th + Th.D(6) + BodyHeight(inner) + Th.D(18);
    }

    private int ItemHeight(string item, int inner)
    {
        return TextRenderer.MeasureText(item, bodyFont, new Size(inner - Th.D(18), 1000),
                                        TextFormatFlags.WordBreak).Height;
    }

    private int BodyHeight(int inner)
    {
        if (Items == null)
            return TextRenderer.MeasureText(Body, bodyFont, new Size(inner, 1000),
                                            TextFormatFlags.WordBreak).Height;
        int total = 0;
        // Each item adds its wrapped height plus Th.D(8); the gap after the last item is then
        // taken off, matching how OnPaint steps by.
        foreach (string item in Items) total += ItemHeight(item, inner) + Th.D(8);
        return total - Th.D(8);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var path = Th.Round(new RectangleF(0, 0, Width - 1, Height - 1), Th.D(16)))
        using (var fill = new SolidBrush(Color.FromArgb(170, 255, 255, 255)))
        {
            g.FillPath(fill, path);
            // Clipping to the rounded path makes the keyline strip follow the card's rounded left
            // corners; the clip is reset before the border is drawn.
            g.SetClip(path);
            using (var keyline = new SolidBrush(Tone))
                g.FillRectangle(keyline, 0, 0, Th.D(5), Height);
            g.ResetClip();
            using (var pen = new Pen(Color.FromArgb(200, 255, 255, 255), Th.Scale))
                g.DrawPath(pen, path);
        }

        // Text starts Th.D(24) from the left and is Th.D(44) narrower than the card, the same
        // inner width FitHeight uses.
        int inset = Th.D(24), inner = Width - Th.D(44);
        int th = TextRenderer.MeasureText(Title, titleFont, new Size(inner, 1000), TextFormatFlags.WordBreak).Height;
        TextRenderer.DrawText(g, Title, titleFont, new Rectangle(inset, Th.D(18), inner, th), Tone, TextFormatFlags.WordBreak);
        if (Items == null)
        {
            TextRenderer.DrawText(g, Body, bodyFont, new Rectangle(inset, Th.D(24) + th, inner, Height),
                Th.Text, TextFormatFlags.WordBreak);
        }
        else
        {
            int by = Th.D(24) + th;
            float r = Th.Scale * 2.5f;
            foreach (string item in Items)
            {
                int ih = ItemHeight(item, inner);
                // The dot is centred on the first line of the item, not on the item's full wrapped
                // height.
                float cy = by + bodyFont.Height / 2f;
                using (var brush = new SolidBrush(Tone))
                    g.FillEllipse(brush, inset + Th.D(3), cy - r, 2f * r, 2f * r);
                TextRenderer.DrawText(g, item, bodyFont, new Rectangle(inset + Th.D(18), by, inner - Th.D(18), ih),
                    Th.Text, TextFormatFlags.WordBreak);
                by += ih + Th.D(8);
            }
        }
    }
}

// List of items, each behind a ticked accent dot.
internal class Bullets : Painted
{
    /// <summary>
    /// Each item gets a fixed Th.D(30) row, and its text is cut with an ellipsis instead of
    /// wrapping.
    /// </summary>
    public string[] Items = new string[0];
    private readonly Font font = Th.F(10.5f);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        for (int i = 0; i < Items.Length; i++)
        {
            int y = i * Th.D(30);
            float r = Th.D(9);
            float cy = y + Th.D(15);
            using (var brush = new SolidBrush(Th.Accent))
                g.FillEllipse(brush, 0f, cy - r, 2f * r, 2f * r);
            // The tick is centred at x = r because the dot spans 0 to 2r.
            Th.Tick(g, Th.White, r, cy, r * 0.95f, Th.Scale * 1.8f);
            TextRenderer.DrawText(g, Items[i], font, new Rectangle(Th.D(30), y, Width - Th.D(30), Th.D(30)),
                Th.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
