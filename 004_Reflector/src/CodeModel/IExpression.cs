namespace Reflector.CodeModel
{
    /// <summary>
    /// Base of every expression node.
    /// </summary>
    public interface IExpression : IHasIlOffset
    {
    }
}
