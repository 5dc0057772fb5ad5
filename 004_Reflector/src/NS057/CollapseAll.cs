/*
 * Menu command that records a usage event and then collapses every node of the assembly browser.
 * It does this only when the browser service is a TreeView; otherwise the click does nothing
 * beyond tracking.
 */
using System;
using System.Windows.Forms;
using Reflector;
using Reflector.PowerCommands.Configuration.Query;
using Reflector.CodeModel;
using Reflector.PowerCommands;
using Reflector.Output;
using Reflector.NS056;

namespace Reflector.NS057
{
    internal class CollapseAll : CommandItem
    {
        public CollapseAll(IServiceProvider provider)
            : base(provider, "CollapseAll")
        {
        }

        internal override void HandleClick(object sender, EventArgs e)
        {
            Reflector.Images.UsageTracker.Track("CollapseAll");

            // The 'as' cast yields null both when the service is absent and when it is not a
            // TreeView.
            TreeView view = Reflector.AssemblyLoading.ServiceLocator.GetService<IAssemblyBrowser>(CommandItem.ServiceProvider) as TreeView;
            if (view != null)
            {
                view.CollapseAll();
            }
        }
    }
}
