using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Bradevex
{
    /// <summary>
    /// Reads launch options, enforces a single instance, then runs the main window.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Per-monitor v2 DPI, so the window grid lines up with every screen on its own scale.
            try { if (!Native.SetProcessDpiAwarenessContext(Native.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2)) Native.SetProcessDPIAware(); }
            catch (EntryPointNotFoundException) { Native.SetProcessDPIAware(); }
            // Visual styles, and GDI text rendering by default.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Windows draws a dotted rectangle around every focused button, so a click leaves a
            // ghost outline behind. Keyboard users still get a focus cue, just not a raised
            // rectangle on every mouse click.
            Application.AddMessageFilter(new FocusCueFilter());

            // Capture protection is on unless this flag is given.
            bool apply = Array.IndexOf(args, "--visible-capture") < 0;
            string protect = null;
            int pi = Array.IndexOf(args, "--protect");
            // An option counts only when a value follows it. A flag given as the last argument is
            // ignored.
            if (pi >= 0 && pi + 1 < args.Length) protect = args[pi + 1];
            bool startHidden = Array.IndexOf(args, "--tray") >= 0 || StoreStartup.LaunchedAtSignIn();
            int vi = Array.IndexOf(args, "--version-url");
            if (vi >= 0 && vi + 1 < args.Length) UpdateCheck.VersionUrlOverride = args[vi + 1];
            int fi = Array.IndexOf(args, "--feedback-url");
            if (fi >= 0 && fi + 1 < args.Length) Brand.FeedbackUrlOverride = args[fi + 1];
            // Capture aid: open one view at launch.
            string show = null;
            int si = Array.IndexOf(args, "--show");
            if (si >= 0 && si + 1 < args.Length) show = args[si + 1];
            int mm = Array.IndexOf(args, "--modal-max");
            int mv;
            // A value that isn't a number leaves the modal height at its default.
            if (mm >= 0 && mm + 1 < args.Length && int.TryParse(args[mm + 1], out mv))
                UpgradeModal.MaxHeightOverride = mv;
            int lu = Array.IndexOf(args, "--license-url");
            if (lu >= 0 && lu + 1 < args.Length) Provider.BaseOverride = args[lu + 1];
            string lng = null;
            int lgi = Array.IndexOf(args, "--lang");
            if (lgi >= 0 && lgi + 1 < args.Length) lng = args[lgi + 1];
            // This runs before the crash handlers are attached and before any L.T or L.F call, so
            // the crash text is already localized.
            L.Init(lng);

            // Single-instance: a second launch just shows the running one.
            bool newInstance;
            // The mutex stays held for the whole run because the using block wraps
            // Application.Run. The Local\ prefix limits single-instance to the current sign-in
            // session.
            using (new Mutex(true, "Local\\Bradevex.SingleInstance", out newInstance))
            {
                if (!newInstance)
                {
                    // A hidden launch, such as autostart at sign-in, leaves the running copy
                    // alone. Otherwise the copy is asked to show itself through a broadcast
                    // message.
                    if (!startHidden) Native.PostMessage(Native.HWND_BROADCAST, Native.WM_SHOW_EXISTING, IntPtr.Zero, IntPtr.Zero);
                    return;
                }

                // Both handlers go through ReportCrash, which always exits the process.
                Application.ThreadException += delegate(object sndr, ThreadExceptionEventArgs te) { ReportCrash(te.Exception); };
                AppDomain.CurrentDomain.UnhandledException += delegate(object sndr, UnhandledExceptionEventArgs ue) { ReportCrash(ue.ExceptionObject as Exception); };
                // Send UI-thread exceptions to the ThreadException handler above.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                MainForm.MigrateLegacyAutostart();
                MainForm.ApplyAutostartDefault();
                // Re-point autostart at this copy every launch so moving or reinstalling the exe
                // never leaves autostart aimed at a path that no longer exists.
                MainForm.RefreshAutostartPath();
                License.Load();
                Application.Run(new MainForm(apply, protect, startHidden, show));
            }
        }

        /// <summary>
        /// A null exception, which happens when a non-Exception object is thrown, gets generic text
        /// instead of a type and message.
        /// </summary>
        static void ReportCrash(Exception ex)
        {
            string what = ex == null ? L.T("An unexpected error") : ex.GetType().Name + ": " + ex.Message;
            try
            {
                MessageBox.Show(L.F("Bradevex hit a problem and has to stop.\n\n{0}\n\nAny windows you were protecting are no longer protected. If you are sharing your screen right now, stop sharing before you carry on.\n\nTelling us what you were doing at {1} is what gets it fixed.", what, Brand.SupportEmail),
                    "Bradevex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch { }
            // This runs even if the message box throws, so a crash always ends the process with
            // exit code 1 rather than leaving it running without protection.
            Environment.Exit(1);
        }
    }

    // Embedded onboarding illustrations ("Bradevex.Card1/2/3").
    static class OnboardingCards
    {
        public static Image Get(int step)
        {
            // The step is clamped to 0..2, so -1 loads Card1 and 5 loads Card3.
            string name = "Bradevex.Card" + (Math.Max(0, Math.Min(2, step)) + 1);
            using (Stream st = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (st == null) return null;
                byte[] buf = new byte[st.Length];
                int read = 0;
                while (read < buf.Length)
                {
                    int n = st.Read(buf, read, buf.Length - read);
                    // A stream that ends early stops the loop, and the rest of the buffer stays
                    // zero-filled.
                    if (n <= 0) break;
                    read += n;
                }
                // GDI+ reads the stream for as long as the image lives, so it is left open.
                return Image.FromStream(new MemoryStream(buf));
            }
        }
    }

    // The names the product ships under.
    static class Brand
    {
        public const string Name = "Bradevex";
        public const string Domain = "quietpane.example";
        public const string SupportEmail = "hello@quietpane.example";
        public const string FeedbackUrl = "https://quietpane.example/feedback";
        public static string FeedbackUrlOverride;
    }
}
