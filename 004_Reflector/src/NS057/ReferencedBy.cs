/*
 * Finds every loaded assembly that references the active assembly, assembly reference or module
 * reference in the browser. It lists the results in a "Referenced By" window. The list view and
 * its window are created once in the constructor and reused. Each run clears the list, fills it
 * and makes the window visible.
 */
using Reflector;
using Reflector.CodeModel;
using Reflector.Images;
using Reflector.NS056;
using Reflector.NS058;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Reflector.NS057
{
    class ReferencedBy : AssemblyCommandItem
    {
        // Fields
        IAssemblyManager assemblyManager;
        IWindowManager windowManager;
        RefByListView listView;
        IWindow window;

        // Methods
        public ReferencedBy(IServiceProvider serviceProvider) : base(serviceProvider, "ReferencedBy")
        {
            this.assemblyManager = (IAssemblyManager)serviceProvider.GetService(typeof(IAssemblyManager));
            this.windowManager = (IWindowManager)serviceProvider.GetService(typeof(IWindowManager));
            this.listView = new RefByListView();
            // The window is registered at construction, so every later Execute reuses the same
            // window.
            this.window = this.windowManager.Windows.Add("AssemblyListView", this.listView, "Referenced By");
        }

        internal override void Execute(object sender, EventArgs e)
        {
            UsageTracker.Track("ReferencedBy");
            // Clearing first means results from a previous run never mix with the new ones.
            this.listView.ClearEntries();
            IModule activeItem = this.AssemblyBrowser.ActiveItem as IModule;
            if (activeItem != null)
            {
                // An assembly that references itself can appear in its own results.
                this.AddAssemblies(this.FindAssembliesReferencingAssembly(activeItem.Assembly.ToString()));
            }
            IAssemblyReference item = this.AssemblyBrowser.ActiveItem as IAssemblyReference;
            if (item != null)
            {
                this.AddAssemblies(this.FindAssembliesReferencingAssembly(item.ToString()));
            }
            IModuleReference reference2 = this.AssemblyBrowser.ActiveItem as IModuleReference;
            if (reference2 != null)
            {
                this.AddAssemblies(this.FindAssembliesReferencingModule(reference2.ToString()));
            }
            // The window is only made visible when hidden, so an open window is left as it is.
            if (!this.window.Visible)
            {
                this.window.Visible = true;
            }
        }

        void AddAssemblies(IEnumerable<IAssembly> assemblies)
        {
            foreach (IAssembly assembly in assemblies)
            {
                this.listView.AddAssembly(assembly);
            }
        }

        IEnumerable<IAssembly> FindAssembliesReferencingAssembly(string name)
        {
            // References are matched by exact equality of their ToString text. The query is
            // deferred and runs when AddAssemblies enumerates it. An assembly is yielded once for
            // every module reference that matches, so it can be listed more than once.
            return from IAssembly assembly in this.assemblyManager.Assemblies
                   from IModule module in assembly.Modules
                   from IAssemblyReference reference in module.AssemblyReferences
                   where reference.ToString() == name
                   select assembly;
        }

        IEnumerable<IAssembly> FindAssembliesReferencingModule(string name)
        {
            return from IAssembly assembly in this.assemblyManager.Assemblies
                   from IModule module in assembly.Modules
                   from IModuleReference reference in module.ModuleReferences
                   where reference.ToString() == name
                   select assembly;
        }
    }
}
