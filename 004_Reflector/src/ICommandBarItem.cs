/*
 * The state shared by every command-bar entry: enabled, visible, image, text and an arbitrary
 * Value object, with change notification.
 */
using System.Drawing;
using System.ComponentModel;

namespace Reflector
{
    public interface ICommandBarItem : INotifyPropertyChanged
    {
        bool Enabled { get; set; }
        Image Image { get; set; }
        string Text { get; set; }
        object Value { get; set; }
        bool Visible { get; set; }
    }
}
