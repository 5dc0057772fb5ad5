/*
 * Identifies an assembly by name, version, culture, public key, key token, hash and retargetable
 * flag, within a module context. Resolve returns an IAssembly for it.
 */
using System;
namespace Reflector.CodeModel
{
    public interface IAssemblyReference : IComparable
    {
        IModule Context { get; set; }

        string Culture { get; set; }

        byte[] HashValue { get; set; }

        string Name { get; set; }

        byte[] PublicKey { get; set; }

        byte[] PublicKeyToken { get; set; }

        bool Retargetable { get; set; }

        Version Version { get; set; }
        IAssembly Resolve();
    }
}
