/*
 * Enum telling whether a command bar is drawn as a menu or a toolbar.
 */
namespace System.Windows.Forms
{
    internal enum CommandBarStyle
    {
        Menu,
        ToolBar
    }
}
