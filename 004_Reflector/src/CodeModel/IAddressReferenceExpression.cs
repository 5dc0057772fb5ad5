/*
 * A reference-address node holding one settable operand and its IL offset.
 */
namespace Reflector.CodeModel
{
	public interface IAddressReferenceExpression : IExpression, IHasIlOffset
	{
		IExpression Expression { get; set; }
	}
}
