/*
 * A resource stored in a file, located by path, an integer offset and a hash byte array.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IFileResource : IResource, IComparable
    {
        byte[] HashValue { get; set; }

        string Location { get; set; }

        int Offset { get; set; }
    }
}
