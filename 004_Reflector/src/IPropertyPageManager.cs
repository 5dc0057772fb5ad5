/*
 * Gives access to the collection of option pages.
 */
namespace Reflector
{
    public interface IPropertyPageManager
    {
        IPropertyPageCollection OptionsPages { get; }
    }
}
