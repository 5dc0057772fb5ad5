/*
 * References a property by type, parameters and a generic property reference. Resolve returns an
 * IPropertyDeclaration.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IPropertyReference : IMemberReference, IComparable
{
        IPropertyReference GenericProperty { get; set; }

        IParameterDeclarationCollection Parameters { get; }

        IType PropertyType { get; set; }

        IPropertyDeclaration Resolve();
}
}
