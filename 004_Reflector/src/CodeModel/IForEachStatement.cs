/*
 * Models a foreach loop: an iteration variable, the expression to iterate, and the body block.
 */
namespace Reflector.CodeModel
{
    public interface IForEachStatement : IStatement, IHasIlOffset
    {
        IBlockStatement Body { get; set; }

        IExpression Expression { get; set; }

        IVariableDeclaration Variable { get; set; }
    }
}
