/*
 * Models a goto statement that jumps to a label given by name.
 */
namespace Reflector.CodeModel
{
    public interface IGotoStatement : IStatement, IHasIlOffset
    {
        string Name { get; set; }
    }
}
