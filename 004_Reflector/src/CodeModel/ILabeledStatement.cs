/*
 * Models a statement labeled with a name that goto statements can target.
 */
namespace Reflector.CodeModel
{
    public interface ILabeledStatement : IStatement, IHasIlOffset
    {
        string Name { get; set; }

        IStatement Statement { get; set; }
    }
}
