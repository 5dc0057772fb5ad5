/*
 * Query order clause that sorts by an expression in a given direction.
 */
namespace Reflector.CodeModel
{
    public interface IOrderClause : IQueryClause
    {
        OrderDirection Direction { get; set; }

        IExpression Expression { get; set; }
    }
}
