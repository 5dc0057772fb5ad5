/*
 * Package entry point. Load creates a PackageController with the service provider and calls its
 * Create, and Unload calls the controller's Unload. Load must run before Unload, because the
 * controller is created only in Load.
 */
using System;
using Reflector;

namespace Reflector.Resources
{
    internal class MyPackage: IPackage
    {
        private PackageController menus;

        public void Load(IServiceProvider serviceProvider)
        {
            this.LoadMenus(serviceProvider);
        }

        private void LoadMenus(IServiceProvider serviceProvider)
        {
            this.menus = new PackageController(serviceProvider);
            this.menus.Create();
        }

        private void UnloadMenus()
        {
            this.menus.Unload();
        }

        public void Unload()
        {
            this.UnloadMenus();
        }  

    }
}
