namespace Reflector.CodeModel
{
    /// <summary>
    /// Base of the operation that ends a query body (select or group).
    /// </summary>
    public interface IQueryOperation
    {
    }
}
