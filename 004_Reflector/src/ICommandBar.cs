/*
 * A named bar: a string Identifier plus its collection of items.
 */
namespace Reflector
{
    public interface ICommandBar
    {
        string Identifier { get; set; }
        ICommandBarItemCollection Items { get; }
    }
}
