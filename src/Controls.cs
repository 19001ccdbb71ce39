using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Bradevex
{
    /// <summary>A square button that shows only a glyph: a close cross unless another is given.</summary>
    class IconBtn : Control
    {
        public Color Back = Ui.Cream;
        public Color HoverFill = Ui.HeadBg;
        public Action<Graphics, RectangleF, Color> Glyph;
        private bool hot;

        public IconBtn()
        {
            TabStop = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        // A dialog built before the cursor set was loaded would keep the arrow, so callers ask again.
        public void ReloadCursor() { Cursor = Ui.Hand; }

        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Back);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (hot)
                using (GraphicsPath p = Ui.RoundRect(new RectangleF(0, 0, Width, Height), Width / 10f))
                using (SolidBrush b = new SolidBrush(HoverFill)) g.FillPath(b, p);
            float inset = Width * 0.3f;
            (Glyph ?? Icons.DrawClose)(g, new RectangleF(inset, inset, Width - inset * 2, Height - inset * 2), Ui.Ink);
        }
    }

    /// <summary>A rounded button: primary is filled with ink, Accent with orange, the rest is white with a tan edge.</summary>
    class FlatButton : Control
    {
        private readonly bool primary;
        public bool Accent;
        // The colour around the rounded corners, so the button sits cleanly on any surface.
        public Color Backdrop = Ui.Cream;
        public Action<Graphics, RectangleF, Color> Glyph;
        private bool hot;

        public FlatButton(string text, bool primary)
        {
            Text = text; this.primary = primary;
            Font = Ui.Body; Cursor = Ui.Hand; TabStop = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        private int GlyphSize { get { return Ui.P(18); } }

        public Size Measure(Graphics g)
        {
            int w = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding).Width + Ui.P(20) * 2;
            if (Glyph != null) w += GlyphSize + (Text.Length > 0 ? Ui.P(8) : 0);
            return new Size(w, Ui.P(40));
        }

        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override bool IsInputKey(Keys k) { return k == Keys.Space || k == Keys.Return || base.IsInputKey(k); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // A disabled button takes no keys, the same as it takes no clicks.
            if (Enabled && (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)) { OnClick(EventArgs.Empty); e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Backdrop);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color fill, ink, edge;
            if (Accent) { fill = Ui.Orange; ink = Ui.White; edge = fill; }
            else if (primary) { fill = Ui.Ink; ink = Ui.White; edge = fill; }
            else { fill = Ui.White; ink = Ui.Ink; edge = Ui.TanLine; }
            if (!Enabled) { fill = Blend(fill, Backdrop, 0.45f); ink = Blend(ink, Backdrop, 0.45f); edge = Blend(edge, Backdrop, 0.45f); }
            else if (hot) fill = Blend(fill, primary || Accent ? Ui.White : Ui.HeadBg, primary || Accent ? 0.12f : 0.6f);
            RectangleF box = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            using (GraphicsPath p = Ui.RoundRect(box, Ui.P(6)))
            {
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
                using (Pen pen = new Pen(edge, 1f)) g.DrawPath(pen, p);
            }
            if (Focused && ShowFocusCues)
                using (GraphicsPath p = Ui.RoundRect(new RectangleF(2.5f, 2.5f, Width - 5f, Height - 5f), Ui.P(4)))
                using (Pen pen = new Pen(Accent ? Ui.Ink : Ui.Orange, 2f)) g.DrawPath(pen, p);

            int gs = Glyph != null ? GlyphSize : 0;
            Size ts = Text.Length > 0 ? TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding) : Size.Empty;
            int gap = gs > 0 && ts.Width > 0 ? Ui.P(8) : 0;
            // Glyph and text are centred together as one block.
            float x = (Width - (gs + gap + ts.Width)) / 2f;
            if (Glyph != null) Glyph(g, new RectangleF(x, (Height - gs) / 2f, gs, gs), ink);
            if (ts.Width > 0)
                TextRenderer.DrawText(g, Text, Font, new Point((int)Math.Round(x) + gs + gap, (Height - ts.Height) / 2), ink, fill, TextFormatFlags.NoPadding);
        }

        private static Color Blend(Color a, Color b, float t)
        {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }
    }

    /// <summary>The white box around a text field; its edge turns red or green to answer what was typed.</summary>
    class FieldBorder : Panel
    {
        private Color colour = Ui.TanLine;
        private int width = 1;

        public FieldBorder()
        {
            BackColor = Ui.White;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public Color BorderColour { get { return colour; } set { colour = value; Invalidate(); } }

        public void Set(Color c, int w) { colour = c; width = Math.Max(1, w); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            using (SolidBrush b = new SolidBrush(colour))
            {
                Graphics g = e.Graphics;
                g.FillRectangle(b, 0, 0, Width, width);
                g.FillRectangle(b, 0, Height - width, Width, width);
                g.FillRectangle(b, 0, 0, width, Height);
                g.FillRectangle(b, Width - width, 0, width, Height);
            }
        }
    }

    /// <summary>Underlined text that acts as a link.</summary>
    class TextLink : Control
    {
        private bool hot;

        public TextLink(string text)
        {
            Text = text; Font = Ui.Body; Cursor = Ui.Hand; TabStop = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public Size Measure()
        {
            Size s = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding);
            // Room below the text for the underline, and either side for the focus ring.
            return new Size(s.Width + Ui.P(4), s.Height + Ui.P(6));
        }

        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override bool IsInputKey(Keys k) { return k == Keys.Space || k == Keys.Return || base.IsInputKey(k); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { OnClick(EventArgs.Empty); e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color back = Parent != null ? Parent.BackColor : Paper.White;
            g.Clear(back);
            Color ink = hot ? Ui.Orange : Paper.Ink;
            Size s = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, Text, Font, new Point(Ui.P(2), 0), ink, back, TextFormatFlags.NoPadding);
            using (SolidBrush b = new SolidBrush(ink)) g.FillRectangle(b, Ui.P(2), s.Height + Ui.P(1), s.Width, Math.Max(1, Ui.P(1)));
            if (Focused && ShowFocusCues)
                using (Pen p = new Pen(Ui.Orange, 1f)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// A label painted with the same flags UpgradeModal.TextHeight measures with, so the measured
    /// height is the height the text takes.
    /// </summary>
    class FlushLabel : Label
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, BackColor,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>Tooltips for the settings page's icon-only buttons.</summary>
    class Tip : IDisposable
    {
        // Shown even while the window isn't the active one: it is often opened from the tray
        // while another app keeps the focus.
        private readonly ToolTip tip = new ToolTip { ShowAlways = true };
        public void Attach(Control c, string text) { tip.SetToolTip(c, text); }
        public void Dispose() { tip.Dispose(); }
    }

    /// <summary>
    /// Keeps a dialog off the screen while it is laid out and sized, so it appears whole instead
    /// of flashing its first, unsized frame: the window is cloaked through DWM until Release.
    /// </summary>
    static class Reveal
    {
        public static void Hold(Form f) { Cloak(f, 1); }
        public static void Release(Form f) { Cloak(f, 0); }

        private static void Cloak(Form f, int on)
        {
            if (f.IsDisposed || !f.IsHandleCreated) return;
            // Windows before 8 has no cloaking; the window then just shows as it is built.
            try { Native.DwmSetWindowAttribute(f.Handle, Native.DWMWA_CLOAK, ref on, sizeof(int)); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }
    }
}
