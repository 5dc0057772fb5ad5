/*
 * Owns the set of assemblies. It loads them from a reference plus a local path or from a file
 * location, saves them to a location and unloads them. It raises events on load and unload, and
 * the comparer, resolver and symbols flag can be replaced or toggled.
 */
using System;
using System.Collections.Generic;

namespace Reflector.CodeModel
{
    public interface IAssemblyManager
    {
        IAssemblyCollection Assemblies { get; }

        IAssemblyComparer Comparer { get; set; }

        IAssemblyResolver Resolver { get; set; }

        bool Symbols { get; set; }
        event EventHandler AssemblyLoaded;
        event EventHandler AssemblyUnloaded;
        IAssembly Load(IAssemblyReference value, string localPath);
        IAssembly LoadFile(string location);
        void SaveFile(IAssembly value, string location);
        void Unload(IAssembly value);
    }
    /// <summary>
    /// Extends the manager with an unloading event whose handler receives typed assembly event
    /// arguments.
    /// </summary>
    public interface IAssemblyManager2 : IAssemblyManager
    {
        event EventHandler<AssemblyEventArgs> AssemblyUnloading;
    }
}
