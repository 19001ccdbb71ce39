using System;
using System.Windows.Forms;

namespace Bradevex {
    /// <summary>
    /// A keystroke can reach a key-only control without WinForms re-evaluating the
    /// form's UI state, so its focus outline stays hidden even though focus has
    /// moved there. On a navigation key, CHANGEUISTATE with UIS_CLEAR re-shows the
    /// cue on the active form.
    /// </summary>
    internal class FocusCueFilter : IMessageFilter {
        const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104, WM_CHANGEUISTATE = 0x0127;
        const int UIS_CLEAR = 0x2, UISF_HIDEFOCUS = 0x1;

        public bool PreFilterMessage(ref Message m) {
            if(m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN) return false;
            // Only the low word of WParam holds the virtual-key code.
            Keys k = (Keys)(m.WParam.ToInt32() & 0xFFFF);
            bool nav = k == Keys.Tab || k == Keys.Left || k == Keys.Right || k == Keys.Up
                    || k == Keys.Down || k == Keys.Home || k == Keys.End
                    || k == Keys.PageUp || k == Keys.PageDown;
            if(!nav) return false;
            Form f = Form.ActiveForm;
            if(f != null && f.IsHandleCreated) {
                // The high word carries the flag to clear and the low word the action, giving
                // 0x00010002.
                Native.SendMessage(f.Handle, WM_CHANGEUISTATE, (IntPtr)((UISF_HIDEFOCUS << 16) | UIS_CLEAR), IntPtr.Zero);
                f.Invalidate(true);
            }
            // Returning false always lets the keystroke continue to its control; the filter only
            // adds the cue.
            return false;
        }
    }
}
