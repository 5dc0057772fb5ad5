/*
 * Models a do loop: the body block paired with a loop condition expression.
 */
namespace Reflector.CodeModel
{
    public interface IDoStatement : IStatement, IHasIlOffset
    {
        IBlockStatement Body { get; set; }

        IExpression Condition { get; set; }
    }
}
