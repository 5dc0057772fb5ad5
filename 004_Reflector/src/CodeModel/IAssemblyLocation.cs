/*
 * Adds a settable location string to an assembly reference's identity.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IAssemblyLocation : IAssemblyReference, IComparable
    {
        string Location { get; set; }
    }
}
