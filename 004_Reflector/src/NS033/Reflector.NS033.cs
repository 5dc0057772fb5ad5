/*
 * Enums for layout, entry kinds, scope, counting words, loading mode, feature state and status
 * codes, with explicit values.
 */
namespace Reflector.NS033
{
    public enum LayoutMode
    {
        Grid = 0,
        List = 1,
        Tree = 2,
        Tabs = 3,
        Stacked = 4
    }

    internal enum EntryKind
    {
        File = 0,
        Folder = 1,
        Link = 2,
        Separator = 3
    }

    internal enum ScopeKind
    {
        Assembly = 0,
        Module = 1,
        Type = 2
    }

    /// <summary>
    /// Several names share a value, such as Null and Zero at 0 or Six and Sextet at 6. Compare by
    /// value, because converting a value back to a name may yield either alias.
    /// </summary>
    public enum Cardinal
    {
        Null = 0,
        Zero = 0,
        One = 1,
        Unit = 1,
        Two = 2,
        Three = 3,
        Four = 4,
        Five = 5,
        Six = 6,
        Sextet = 6,
        Seven = 7,
        Eight = 8,
        Nine = 9,
        Nonet = 9
    }

    public enum LoadingMode
    {
        Eager = 0,
        Lazy = 1,
        Deferred = 2
    }

    internal enum FeatureState
    {
        Disabled = 0,
        Enabled = 1
    }

    /// <summary>
    /// The three codes are consecutive: Failure, Warning and Critical are 0x79e, 0x79f and 0x7a0.
    /// </summary>
    internal enum StatusCode
    {
        Failure = 0x79e,
        Warning = 0x79f,
        Critical = 0x7a0
    }
}
