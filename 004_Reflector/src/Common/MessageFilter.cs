namespace Reflector.Common
{
    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// Sends mouse wheel messages to the window under the pointer rather than the focused one,
    /// so the tree, the panes and the disassembler scroll without being clicked first
    /// (Windows only; elsewhere every message passes unchanged).
    /// </summary>
    internal class MessageFilter : IMessageFilter
    {
        private const int WM_MOUSEWHEEL = 0x20A;

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == WM_MOUSEWHEEL && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                IntPtr window = WindowFromPoint(Control.MousePosition);
                // Only windows of this program are targets, and a message already at its target
                // goes on as usual.
                if (window != IntPtr.Zero && window != m.HWnd && Control.FromChildHandle(window) != null)
                {
                    SendMessage(window, m.Msg, m.WParam, m.LParam);
                    return true;
                }
            }
            return false;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(Point point);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
