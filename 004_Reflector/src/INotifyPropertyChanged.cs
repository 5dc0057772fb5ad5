/*
 * Declares Reflector's own PropertyChanged event, separate from the System.ComponentModel
 * interface of the same name.
 */
using System.ComponentModel;

namespace Reflector
{
    public interface INotifyPropertyChanged
    {
        event PropertyChangedEventHandler PropertyChanged;
    }
}
