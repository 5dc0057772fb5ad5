/*
 * An options page that exposes a Title, Commit and Cancel.
 */
namespace Reflector
{
    public interface IPropertyPage
    {
        void Cancel();
        void Commit();

        string Title { get; }
    }
}
