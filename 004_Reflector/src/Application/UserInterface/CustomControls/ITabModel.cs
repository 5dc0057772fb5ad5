/*
 * The read-only data a tab exposes: header text, an image and an arbitrary Tag object.
 */
using System.Windows.Media;

namespace Reflector.Application.UserInterface.CustomControls
{
    internal interface ITabModel
    {
        string HeaderDisplayString { get; }

        ImageSource Image { get; }

        object Tag { get; }
    }
}
