namespace Reflector.CodeModel
{
    /// <summary>
    /// The default branch of a switch: a case with a body and no condition.
    /// </summary>
    public interface IDefaultCase : ISwitchCase
    {
    }
}
