/*
 * A bar item that exposes the WinForms ComboBox it holds.
 */
using System.Windows.Forms;

namespace Reflector
{
    public interface ICommandBarComboBox : ICommandBarControl, ICommandBarItem, INotifyPropertyChanged
    {
        ComboBox ComboBox { get; }
    }
}
