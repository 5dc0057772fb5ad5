/*
 * Models a lambda by its parameters and body expression, plus the captured method declaration it
 * stands for.
 */
namespace Reflector.CodeModel
{
    public interface ILambdaExpression : IExpression, IHasIlOffset
    {
        IExpression Body { get; set; }

        IMethodDeclaration CapturedMethodDeclaration { get; set; }

        IVariableDeclarationCollection Parameters { get; }
    }

}
