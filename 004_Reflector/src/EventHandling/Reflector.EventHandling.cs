/*
 * Two event delegates: one for item events, one for navigation.
 */
namespace Reflector.EventHandling
{
    internal delegate void ItemEventHandler(object sender, ItemEventArgs e);

    internal delegate void NavigatingEventHandler(object sender, NavigatingArgs e);
}
