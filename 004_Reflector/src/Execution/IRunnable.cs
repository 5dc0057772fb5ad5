/*
 * One-method contract for work started through Run.
 */
namespace Reflector.Execution
{
    internal interface IRunnable
    {
        void Run();
    }
}
