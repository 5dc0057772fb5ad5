namespace Reflector.CodeModel
{
    /// <summary>
    /// Base of every statement node.
    /// </summary>
    public interface IStatement : IHasIlOffset
    {
    }
}
