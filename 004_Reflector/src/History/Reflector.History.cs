/*
 * Lets a component receive a typed history object through SetHistory.
 */
namespace Reflector.History
{
    internal interface IHistoryAware<T>
    {
        void SetHistory(Reflector.Application.UserInterface.History.IHistory<T> history);
    }
}
