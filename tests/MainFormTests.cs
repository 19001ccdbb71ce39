/*
 * Exercises the main window: its four settings toggles and their persistence, the window's display
 * affinity, the protected-app list, autostart through the Run key and the Startup folder,
 * close-to-tray, and the language picker. The constructor and Dispose wipe the program's registry
 * tree and its Run value and reset L to English. That way each test begins like a first launch and
 * leaves no settings behind. Open builds, shows and pumps a MainForm until it is visible; other
 * tests build one unshown just to read settings or call helpers. Affinity reads back the capture
 * setting Windows holds for a window through user32's GetWindowDisplayAffinity.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Bradevex.Tests
{
    // Each test starts from an empty registry for the program, as a first launch does.
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// The per-user Run key, whose values Windows starts at logon.
        /// </summary>
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public MainFormTests() { Clear(); L.Init("en"); }
        public void Dispose() { Clear(); L.Init("en"); }

        static void Clear()
        {
            // DeleteSubKeyTree with false does not throw when the tree is absent.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Bradevex", false);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.DeleteValue("Bradevex", false);
        }

        static string Run()
        {
            // The Run key exists because Clear creates it. The as cast gives null when the value
            // is absent.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k.GetValue("Bradevex") as string;
        }

        static string Exe { get { return typeof(MainForm).Assembly.Location; } }

        // Read back from the Windows stand-in, which keeps each window's affinity as Windows does.
        [DllImport("user32.dll")] static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint affinity);
        /// <summary>
        /// Reading f.Handle creates the window's handle if it has none yet.
        /// </summary>
        static uint Affinity(Form f) { uint a; GetWindowDisplayAffinity(f.Handle, out a); return a; }

        static MainForm Open(bool apply = true, string protect = null)
        {
            MainForm f = new MainForm(apply, protect, false, null);
            f.Show();
            User.Pump(delegate { return f.Visible; });
            return f;
        }

        [Fact]
        public void TheTogglesStoreTheirSettingsAndComeBackAfterARestart()
        {
            // Autostart is switched on first, so clicking its toggle turns it off like the other
            // defaults.
            MainForm.ApplyAutostartDefault();
            using (MainForm f = Open())
            {
                // Keep protecting, invisible to viewers, start automatically, compatibility mode.
                var toggles = User.Of(f, "Toggle");
                Assert.Equal(4, toggles.Count);
                Assert.Equal(Native.WDA_EXCLUDEFROMCAPTURE, Affinity(f));
                // Each click flips one toggle: the first three go from on to off and compatibility
                // mode from off to on. So afterwards the window is capturable again and the Run
                // value is gone.
                foreach (Control t in toggles) User.Click(t);
                Assert.Equal(Native.WDA_NONE, Affinity(f));
                Assert.Null(Run());
                f.Dispose();
            }
            // A fresh, unshown form reads back what the clicks stored.
            using (MainForm again = new MainForm(true, null, false, null))
            {
                Assert.False(again.TrayOnClose);
                Assert.False(again.HideSelf);
                Assert.False(again.StartWithWindows);
                Assert.True(again.CompatMirror);
            }
        }

        [Fact]
        public void VisibleCaptureLeavesTheWindowCapturable()
        {
            // With apply false the window keeps WDA_NONE from the start.
            using (MainForm f = Open(false)) Assert.Equal(Native.WDA_NONE, Affinity(f));
        }

        [Fact]
        public void AProtectedAppIsListedAndRemoveTakesItOff()
        {
            using (MainForm f = Open(true, "xclock"))
            {
                Assert.NotNull(User.Text(f, "Remove"));
                // Autostart is off, so the page warns that the app is protected only while it runs.
                Assert.Single(User.Of(f, "WarnNote"));
                User.Click(User.Text(f, "Remove"));
                // The row's removal is awaited with Pump rather than checked at once.
                Assert.True(User.Pump(delegate { return User.Text(f, "Remove") == null; }));
                Assert.Equal(0, AlwaysList.Count);
                f.Dispose();
            }
        }

        [Fact]
        public void AListedAppShowsWhetherItIsRunning()
        {
            // Starts a real sleep process for 30 seconds so AlwaysStatus can find it by process
            // name; it is killed in finally.
            using (MainForm f = new MainForm(true, null, false, null))
            using (Process p = Process.Start("sleep", "30"))
            {
                try
                {
                    Assert.Equal("running", f.AlwaysStatus("sleep"));
                    Assert.Equal("not running", f.AlwaysStatus("no-such-app-here"));
                }
                finally { p.Kill(); }
            }
        }

        [Fact]
        public void AutostartIsOnAtTheFirstLaunchOnly()
        {
            // The first call writes the quoted path of this executable followed by --tray.
            MainForm.ApplyAutostartDefault();
            Assert.Equal("\"" + Exe + "\" --tray", Run());
            // Turning the setting off on an unshown form stores the choice. The next call then
            // leaves the Run value absent instead of switching it back on.
            new MainForm(true, null, false, null).StartWithWindows = false;
            MainForm.ApplyAutostartDefault();
            Assert.Null(Run());
        }

        [Fact]
        public void AutostartFollowsThisCopyAndReplacesTheOldShortcut()
        {
            // A Run entry pointing at another place is rewritten to this copy's path.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue("Bradevex", "\"/old/place/Bradevex.exe\" --tray");
            MainForm.RefreshAutostartPath();
            Assert.Equal("\"" + Exe + "\" --tray", Run());

            // Clear empties the Run value so the migration half starts without one.
            Clear();
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
            Directory.CreateDirectory(folder);
            string lnk = Path.Combine(folder, "Bradevex.lnk");
            // An empty file is enough: the migration deletes the shortcut and writes the Run entry
            // in its place.
            File.WriteAllText(lnk, "");
            MainForm.MigrateLegacyAutostart();
            Assert.False(File.Exists(lnk));
            Assert.Equal("\"" + Exe + "\" --tray", Run());
        }

        [Fact]
        public void ClosingHidesToTheTrayOrEndsAsSet()
        {
            using (MainForm f = Open())
            {
                // With the default close-to-tray setting, Close only hides the window and keeps it
                // alive.
                f.Close();
                Assert.False(f.Visible);
                Assert.False(f.IsDisposed);
                // The tray icon's menu opens the window again, and quits whatever the setting.
                ToolStripItemCollection menu = ((NotifyIcon)typeof(MainForm).GetField("tray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f)).ContextMenuStrip.Items;
                menu[0].PerformClick();
                Assert.True(f.Visible);
                menu[1].PerformClick();
                Assert.True(f.IsDisposed);
            }
            using (MainForm f = Open())
            {
                f.TrayOnClose = false;
                // The page's back arrow closes the window the same way as its close box.
                User.Click(User.Of(f, "BackArrow")[0]);
                // Disposal is awaited with Pump rather than checked at once.
                Assert.True(User.Pump(delegate { return f.IsDisposed; }));
            }
        }

        [Fact]
        public void PickingALanguageRebuildsThePageInIt()
        {
            using (MainForm f = Open())
            {
                Control box = User.Of(f, "LanguageBox")[0];
                User.Click(box);
                Control list = User.Of(f, "LanguageList")[0];
                // The third row is Français; rows are 54 pixels under a 6-pixel pad and the border.
                float dpi = (float)list.Height / (6 * 2 + 54 * L.Supported.Length + 2);
                // y is 1 border pixel, 6 of pad, two full rows and 20 pixels into the third row,
                // scaled: 135 × 1.5 ≈ 202.
                User.Call(list, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 10, (int)((7 + 54 * 2 + 20) * dpi), 0));
                Assert.True(User.Pump(delegate { return User.Text(f, "Langue") != null; }));
                Assert.Equal("fr", L.Code);
                f.Dispose();
            }
            // Init(null) falls back to the stored choice, so getting fr here shows the pick was
            // saved, not just applied.
            L.Init(null);
            Assert.Equal("fr", L.Code);
        }
    }
}
