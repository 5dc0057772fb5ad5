/*
 * Contract for a menu that lists, adds and clears its command items.
 */
using System.Collections.Generic;
using Reflector.NS056;

namespace Reflector.CommandBars
{
    internal interface ICommandMenu
    {
        IEnumerable<CommandItem> GetItems();
        void AddItem(CommandItem item);
        void ClearItems();
    }
}
