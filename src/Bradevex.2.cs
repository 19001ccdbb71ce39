/*
 * Two owner-drawn WinForms controls with double-buffered user painting. ModalArt paints either a
 * dark locked panel with the monogram and a centred two-line message, or, when Success is set, a
 * warm four-stop gradient with three soft radial blooms over it. PriceLine draws a lead-in, a
 * trailing figure and an optional note left to right on one baseline. Callers set PriceLine's
 * public fields before it paints or is measured, because LeadFont and TrailFont are used without
 * null checks, and Measure tells them how large to make it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Bradevex
{
    class ModalArt : Panel
    {
        public bool Success;   // false = the locked state: dark decoy with monogram and message
        public ModalArt()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        /// <summary>
        /// Unpacks a 0xRRGGBB integer into an opaque colour, e.g. 0xD4762C gives R=212, G=118,
        /// B=44.
        /// </summary>
        static Color Hex(int rgb) { return Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF); }
        /// <summary>
        /// Draws a radial glow: the colour at the given alpha in the ellipse's centre, fading to
        /// fully transparent at its edge; the clip keeps ellipses wider than the control inside it,
        /// and ResetClip stops later drawing from being restricted.
        /// </summary>
        static void Bloom(Graphics g, RectangleF clip, float cx, float cy, float rx, float ry, Color c, int alpha)
        {
            using (GraphicsPath p = new GraphicsPath())
            {
                p.AddEllipse(cx - rx, cy - ry, rx * 2, ry * 2);
                using (PathGradientBrush pg = new PathGradientBrush(p))
                {
                    pg.CenterPoint = new PointF(cx, cy);
                    pg.CenterColor = Color.FromArgb(alpha, c);
                    pg.SurroundColors = new Color[] { Color.FromArgb(0, c) };
                    g.SetClip(clip); g.FillPath(pg, p); g.ResetClip();
                }
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Nothing to paint while the control is collapsed or not yet sized.
            if (Width < 2 || Height < 2) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0, 0, Width, Height);
            if (!Success) { PaintDecoy(g, r); return; }
            float angle = Success ? 60f : 68f;
            int[] rgb = (Success ? new int[] { 0xFFF8ED, 0xF6E3C6, 0xE9B074, 0xD4762C }
                                 : new int[] { 0xF8F1E5, 0xEDE0CC, 0xDCC3A6, 0xC4906A });
            Color[] cols = new Color[4];
            for (int i = 0; i < 4; i++) cols[i] = Hex(rgb[i]);
            float[] pos = Success ? new float[] { 0f, 0.32f, 0.66f, 1f } : new float[] { 0f, 0.34f, 0.66f, 1f };
            // InterpolationColors replaces the two colours passed to the constructor, so all four
            // stops lie along the 60-degree axis at the given positions; mirrored tiling keeps
            // colours continuous past the brush rectangle.
            using (LinearGradientBrush lg = new LinearGradientBrush(r, cols[0], cols[3], angle))
            {
                ColorBlend blend = new ColorBlend();
                blend.Colors = cols; blend.Positions = pos;
                lg.InterpolationColors = blend;
                lg.WrapMode = WrapMode.TileFlipXY;
                g.FillRectangle(lg, r);
            }
            // Layered in order, each over the last: a broad orange glow low in the centre, a
            // lighter orange one at the upper right, then cream at the upper left with the highest
            // alpha (235 of 255).
            Bloom(g, r, r.Width * 0.6f, r.Height * 0.8f, r.Width * 1.15f, r.Height * 0.9f, Ui.Orange, 0xAE);
            Bloom(g, r, r.Width * 0.88f, r.Height * 0.2f, r.Width * 0.7f, r.Height * 0.6f, Color.FromArgb(0xFF, 0xAD, 0x54), 0x8C);
            Bloom(g, r, r.Width * 0.25f, r.Height * 0.12f, r.Width * 0.8f, r.Height * 0.65f, Ui.Cream, 0xEB);
        }
        // The locked state: a dark field with the monogram and a centred two-line message.
        void PaintDecoy(Graphics g, RectangleF r)
        {
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(0x36, 0x3A, 0x3C))) g.FillRectangle(bg, r);
            float mono = r.Width * 0.40f, monoH = Brandmark.HeightFor(mono);
            float font = r.Width * 0.090f, small = r.Width * 0.052f, gap1 = r.Width * 0.085f, gap2 = r.Width * 0.048f;
            float block = r.Width * 0.92f;
            // Below a width of about 122 px the title would be under 11 px, so only the background
            // is drawn.
            if (font < 11) return;
            string line1 = "Private content protected", line2 = "with bradevex.com";
            string serif = Ui.SerifSemiboldFamily;
            // The Bold style is applied only when the semibold family is the same as the plain
            // serif family.
            using (Font f1 = new Font(serif, font, serif == Ui.SerifFamily ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel),
                        f2 = new Font(Ui.SansSemiboldFamily, small, FontStyle.Regular, GraphicsUnit.Pixel))
            using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center })
            {
                // Measured against the 92% block width with double the height as room, so a line
                // that wraps reports its full wrapped height.
                SizeF m1 = g.MeasureString(line1, f1, new SizeF(block, r.Height * 2), fmt);
                SizeF m2 = g.MeasureString(line2, f2, new SizeF(block, r.Height * 2), fmt);
                float total = monoH + gap1 + m1.Height + gap2 + m2.Height;
                // Centres the stack vertically, e.g. a 200 px stack in a 300 px panel starts at
                // y=50; a stack taller than the panel starts above zero.
                float y = (r.Height - total) / 2;
                float cx = r.Width / 2;
                Brandmark.Draw(g, new RectangleF(cx - mono / 2, y, mono, monoH), Ui.Cream, Ui.Orange);
                y += monoH + gap1;
                using (SolidBrush cream = new SolidBrush(Ui.Cream)) g.DrawString(line1, f1, cream, new RectangleF(cx - block / 2, y, block, m1.Height), fmt);
                y += m1.Height + gap2;
                using (SolidBrush faint = new SolidBrush(Color.FromArgb(0xA8, 0xAE, 0xB1))) g.DrawString(line2, f2, faint, new RectangleF(cx - block / 2, y, block, m2.Height), fmt);
            }
        }
    }
    /// <summary>The receipt's one line, drawn per span: a lead-in, a trailing figure and optionally a muted note,
    /// all on one shared baseline. Ascents are measured, so each part rests on the same baseline.</summary>
    class PriceLine : Control
    {
        public string Lead = "", Trail = "";
        public Color TrailColour = Ui.Mute;
        public string Note = "";
        public Color NoteColour = Ui.Mute;
        public Font LeadFont, TrailFont;
        public int Gap;
        public Font NoteFont;
        public PriceLine() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Ui.Cream; }
        /// <summary>
        /// Converts the family's design-unit ascent to pixels by scaling the font's line height by
        /// the ratio of cell ascent to line spacing.
        /// </summary>
        static float Ascent(Graphics g, Font f) { return f.GetHeight(g) * f.FontFamily.GetCellAscent(f.Style) / f.FontFamily.GetLineSpacing(f.Style); }
        /// <summary>
        /// Width adds the lead, gap and trail, plus another gap and the note when both note text
        /// and font are set; height is the taller of lead and trail only. E.g. 40.2 + 6 + 30.1
        /// rounds up to 77.
        /// </summary>
        public Size Measure(Graphics g)
        {
            SizeF a = g.MeasureString(Lead, LeadFont), b = g.MeasureString(Trail, TrailFont);
            float w = a.Width + Gap + b.Width;
            if (Note.Length > 0 && NoteFont != null) w += Gap + g.MeasureString(Note, NoteFont).Width;
            return new Size((int)Math.Ceiling(w), (int)Math.Ceiling(Math.Max(a.Height, b.Height)));
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Ui.Cream);
            SizeF la = g.MeasureString(Lead, LeadFont);
            // The lead sits at the top, so the trail moves down by the ascent difference to share
            // its baseline; with ascents 20 and 14 it is drawn at y=6, and a taller trail font
            // gives a negative offset.
            float dy = Ascent(g, LeadFont) - Ascent(g, TrailFont);
            using (SolidBrush b = new SolidBrush(ForeColor)) g.DrawString(Lead, LeadFont, b, 0f, 0f);
            using (SolidBrush b = new SolidBrush(TrailColour)) g.DrawString(Trail, TrailFont, b, la.Width + Gap, dy);
            // The note follows the trail after a second gap and is aligned to the lead's baseline
            // the same way.
            if (Note.Length > 0 && NoteFont != null)
            {
                SizeF tb = g.MeasureString(Trail, TrailFont);
                float dn = Ascent(g, LeadFont) - Ascent(g, NoteFont);
                using (SolidBrush b = new SolidBrush(NoteColour)) g.DrawString(Note, NoteFont, b, la.Width + Gap + tb.Width + Gap, dn);
            }
        }
    }
}
