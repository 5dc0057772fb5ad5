/*
 * References a field by its type and by a generic field reference; Resolve returns an
 * IFieldDeclaration.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IFieldReference : IMemberReference, IComparable
    {
        IType FieldType { get; set; }

        IFieldReference GenericField { get; set; }
        IFieldDeclaration Resolve();

    }
}
