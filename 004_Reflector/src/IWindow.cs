/*
 * A window exposing a caption, a content control, visibility and a Focus method.
 */
using System.Windows.Forms;

namespace Reflector
{
    public interface IWindow
    {
        void Focus();

        string Caption { get; }
        Control Content { get; }
        bool Visible { get; set; }
    }
}
