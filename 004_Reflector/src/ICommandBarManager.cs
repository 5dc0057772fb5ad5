/*
 * Gives access to the application's collection of command bars.
 */
using System.Windows.Forms;

namespace Reflector
{
    public interface ICommandBarManager
    {
        ICommandBarCollection CommandBars { get; }
    }
}
