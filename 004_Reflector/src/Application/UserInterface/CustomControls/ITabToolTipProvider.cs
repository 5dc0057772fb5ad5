/*
 * Builds a WPF ToolTip for a given tab model on request.
 */
using System.Windows.Controls;

namespace Reflector.Application.UserInterface.CustomControls
{
    internal interface ITabToolTipProvider
    {
        ToolTip GetToolTipFor(ITabModel model);
    }
}
