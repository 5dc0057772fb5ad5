/*
 * Read-only, index-addressable collection of assembly locations, exposed as a non-generic
 * ICollection.
 */
using System.Collections;

namespace Reflector.CodeModel
{
    public interface IAssemblyLocationCollection : ICollection, IEnumerable
    {

        IAssemblyLocation this[int index] { get; }
    }
}
