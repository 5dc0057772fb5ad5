/*
 * Models an if statement with a condition and Then and Else block statements.
 */
namespace Reflector.CodeModel
{
    public interface IConditionStatement : IStatement, IHasIlOffset
    {
        IExpression Condition { get; set; }

        IBlockStatement Else { get; set; }

        IBlockStatement Then { get; set; }
    }
}
