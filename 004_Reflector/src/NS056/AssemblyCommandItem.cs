/*
 * A command base that follows the assembly browser's current selection. The constructor gets the
 * IAssemblyBrowser service and subscribes to its ActiveItemChanged event. Each change reaches the
 * OnActiveItemChanged hook only while the command is Enabled, and subclasses read the selection
 * through ActiveItem.
 */
namespace Reflector.NS056
{
    using Reflector;
    using Reflector.AssemblyLoading;
    using System;

    internal abstract class AssemblyCommandItem : CommandItem
    {
        protected IAssemblyBrowser AssemblyBrowser;

        public AssemblyCommandItem(IServiceProvider provider, string name) : base(provider, name)
        {
            this.AssemblyBrowser = ServiceLocator.GetService<IAssemblyBrowser>(provider);
            this.AssemblyBrowser.ActiveItemChanged += new EventHandler(this.HandleActiveItemChanged);
            return;
        }

        private void HandleActiveItemChanged(object sender, EventArgs e)
        {
            // A disabled command skips the hook, so any state a subclass derives from the
            // selection is not refreshed while it is disabled.
            if (this.Enabled)
            {
                this.OnActiveItemChanged();
            }
        }

        protected virtual void OnActiveItemChanged()
        {
            return;
        }

        protected object ActiveItem
        {
            get
            {
                return this.AssemblyBrowser.ActiveItem;
            }
        }
    }
}
