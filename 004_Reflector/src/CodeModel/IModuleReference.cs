/*
 * References a module by name within a context module; Resolve returns an IModule.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IModuleReference : IComparable
{
        IModule Context { get; set; }

        string Name { get; set; }
        IModule Resolve();
}
}
