/*
 * Runs a command by its string name, and QueryStatus returns a bool for that same name.
 */
namespace Reflector.Application
{
    internal interface ICommandTarget
    {
        void Execute(string commandName);
        bool QueryStatus(string commandName);
    }
}
