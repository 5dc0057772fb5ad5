/*
 * An expression that refers to a method parameter through a settable reference.
 */
namespace Reflector.CodeModel
{
	public interface IArgumentReferenceExpression : IExpression, IHasIlOffset
	{
		IParameterReference Parameter { get; set; }
	}
}
