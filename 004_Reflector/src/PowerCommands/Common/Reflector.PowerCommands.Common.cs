/*
 * Lists the kinds of menu entry: button, menu, submenu or checkbox.
 */
namespace Reflector.PowerCommands.Common
{
    public enum MenuItemType
    {
        Button,
        Menu,
        SubMenu,
        CheckBox
    }
}
