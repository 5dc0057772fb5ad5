namespace Reflector.Output
{
    internal static class CommandItemFinder
    {
        /// <summary>
        /// The first item whose caption is text (exact match), or null.
        /// </summary>
        public static ICommandBarItem Find(ICommandBarItemCollection items, string text)
        {
            foreach (ICommandBarItem item in items)
            {
                if (item.Text == text)
                {
                    return item;
                }
            }
            return null;
        }
    }
}
