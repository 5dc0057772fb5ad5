/*
 * A generic parameter with a name, a variance, custom attributes and a collection of constraint
 * types.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IGenericParameter : ICustomAttributeProvider, IGenericArgument, IType, IComparable
    {
        ITypeCollection Constraints { get; }

        string Name { get; set; }

        GenericParameterVariance Variance { get; set; }
    }

}
