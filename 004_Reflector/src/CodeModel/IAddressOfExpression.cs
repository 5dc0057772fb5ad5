/*
 * An address-of node wrapping one settable operand, also carrying an IL offset.
 */
namespace Reflector.CodeModel
{
	public interface IAddressOfExpression : IExpression, IHasIlOffset
	{
		IExpression Expression { get; set; }
	}
}
