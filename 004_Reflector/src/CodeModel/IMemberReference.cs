/*
 * Base for member references: a name and the declaring type.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IMemberReference : IComparable
{
        IType DeclaringType { get; set; }
        string Name { get; set; }
}
}
