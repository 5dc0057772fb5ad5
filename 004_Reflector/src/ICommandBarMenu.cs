using System;

namespace Reflector
{
    /// <summary>
    /// A menu that is both a bar and an item. DropDown lets items be refreshed just before the menu
    /// opens.
    /// </summary>
    public interface ICommandBarMenu : ICommandBar, ICommandBarItem, INotifyPropertyChanged
    {
        event EventHandler DropDown;
    }
}
