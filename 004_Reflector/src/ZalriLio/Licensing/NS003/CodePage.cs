/*
 * Code page members numbered implicitly, from Windows1252 = 0 up to _Deleted = 8.
 */
namespace ZalriLio.Licensing.NS003
{
    internal enum CodePage
    {
        Windows1252,
        Windows1253,
        Windows1254,
        Windows1255,
        Windows1256,
        Windows1257,
        Windows1258,
        Windows1259,
        _Deleted,
    }
}
