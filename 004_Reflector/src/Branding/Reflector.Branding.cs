/*
 * Two internal enums name window layouts and sort keys, each member with an explicit integer
 * value.
 */
namespace Reflector.Branding
{
    internal enum WindowLayout
    {
        Normal = 0,
        Compact = 1,
        Wide = 2,
        Tall = 3,
        /// <summary>
        /// Custom skips to 10, so values 4 through 9 stay free for new layouts that need a number
        /// of their own.
        /// </summary>
        Custom = 10
    }

    internal enum SortOrder
    {
        Name = 0,
        Size = 1,
        Date = 2,
        Type = 3
    }
}
