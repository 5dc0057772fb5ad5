/*
 * Body of a query: a clause collection, a final operation and an optional continuation.
 */
namespace Reflector.CodeModel
{
    public interface IQueryBody
    {
        IQueryClauseCollection Clauses { get; }

        IQueryContinuation Continuation { get; set; }

        IQueryOperation Operation { get; set; }
    }
}
