/*
 * A command bar item whose text is "-", hidden from designers and the toolbox.
 */
namespace System.Windows.Forms
{
    using System.ComponentModel;

    [DesignTimeVisible(false), ToolboxItem(false)]
    public sealed class CommandBarSeparator : CommandBarItem
    {
        public CommandBarSeparator() : base("-")
        {
        }
    }
}
