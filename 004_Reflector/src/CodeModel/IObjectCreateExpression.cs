/*
 * Models object creation by type and constructor with arguments, plus an optional initializer
 * block expression.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IObjectCreateExpression : IExpression, IHasIlOffset
    {
        IExpressionCollection Arguments { get; }

        IMethodReference Constructor { get; set; }

        IBlockExpression Initializer { get; set; }

        IType Type { get; set; }
    }

}
