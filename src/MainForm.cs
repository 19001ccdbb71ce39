using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Bradevex
{
    /// <summary>
    /// The main window: its page is the settings page. It lives on in the tray by the clock, and
    /// holds the settings the page reads and sets.
    /// </summary>
    class MainForm : Form
    {
        private const string SettingsKey = @"Software\Bradevex";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private readonly bool apply;
        private readonly string show;
        private bool startHidden;
        private bool quitting;
        private readonly float dpi;
        private readonly SettingsPanel page;
        private readonly NotifyIcon tray;
        private readonly ToolStripMenuItem openItem, quitItem;

        public Tip Tips { get; private set; }

        private int S(int v) { return (int)Math.Round(v * dpi); }

        public MainForm(bool apply, string protect, bool startHidden, string show)
        {
            this.apply = apply; this.startHidden = startHidden; this.show = show;
            Text = "Bradevex"; Font = Ui.Body; BackColor = Ui.Cream;
            AutoScaleMode = AutoScaleMode.None;
            Icon = SystemIcons.Shield;
            // Mono has no Control.DeviceDpi, so the scale comes from the form's own graphics.
            using (Graphics g = CreateGraphics()) dpi = g.DpiX / 96f;
            ClientSize = new Size(S(960), S(800));
            MinimumSize = new Size(S(420), S(360));
            StartPosition = FormStartPosition.CenterScreen;

            if (!string.IsNullOrEmpty(protect)) AlwaysList.Add(protect, protect);

            Tips = new Tip();
            page = new SettingsPanel(this, dpi, delegate { Close(); });
            page.Dock = DockStyle.Fill;
            Controls.Add(page);

            openItem = new ToolStripMenuItem("", null, delegate { ShowWindow(); });
            quitItem = new ToolStripMenuItem("", null, delegate { Quit(); });
            tray = new NotifyIcon();
            tray.Icon = Icon; tray.Text = "Bradevex";
            tray.ContextMenuStrip = new ContextMenuStrip();
            tray.ContextMenuStrip.Items.Add(openItem);
            tray.ContextMenuStrip.Items.Add(quitItem);
            tray.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) ShowWindow(); };
            NameMenu();
            tray.Visible = true;

            License.Changed += Repaint;
        }

        private void NameMenu() { openItem.Text = L.T("Open Bradevex"); quitItem.Text = L.T("Quit"); }

        // License.Changed may come from a worker thread once the provider has answered.
        private void Repaint()
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke((MethodInvoker)delegate { page.Invalidate(true); });
        }

        protected override void SetVisibleCore(bool value)
        {
            // A start in the tray creates the window, so the page and WM_SHOW_EXISTING work, but
            // doesn't show it; the first call is Application.Run's own.
            if (startHidden)
            {
                startHidden = false;
                if (!IsHandleCreated) CreateHandle();
                value = false;
            }
            base.SetVisibleCore(value);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyCapture();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The view opens once the window is on screen, so the dialog has an owner to centre on.
            if (show != null)
                BeginInvoke((MethodInvoker)delegate
                {
                    if (show == "upgrade") ShowUpgrade();
                    else if (show == "key") ShowLicenseDialog();
                    else if (show == "feedback") ShowFeedback();
                });
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_SHOW_EXISTING && Native.WM_SHOW_EXISTING != 0) { ShowWindow(); return; }
            base.WndProc(ref m);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes an open language list, the same as a click anywhere else does.
            if (keyData == Keys.Escape && page.CloseDropdown()) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing keeps the program protecting from the tray, unless it is asked to quit or
            // Windows is shutting down.
            if (!quitting && TrayOnClose && e.CloseReason != CloseReason.WindowsShutDown && e.CloseReason != CloseReason.ApplicationExitCall)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            License.Changed -= Repaint;
            tray.Visible = false;
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { tray.Dispose(); Tips.Dispose(); }
            base.Dispose(disposing);
        }

        private void ShowWindow()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        private void Quit() { quitting = true; Close(); }

        // Own windows stay out of captures while HideSelf is on, unless --visible-capture was given.
        private bool HideFromCapture { get { return apply && HideSelf; } }

        private void ApplyCapture()
        {
            if (IsHandleCreated) Native.SetWindowDisplayAffinity(Handle, HideFromCapture ? Native.WDA_EXCLUDEFROMCAPTURE : Native.WDA_NONE);
        }

        // ---------- settings ----------------------------------------------

        private static bool Flag(string name, bool fallback)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SettingsKey))
            {
                object v = k == null ? null : k.GetValue(name);
                return v is int ? (int)v != 0 : fallback;
            }
        }

        private static void SetFlag(string name, bool on)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SettingsKey)) k.SetValue(name, on ? 1 : 0, RegistryValueKind.DWord);
        }

        public bool TrayOnClose { get { return Flag("TrayOnClose", true); } set { SetFlag("TrayOnClose", value); } }
        public bool HideSelf { get { return Flag("HideSelf", true); } set { SetFlag("HideSelf", value); ApplyCapture(); } }
        public bool CompatMirror { get { return Flag("CompatMirror", false); } set { SetFlag("CompatMirror", value); } }

        public string HotkeyText { get { return "Ctrl+Shift+H"; } }

        public void PickLanguage(string code)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SettingsKey)) k.SetValue("Language", code);
            L.Init(code);
            NameMenu();
            page.Rebuild();
        }

        // ---------- autostart ---------------------------------------------

        private static string RunCommand { get { return "\"" + typeof(MainForm).Assembly.Location + "\" --tray"; } }

        private static string RunValue()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k == null ? null : k.GetValue("Bradevex") as string;
        }

        // On writes this copy's command into the Run value; off removes it.
        private static void SetRun(bool on)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) k.SetValue("Bradevex", RunCommand);
                else k.DeleteValue("Bradevex", false);
            }
        }

        public bool StartWithWindows
        {
            get { return RunValue() != null; }
            set { SetRun(value); }
        }

        public bool StartsWithWindows
        {
            get { return AppPackage.Packaged ? StoreStartup.Current() == StoreStartup.Status.On : StartWithWindows; }
        }

        /// <summary>Older versions started from a shortcut in the Startup folder; the Run value takes its place.</summary>
        public static void MigrateLegacyAutostart()
        {
            if (AppPackage.Packaged) return;
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            // Where the system names no Startup folder (Mono), the one under the roaming profile is meant.
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
            string lnk = Path.Combine(folder, "Bradevex.lnk");
            if (!File.Exists(lnk)) return;
            SetRun(true);
            File.Delete(lnk);
        }

        /// <summary>Autostart is on from the first launch; once the person turns it off, it stays off.</summary>
        public static void ApplyAutostartDefault()
        {
            if (AppPackage.Packaged) return;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                if (k.GetValue("AutostartDefaulted") != null) return;
                SetRun(true);
                k.SetValue("AutostartDefaulted", 1, RegistryValueKind.DWord);
            }
        }

        public static void RefreshAutostartPath()
        {
            if (AppPackage.Packaged) return;
            string now = RunValue();
            if (now == null || now == RunCommand) return;
            SetRun(true);
        }

        // ---------- views ---------------------------------------------------

        public void ShowUpgrade() { using (UpgradeModal m = new UpgradeModal(dpi, UpgradeModal.Start.Pitch, HideFromCapture)) m.ShowDialog(this); }
        public void ShowLicenseDialog() { using (UpgradeModal m = new UpgradeModal(dpi, UpgradeModal.Start.Key, HideFromCapture)) m.ShowDialog(this); }
        public void ShowFeedback() { using (FeedbackModal f = new FeedbackModal(dpi, HideFromCapture)) f.ShowDialog(this); }

        // ---------- the auto-protect list -----------------------------------

        public void RemoveAlways(string app)
        {
            AlwaysList.Remove(app);
            // The click that asked for this came from a control the rebuild disposes.
            BeginInvoke((MethodInvoker)page.Rebuild);
        }

        public string AlwaysStatus(string app)
        {
            Process[] running = Running(app);
            foreach (Process p in running) p.Dispose();
            return running.Length > 0 ? L.T("running") : L.T("not running");
        }

        public Image AlwaysIcon(string app)
        {
            foreach (Process p in Running(app))
            {
                try
                {
                    using (Icon i = Icon.ExtractAssociatedIcon(p.MainModule.FileName)) if (i != null) return i.ToBitmap();
                }
                catch { }
                finally { p.Dispose(); }
            }
            return null;
        }

        // Process names carry no ".exe", while an app may be listed with it.
        private static Process[] Running(string app) { return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(app)); }
    }

    /// <summary>The apps whose windows are protected whenever they appear: app key to shown name.</summary>
    static class AlwaysList
    {
        private const string KeyPath = @"Software\Bradevex\Always";

        public static SortedDictionary<string, string> Apps
        {
            get
            {
                SortedDictionary<string, string> apps = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath))
                    if (k != null)
                        foreach (string name in k.GetValueNames()) apps[name] = k.GetValue(name) as string ?? name;
                return apps;
            }
        }

        public static int Count { get { return Apps.Count; } }

        public static void Add(string app, string shownName)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath)) k.SetValue(app, shownName);
        }

        public static void Remove(string app)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath, true)) if (k != null) k.DeleteValue(app, false);
        }
    }
}
