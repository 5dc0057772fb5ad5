/*
 * An anonymous method node with a body block, parameters, return type, delegate type and a
 * captured method declaration; only Parameters is read-only.
 */
namespace Reflector.CodeModel
{
	public interface IAnonymousMethodExpression : IExpression, IHasIlOffset
	{
		IBlockStatement Body { get; set; }
		IMethodDeclaration CapturedMethodDeclaration { get; set; }
		IType DelegateType { get; set; }
		IParameterDeclarationCollection Parameters { get; }
		IMethodReturnType ReturnType { get; set; }
	}
}
