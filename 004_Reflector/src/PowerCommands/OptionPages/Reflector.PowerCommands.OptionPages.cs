/*
 * An add-in property page exposes its configuration through a read-only Config.
 */
namespace Reflector.PowerCommands.OptionPages
{
    internal interface IAddinPropertyPage
    {
        Reflector.PowerCommands.Configuration.IAddinConfiguration Config { get; }
    }
}
