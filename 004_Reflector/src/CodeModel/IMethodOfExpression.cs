/*
 * Models an expression naming a method reference together with a type reference.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IMethodOfExpression : IExpression, IHasIlOffset
    {
        IMethodReference Method { get; set; }

        ITypeReference Type { get; set; }
    }
}
