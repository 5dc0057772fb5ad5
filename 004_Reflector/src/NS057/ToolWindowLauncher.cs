namespace Reflector.NS057
{
    using Reflector;

    /// <summary>
    /// Shows a tool window registered with the window manager and gives it the focus.
    /// </summary>
    internal static class ToolWindowLauncher
    {
        public static void Show(IWindowManager windowManager, string identifier)
        {
            IWindow window = windowManager.Windows[identifier];
            window.Visible = true;
            window.Focus();
        }
    }
}
