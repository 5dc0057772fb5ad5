/*
 * A button variant that adds a settable Checked state.
 */
namespace Reflector
{
    public interface ICommandBarCheckBox : ICommandBarButton, ICommandBarControl, ICommandBarItem, INotifyPropertyChanged
    {
        bool Checked { get; set; }
    }
}
