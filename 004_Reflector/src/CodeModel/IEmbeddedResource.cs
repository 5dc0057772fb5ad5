/*
 * A resource whose content is held inline as a settable byte array.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IEmbeddedResource : IResource, IComparable
    {
        byte[] Value { get; set; }
    }
}
