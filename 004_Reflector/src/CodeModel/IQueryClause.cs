namespace Reflector.CodeModel
{
    /// <summary>
    /// Base of the clauses inside a query body (from, let, where, join, orderby).
    /// </summary>
    public interface IQueryClause
    {
    }
}
