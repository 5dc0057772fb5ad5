/*
 * Handles a click by recording a usage event and asking the window manager, taken from the shared
 * service provider, to show the window named EnumViewerWindow.
 */
namespace Reflector.NS057
{
    using Reflector;
    using Reflector.AssemblyLoading;
    using Reflector.Images;
    using Reflector.NS056;
    using System;

    /// <summary>
    /// Shows the Enum Viewer tool window (NS058.EnumViewerControl).
    /// </summary>
    internal class EnumViewer : CommandItem
    {
        public EnumViewer(IServiceProvider provider) : base(provider, "EnumViewer")
        {
        }

        internal override void HandleClick(object sender, EventArgs e)
        {
            // Tracking runs first, so a click is counted even if showing the window fails.
            UsageTracker.Track("EnumViewer");
            ToolWindowLauncher.Show(ServiceLocator.GetService<IWindowManager>(CommandItem.ServiceProvider), "EnumViewerWindow");
        }
    }
}
