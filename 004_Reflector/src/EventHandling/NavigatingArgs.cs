namespace Reflector.EventHandling
{
    using System;

    /// <summary>
    /// A navigation the HTML view is about to make: its address, whether it opens in a new tab
    /// (middle button), and a Cancel flag a handler sets to keep the page shown.
    /// </summary>
    internal class NavigatingArgs : EventArgs
    {
        private readonly string url;
        private readonly bool newTab;
        private bool cancel;

        public NavigatingArgs(string url, bool newTab, bool cancel)
        {
            this.url = url;
            this.newTab = newTab;
            this.cancel = cancel;
        }

        public string Url
        {
            get { return this.url; }
        }

        public bool Cancel
        {
            get { return this.cancel; }
            set { this.cancel = value; }
        }

        public bool OpenInNewTab()
        {
            return this.newTab;
        }
    }

    internal delegate void NavigatedEventHandler(object sender, ItemEventArgs e);
}
