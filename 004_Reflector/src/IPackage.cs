/*
 * Add-in lifecycle: Load receives an IServiceProvider, and Unload takes no arguments.
 */
using System;

namespace Reflector
{
    public interface IPackage
    {
        void Load(IServiceProvider serviceProvider);
        void Unload();
    }
}
