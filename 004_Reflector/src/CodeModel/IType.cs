using System;

namespace Reflector.CodeModel
{
    /// <summary>
    /// Base of every type in the code model; types sort and compare through IComparable.
    /// </summary>
    public interface IType : IComparable
    {
    }
}
