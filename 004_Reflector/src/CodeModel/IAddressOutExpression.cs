/*
 * An out-address node: one settable operand expression plus an IL offset.
 */
namespace Reflector.CodeModel
{
	public interface IAddressOutExpression : IExpression, IHasIlOffset
	{
		IExpression Expression { get; set; }
	}
}
