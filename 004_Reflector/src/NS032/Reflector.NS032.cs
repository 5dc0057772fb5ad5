/*
 * Enums for output formats, sort columns, encrypt or decrypt mode, operation steps, verbosity,
 * display flags and an on/off toggle. All values are explicit integers starting at zero.
 */
namespace Reflector.NS032
{
    public enum OutputFormat
    {
        Text = 0,
        Html = 1,
        Xml = 2,
        Csv = 3,
        Rtf = 4
    }

    public enum SortColumn
    {
        Name = 0,
        Type = 1,
        Size = 2,
        Date = 3
    }

    internal enum TransformMode
    {
        Encrypt = 0,
        Decrypt = 1
    }

    /// <summary>
    /// Steps run 0 to 23 with no gaps, so a step stored as an integer maps to exactly one member.
    /// </summary>
    public enum OperationStep
    {
        Idle = 0,
        Start = 1,
        Stop = 2,
        Pause = 3,
        Resume = 4,
        Read = 5,
        Write = 6,
        Seek = 7,
        Skip = 8,
        Match = 9,
        Accept = 10,
        Reject = 11,
        Commit = 12,
        Rollback = 13,
        Lock = 14,
        Unlock = 15,
        Open = 16,
        Close = 17,
        Load = 18,
        Save = 19,
        Parse = 20,
        Emit = 21,
        Complete = 22,
        Abort = 23
    }

    internal enum Verbosity
    {
        None = 0,
        Brief = 1,
        Verbose = 2,
        Debug = 3
    }

    /// <summary>
    /// Members are powers of two, so options combine bitwise; Names plus Types is 3, and None (0)
    /// means no option is set.
    /// </summary>
    [System.Flags]
    internal enum DisplayOptions
    {
        None = 0,
        Names = 1,
        Types = 2,
        Values = 4,
        Attributes = 8
    }

    internal enum ToggleState
    {
        Off = 0,
        On = 1
    }
}
