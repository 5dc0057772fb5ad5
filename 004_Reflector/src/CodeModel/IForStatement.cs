/*
 * Models a for loop with initializer and increment statements, a condition expression and a body
 * block.
 */
namespace Reflector.CodeModel
{
    public interface IForStatement : IStatement, IHasIlOffset
    {
        IBlockStatement Body { get; set; }

        IExpression Condition { get; set; }

        IStatement Increment { get; set; }

        IStatement Initializer { get; set; }
    }
}
