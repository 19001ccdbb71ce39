/*
 * Shows a borderless, rounded upgrade dialog with two views on one form: a pricing view (head plus
 * plan list) and a licence-key view, swapped by toggling visibility in Sync. The constructor
 * builds both views and sizes the form to the pricing content. OnLoad clamps the height to the
 * screen, centres the form on the owner or the cursor's screen, opens a backdrop window that
 * tracks the visible rectangle, and installs an application-wide message filter so the mouse wheel
 * scrolls the plans. Switching views animates the height by widening the window over old and new
 * extents and shrinking a window region. Submitting a key checks its length locally, calls
 * License.Activate, and handles the outcome on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Bradevex
{
    internal class UpgradeModal : Form, IMessageFilter
    {
        private const int CS_DROPSHADOW = 0x00020000;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        private const int EM_SETCUEBANNER = 0x1501;

        [DllImport("dwmapi.dll")]
        private static extern int DwmFlush();
        private const int WM_MOUSEWHEEL = 0x020A;

        /// <summary>
        /// Scale factor that S applies to every pixel constant in layout.
        /// </summary>
        private readonly float dpi;
        /// <summary>
        /// True when the key view was opened from the pricing view; Sync then shows the back button
        /// instead of the "Buy a key" link.
        /// </summary>
        private bool fromPitch;
        private readonly bool hide;

        private const int RADIUS = 16;
        private const int W = 740;

        public enum Start { Pitch, Key }

        /// <summary>
        /// When positive, OnLoad caps the pricing height to this many unscaled pixels, passed
        /// through S.
        /// </summary>
        public static int MaxHeightOverride;

        private bool keyView;
        private bool busy;
        private bool done;
        private Timer slow;
        /// <summary>
        /// Full unclamped height of the pricing content; OnLoad derives pitchH from it.
        /// </summary>
        private int naturalH;
        private bool filtering;
        /// <summary>
        /// Wheel delta left over between messages, so small touchpad deltas add up into whole
        /// scroll steps.
        /// </summary>
        private int wheelRest;
        private int pitchH;
        /// <summary>
        /// Bottom y of the last key-view row, written by LayoutKey and read by KeyHeight.
        /// </summary>
        private int keyBottom;
        private int centreY;
        /// <summary>
        /// Working area of the screen chosen in OnLoad; ClampTop keeps the window inside it.
        /// </summary>
        private Rectangle work;
        private bool loaded;
        private bool shownOnce;
        private Timer grow;
        private DateTime growStart;
        /// <summary>
        /// During a glide, visTop and visH mark the visible slice inside the enlarged window; visH
        /// of -1 means the whole window height.
        /// </summary>
        private int visTop;
        private int visH = -1;
        /// <summary>
        /// Glide start and end offsets and heights, relative to the enlarged window's top.
        /// </summary>
        private int gFromTop, gToTop, gFromH, gToH;

        private readonly PricingHead head;
        private readonly PlanView plans;

        private readonly Panel keyPanel;
        private IconBtn close;
        private IconBtn back;
        private Label kHead, kSub, kLabel, kMsg;
        private FieldBorder frame;
        private TextBox field;
        private FlatButton kGo;
        private TextLink kBuy;
        private ModalBackdrop backdrop;

        private static readonly Color Hover = Color.FromArgb(236, 234, 229);

        /// <summary>
        /// Rounds with Math.Round's default banker's rounding, so at dpi 1.25 S(22) gives 27.5,
        /// which rounds to 28, and S(40) gives 50.
        /// </summary>
        private int S(int v) { return (int)Math.Round(v * dpi); }

        public UpgradeModal(float dpiScale, Start start, bool hideFromCapture)
        {
            dpi = dpiScale;
            fromPitch = start == Start.Pitch;
            hide = hideFromCapture;
            keyView = !fromPitch;

            Text = "Bradevex";
            Font = Ui.Body;
            BackColor = Paper.White;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;

            head = new PricingHead(dpi);
            Controls.Add(head);

            plans = new PlanView(dpi);
            plans.BuyYearly.Click += delegate { Open("https://checkout.dodopayments.com/buy/pdt_YEARLY_PRODUCT_ID?quantity=1"); };
            plans.BuyLifetime.Click += delegate { Open("https://checkout.dodopayments.com/buy/pdt_LIFETIME_PRODUCT_ID?quantity=1"); };
            // Setting fromPitch makes the key view show a back button to return here.
            plans.HaveKey.Click += delegate { keyView = true; fromPitch = true; Sync(); };
            Controls.Add(plans);

            keyPanel = new Panel();
            keyPanel.BackColor = Paper.White;
            Controls.Add(keyPanel);
            BuildKey();

            close = new IconBtn();
            close.Back = Paper.White;
            close.HoverFill = Hover;
            close.ReloadCursor();
            close.Size = new Size(S(40), S(40));
            close.Click += delegate { Close(); };
            Controls.Add(close); close.BringToFront();

            // Arrange must run before NaturalHeight and ContentHeight are read; the S(22) gap
            // matches the one LayoutAt leaves between head and plans.
            head.Arrange(S(W));
            plans.Arrange(S(W) - S(64));

            naturalH = head.NaturalHeight + S(22) + plans.ContentHeight;
            ClientSize = new Size(S(W), naturalH);
            LayoutAll();
            Sync();
        }

        /// <summary>
        /// A failed browser launch is swallowed so the dialog stays usable.
        /// </summary>
        private static void Open(string url)
        { try { Process.Start(url); } catch { } }

        private Label KeyLabel(string s, Font f, Color c)
        {
            // AutoSize is off because LayoutKey gives each label explicit bounds from TextHeight.
            Label l = new FlushLabel();
            l.Text = s; l.Font = f; l.ForeColor = c; l.BackColor = Paper.White;
            l.AutoSize = false; keyPanel.Controls.Add(l);
            return l;
        }

        private void BuildKey()
        {
            back = new IconBtn();
            back.Back = Paper.White;
            back.HoverFill = Hover;
            back.ReloadCursor();
            back.Glyph = Icons.DrawBack;
            back.Size = new Size(S(40), S(40));
            back.Click += delegate { keyView = false; Sync(); };
            keyPanel.Controls.Add(back);

            kHead = KeyLabel(L.T("Paste your key."), Paper.SerifSemi(34f, dpi), Paper.Ink);
            kSub = KeyLabel(L.T("It's in the email from your purchase."), Paper.Sans(14.5f, dpi), Paper.Mute);
            kLabel = KeyLabel(L.T("License key"), Paper.Sans(13f, dpi), Paper.Mute);

            frame = new FieldBorder();
            keyPanel.Controls.Add(frame);

            field = new TextBox();
            field.Font = Ui.KeyMono;
            field.BorderStyle = BorderStyle.None;
            field.BackColor = Ui.White;
            field.CharacterCasing = CharacterCasing.Normal;
            frame.Controls.Add(field);
            // The cue banner needs the text box's handle, so it is sent once the form's handle
            // exists; wParam 1 keeps the hint visible while the box has focus.
            HandleCreated += delegate { SendMessage(field.Handle, EM_SETCUEBANNER, (IntPtr)1, "XXXX-XXXX-XXXX-XXXX"); };

            kMsg = KeyLabel("", Paper.Sans(13.5f, dpi), Ui.Red);

            kGo = new FlatButton(L.T("Activate"), true);
            kGo.Accent = true;
            kGo.Backdrop = Paper.White;
            kGo.Click += delegate { Submit(); };
            keyPanel.Controls.Add(kGo);

            kBuy = new TextLink(L.T("Buy a key"));
            kBuy.Font = Paper.Sans(13.5f, dpi);
            // Returns to pricing at the top of the plan list; fromPitch is set so reopening the
            // key view shows the back button.
            kBuy.Click += delegate { keyView = false; fromPitch = true; plans.ResetScroll(); Sync(); };
            keyPanel.Controls.Add(kBuy);
        }

        /// <summary>
        /// Word-wrapped height of s within width w, measured up to 4096 pixels tall; empty text or
        /// a width below 1 gives 0.
        /// </summary>
        internal static int TextHeight(string s, Font f, int w)
        {
            if (string.IsNullOrEmpty(s) || w < 1) return 0;
            return TextRenderer.MeasureText(s, f, new Size(w, 4096),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
        }

        private int VisH { get { return visH < 0 ? Height : visH; } }
        private void LayoutAll() { LayoutAt(visTop, VisH); }

        /// <summary>
        /// Lays out head and plans starting at oy and fills height h, giving plans at least S(40).
        /// The close button follows visTop rather than oy, so during a glide it tracks the visible
        /// slice while content sits at its final place.
        /// </summary>
        private void LayoutAt(int oy, int h)
        {
            head.SetBounds(0, oy, S(W), head.NaturalHeight);
            int top = oy + head.NaturalHeight + S(22);
            plans.SetBounds(S(32), top, S(W) - S(64), Math.Max(S(40), oy + h - top));
            keyPanel.SetBounds(0, oy, S(W), h);
            close.Location = new Point(S(W) - S(16) - close.Width, visTop + S(16));
            LayoutKey();
        }

        private void LayoutKey()
        {
            // Centres a 470-pixel column; at dpi 1 x is (740 - 470) / 2 = 135.
            int col = S(470);
            int x = (S(W) - col) / 2;
            int y = S(72);
            int rh = TextHeight(kHead.Text, kHead.Font, col);
            kHead.SetBounds(x, y, col, rh);
            // Measuring "Pg" gives one line's height including ascender and descender, so the back
            // button centres on the heading's first line even when the heading wraps.
            int lineH = TextRenderer.MeasureText("Pg", kHead.Font, new Size(col, 4096),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
            back.Location = new Point(x - S(52), y + (lineH - back.Height) / 2 + S(3));
            y += rh + S(8);

            int sh = TextHeight(kSub.Text, kSub.Font, col);
            kSub.SetBounds(x, y, col, sh);
            y += sh;
            // After activation the label and field are skipped, so message and button move up.
            if (!done)
            {
                y += S(28);
                int lbh = TextHeight(kLabel.Text, kLabel.Font, col);
                kLabel.SetBounds(x, y, col, lbh);
                y += lbh + S(6);

                frame.SetBounds(x, y, col, S(46));
                field.SetBounds(S(14), (S(46) - field.PreferredHeight) / 2, col - S(28), field.PreferredHeight);
                y += S(46);
            }
            y += S(10);
            kMsg.SetBounds(x, y, col, S(44));
            y += S(44) + S(8);

            int bw;
            // Button width is its measured text plus S(24); measuring needs a Graphics from the
            // form.
            using (Graphics g = CreateGraphics()) { bw = kGo.Measure(g).Width + S(24); }
            kGo.SetBounds(x, y, bw, S(40));

            Size bu = kBuy.Measure();
            kBuy.SetBounds(kGo.Right + S(14), y + (S(40) - bu.Height) / 2, bu.Width, bu.Height);
            keyBottom = y + S(40);
        }

        private int KeyHeight()
        {
            // Key view height is at least S(640) or the content plus S(64), never above pitchH;
            // e.g. keyBottom 450 at dpi 1 gives max(640, 514) = 640, then 600 if pitchH is 600.
            return Math.Min(pitchH, Math.Max(S(640), keyBottom + S(64)));
        }

        private int TargetHeight() { return keyView ? KeyHeight() : pitchH; }

        private int ClampTop(int h)
        {
            // Centres on centreY and clamps inside the work area, with Math.Max last so the top
            // edge wins when h is taller than the area; e.g. work 0–1040, centreY 520, h 640 gives
            // 200.
            return Math.Max(work.Top, Math.Min(work.Bottom - h, centreY - h / 2));
        }

        private void FollowBackdrop()
        {
            if (backdrop != null)
                backdrop.Follow(new Rectangle(Left, Top + visTop, Width, VisH));
        }

        private void SetHeight(int h)
        {
            // Clears glide state so the region again covers the whole window.
            visTop = 0; visH = -1;
            Bounds = new Rectangle(Left, ClampTop(h), Width, h);
            LayoutAll();
            ApplyRegion();
            FollowBackdrop();
        }

        /// <summary>
        /// Jumps straight to the target when UI effects are off or nothing changes. Otherwise the
        /// window grows to span both extents; e.g. current top 200 height 800, target 640 with top
        /// 280, gives bounds 200–1000, gFromTop 0, gToTop 80.
        /// </summary>
        private void GlideTo(int target)
        {
            StopGrow();
            int curH = VisH;
            int curT = Top + visTop;
            int toT = ClampTop(target);
            if (!SystemInformation.UIEffectsEnabled || (curH == target && curT == toT))
            {
                SetHeight(target);
                return;
            }

            int y1 = Math.Min(curT, toT);
            int y2 = Math.Max(curT + curH, toT + target);
            Bounds = new Rectangle(Left, y1, Width, y2 - y1);
            gFromTop = curT - y1; gToTop = toT - y1;
            gFromH = curH; gToH = target;
            visTop = gFromTop; visH = gFromH;
            // Content is placed at its final position at once; only the region and the close
            // button move during the glide.
            LayoutAt(gToTop, gToH);
            close.Top = visTop + S(16);
            ApplyRegion();
            FollowBackdrop();
            // Hold stays set for the length of the glide and is cleared in StopGrow.
            plans.Hold = true;

            growStart = DateTime.Now;
            grow = new Timer();
            grow.Interval = 10;
            grow.Tick += delegate
            {
                // Cubic ease-out over 260 ms: at t = 0.5, e = 1 - 0.125 = 0.875.
                double t = (DateTime.Now - growStart).TotalMilliseconds / 260.0;
                if (t > 1) t = 1;
                double e = 1.0 - Math.Pow(1.0 - t, 3.0);
                visTop = gFromTop + (int)Math.Round((gToTop - gFromTop) * e);
                visH = gFromH + (int)Math.Round((gToH - gFromH) * e);
                close.Top = visTop + S(16);
                ApplyRegion();
                FollowBackdrop();
                // DwmFlush waits for the compositor so region and backdrop updates land in the
                // same frame; a failure is ignored.
                try { DwmFlush(); } catch { }
                // The window keeps its enlarged bounds afterwards, with the region showing only
                // the final slice, until SetHeight resets them.
                if (t >= 1) StopGrow();
            };
            grow.Start();
        }

        private void StopGrow()
        {
            // Does nothing when no glide is running, so callers may call it unconditionally.
            if (grow == null) return;
            grow.Stop(); grow.Dispose(); grow = null;
            plans.Hold = false;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Anchors on the owner's bounds, or on the working area of the screen under the cursor
            // when there is no owner.
            Rectangle anchor = Owner != null ? Owner.Bounds
                : Screen.FromPoint(Cursor.Position).WorkingArea;
            Rectangle work = Screen.FromRectangle(anchor).WorkingArea;
            int bound = work.Height - S(32);
            if (MaxHeightOverride > 0) bound = Math.Min(bound, S(MaxHeightOverride));
            pitchH = Math.Min(naturalH, bound);
            this.work = work;
            centreY = anchor.Y + anchor.Height / 2;
            // LayoutKey must run first because TargetHeight in key view reads keyBottom.
            LayoutKey();
            ClientSize = new Size(S(W), TargetHeight());
            LayoutAll();

            int x = anchor.X + (anchor.Width - Width) / 2;
            x = Math.Max(work.Left, Math.Min(work.Right - Width, x));
            int y = Math.Max(work.Top, Math.Min(work.Bottom - Height, centreY - Height / 2));
            Location = new Point(x, y);
            ApplyRegion();

            // The backdrop is sized for the taller of the two views so it can follow either one.
            backdrop = new ModalBackdrop(Width, Math.Max(pitchH, KeyHeight()), S(RADIUS), S(60), S(24), 0.25f, hide);
            backdrop.Show(Owner);
            FollowBackdrop();
            // Until loaded is set, Sync changes visibility without gliding.
            loaded = true;
            plans.ResetScroll();
            Application.AddMessageFilter(this);
            filtering = true;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (filtering) { Application.RemoveMessageFilter(this); filtering = false; }
            StopGrow();
            if (backdrop != null) { backdrop.Close(); backdrop.Dispose(); backdrop = null; }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Sees every message in the application; only wheel messages over the visible plan list in
        /// pricing view are consumed. The signed delta comes from the high word of wParam, with 120
        /// units per notch mapped to S(72) pixels, so at dpi 1 one notch toward the user scrolls 72
        /// down. A delta of -7 adds 504, giving 4 steps and carrying 24.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_MOUSEWHEEL) return false;
            if (keyView || !plans.Visible || plans.IsDisposed) return false;

            Point at = Cursor.Position;
            Rectangle r = plans.RectangleToScreen(plans.ClientRectangle);
            if (!r.Contains(at)) return false;

            int v = (short)(((long)m.WParam >> 16) & 0xFFFF);
            wheelRest += -v * S(72);
            int steps = wheelRest / 120;
            wheelRest -= steps * 120;
            if (steps != 0) plans.ScrollBy(steps);
            return true;
        }

        /// <summary>
        /// The finally block always releases Reveal, pairing with the Hold taken in
        /// OnHandleCreated; shownOnce stops later handle recreations from holding again.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            try
            {
                base.OnShown(e);
                if (keyView) field.Focus(); else plans.BuyLifetime.Focus();
            }
            finally
            {
                shownOnce = true;
                Reveal.Release(this);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!shownOnce) Reveal.Hold(this);
            // Excludes the window from screen capture when requested.
            if (hide) Native.SetWindowDisplayAffinity(Handle, Native.WDA_EXCLUDEFROMCAPTURE);
            ApplyRegion();
        }

        private void ApplyRegion()
        {
            if (!IsHandleCreated) return;
            // Corner diameter is twice the radius plus one scaled pixel, 34 at dpi 1; the region
            // extends one pixel right and down because CreateRoundRectRgn excludes those edges.
            int d = (S(RADIUS) + Math.Max(1, S(1))) * 2;
            IntPtr rgn = Native.CreateRoundRectRgn(0, visTop, Width + 1, visTop + VisH + 1, d, d);
            Native.SetWindowRgn(Handle, rgn, true);
        }

        private void Sync()
        {
            plans.Visible = head.Visible = !keyView;
            keyPanel.Visible = keyView;
            back.Visible = keyView && fromPitch && !done;
            kBuy.Visible = keyView && !fromPitch && !done;
            kLabel.Visible = frame.Visible = !done;

            LayoutKey();
            close.BringToFront();
            if (loaded) GlideTo(TargetHeight());
            // Focus is only moved once the form is on screen; OnShown handles the first focus.
            if (keyView && !done && IsHandleCreated && Visible) field.Focus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes in both views; Enter submits only in key view.
            if (keyData == Keys.Escape) { Close(); return true; }
            if (keyData == Keys.Enter && keyView) { Submit(); return true; }
            if (!keyView)
            {
                // A page is the plan height minus S(60), at least S(40); arrow keys are consumed
                // here, so they scroll rather than move focus.
                int page = Math.Max(S(40), plans.Height - S(60));
                switch (keyData)
                {
                    case Keys.PageDown: plans.ScrollBy(page); return true;
                    case Keys.PageUp: plans.ScrollBy(-page); return true;
                    case Keys.Down: plans.ScrollBy(S(48)); return true;
                    case Keys.Up: plans.ScrollBy(-S(48)); return true;
                    case Keys.End: plans.ScrollTo(int.MaxValue); return true;
                    case Keys.Home: plans.ScrollTo(0); return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Say(string text, Color colour)
        {
            kMsg.Text = text; kMsg.ForeColor = colour;
        }

        private void SetBusyButton(bool on)
        {
            kGo.Text = on ? L.T("Checking…") : L.T("Activate");
            kGo.Enabled = !on;
            kGo.Invalidate();
        }

        private void StopSlowTimer()
        {
            if (slow == null) return;
            slow.Stop(); slow.Dispose(); slow = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { StopSlowTimer(); StopGrow(); }
            base.Dispose(disposing);
        }

        private void Submit()
        {
            // After activation the button reads "Done", so a second submit closes the dialog.
            if (done) { Close(); return; }
            // Blocks a second activation while one is in flight.
            if (busy) return;
            string key = field.Text.Trim();
            if (key.Length == 0)
            {
                frame.Set(Ui.Red, S(2)); Say(L.T("Paste your key first. It's the long code in your purchase email."), Ui.Red);
                field.Focus();
                return;
            }
            // A trimmed key shorter than 12 characters is rejected before any request.
            if (key.Length < 12)
            {
                frame.Set(Ui.Red, S(2)); Say(L.T("That's not the whole key. Look for four blocks of four characters."), Ui.Red);
                field.Focus(); return;
            }

            busy = true;
            frame.Set(Paper.Ink, 1); Say(L.T("Checking your key…"), Paper.Mute);
            SetBusyButton(true);

            // If no outcome arrives within 4 seconds, the message changes to a slow-connection
            // note; the timer fires once.
            slow = new Timer();
            slow.Interval = 4000;
            slow.Tick += delegate
            {
                StopSlowTimer();
                if (busy) Say(L.T("Still going. Slow connection, or our server is having a moment."), Paper.Mute);
            };
            slow.Start();

            License.Activate(key, delegate(License.Outcome outcome)
            {
                // BeginInvoke runs the handling on the form's UI thread, whichever thread invokes
                // the callback.
                if (IsDisposed) return;
                BeginInvoke((MethodInvoker)delegate
                {
                    busy = false;
                    StopSlowTimer();
                    SetBusyButton(false);

                    switch (outcome)
                    {
                        // done is set before Sync, so the field and label hide and the layout
                        // shrinks to the success text.
                        case License.Outcome.Ok:
                            frame.Set(Ui.Green, S(2));
                            Say(L.T("Activated on this computer."), Ui.Green);
                            License.Notify();
                            done = true;
                            kHead.Text = L.T("You're on Pro.");
                            kSub.Text = L.T("Protect as many windows as you need, all at the same time.");
                            kSub.ForeColor = Paper.Ink;
                            kGo.Text = L.T("Done"); kGo.Invalidate();
                            Sync();
                            break;
                        case License.Outcome.Invalid:
                            frame.Set(Ui.Red, S(2));
                            Say(L.T("That key didn't work. Check for a typo, or reply to your purchase email and we'll sort it out."), Ui.Red);
                            break;
                        case License.Outcome.LimitReached:
                            frame.Set(Ui.Red, S(2));
                            Say(L.T("Your key is already on two computers. Reply to your purchase email and we'll move it to this one."), Ui.Red);
                            break;
                        // Any other outcome is reported as the server being unreachable.
                        default:
                            frame.Set(Ui.Red, S(2));
                            Say(L.T("Your key is fine, we just couldn't reach our server. Check your connection and try again."), Ui.Red);
                            break;
                    }
                });
            });
        }
    }
}
