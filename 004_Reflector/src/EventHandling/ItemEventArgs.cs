namespace Reflector.EventHandling
{
    using System;

    /// <summary>
    /// A link followed in the HTML view: its address and whether it opens in a new tab (middle
    /// button).
    /// </summary>
    internal class ItemEventArgs : EventArgs
    {
        private readonly string url;
        private readonly bool newTab;

        public ItemEventArgs(string url, bool newTab)
        {
            this.url = url;
            this.newTab = newTab;
        }

        public string Url
        {
            get { return this.url; }
        }

        public bool OpenInNewTab()
        {
            return this.newTab;
        }
    }
}
