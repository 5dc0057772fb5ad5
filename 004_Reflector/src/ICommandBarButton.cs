/*
 * A clickable bar item with an assignable WinForms Keys binding.
 */
using System.Windows.Forms;

namespace Reflector
{
    public interface ICommandBarButton : ICommandBarControl, ICommandBarItem, INotifyPropertyChanged
    {
        Keys KeyBinding { get; set; }
    }
}
