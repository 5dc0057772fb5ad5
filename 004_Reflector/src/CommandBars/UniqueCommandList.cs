/*
 * Holds command items in insertion order and skips any item whose Name equals the Name of an item
 * already held.
 */
using System.Collections.Generic;
using System.Linq;
using Reflector.NS056;

namespace Reflector.CommandBars
{
    internal class UniqueCommandList : ICommandMenu
    {
        private List<CommandItem> items = new List<CommandItem>();
        public IEnumerable<CommandItem> GetItems() { return items; }
        public void AddItem(CommandItem item)
        {
            // AddItem lets in at most one item per Name, so SingleOrDefault never sees a second
            // match.
            if (items.SingleOrDefault(existing => existing.Name == item.Name) == null)
            {
                this.items.Add(item);
            }
        }
        public void ClearItems() { this.items.Clear(); }
    }
}
