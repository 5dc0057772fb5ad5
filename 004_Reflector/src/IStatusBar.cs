/*
 * A status bar with settable text and a collection of controls.
 */
namespace Reflector
{
    public interface IStatusBar
    {
        IControlCollection Controls { get; }
        string Text { get; set; }
    }
}
