/*
 * Builds a settings page as one scrolling column of rows: a heading, a licence band, grouped
 * toggles, a shortcut display, a language picker, the auto-protect app list and a version row. The
 * outer panel holds the column and a custom ScrollThumb. Build empties the column and re-adds
 * every row whenever the usable width changes. Each Add* helper takes the current y, places its
 * controls against colW, and returns the y where the next row starts. The nested controls draw
 * themselves and scale their design sizes by the dpi factor. Values are read from the owner form,
 * and each change is written back to it through delegates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Bradevex {
    /// <summary>The settings page, laid out in its own scrolling column.</summary>
    class SettingsPanel : Panel {
        /// <summary>
        /// The main form: it supplies the current setting values, the tooltip helper and the hotkey
        /// text, and it receives every change and action request made on this page.
        /// </summary>
        private readonly MainForm owner;
        /// <summary>
        /// Multiplier that Scale applies to every design-pixel size on the page.
        /// </summary>
        private readonly float dpi;
        /// <summary>
        /// Invoked when the back arrow is clicked or activated from the keyboard.
        /// </summary>
        private readonly Action back;
        /// <summary>
        /// Holds every row control; Build empties it and refills it, so nothing added here outlives
        /// the next rebuild.
        /// </summary>
        private readonly Panel col;
        /// <summary>
        /// Width that every row is laid out against; Build sets it to the same value as builtW
        /// before any Add* helper runs.
        /// </summary>
        private int colW;
        /// <summary>
        /// Width of the last completed build. -1 means none has happened, so the first qualifying
        /// Build always runs; Rebuild resets it to force another one.
        /// </summary>
        private int builtW = -1;
        private ScrollThumb thumb;
        /// <summary>
        /// Can be null, which is why AddHeading checks it before attaching a tooltip.
        /// </summary>
        private readonly Tip tips;
        /// <summary>
        /// The language box from the most recent build, kept so CloseDropdown can reach it; each
        /// rebuild replaces it.
        /// </summary>
        private LanguageBox languageBox;

        /// <summary>
        /// Rounds to the nearest whole pixel: at a dpi of 1.25, Scale(32) gives 40 and Scale(14)
        /// gives 18, since 17.5 rounds to the even 18.
        /// </summary>
        int Scale(int v) { return (int) Math.Round(v * dpi); }

        /// <summary>
        /// Order matters here: the column and thumb must exist before Arrange sizes them, and Build
        /// returns early until the panel is at least Scale(300) wide past its padding, so the real
        /// first build may only happen on a later Resize.
        /// </summary>
        public SettingsPanel(MainForm mf, float dpiScale, Action onBack) {
            owner = mf; dpi = dpiScale; back = onBack;
            BackColor = Ui.Cream;
            // This padding is read back by Arrange for the column and thumb bounds and by Build
            // for the usable width.
            Padding = new Padding(Scale(32));
            // This panel handles its own scrolling: the column scrolls, and the slim thumb beside it follows.
            col = new Panel(); col.BackColor = Ui.Cream; col.AutoScroll = true;
            // Only the vertical position is ever scrolled; the thumb reads and sets nothing but
            // VerticalScroll.
            col.HorizontalScroll.Enabled = false;
            col.HorizontalScroll.Visible = false;
            Controls.Add(col);
            // Taken before Build runs, because AddHeading attaches a tooltip through it.
            tips = owner.Tips;
            thumb = new ScrollThumb(col, dpi);
            Controls.Add(thumb);
            // The widened column reaches under the thumb's x position, so the thumb is raised to
            // stay on top of it.
            thumb.BringToFront();
            // Arrange runs first so the column has its new bounds; Build then does nothing unless
            // the usable width actually changed.
            Resize += delegate { Arrange(); Build(); };
            Arrange();
            Build();
        }

        void Arrange() {
            // The column is made wider by the system scrollbar's width, so that bar sits outside the visible area and only the thumb shows.
            int bar = SystemInformation.VerticalScrollBarWidth;
            // Example at 800×600 with a 32 padding and a 17-pixel system bar: x 32, width
            // 800−32+17 = 785, height 600−64 = 536. Math.Max(1, …) keeps both sizes positive on a
            // tiny panel.
            col.SetBounds(Padding.Left, Padding.Top, Math.Max(1, ClientSize.Width - Padding.Left + bar), Math.Max(1, ClientSize.Height - Padding.Vertical));
            // With those numbers the thumb sits at x 786 and is 6 wide, with the same top and
            // height as the column.
            thumb.SetBounds(ClientSize.Width - Scale(14), Padding.Top, Scale(6), Math.Max(1, ClientSize.Height - Padding.Vertical));
        }

        // A slim rounded thumb that follows the column's scroll position and can be dragged or clicked.
        class ScrollThumb : Control {
            /// <summary>
            /// The panel whose VerticalScroll is read for drawing and whose AutoScrollPosition is
            /// set when the user drags or clicks.
            /// </summary>
            private readonly Panel target;
            private readonly float dpi;
            private readonly Timer sync;
            /// <summary>
            /// hot means the pointer is over the thumb and drag means a press began on it; either
            /// one draws it orange.
            /// </summary>
            private bool hot, drag;
            /// <summary>
            /// dragStartY is the pointer y at the press, and dragStartVal is the thumb's top pixel
            /// at that moment (a pixel position, not a scroll value).
            /// </summary>
            private int dragStartY, dragStartVal;
            private int S(int v) { return (int) Math.Round(v * dpi); }
            public ScrollThumb(Panel scrollTarget, float dpiScale) {
                target = scrollTarget; dpi = dpiScale;
                BackColor = Ui.Cream;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // Nothing tells the thumb when the column scrolls, so it polls and repaints on a change.
                sync = new Timer(); sync.Interval = 150;
                // Compares against the values the last OnPaint recorded, so a repaint is requested
                // only when the position or range has changed since then.
                sync.Tick += delegate {
                    if (target.VerticalScroll.Value != lastVal || target.VerticalScroll.Maximum != lastMax)
                        Invalidate();
                };
                sync.Start();
            }
            /// <summary>
            /// Disposing the timer with the control stops the 150 ms ticks from touching a disposed
            /// target.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) sync.Dispose(); base.Dispose(disposing); }
            /// <summary>
            /// Starting at -1 makes any tick that comes before the first paint see a change and
            /// request one.
            /// </summary>
            private int lastVal = -1, lastMax = -1;
            /// <summary>
            /// The thumb is drawn and responds to presses only while the column shows its own
            /// vertical bar, that is, while the content is taller than the column.
            /// </summary>
            private bool Needed() { return target.VerticalScroll.Visible; }
            /// <summary>
            /// Thumb height is the visible share of the content, at least Scale(24). Example:
            /// Height 500, Maximum 1000, LargeChange 500, Value 250 gives h 250, travel 250, y =
            /// 250×250/(1000−500) = 125. When Maximum is not above LargeChange, y stays 0.
            /// </summary>
            private Rectangle ThumbRect() {
                int max = target.VerticalScroll.Maximum, page = target.VerticalScroll.LargeChange, val = target.VerticalScroll.Value;
                int h = Math.Max(S(24), (int) ((float) Height * page / max));
                int travel = Height - h;
                int y = max > page ? (int) ((float) travel * val / (max - page)) : 0;
                return new Rectangle(0, y, Width, h);
            }
            /// <summary>
            /// The inverse of ThumbRect: the thumb top is clamped to 0…travel and mapped onto
            /// 0…(max−page). With travel 250 and range 500, a top of 125 gives a scroll value of
            /// 250. The AutoScrollPosition setter takes a positive offset.
            /// </summary>
            private void SetFromY(int thumbY) {
                int max = target.VerticalScroll.Maximum, page = target.VerticalScroll.LargeChange;
                int h = ThumbRect().Height; int travel = Height - h;
                // A thumb that fills the whole track leaves no travel to map, and the division
                // below would be by zero.
                if (travel <= 0) return;
                int val = (int) ((float) Math.Max(0, Math.Min(travel, thumbY)) / travel * (max - page));
                target.AutoScrollPosition = new Point(0, val);
                Invalidate();
            }
            protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
            /// <summary>
            /// Ignored when nothing scrolls. A press on the thumb starts a drag; a press elsewhere
            /// jumps so the thumb's centre lands under the pointer.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e) {
                if (!Needed()) return;
                Rectangle r = ThumbRect();
                if (r.Contains(e.Location)) { drag = true; dragStartY = e.Y; dragStartVal = r.Y; }
                else SetFromY(e.Y - r.Height / 2);
                base.OnMouseDown(e);
            }
            protected override void OnMouseMove(MouseEventArgs e) {
                // The thumb top moves by the same distance the pointer has moved since the press;
                // SetFromY clamps the result to the track.
                if (drag) SetFromY(dragStartVal + e.Y - dragStartY);
                base.OnMouseMove(e);
            }
            /// <summary>
            /// Releasing the button ends any drag; the orange colour then depends on hot alone.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e) { drag = false; base.OnMouseUp(e); }
            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(Ui.Cream);
                // Recorded before the Needed check, so the poll stops requesting repaints even
                // while the thumb is hidden.
                lastVal = target.VerticalScroll.Value; lastMax = target.VerticalScroll.Maximum;
                if (!Needed()) return;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = ThumbRect();
                using (GraphicsPath path = new GraphicsPath()) {
                    // A capsule: a top semicircle and a bottom semicircle, each as wide as the
                    // control, joined by CloseFigure into straight sides. The Scale(24) minimum
                    // height keeps it taller than its width of Scale(6).
                    path.AddArc(r.X, r.Y, Width, Width, 180, 180);
                    path.AddArc(r.X, r.Bottom - Width, Width, Width, 0, 180);
                    path.CloseFigure();
                    using (SolidBrush b = new SolidBrush(hot || drag
                        ? Ui.Orange
                        : Ui.TanLine))
                        g.FillPath(b, path);
                }
            }
        }

        // A focusable back arrow: Space and Return activate it, hover gives it a fill and focus draws an orange ring.
        class BackArrow : Control {
            private readonly float dpi;
            private bool hot;
            private int S(int v) { return (int) Math.Round(v * dpi); }
            public BackArrow(float dpiScale) {
                dpi = dpiScale;
                // 40×40 at a dpi of 1, scaled with the page.
                Size = new Size(S(40), S(40));
                Cursor = Ui.Hand;
                TabStop = true;
                // Selectable together with TabStop lets the arrow take focus from the Tab key.
                SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
            /// <summary>
            /// Claiming Space and Return as input keys makes them arrive in OnKeyDown as ordinary
            /// key presses.
            /// </summary>
            protected override bool IsInputKey(Keys k) {
                if (k == Keys.Space || k == Keys.Return) return true;
                return base.IsInputKey(k);
            }
            protected override void OnKeyDown(KeyEventArgs e) {
                if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) {
                    // Raises the same Click event a mouse click raises, so the handler wired in
                    // AddHeading runs for both.
                    OnClick(EventArgs.Empty);
                    e.Handled = true;
                }
                base.OnKeyDown(e);
            }
            /// <summary>
            /// Repaints so the focus ring appears or disappears.
            /// </summary>
            protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
            protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(Ui.Cream);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (hot)
                    using (GraphicsPath p = Ui.RoundRect(new RectangleF(0, 0, Width, Height), S(4)))
                    using (SolidBrush b = new SolidBrush(Ui.HeadBg)) g.FillPath(b, p);
                // The ring rectangle is inset by 1.5 so the 2-pixel pen stays inside the control's
                // bounds.
                if (Focused && ShowFocusCues)
                    using (GraphicsPath p = Ui.RoundRect(new RectangleF(1.5f, 1.5f, Width - 3, Height - 3), S(4)))
                    using (Pen pen = new Pen(Ui.Orange, 2f)) g.DrawPath(pen, p);
                // An 8-pixel inset on each side leaves a 24-pixel icon area in a 40-pixel control
                // at a dpi of 1.
                int inset = S(8);
                Icons.DrawBack(g, new RectangleF(inset, inset, Width - inset * 2, Height - inset * 2), Ui.Ink);
            }
        }

        // A custom-drawn language picker. Its list is added to the parent on top of the other rows, and a message filter closes it on a click anywhere outside.
        class LanguageBox : Control {
            private readonly float dpi;
            /// <summary>
            /// Non-null exactly while the list is open; Open and Close both use it as the open
            /// flag.
            /// </summary>
            private LanguageList list;
            /// <summary>
            /// The message filter registered for as long as the list is open.
            /// </summary>
            private ClickAway away;
            /// <summary>
            /// Raised with the chosen code only after the list has been closed and focus returned
            /// to the box.
            /// </summary>
            public event Action<string> Picked;
            private int S(int v) { return (int) Math.Round(v * dpi); }

            public LanguageBox(float dpiScale) {
                dpi = dpiScale;
                Cursor = Ui.Hand;
                TabStop = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            /// <summary>
            /// Returns false, doing nothing, when a list is already open or the box has no parent.
            /// The list is added to the box's parent just below the box and at its width, and
            /// raised above the rows that come after it.
            /// </summary>
            public bool Open() {
                if (list != null || Parent == null) return false;
                list = new LanguageList(dpi, L.Code);
                list.Width = Width;
                list.Location = new Point(Left, Bottom + S(4));
                list.Chosen += delegate(string code) {
                    // Deferred through BeginInvoke so the list finishes its own mouse or key
                    // handler before Close removes and disposes it.
                    BeginInvoke((MethodInvoker) delegate { Close(); Focus(); if (Picked != null) Picked(code); });
                };
                list.Dismissed += delegate { BeginInvoke((MethodInvoker) delegate { Close(); Focus(); }); };
                Parent.Controls.Add(list);
                list.BringToFront();
                list.Focus();
                // An outside click closes the list straight from the filter, without the deferral
                // used for choices.
                away = new ClickAway(this, list, delegate { Close(); });
                Application.AddMessageFilter(away);
                Invalidate();
                return true;
            }

            /// <summary>
            /// The filter is removed before the list check, so it is unregistered even if the list
            /// is already gone. Returns true only when a list was actually closed.
            /// </summary>
            public bool Close() {
                if (away != null) { Application.RemoveMessageFilter(away); away = null; }
                if (list == null) return false;
                LanguageList l = list;
                // The field is cleared before the list is removed, so any call made while it is
                // being disposed already sees the box as closed.
                list = null;
                if (l.Parent != null) l.Parent.Controls.Remove(l);
                l.Dispose();
                // Dispose also calls Close, and by then the box may already be disposed and must
                // not be invalidated.
                if (!IsDisposed) Invalidate();
                return true;
            }

            protected override void Dispose(bool disposing) {
                // Closing here unregisters the application-wide filter, which would otherwise keep
                // a reference to a box that no longer exists.
                if (disposing) Close();
                base.Dispose(disposing);
            }

            protected override void OnMouseDown(MouseEventArgs e) {
                Focus();
                // Toggles the list: Close returns false when nothing was open, and only then does
                // Open run.
                if (!Close()) Open();
                base.OnMouseDown(e);
            }

            protected override bool IsInputKey(Keys k) {
                if (k == Keys.Space || k == Keys.Down || k == Keys.Up) return true;
                return base.IsInputKey(k);
            }

            protected override void OnKeyDown(KeyEventArgs e) {
                // Space, Return and Down all open the list; Open does nothing if it is already
                // open.
                if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return || e.KeyCode == Keys.Down) { Open(); e.Handled = true; }
                base.OnKeyDown(e);
            }

            protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
            protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(Ui.Cream);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                float r = S(4);
                // Insetting by half a pixel with PixelOffsetMode.Half keeps the 1-pixel edge
                // inside the control.
                RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
                using (GraphicsPath path = Ui.RoundRect(rect, r)) {
                    // White box with an ink edge.
                    using (SolidBrush b = new SolidBrush(Ui.White)) g.FillPath(b, path);
                    using (Pen p = new Pen(Ui.Ink, 1f)) g.DrawPath(p, path);
                }
                if (Focused && ShowFocusCues)
                    using (GraphicsPath path = Ui.RoundRect(new RectangleF(2.5f, 2.5f, Width - 5f, Height - 5f), Math.Max(1f, r - 2f)))
                    using (Pen p = new Pen(Ui.Orange, 2f)) g.DrawPath(p, path);

                // Reset before the text is drawn, so only the shapes use the half-pixel offset.
                g.PixelOffsetMode = PixelOffsetMode.Default;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // Shows L.OwnName for L.Code, vertically centred at a 12-pixel left margin.
                string name = L.OwnName(L.Code);
                SizeF ns = g.MeasureString(name, Ui.Body);
                using (SolidBrush b = new SolidBrush(Ui.Ink)) g.DrawString(name, Ui.Body, b, S(12), (Height - ns.Height) / 2f);

                int cs = S(20);
                // A 20-pixel chevron, 12 pixels in from the right edge and centred vertically.
                RectangleF cr = new RectangleF(Width - S(12) - cs, (Height - cs) / 2f, cs, cs);
                if (list != null) {
                    // While the list is open, the chevron is rotated 180° about its own centre;
                    // Save and Restore undo the transform before anything else is drawn.
                    GraphicsState st = g.Save();
                    g.TranslateTransform(cr.X + cs / 2f, cr.Y + cs / 2f);
                    g.RotateTransform(180);
                    Icons.DrawChevronDown(g, new RectangleF(-cs / 2f, -cs / 2f, cs, cs), Ui.Ink);
                    g.Restore(st);
                } else Icons.DrawChevronDown(g, cr, Ui.Ink);
            }
        }

        class LanguageList : Control {
            private readonly float dpi;
            /// <summary>
            /// The code that was current when the list opened; its row carries the tick.
            /// </summary>
            private readonly string current;
            /// <summary>
            /// Row that is highlighted and that Return or Space chooses. It starts on the current
            /// code's row, or on row 0 when IndexOf returns -1.
            /// </summary>
            private int hover;
            public event Action<string> Chosen;
            public event Action Dismissed;
            private int S(int v) { return (int) Math.Round(v * dpi); }
            private int RowH { get { return S(54); } }

            public LanguageList(float dpiScale, string currentCode) {
                dpi = dpiScale;
                current = currentCode;
                hover = Math.Max(0, Array.IndexOf(L.Supported, current));
                Cursor = Ui.Hand;
                TabStop = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // Six pixels of padding above and below, the rows, and 2 for the 1-pixel border.
                // With three entries at a dpi of 1 this is 12 + 162 + 2 = 176.
                Height = S(6) * 2 + RowH * L.Supported.Length + 2;
            }

            private int RowAt(int y) {
                // Uses the same row origin as OnPaint (padding plus the border pixel). Example at
                // a dpi of 1: y 70 gives (70−7)/54 = 1, the second row.
                int i = (y - S(6) - 1) / RowH;
                return i < 0 || i >= L.Supported.Length ? -1 : i;
            }
            protected override void OnMouseMove(MouseEventArgs e) {
                int h = RowAt(e.Y);
                // The highlight moves only when the pointer is over a row; over the padding it
                // keeps the last row.
                if (h >= 0 && h != hover) { hover = h; Invalidate(); }
                base.OnMouseMove(e);
            }
            protected override void OnMouseUp(MouseEventArgs e) {
                base.OnMouseUp(e);
                int h = RowAt(e.Y);
                // Chosen on release rather than on press; base is called first, so its MouseUp
                // handlers run before the choice.
                if (h >= 0 && Chosen != null) Chosen(L.Supported[h]);
            }
            protected override bool IsInputKey(Keys k) {
                if (k == Keys.Up || k == Keys.Down || k == Keys.Return || k == Keys.Space) return true;
                return base.IsInputKey(k);
            }
            protected override void OnKeyDown(KeyEventArgs e) {
                // Down and Up move the highlight but stop at the first and last rows.
                if (e.KeyCode == Keys.Down) { hover = Math.Min(L.Supported.Length - 1, hover + 1); Invalidate(); e.Handled = true; }
                else if (e.KeyCode == Keys.Up) { hover = Math.Max(0, hover - 1); Invalidate(); e.Handled = true; }
                else if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { e.Handled = true; if (Chosen != null) Chosen(L.Supported[hover]); return; }
                else if (e.KeyCode == Keys.Tab && Dismissed != null) { Dismissed(); return; }
                // Return, Space and Tab return before this call, so the base class does not see
                // those keys.
                base.OnKeyDown(e);
            }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(Ui.Cream);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
                using (GraphicsPath path = Ui.RoundRect(rect, S(4))) {
                    using (SolidBrush b = new SolidBrush(Ui.White)) g.FillPath(b, path);
                    // Clipped to the rounded path, so a hover fill on the first or last row does
                    // not paint over the corners. The border is drawn after the clip is reset, so
                    // it sits on top.
                    g.SetClip(path);
                    g.PixelOffsetMode = PixelOffsetMode.Default;
                    g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    for (int i = 0; i < L.Supported.Length; i++) {
                        string code = L.Supported[i];
                        // Same origin as RowAt, so the highlighted row is the one hit-testing
                        // reports.
                        int top = S(6) + 1 + i * RowH;
                        if (i == hover) using (SolidBrush hb = new SolidBrush(Ui.HeadBg)) g.FillRectangle(hb, 1, top, Width - 2, RowH);
                        // Two lines per row: L.OwnName at +7 in the body font, then L.NameHere at
                        // +29 in the small muted font.
                        using (SolidBrush b = new SolidBrush(Ui.Ink)) g.DrawString(L.OwnName(code), Ui.Body, b, S(12), top + S(7));
                        using (SolidBrush b = new SolidBrush(Ui.Mute)) g.DrawString(L.NameHere(code), Ui.Small, b, S(12), top + S(29));
                        if (code == current)
                            Icons.DrawTick(g, new RectangleF(Width - S(12) - S(20), top + (RowH - S(20)) / 2f, S(20), S(20)), Ui.Orange);
                    }
                    g.ResetClip();
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    using (Pen p = new Pen(Ui.Ink, 1f)) g.DrawPath(p, path);
                }
            }
        }

        /// <summary>
        /// Registered as an application message filter only while a language list is open.
        /// </summary>
        class ClickAway : IMessageFilter {
            private readonly Control box, list;
            private readonly Action close;
            public ClickAway(Control box, Control list, Action close) { this.box = box; this.list = list; this.close = close; }
            public bool PreFilterMessage(ref Message m) {
                // Only these three message codes are considered. The filter returns false in every
                // case, so the click is still delivered to whatever it landed on.
                if (m.Msg != 0x201 && m.Msg != 0x204 && m.Msg != 0xA1) return false;
                // FromHandle returns null for a window that isn't a WinForms control, and such a
                // click counts as outside.
                Control c = Control.FromHandle(m.HWnd);
                // Contains also covers child controls of the box or the list.
                bool inside = c != null && (c == box || c == list || box.Contains(c) || list.Contains(c));
                if (!inside) close();
                return false;
            }
        }

        /// <summary>The shortcut, drawn the way it'd be read: each key its own cap with the plus signs between them, so "Ctrl+Shift+H" doesn't look like one word you have to decode.</summary>
        class KeyCaps : Control {
            private readonly float dpi;
            private readonly string[] parts;
            int S(int v) { return (int) Math.Round(v * dpi); }

            public KeyCaps(string combo, float dpiScale) {
                dpi = dpiScale;
                // "Ctrl+Shift+H" splits into Ctrl, Shift and H. An empty part, as in "Ctrl++",
                // becomes a cap without text, which the Length checks below handle.
                parts = combo.Split('+');
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                TabStop = false;
            }

            // The modifier names are translated; any other key is drawn as it comes.
            private static string Label(string part) {
                if (part == "Ctrl") return L.T("Ctrl");
                if (part == "Shift") return L.T("Shift");
                return part;
            }

            private float CapWidth(Graphics g, string part) {
                string label = Label(part);
                // Label width plus 20, which is 10 on each side and matches the 10-pixel text
                // offset in OnPaint.
                float tw = (label.Length > 0 ? g.MeasureString(label, Ui.Mono).Width : 0) + S(20);
                // The Shift cap is widened for its 16-pixel glyph, plus a 4-pixel gap when there
                // is a label in front of it.
                if (part == "Shift") tw += (label.Length > 0 ? S(4) : 0) + S(16);
                return tw;
            }
            public Size Measure(Graphics g) {
                // Adds up the caps with a "+" and 6 pixels on each side of it between neighbours,
                // the same steps OnPaint advances by.
                float sum = 0, plusW = g.MeasureString("+", Ui.Mono).Width;
                for (int i = 0; i < parts.Length; i++) {
                    if (i > 0) sum += S(6) + plusW + S(6);
                    sum += CapWidth(g, parts[i]);
                }
                // The extra pixel makes room for the last cap's right border, which DrawRectangle
                // draws one pixel past the width. The height is a fixed 32.
                return new Size((int) Math.Ceiling(sum) + 1, S(32));
            }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(Ui.Cream);
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                SizeF ps = g.MeasureString("+", Ui.Mono);
                float x = 0;
                for (int i = 0; i < parts.Length; i++) {
                    if (i > 0) {
                        x += S(6);
                        using (SolidBrush b = new SolidBrush(Ui.Mute)) g.DrawString("+", Ui.Mono, b, x, (Height - ps.Height) / 2f);
                        x += ps.Width + S(6);
                    }
                    // Each key is its own cap rather than one long bordered box, so a first-time user sees separate things to press.
                    float tw = CapWidth(g, parts[i]);
                    // Height − 1 keeps the bottom border inside the control.
                    Rectangle cap = new Rectangle((int) x, 0, (int) tw, Height - 1);
                    using (Pen p = new Pen(Ui.TanLine, 1f)) g.DrawRectangle(p, cap);
                    string label = Label(parts[i]);
                    float lx = x + S(10);
                    // The Shift cap gets its arrow glyph after the label.
                    float textW = 0;
                    if (label.Length > 0) {
                        SizeF ts = g.MeasureString(label, Ui.Mono);
                        // Includes the 4-pixel gap that comes before the Shift glyph.
                        textW = ts.Width + S(4);
                        using (SolidBrush b = new SolidBrush(Ui.Ink)) g.DrawString(label, Ui.Mono, b, lx, (Height - ts.Height) / 2f);
                    }
                    if (parts[i] == "Shift")
                        Icons.DrawShift(g, new RectangleF(lx + textW, (Height - S(16)) / 2f, S(16), S(16)), Ui.Ink);
                    x += tw;
                }
            }
        }

        class LicenseBand : Panel {
            private readonly float dpi;
            /// <summary>
            /// Shown only on the free tier; OnPaint sets its visibility.
            /// </summary>
            private readonly FlatButton enter;
            public event Action EnterKey;
            /// <summary>
            /// Raised by a click on the band itself, not on the button, and only while
            /// License.IsPro is false.
            /// </summary>
            public event Action UpgradeClick;
            int S(int v) { return (int) Math.Round(v * dpi); }

            public LicenseBand(float dpiScale) {
                dpi = dpiScale;
                BackColor = Ui.Orange;
                Cursor = Ui.Hand;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                enter = new FlatButton(L.T("Enter license key"), false);
                enter.Backdrop = Ui.Orange;
                enter.Glyph = Icons.DrawKeyBadge;
                // Sized to its text and glyph before it is placed.
                using (Graphics g = CreateGraphics()) enter.Size = enter.Measure(g);
                enter.Click += delegate { if (EnterKey != null) EnterKey(); };
                Controls.Add(enter);
                // Clicks on the button go to the button's own handler.
                Click += delegate { if (!License.IsPro && UpgradeClick != null) UpgradeClick(); };
                Resize += delegate { PlaceButton(); };
                PlaceButton();
            }

            void PlaceButton() {
                // Right-aligned with a 24-pixel margin and centred on MeasureHeight, which is the
                // height AddBand gives the band.
                enter.Location = new Point(ClientSize.Width - S(24) - enter.Width,
                    (MeasureHeight() - enter.Height) / 2);
            }

            /// <summary>
            /// Returns a new font on each call; every caller disposes it with using.
            /// </summary>
            Font HeadFont() { return Ui.Pt(Ui.Display.FontFamily, 22, FontStyle.Bold); }
            static float MetricPx(Graphics g, Font f, int cell) {
                // Turns font design units into pixels: points × DpiY / 72 is the em in pixels,
                // scaled by cell / em height. A 22-point font at 96 DPI has a 29.3-pixel em, so
                // 1854 of 2048 units is about 26.6 pixels.
                return f.SizeInPoints * g.DpiY / 72f * cell / f.FontFamily.GetEmHeight(f.Style);
            }
            static float AscentPx(Graphics g, Font f) { return MetricPx(g, f, f.FontFamily.GetCellAscent(f.Style)); }
            static float GlyphHPx(Graphics g, Font f) {
                FontFamily ff = f.FontFamily;
                return MetricPx(g, f, ff.GetCellAscent(f.Style) + ff.GetCellDescent(f.Style));
            }
            static float LeadingPx(Graphics g, Font f) {
                FontFamily ff = f.FontFamily;
                // Line spacing minus ascent and descent. HeadY and BodyY subtract it from the y
                // they pass to DrawString, which moves each line up by that amount.
                return MetricPx(g, f, ff.GetLineSpacing(f.Style) - ff.GetCellAscent(f.Style) - ff.GetCellDescent(f.Style));
            }
            /// <summary>
            /// The block is the heading's ascent, a 4-pixel gap, and the body font's full ascent
            /// plus descent.
            /// </summary>
            float BlockH(Graphics g, Font hf) { return AscentPx(g, hf) + S(4) + GlyphHPx(g, Ui.Body); }
            /// <summary>
            /// Centres that block vertically in the band.
            /// </summary>
            float BlockTop(Graphics g, Font hf) { return (Height - BlockH(g, hf)) / 2f; }
            float HeadY(Graphics g, Font hf) { return BlockTop(g, hf) - LeadingPx(g, hf); }
            /// <summary>
            /// The body starts below the heading's ascent and the gap, corrected for the body
            /// font's leading.
            /// </summary>
            float BodyY(Graphics g, Font hf) { return BlockTop(g, hf) + AscentPx(g, hf) + S(4) - LeadingPx(g, Ui.Body); }
            public int MeasureHeight() {
                using (Graphics g = CreateGraphics())
                using (Font hf = HeadFont()) return (int) Math.Ceiling(BlockH(g, hf)) + S(24) * 2;
            }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(Ui.Orange);
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // Read on every paint, so a repaint is enough for the band to follow a licence
                // change; the button's visibility and the cursor are set here for the same reason.
                bool pro = License.IsPro;
                enter.Visible = !pro;
                Cursor = pro ? Cursors.Default : Ui.Hand;
                string head = pro ? L.T("PRO · Protects any number of windows") : L.T("FREE tier · Protects 1 window at a time");
                string body = pro ? L.T("Pop-ups and new windows are protected on their own") : L.T("Pro protects as many windows as you like, follows their pop-ups on its own.");
                using (Font hf = HeadFont()) {
                    using (SolidBrush w = new SolidBrush(Ui.White)) {
                        g.DrawString(head, hf, w, S(18), HeadY(g, hf));
                        g.DrawString(body, Ui.Body, w, S(22), BodyY(g, hf));
                    }
                }
            }
        }

        class LinkButton : Control {
            /// <summary>
            /// Ui.Red at alpha 0x4D (77 of 255), the faint underline shown at rest.
            /// </summary>
            private static readonly Color Rest = Color.FromArgb(0x4D, Ui.Red);
            /// <summary>
            /// sweep runs from 0 to 1 and is the share of the underline drawn in full red.
            /// </summary>
            private bool hot; private float sweep;
            /// <summary>
            /// Time of the previous animation step; the step length comes from real elapsed time,
            /// not from the timer interval.
            /// </summary>
            private DateTime last; private readonly Timer anim = new Timer();
            public LinkButton(string text) {
                Text = text; Font = Ui.Body; Cursor = Ui.Hand; TabStop = true;
                anim.Interval = 15; anim.Tick += delegate { Step(); };
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            protected override void Dispose(bool disposing) { if (disposing) anim.Dispose(); base.Dispose(disposing); }
            /// <summary>
            /// Text width plus Ui.P(8) on each side; the height is Ui.P(30).
            /// </summary>
            public Size Measure(Graphics g) { return new Size(Ui.P(8) * 2 + (int) Math.Ceiling(g.MeasureString(Text, Font).Width), Ui.P(30)); }
            private void SetHot(bool on) {
                // With UI effects turned off the underline jumps straight to its end state instead of animating.
                hot = on; last = DateTime.UtcNow;
                if (!SystemInformation.UIEffectsEnabled) { sweep = on ? 1f : 0f; Invalidate(); }
                else anim.Start();
            }
            private void Step() {
                DateTime now = DateTime.UtcNow;
                // A full sweep takes 180 ms: a 15 ms tick adds about 0.083, so about 12 ticks. The
                // value is clamped to 0…1 and the timer stops once it reaches the end for the
                // current state.
                float dt = (float) (now - last).TotalMilliseconds / 180f; last = now;
                sweep = Math.Max(0f, Math.Min(1f, sweep + (hot ? dt : -dt)));
                Invalidate();
                if (sweep == (hot ? 1f : 0f)) anim.Stop();
            }
            protected override void OnMouseEnter(EventArgs e) { SetHot(true); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { SetHot(false); base.OnMouseLeave(e); }
            protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
            protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
            protected override bool IsInputKey(Keys k) { return k == Keys.Space || k == Keys.Return || base.IsInputKey(k); }
            protected override void OnKeyDown(KeyEventArgs e) {
                if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { OnClick(EventArgs.Empty); e.Handled = true; }
                base.OnKeyDown(e);
            }

            // Where the letters sit within the line box GDI gives, which it does not expose: an "x" is drawn and the lowest inked row is found, so the underline lands just below the baseline rather than on descenders or in mid-air.
            private static int BaselineRow(Font f) {
                // The bitmap is 1.5× the font height wide (at least 16) and 1.6× tall, with room
                // for the glyph. It is rebuilt on every paint.
                using (Bitmap bmp = new Bitmap(Math.Max(16, (int) (f.Height * 1.5f)), (int) Math.Ceiling(f.Height * 1.6f))) {
                    using (Graphics g = Graphics.FromImage(bmp))
                    using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic)) {
                        g.Clear(Color.White);
                        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                        g.DrawString("x", f, Brushes.Black, 0, 0, sf);
                    }
                    for (int y = bmp.Height - 1; y >= 0; y--)
                        for (int x = 0; x < bmp.Width; x++) {
                            Color c = bmp.GetPixel(x, y);
                            // Rows are scanned from the bottom up, and the first pixel whose
                            // channel sum is below 510 (of 765 for white) counts as ink. One is
                            // added so the row just below the ink is returned.
                            if (c.R + c.G + c.B < 510) return y + 1;
                        }
                }
                // Used only if no inked pixel is found.
                return (int) Math.Round(f.Height * 0.8f);
            }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(Ui.Cream);
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                SizeF ts; float textLeft, textTop;
                // A typographic format with NoWrap measures the text without the default side
                // padding, so the centring and the underline span match what is drawn.
                using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic)) {
                    sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
                    ts = g.MeasureString(Text, Font, 100000, sf);
                    // Rounded to whole pixels so the text and the underline start on the same
                    // column.
                    textLeft = (float) Math.Round((Width - ts.Width) / 2f);
                    textTop = (float) Math.Round((Height - ts.Height) / 2f);
                    using (SolidBrush w = new SolidBrush(Ui.Red)) g.DrawString(Text, Font, w, textLeft, textTop, sf);
                }
                // The underline starts at the baseline found in BaselineRow, Ui.P(3) lower.
                float uy = textTop + BaselineRow(Font) + Ui.P(3);
                // At least one pixel thick.
                float t = Math.Max(1f, Ui.P(1));
                float l = textLeft, r = (float) Math.Round(textLeft + ts.Width);
                // Antialiasing is switched off so the fractional rectangles get hard edges; the
                // previous mode is put back afterwards.
                SmoothingMode m = g.SmoothingMode; g.SmoothingMode = SmoothingMode.None;
                using (SolidBrush b = new SolidBrush(Rest)) g.FillRectangle(b, l, uy, r - l, t);
                // Ease-out cubic, so a quick sweep past doesn't smear the whole text red.
                float e2 = 1f - (1f - sweep) * (1f - sweep) * (1f - sweep);
                if (e2 > 0) using (SolidBrush b = new SolidBrush(Ui.Red)) g.FillRectangle(b, l, uy, (float) Math.Round((r - l) * e2), t);
                g.SmoothingMode = m;
                if (Focused && ShowFocusCues)
                    using (Pen p = new Pen(Ui.Orange, 2f)) g.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
            }
        }

        class AppLine : Control {
            private readonly string name, status;
            /// <summary>
            /// gap is the space between name and status on one line, lineH the height of the first
            /// line, and below the space before a wrapped status.
            /// </summary>
            private readonly int gap, lineH, below;
            /// <summary>
            /// Set by Fit and used by OnPaint, so Fit must run before the line is painted.
            /// </summary>
            private int nameW;
            /// <summary>
            /// Also set by Fit; AddAlwaysList reads it to place the row's icon.
            /// </summary>
            public bool Beside { get; private set; }
            public AppLine(string nameText, string statusText, int gapPx, int lineHeightPx, int belowPx) {
                name = nameText; status = statusText; gap = gapPx; lineH = lineHeightPx; below = belowPx;
                TabStop = false;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            static readonly Color StatusInk = Color.FromArgb(0x55, 0x55, 0x55);
            /// <summary>
            /// A new format on each call; every caller disposes it.
            /// </summary>
            static StringFormat Fmt(bool wrap) {
                StringFormat f = new StringFormat(StringFormat.GenericTypographic);
                f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                if (!wrap) f.FormatFlags |= StringFormatFlags.NoWrap;
                f.Trimming = StringTrimming.EllipsisCharacter;
                return f;
            }
            /// <summary>
            /// Returns the height the line needs at width w. Example: w 300, name 120, gap 4,
            /// status 150 gives 274 ≤ 300, so the status goes beside and the height is lineH. A
            /// 200-wide status wraps, and the height becomes lineH + below + the wrapped status
            /// height.
            /// </summary>
            public int Fit(Graphics g, int w) {
                int nw, sw;
                using (StringFormat f = Fmt(false)) {
                    nw = (int) Math.Ceiling(g.MeasureString(name, Ui.Body, 100000, f).Width);
                    sw = (int) Math.Ceiling(g.MeasureString(status, Ui.Body, 100000, f).Width);
                    // A name wider than w is capped there and trimmed with an ellipsis when drawn.
                    nameW = Math.Min(nw, w);
                    // The status goes beside the name when both fit on one line, otherwise it wraps underneath.
                    Beside = nameW + gap + sw <= w;
                }
                if (Beside) return lineH;
                using (StringFormat f = Fmt(true))
                    return lineH + below + (int) Math.Ceiling(g.MeasureString(status, Ui.Body, w, f).Height);
            }
            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(Ui.Cream);
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (StringFormat f = Fmt(false)) {
                    // Both parts of the first line share the font and are centred vertically in the same line height.
                    f.LineAlignment = StringAlignment.Center;
                    using (SolidBrush b = new SolidBrush(Ui.Ink))
                        g.DrawString(name, Ui.Body, b, new RectangleF(0, 0, Beside ? nameW + 1 : Width, lineH), f);
                    using (SolidBrush b = new SolidBrush(StatusInk)) {
                        if (Beside) g.DrawString(status, Ui.Body, b, new RectangleF(nameW + gap, 0, Math.Max(0, Width - nameW - gap), lineH), f);
                        else using (StringFormat f2 = Fmt(true)) g.DrawString(status, Ui.Body, b, new RectangleF(0, lineH + below, Width, Math.Max(0, Height - lineH - below)), f2);
                    }
                }
            }
        }

        class WarnNote : Control {
            /// <summary>
            /// The colour for both the triangle and the text.
            /// </summary>
            private static readonly Color Amber = Color.FromArgb(0xB4, 0x53, 0x09);
            private readonly float dpi;
            private readonly string text;
            public WarnNote(string message, float dpiScale) {
                text = message; dpi = dpiScale; TabStop = false;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            int S(float v) { return (int) Math.Round(v * dpi); }
            /// <summary>
            /// 16 for the icon plus 8 of gap before the text.
            /// </summary>
            public int TextLeft { get { return S(16) + S(8); } }
            /// <summary>
            /// AddWarning measures the text at this same width, so the measured height matches what
            /// is drawn.
            /// </summary>
            public int TextWidth(int boxW) { return boxW - TextLeft; }
            // A little padding above and below the text, so it isn't drawn through the note's top or bottom edge.
            public int PadY { get { return S(2); } }
            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(Ui.Cream);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float lineH = Ui.Small.GetHeight(g);
                // The 16-pixel icon is centred on the first line of text.
                Icons.DrawWarnMicro(g, new RectangleF(0, PadY + (lineH - S(16)) / 2f, S(16), S(16)), Amber);
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (SolidBrush b = new SolidBrush(Amber))
                    g.DrawString(text, Ui.Small, b, new RectangleF(TextLeft, PadY, TextWidth(Width), Height - PadY));
            }
        }

        class GroupLabel : Control {
            private readonly float dpi;
            public GroupLabel(string text, float dpiScale) {
                dpi = dpiScale; Text = text;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                TabStop = false;
            }
            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                // One pixel smaller, so the right and bottom border lines are drawn inside the
                // control.
                Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
                using (SolidBrush b = new SolidBrush(Ui.HeadBg)) g.FillRectangle(b, r);
                using (Pen p = new Pen(Ui.TanLine, 1f)) g.DrawRectangle(p, r);
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // The height of "X" is used to centre the uppercased label vertically.
                SizeF cap = g.MeasureString("X", Ui.Label);
                Ui.DrawTracked(g, Text.ToUpperInvariant(), Ui.Label, Ui.Ink,
                    (int) Math.Round(12 * dpi), (Height - cap.Height) / 2f, (int) Math.Round(2 * dpi));
            }
        }

        class Toggle : Control {
            /// <summary>
            /// Setting this field neither repaints nor raises Changed; code that sets it after
            /// creation calls Invalidate itself.
            /// </summary>
            public bool On;
            public event Action<bool> Changed;
            private readonly float dpi;
            public Toggle(float dpiScale) {
                dpi = dpiScale;
                // 44×24 at a dpi of 1.
                Size = new Size((int) Math.Round(44 * dpi), (int) Math.Round(24 * dpi));
                Cursor = Ui.Hand; TabStop = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            protected override bool IsInputKey(Keys k) {
                return k == Keys.Space || base.IsInputKey(k);
            }
            protected override void OnKeyDown(KeyEventArgs e) {
                if (e.KeyCode == Keys.Space) { Flip(); e.Handled = true; }
                base.OnKeyDown(e);
            }
            /// <summary>
            /// A press takes focus and flips at once, without waiting for the release.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e) { Focus(); Flip(); base.OnMouseDown(e); }
            protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
            protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
            /// <summary>
            /// The new state is passed to Changed, which AddToggle connects to the owner's setting.
            /// </summary>
            private void Flip() { On = !On; Invalidate(); if (Changed != null) Changed(On); }
            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.Clear(Ui.Cream);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                int inset = (int) Math.Round(3 * dpi);
                // The track is a capsule inset by 1.5 with end circles of diameter Height − 3.
                float bw = 1.5f, d = Height - 2 * bw;
                using (GraphicsPath p = new GraphicsPath()) {
                    p.AddArc(bw, bw, d, d, 90, 180);
                    p.AddArc(Width - bw - d, bw, d, d, 270, 180);
                    p.CloseFigure();
                    using (SolidBrush b = new SolidBrush(On ? Ui.Orange : Color.FromArgb(220, 213, 200))) g.FillPath(b, p);
                    // The off state gets a darker outline that the orange on state doesn't have.
                    if (!On) using (Pen pen = new Pen(Color.FromArgb(198, 188, 172), 1f)) g.DrawPath(pen, p);
                    // The ink focus outline is drawn over whichever track outline is there.
                    if (Focused && ShowFocusCues) using (Pen pen = new Pen(Ui.Ink, 1.5f)) g.DrawPath(pen, p);
                }
                int d2 = Height - 2 * inset;
                // Knob diameter is Height minus twice the inset. At a dpi of 1 that is 24 − 6 =
                // 18, and the knob sits at x 3 when off or 44 − 18 − 3 = 23 when on.
                int x = On ? Width - d2 - inset : inset;
                int y = (Height - d2) / 2;
                // A faint shadow one pixel below the white knob.
                using (SolidBrush b = new SolidBrush(Color.FromArgb(28, 0, 0, 0))) g.FillEllipse(b, x, y + 1, d2, d2);
                using (SolidBrush b = new SolidBrush(Ui.White)) g.FillEllipse(b, x, y, d2, d2);
            }
        }

        /// <summary>
        /// Forces a full rebuild even when the width hasn't changed; the startup toggle uses it
        /// because the app list's warning depends on that setting.
        /// </summary>
        public void Rebuild() { builtW = -1; Build(); }
        void Build() {
            // Usable width is the client width minus horizontal padding and Scale(18). An 800-wide
            // panel at a dpi of 1 gives 800 − 64 − 18 = 718.
            int w = ClientSize.Width - Padding.Horizontal - Scale(18);
            // Below Scale(300), or at the width of the last build, the current rows are kept as
            // they are.
            if (w < Scale(300) || w == builtW) return;
            builtW = w; colW = w;
            int keep = col.VerticalScroll.Value;
            // Control locations in an auto-scrolling panel are relative to the visible area, so
            // the column is scrolled to the top before rows are placed at their absolute y values.
            col.AutoScrollPosition = new Point(0, 0);
            col.SuspendLayout();
            // Each old control is removed and disposed. Disposing the language box also closes an
            // open list and unregisters its filter.
            while (col.Controls.Count > 0) { Control c = col.Controls[0]; col.Controls.Remove(c); c.Dispose(); }
            // Each helper returns the y where the next row starts; the Scale(20) steps add space
            // between groups.
            int y = 0;
            y = AddHeading(col, y);
            y = AddBand(col, y);
            y = AddGroup(col, y, L.T("General"));
            y = AddKeys(col, y, L.T("Shortcut to protect the window you're working in"),
                L.T("Press this in any app. It works even when Bradevex is sitting in the corner by the clock."),
                owner.HotkeyText);
            y = AddLanguage(col, y);
            y += Scale(20);
            y = AddGroup(col, y, L.T("Auto protect"));
            y = AddAlwaysList(col, y);
            y += Scale(20);
            y = AddGroup(col, y, L.T("While it's running"));
            y = AddToggle(col, y, L.T("Keep protecting when I close this window"),
                L.T("Bradevex keeps working from the little icon by the clock."),
                owner.TrayOnClose, delegate(bool v) { owner.TrayOnClose = v; });
            y = AddToggle(col, y, L.T("Keep Bradevex invisible to viewers"),
                L.T("People watching your shared screen won't see this app at all."),
                owner.HideSelf, delegate(bool v) { owner.HideSelf = v; });
            if (!AppPackage.Packaged)
                y = AddToggle(col, y, L.T("Start automatically when my computer starts"),
                    L.T("Opens quietly in the background so it's ready before you share."),
                    owner.StartWithWindows, delegate(bool v) { owner.StartWithWindows = v; if (AlwaysList.Count > 0) BeginInvoke((MethodInvoker) Rebuild); });
            else y = AddStoreStartupToggle(col, y);
            y += Scale(20);
            y = AddGroup(col, y, L.T("If something looks wrong"));
            y = AddToggle(col, y, L.T("Compatibility mode"),
                L.T("Only turn this on if a protected window looks black or frozen to you. Some apps may still go black. Either way, viewers can't see your real content."),
                owner.CompatMirror, delegate(bool v) { owner.CompatMirror = v; });
            y += Scale(20);
            y = AddGroup(col, y, L.T("Updates"));
            y = AddVersion(col, y);
            col.ResumeLayout();
            // The earlier scroll value is restored once layout resumes, and the thumb is repainted
            // to match it.
            if (keep > 0) { col.AutoScrollPosition = new Point(0, keep); thumb.Invalidate(); }
        }

        int AddHeading(Panel p, int y) {
            BackArrow back = new BackArrow(dpi);
            // Three down so the 40-pixel arrow sits centred in the 46-pixel heading row.
            back.Location = new Point(0, y + Scale(3));
            // this.back refers to the field, because the local variable named back hides it.
            back.Click += delegate { this.back(); };
            p.Controls.Add(back);
            // The feedback button sits in the heading's right corner; its tooltip names it.
            FlatButton msg = new FlatButton("", false);
            msg.Glyph = Icons.DrawFeedback;
            msg.Size = new Size(Scale(46), Scale(46));
            msg.Location = new Point(colW - msg.Width, y);
            msg.Click += delegate { owner.ShowFeedback(); };
            p.Controls.Add(msg);
            if (tips != null) tips.Attach(msg, L.T("Report a problem or suggest something"));
            Label t = new Label();
            t.Text = L.T("The boring but useful bit");
            t.Font = Ui.Pt(Ui.Display.FontFamily, 24, FontStyle.Regular);
            t.AutoSize = false; t.TextAlign = ContentAlignment.MiddleLeft;
            // The title fills the space between the arrow and the feedback button, with 16 pixels
            // of gap on each side.
            t.Size = new Size(colW - back.Width - Scale(16) - msg.Width - Scale(16), Scale(46));
            t.Location = new Point(back.Width + Scale(16), y);
            p.Controls.Add(t);
            // 72 pixels from the top of the heading to the next row.
            return y + Scale(72);
        }
        int AddVersion(Panel p, int y) {
            Label l = new Label();
            l.Text = L.F("You're running {0} {1}", "Bradevex", UpdateCheck.BuildId);
            l.Font = Ui.Body;
            l.AutoSize = false;
            // Provisional width; it is narrowed once the button has been measured and placed.
            l.Size = new Size(colW - Scale(220), Scale(24));
            l.Location = new Point(Scale(12), y);
            p.Controls.Add(l);

            Label state = new Label();
            state.Font = Ui.Small; state.ForeColor = Ui.Mute; state.AutoSize = false;
            state.Size = new Size(colW - Scale(220), Scale(20));
            state.Location = new Point(Scale(12), y + Scale(26));
            state.Text = AppPackage.Packaged ? L.T("Updates arrive automatically through the Microsoft Store.") : L.T("Looks for a newer version once a day, on its own.");
            p.Controls.Add(state);

            // The Store manages its own updates, so the check button is left out there.
            if (AppPackage.Packaged) return y + Scale(52);

            FlatButton go = new FlatButton(L.T("Check for updates"), false);
            using (Graphics g = CreateGraphics()) go.Size = go.Measure(g);
            go.Location = new Point(colW - go.Width, y + Scale(2));
            p.Controls.Add(go);
            // Both text lines are narrowed so they stop short of the button.
            int textW = Math.Min(l.Width, go.Left - Scale(12) - Scale(16));
            l.Width = textW; state.Width = textW;

            // Once a newer version is found, the button opens its download page instead of checking again.
            string url = null;
            go.Click += delegate {
                // Only http or https links are opened, and any failure to start them is ignored.
                if (url != null) { if (IsWebLink(url)) { try { Process.Start(url); } catch { } } return; }
                // Disabled while the check runs, so repeated clicks don't start overlapping
                // checks.
                go.Enabled = false; go.Text = L.T("Checking…");
                go.Invalidate();
                UpdateCheck.CheckNow(delegate(UpdateCheck.Verdict v, string latest, string where) {
                    // Build may have disposed these controls while the check ran; in that case the
                    // result is dropped.
                    if (state.IsDisposed || !p.IsHandleCreated) return;
                    // The result is applied through the column's BeginInvoke, so the labels are
                    // changed on the thread that owns them.
                    p.BeginInvoke((MethodInvoker) delegate {
                        // Checked again, because a rebuild can run between the BeginInvoke and
                        // this delegate.
                        if (state.IsDisposed || go.IsDisposed) return;
                        go.Enabled = true;
                        if (v == UpdateCheck.Verdict.Newer) {
                            state.Text = L.F("Version {0} is available.", latest);
                            state.ForeColor = Ui.Ink;
                            url = where;
                            go.Text = L.T("Get it");
                        } else if (v == UpdateCheck.Verdict.UpToDate) {
                            state.Text = L.T("This is the newest version.");
                            go.Text = L.T("Check for updates");
                        } else {
                            state.Text = L.T("Couldn't reach the update server. Check your connection.");
                            go.Text = L.T("Check for updates");
                        }
                        go.Invalidate();
                    });
                });
            };
            return y + Scale(52);
        }
        static bool IsWebLink(string link) {
            Uri uri;
            // Only an absolute URI with an http or https scheme passes; a relative path or any
            // other scheme is rejected.
            return Uri.TryCreate(link, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }
        int AddGroup(Panel p, int y, string title) {
            GroupLabel gl = new GroupLabel(title, dpi);
            gl.Location = new Point(0, y);
            gl.Size = new Size(colW, Scale(32));
            p.Controls.Add(gl);
            // The 32-pixel label plus 12 pixels of space below it.
            return y + Scale(44);
        }
        int AddKeys(Panel p, int y, string title, string hint, string combo) {
            KeyCaps caps = new KeyCaps(combo, dpi);
            // The caps are measured first, because the row text is narrowed by their width.
            using (Graphics g = CreateGraphics()) caps.Size = caps.Measure(g);
            p.Controls.Add(caps);
            int textH = AddRowText(p, y, title, hint, caps.Width);
            // Right-aligned and centred vertically on the text block, never above the row's top.
            caps.Location = new Point(colW - caps.Width, y + Math.Max(0, (textH - caps.Height) / 2));
            return y + textH + Scale(20);
        }
        int AddLanguage(Panel p, int y) {
            LanguageBox box = new LanguageBox(dpi);
            box.Size = new Size(Scale(200), Scale(40));
            // A pick goes straight to the owner, which receives the chosen code.
            box.Picked += owner.PickLanguage;
            p.Controls.Add(box);
            int textH = AddRowText(p, y, L.T("Language"),
                L.T("Bradevex uses your Windows language until you pick one here."), box.Width);
            // Placed the same way as the key caps: right-aligned and centred on the text block.
            box.Location = new Point(colW - box.Width, y + Math.Max(0, (textH - box.Height) / 2));
            languageBox = box;
            return y + textH + Scale(20);
        }
        // Closes an open language list and puts focus back on its box; returns whether there was one to close.
        public bool CloseDropdown() {
            if (languageBox == null || languageBox.IsDisposed || !languageBox.Close()) return false;
            languageBox.Focus();
            return true;
        }
        int AddBand(Panel p, int y) {
            LicenseBand band = new LicenseBand(dpi);
            // Height from MeasureHeight, so PlaceButton's centring matches the real height.
            band.Size = new Size(colW, band.MeasureHeight());
            band.Location = new Point(0, y);
            band.EnterKey += owner.ShowLicenseDialog;
            band.UpgradeClick += owner.ShowUpgrade;
            p.Controls.Add(band);
            return y + band.Height + Scale(24);
        }
        int AddStoreStartupToggle(Panel p, int y) {
            StoreStartup.Status now = StoreStartup.Current();
            // For any status other than these three, the row is left out and y comes back
            // unchanged.
            if (now != StoreStartup.Status.On && now != StoreStartup.Status.Off && now != StoreStartup.Status.OffInWindowsSettings)
                return y;
            bool offInWindows = now == StoreStartup.Status.OffInWindowsSettings;
            Toggle t = new Toggle(dpi);
            t.On = now == StoreStartup.Status.On;
            t.Location = new Point(colW - t.Width, y + Scale(2));
            t.Changed += delegate(bool wanted) {
                // When startup was switched off in system settings, SetEnabled is not called and
                // the original status stands. Turning the switch on then opens the system startup
                // page, and the switch falls back to off because the status is still not On.
                StoreStartup.Status r = offInWindows ? now : StoreStartup.SetEnabled(wanted);
                if (wanted && r == StoreStartup.Status.OffInWindowsSettings) {
                    try { Process.Start("ms-settings:startupapps"); } catch { }
                }
                bool on = r == StoreStartup.Status.On;
                // Whenever the outcome differs from what the user asked for, the switch is set
                // back to the real state and repainted.
                if (on != wanted) { t.On = on; t.Invalidate(); }
            };
            p.Controls.Add(t);
            string note = offInWindows ? L.T("Switched off in Windows Settings, so only Windows can turn it back on. This switch opens that page.") : L.T("Opens quietly in the background so it's ready before you share.");
            return y + AddRowText(p, y, L.T("Start automatically when my computer starts"), note, t.Width) + Scale(20);
        }
        int AddAlwaysList(Panel p, int y) {
            int textW = colW - Scale(24);
            var apps = AlwaysList.Apps;
            if (apps.Count == 0)
                return AddNote(p, y, L.T("No apps yet. Press the heart beside a window to add its app."), Ui.Mute, textW) + Scale(8);
            foreach (KeyValuePair<string, string> pair in apps) {
                string app = pair.Key;
                LinkButton rm = new LinkButton(L.T("Remove"));
                // The remove link is measured first, because the text width depends on its width.
                using (Graphics g = CreateGraphics()) rm.Size = rm.Measure(g);
                // app is a fresh local in each iteration, so each link removes its own entry.
                rm.Click += delegate { owner.RemoveAlways(app); };
                p.Controls.Add(rm);

                // Each row: the app's icon, its name with its status, and a remove link, all centred on the row's height.
                int left = Scale(12) + Scale(24) + Scale(8);
                int txtW = colW - left - rm.Width - Scale(16);
                AppLine line = new AppLine(pair.Value, "(" + owner.AlwaysStatus(app) + ")",
                    Scale(4), Scale(24), Scale(2));
                int textH;
                using (Graphics g = CreateGraphics()) textH = line.Fit(g, txtW);
                // The row is as tall as the taller of the text and the link, and the shorter one
                // is centred against it.
                int blockH = Math.Max(textH, rm.Height);
                int off = (blockH - textH) / 2;
                line.Size = new Size(txtW, textH);
                line.Location = new Point(left, y + off);
                p.Controls.Add(line);

                PictureBox pic = new PictureBox();
                pic.Size = new Size(Scale(24), Scale(24));
                pic.SizeMode = PictureBoxSizeMode.Zoom;
                pic.Image = owner.AlwaysIcon(app);
                // The picture box disposes its image when it is disposed, so each rebuild releases
                // the images of the rows it replaced.
                pic.Disposed += delegate { if (pic.Image != null) pic.Image.Dispose(); };
                // On a single-line row the icon lines up with the text; on a wrapped row it is centred on the row.
                pic.Location = new Point(Scale(12), line.Beside ? y + off : y + (blockH - Scale(24)) / 2);
                p.Controls.Add(pic);

                // The link is centred vertically on the row at the right edge.
                rm.Location = new Point(colW - rm.Width, y + (blockH - rm.Height) / 2);
                y += blockH + Scale(14);
            }
            // Without starting with the computer, these apps are protected only while the program runs.
            if (!owner.StartsWithWindows)
                y = AddWarning(p, y, L.T("Bradevex isn't set to start with your computer, so these are protected only while it's open."), textW);
            return y;
        }
        // A warning carries the triangle icon as well as the amber colour, so it doesn't rely on colour alone.
        int AddWarning(Panel p, int y, string text, int w) {
            WarnNote wn = new WarnNote(text, dpi);
            int textH;
            using (Graphics g = CreateGraphics())
                textH = (int) Math.Ceiling(g.MeasureString(text, Ui.Small, wn.TextWidth(w)).Height) + wn.PadY * 2;
            wn.Size = new Size(w, textH);
            wn.Location = new Point(Scale(12), y);
            p.Controls.Add(wn);
            return y + textH + Scale(8);
        }
        int AddNote(Panel p, int y, string text, Color color, int w) {
            Label l = new Label();
            l.Text = text; l.Font = Ui.Small; l.ForeColor = color; l.AutoSize = false;
            int textH;
            using (Graphics g = CreateGraphics())
                textH = (int) Math.Ceiling(g.MeasureString(text, Ui.Small, w).Height) + Scale(4);
            l.Size = new Size(w, textH); l.Location = new Point(Scale(12), y);
            p.Controls.Add(l);
            return y + textH + Scale(8);
        }
        int AddToggle(Panel p, int y, string title, string hint, bool initial, Action<bool> onChange) {
            Toggle t = new Toggle(dpi);
            t.On = initial;
            // Two pixels down, so the 24-pixel switch lines up with the 24-pixel title line.
            t.Location = new Point(colW - t.Width, y + Scale(2));
            t.Changed += onChange;
            p.Controls.Add(t);
            return y + AddRowText(p, y, title, hint, t.Width) + Scale(20);
        }
        /// <summary>Title, and an optional hint underneath it, laid out the same way for a toggle and for a key binding so the two rows line up with each other.</summary>
        int AddRowText(Panel p, int y, string title, string hint, int controlW) {
            // The text width leaves a 12 margin, the control and 16 of gap. Example: colW 718 with
            // a 44-wide toggle gives 718 − 12 − 44 − 16 = 646.
            int w = colW - Scale(12) - controlW - Scale(16);
            Label tl = new Label();
            tl.Text = title; tl.Font = Ui.Body;
            tl.AutoSize = false;
            tl.Size = new Size(w, Scale(24));
            tl.Location = new Point(Scale(12), y);
            p.Controls.Add(tl);
            int textH = Scale(24);
            // Without a hint the row is only the single 24-pixel title line.
            if (hint != null) {
                int hintH;
                using (Graphics g = CreateGraphics()) {
                    // A hint measuring 33.2 pixels high rounds up to 34, plus 4 gives 38, so the
                    // row becomes 24 + 38 + 2 = 64.
                    hintH = (int) Math.Ceiling(g.MeasureString(hint, Ui.Small, w).Height) + Scale(4);
                }
                Label hl = new Label();
                hl.Text = hint; hl.Font = Ui.Small; hl.ForeColor = Ui.Mute;
                hl.AutoSize = false;
                hl.Size = new Size(w, hintH);
                // The hint starts 26 down, 2 below the title's 24-pixel box; that 2 is counted in
                // textH below.
                hl.Location = new Point(Scale(12), y + Scale(26));
                p.Controls.Add(hl);
                textH += hintH + Scale(2);
            }
            return textH;
        }
    }
}
