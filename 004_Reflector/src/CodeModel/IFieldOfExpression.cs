/*
 * Models an expression naming a field reference together with a type reference.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IFieldOfExpression : IExpression, IHasIlOffset
    {
        IFieldReference Field { get; set; }

        ITypeReference Type { get; set; }
    }
}
