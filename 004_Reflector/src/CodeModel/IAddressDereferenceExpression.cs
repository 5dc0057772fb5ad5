/*
 * A dereference node wrapping one settable operand expression, plus an IL offset.
 */
namespace Reflector.CodeModel
{
	public interface IAddressDereferenceExpression : IExpression, IHasIlOffset
	{
		IExpression Expression { get; set; }
	}
}
