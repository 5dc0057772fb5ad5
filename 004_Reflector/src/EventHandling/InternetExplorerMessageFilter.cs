namespace Reflector.EventHandling
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// One filter for all HTML views: watches the middle mouse button in the message loop, since
    /// the hosted document swallows the clicks, and tells the views when it goes down and up. It
    /// never consumes a message.
    /// </summary>
    internal class InternetExplorerMessageFilter : IMessageFilter
    {
        private const int WM_MBUTTONDOWN = 0x207;
        private const int WM_MBUTTONUP = 0x208;
        private static InternetExplorerMessageFilter instance;
        private EventHandler middleButtonDown;
        private EventHandler middleButtonUp;

        private InternetExplorerMessageFilter()
        {
        }

        public static InternetExplorerMessageFilter GetInstance()
        {
            if (instance == null)
            {
                instance = new InternetExplorerMessageFilter();
            }
            return instance;
        }

        public void AddMiddleButtonDown(EventHandler handler) { this.middleButtonDown += handler; }
        public void RemoveMiddleButtonDown(EventHandler handler) { this.middleButtonDown -= handler; }
        public void AddMiddleButtonUp(EventHandler handler) { this.middleButtonUp += handler; }
        public void RemoveMiddleButtonUp(EventHandler handler) { this.middleButtonUp -= handler; }

        public bool PreFilterMessage(ref Message m)
        {
            EventHandler handler = (m.Msg == WM_MBUTTONDOWN) ? this.middleButtonDown : (m.Msg == WM_MBUTTONUP) ? this.middleButtonUp : null;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            return false;
        }
    }
}
