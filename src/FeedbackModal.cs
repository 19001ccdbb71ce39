/*
 * Shows a borderless, DPI-scaled dialog where someone types a problem report and an optional
 * email, then posts them as JSON with one line of build, Windows and licence details. The
 * constructor builds the controls and Arrange lays them out top to bottom, sizing the window to
 * fit; Arrange runs again after every change of state. Send validates the email, freezes the
 * fields and posts on a thread-pool thread, and Finish runs back on the UI thread to show either a
 * thank-you or a retry with a copy-to-clipboard fallback. The flags sending, sent and failed
 * decide which controls show and what the main button does.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Bradevex
{
    // Tell us what went wrong (or what is missing).
    //
    // What gets sent: what the person typed, their email if they gave one, and
    // one line about their setup (the app's build, the Windows version, and
    // whether Pro is on). Nothing about their windows, their sessions or their
    // protected contents.
    class FeedbackModal : Form
    {
        private readonly float dpi;
        private readonly bool hide;
        private IconBtn close;
        private Label head, sub, note;
        private FieldBorder frame, mailFrame;
        private TextBox body, mail;
        private FlatButton send, copy;
        private Label count, mailErr;
        /// <summary>
        /// sending is true only while a post is in flight; sent becomes true after a confirmed
        /// success and stays true, hiding the fields; failed marks the last attempt as unsuccessful
        /// so Arrange puts Copy and Try again side by side.
        /// </summary>
        private bool sending, sent, failed, shownOnce;

        /// <summary>
        /// Adds the system drop shadow to the window class, since the form has no border of its
        /// own.
        /// </summary>
        const int CS_DROPSHADOW = 0x00020000;
        const int EM_SETCUEBANNER = 0x1501;
        const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
        /// <summary>
        /// Scales a design size to pixels, rounding to nearest: at dpi 1.5, S(32) gives 48 and S(5)
        /// gives 8 (7.5 rounds to even).
        /// </summary>
        private int S(int v) { return (int)Math.Round(v * dpi); }

        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= CS_DROPSHADOW; return cp; }
        }

        /// <summary>
        /// MaxReport is also the TextBox's MaxLength, so the character counter can reach it but
        /// never pass it.
        /// </summary>
        const int RADIUS = 8, MaxReport = 4000;
        const int W = 520, PAD = 32, NAV = 48, BOX = 132;

        public FeedbackModal(float dpiScale, bool hideFromCapture)
        {
            dpi = dpiScale; hide = hideFromCapture;
            // Automatic scaling is off because every size and position goes through S.
            Text = "Bradevex"; Font = Ui.Body; BackColor = Ui.Cream; AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;

            close = new IconBtn(); close.ReloadCursor(); close.Size = new Size(S(NAV), S(NAV));
            close.Click += delegate { Close(); }; Controls.Add(close);

            head = Lbl(L.T("Something broken, or missing?"), Ui.Pt(Ui.Display.FontFamily, 19f, FontStyle.Regular), Ui.Ink);
            sub = Lbl(L.T("Tell us what went wrong and what you were doing when it happened. One person reads all of these."), Ui.Small, Ui.Mute);

            frame = new FieldBorder();
            frame.BorderColour = Ui.TanLine; Controls.Add(frame);
            body = new TextBox();
            body.Font = Ui.Body; body.BorderStyle = BorderStyle.None; body.BackColor = Ui.White;
            body.Multiline = true; body.ScrollBars = ScrollBars.None; body.WordWrap = true;
            body.MaxLength = MaxReport;
            body.TextChanged += delegate { SyncSend(); };
            frame.Controls.Add(body);
            count = Lbl("", Ui.Small, Ui.Mute); count.TextAlign = ContentAlignment.MiddleRight; count.Visible = false;

            // Their email, optional. Left empty, it goes out as empty.
            mailFrame = new FieldBorder();
            mailFrame.BorderColour = Ui.TanLine; Controls.Add(mailFrame);
            mail = new TextBox();
            mail.Font = Ui.Body; mail.BorderStyle = BorderStyle.None; mail.BackColor = Ui.White;
            mail.MaxLength = 254;
            mailFrame.Controls.Add(mail);
            mailErr = Lbl(L.T("That doesn't look like a full email address. Fix it, or leave it empty."), Ui.Small, Ui.Red);
            mailErr.Visible = false;
            // Checks the address when focus leaves the box, but not while sending, after sending
            // or during teardown, when an error label would be out of place.
            mail.Leave += delegate { if (!sending && !sent && !IsDisposed && !Disposing) CheckMail(); };
            // Typing clears a shown error at once; the address is checked again only on leaving
            // the box or on Send.
            mail.TextChanged += delegate { if (mailErr.Visible) ShowMailError(false); };

            note = Lbl(L.T("Sent with your version and Windows build. Nothing about your protected windows goes with it: not their names, not their contents."),
                       Ui.Small, Ui.Mute);

            send = new FlatButton(L.T("Send"), true); send.Click += delegate { Send(); }; Controls.Add(send);
            copy = new FlatButton(L.T("Copy report"), false); copy.Visible = false;
            // Clipboard failures are swallowed, so the label changes to "Copied" only when the
            // copy worked; Finish sets it back to "Copy report" after the next failed attempt.
            copy.Click += delegate { try { Clipboard.SetText(Compose()); copy.Text = L.T("Copied"); copy.Invalidate(); } catch { } };
            Controls.Add(copy);

            // The placeholder needs the native edit handle, so it is set once the handle exists
            // rather than in the constructor.
            HandleCreated += delegate { SendMessage(mail.Handle, EM_SETCUEBANNER, (IntPtr)1, L.T("Email, if you want a reply")); };
            Arrange();
            SyncSend();
        }

        private Label Lbl(string s, Font f, Color c)
        {
            Label l = new Label(); l.Text = s; l.Font = f; l.ForeColor = c;
            l.BackColor = Ui.Cream; l.AutoSize = false; Controls.Add(l); return l;
        }
        /// <summary>
        /// Height of word-wrapped text at width w, with 4096 as the height limit; null, empty text
        /// or a zero width gives 0 so empty labels take no room.
        /// </summary>
        private static int TextHeight(string s, Font f, int w)
        {
            if (string.IsNullOrEmpty(s) || w < 1) return 0;
            return TextRenderer.MeasureText(s, f, new Size(w, 4096), TextFormatFlags.WordBreak).Height;
        }

        /// <summary>
        /// Places every visible control from the top, adding each height and gap to y, then sets
        /// the client height from the final y. At dpi 1, w is 520 - 64 = 456.
        /// </summary>
        private void Arrange()
        {
            int w = S(W) - S(PAD) * 2, x = S(PAD), y = S(PAD);
            int h = TextHeight(head.Text, head.Font, w);
            head.SetBounds(x, y, w, h); y += h + S(8);
            int sh = TextHeight(sub.Text, sub.Font, w);
            sub.SetBounds(x, y, w, sh); y += sh + S(16);

            // After a successful send only the heading, the subtitle and the Close button remain.
            frame.Visible = !sent;
            mailFrame.Visible = mail.Visible = !sent;
            note.Visible = !sent;
            if (sent) mailErr.Visible = false;

            if (!sent)
            {
                frame.SetBounds(x, y, w, S(BOX));
                body.SetBounds(S(12), S(10), w - S(24), S(BOX) - S(20));
                y += frame.Height + S(6);
                // The counter's row is kept even while the counter is hidden, so the layout does
                // not jump when it appears at 3000 characters.
                int ch = TextHeight("Ag", count.Font, w);
                count.SetBounds(x, y, w, ch); y += ch + S(10);

                mailFrame.SetBounds(x, y, w, S(38));
                // Centres the single-line email box vertically inside its frame, whose height is
                // S(38).
                mail.SetBounds(S(12), (mailFrame.Height - mail.PreferredHeight) / 2, w - S(24), mail.PreferredHeight);
                y += mailFrame.Height;
                // The error line gets room only while it is visible; ShowMailError calls Arrange
                // again when that changes.
                if (mailErr.Visible)
                {
                    int eh = TextHeight(mailErr.Text, mailErr.Font, w);
                    mailErr.SetBounds(x, y + S(6), w, eh); y += S(6) + eh;
                }
                y += S(16);
                int nh = TextHeight(note.Text, note.Font, w);
                note.SetBounds(x, y, w, nh); y += nh + S(20);
            }
            else y += S(20);

            using (Graphics g = CreateGraphics())
            {
                int bh = send.Measure(g).Height;
                if (failed && !sent)
                {
                    // Splits the row with a gap of S(12): at dpi 1, half is (456 - 12) / 2 = 222,
                    // so Copy gets 222 and Send starts at x + 234 with width 222.
                    int half = (w - S(12)) / 2;
                    copy.SetBounds(x, y, half, bh);
                    send.SetBounds(x + half + S(12), y, w - half - S(12), bh);
                }
                else send.SetBounds(x, y, w, bh);
                y += bh;
            }
            // Pins the close button S(5) in from the top-right corner.
            close.Location = new Point(S(W) - S(5) - close.Width, S(5));
            ClientSize = new Size(S(W), y + S(PAD));
            // The rounded region follows the window size, so it is rebuilt whenever the size may
            // have changed.
            ApplyCorners();
        }

        /// <summary>
        /// Shows the counter from 3000 characters, for example "3200 / 4000", red once at the
        /// limit, and enables Send only when the report has more than whitespace. It does nothing
        /// while sending or after sending, so Send and Finish keep control of the button.
        /// </summary>
        private void SyncSend()
        {
            if (sent || sending) return;
            int n = body.Text.Length;
            bool show = n >= 3000;
            if (show)
            {
                count.Text = n + " / " + MaxReport;
                count.ForeColor = n >= MaxReport ? Ui.Red : Ui.Mute;
            }
            if (count.Visible != show) count.Visible = show;
            bool on = body.Text.Trim().Length > 0;
            if (send.Enabled != on) { send.Enabled = on; send.Invalidate(); }
        }

        /// <summary>
        /// Any registry failure leaves the plain word "Windows". For example, ProductName "Windows
        /// 10 Pro", CurrentBuild "22631" and DisplayVersion "23H2" give "Windows 11 Pro 23H2 (build
        /// 22631)".
        /// </summary>
        private static string Diagnostics()
        {
            string winver = "Windows";
            try
            {
                // The Windows version: the edition, its release and the build,
                // with a build of 22000 or later named Windows 11.
                RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (k != null)
                {
                    using (k)
                    {
                        string product = k.GetValue("ProductName") as string;
                        string build = k.GetValue("CurrentBuild") as string;
                        string display = k.GetValue("DisplayVersion") as string;
                        if (!string.IsNullOrEmpty(product)) winver = product;
                        int b;
                        if (int.TryParse(build, out b) && b >= 22000) winver = winver.Replace("Windows 10", "Windows 11");
                        if (!string.IsNullOrEmpty(display)) winver += " " + display;
                        if (!string.IsNullOrEmpty(build)) winver += " (build " + build + ")";
                    }
                }
            }
            catch { }
            return "Bradevex " + UpdateCheck.BuildId + " · " + winver + " · " + (License.IsPro ? "pro" : "free");
        }

        /// <summary>
        /// Builds the same content as the posted JSON as plain text for the clipboard: the trimmed
        /// report, a "---" separator, the diagnostics line and a "Reply to:" line only when an
        /// email was given.
        /// </summary>
        private string Compose()
        {
            string who = mail.Text.Trim();
            return body.Text.Trim() + "\r\n\r\n---\r\n" + Diagnostics()
                + (who.Length > 0 ? "\r\nReply to: " + who : "");
        }

        private void Send()
        {
            if (sent) { Close(); return; }          // the last tap on "Close"
            // Ignores repeat clicks while a post is in flight, and empty reports.
            if (sending || body.Text.Trim().Length == 0) return;
            if (!CheckMail()) { mail.Focus(); return; }
            string msg = body.Text.Trim();
            string who = mail.Text.Trim();
            // message, email and details are always present; email is an empty string when left
            // blank.
            string json = "{\"message\":\"" + JsonText(msg) + "\","
                        + "\"email\":\"" + JsonText(who) + "\","
                        + "\"details\":\"" + JsonText(Diagnostics()) + "\"}";
            // A non-null override URL replaces the default endpoint.
            string url = Brand.FeedbackUrlOverride ?? Brand.FeedbackUrl;
            sending = true;
            // Fields go read-only during the send so the report cannot change under the request;
            // copy is hidden until a failure brings it back.
            body.ReadOnly = mail.ReadOnly = true;
            send.Text = L.T("Sending…"); send.Enabled = false; send.Invalidate();
            copy.Visible = false;
            Arrange();
            // The network call runs off the UI thread. The result comes back through BeginInvoke,
            // skipped if the form has already been closed, with any error from a form closing in
            // between swallowed.
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool ok = Post(url, json);
                try
                {
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke((MethodInvoker)delegate { Finish(ok, who); });
                }
                catch { }
            });
        }

        /// <summary>
        /// Returns true only for HTTP 200 whose body, with spaces removed, contains "ok":true; any
        /// exception, including a timeout after 20 seconds, gives false.
        /// </summary>
        private static bool Post(string url, string json)
        {
            try
            {
                // OR-ing in TLS 1.2 adds it without turning off protocols already enabled for the
                // process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
                rq.Method = "POST";
                rq.ContentType = "application/json";
                rq.Accept = "application/json";
                rq.Timeout = 20000; rq.ReadWriteTimeout = 20000;
                rq.UserAgent = "Bradevex/" + UpdateCheck.BuildId;
                byte[] b = Encoding.UTF8.GetBytes(json);
                rq.ContentLength = b.Length;
                using (Stream s = rq.GetRequestStream()) s.Write(b, 0, b.Length);
                using (HttpWebResponse resp = (HttpWebResponse)rq.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = r.ReadToEnd();
                    return resp.StatusCode == HttpStatusCode.OK
                        && body.Replace(" ", "").Contains("\"ok\":true");
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs on the UI thread. On success the main button becomes Close, and Send then closes
        /// the dialog. On failure the fields become editable again and the typed text stays in
        /// place.
        /// </summary>
        private void Finish(bool ok, string who)
        {
            sending = false;
            if (ok)
            {
                sent = true; failed = false;
                head.Text = L.T("Sent. Thank you.");
                sub.Text = who.Length > 0 ? L.F("It's with us. We'll reply to {0}.", who)
                                          : L.T("It's with us. One person reads every report.");
                sub.ForeColor = Ui.Ink; sub.Font = Ui.Body;
                copy.Visible = false;
                send.Text = L.T("Close"); send.Enabled = true;
            }
            else
            {
                failed = true;
                head.Text = L.T("We couldn't send it.");
                sub.Text = L.F("Nothing is lost. Check your connection and try again, or copy the report and email it to {0}.", Brand.SupportEmail);
                body.ReadOnly = mail.ReadOnly = false;
                copy.Text = L.T("Copy report"); copy.Visible = true;
                send.Text = L.T("Try again"); send.Enabled = body.Text.Trim().Length > 0;
            }
            send.Invalidate(); copy.Invalidate();
            Arrange();
        }

        // ---------- the optional email address ----------------------------

        private bool CheckMail()
        {
            string t = mail.Text.Trim();
            // Writes the trimmed address back into the box, so what is checked, shown and sent are
            // the same.
            if (t != mail.Text) mail.Text = t;
            bool ok = t.Length == 0 || LooksLikeEmail(t);
            ShowMailError(!ok);
            return ok;
        }

        // One "@", something before it, and a dot in the domain part. Good
        // enough to catch a typo, and nothing more: the mail server is the
        // authority on whether a box is real.
        private static bool LooksLikeEmail(string s)
        {
            return Regex.IsMatch(s, @"^[^\s@]+@[^\s@.]+(\.[^\s@.]+)*\.[^\s@.]{2,}$");
        }

        private void ShowMailError(bool on)
        {
            // Returns early when nothing changes, so repeated checks do not redo the layout.
            if (mailErr.Visible == on) return;
            mailErr.Visible = on;
            // Marks the frame with a thicker red border, then re-centres the box and re-lays out
            // the dialog so the error line gets room.
            if (on) mailFrame.Set(Ui.Red, S(2));
            else mailFrame.Set(Ui.TanLine, 1);
            mail.SetBounds(S(12), (mailFrame.Height - mail.PreferredHeight) / 2,
                           mailFrame.Width - S(24), mail.PreferredHeight);
            Arrange();
        }

        /// <summary>
        /// Escapes text for a JSON string literal: quotes, backslashes, newlines and tabs are
        /// escaped, carriage returns are dropped so "\r\n" becomes \n, and other control characters
        /// become spaces. Null gives an empty string.
        /// </summary>
        internal static string JsonText(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': break;
                    case '\t': sb.Append("\\t"); break;
                    default:   if (c < 0x20) sb.Append(' '); else sb.Append(c); break;
                }
            return sb.ToString();
        }

        protected override void OnShown(EventArgs e)
        {
            // The finally releases the hold even if base.OnShown or focusing throws, and records
            // that the first showing has happened.
            try { base.OnShown(e); body.Focus(); }
            finally { shownOnce = true; Reveal.Release(this); }   // now that it is on screen
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Hold applies only before the first showing, so a recreated handle later does not
            // hold again.
            if (!shownOnce) Reveal.Hold(this);
            // Excludes the window from screen capture when the caller asked for it; this has to be
            // reapplied to each new handle.
            if (hide) Native.SetWindowDisplayAffinity(Handle, WDA_EXCLUDEFROMCAPTURE);
            ApplyCorners();
        }

        private void ApplyCorners()
        {
            if (!IsHandleCreated) return;
            // The corner diameter is twice the scaled radius; the region is one pixel larger than
            // the window on each axis, and Windows takes ownership of the region once SetWindowRgn
            // succeeds.
            int d = S(RADIUS) * 2;
            IntPtr rgn = Native.CreateRoundRectRgn(0, 0, Width + 1, Height + 1, d, d);
            Native.SetWindowRgn(Handle, rgn, true);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the dialog at any stage, even mid-send; the worker then finds the form
            // disposed and skips Finish.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    }
}
