/*
 * Window identifiers; each value ends in Window, and Analyser's value is spelled AnalyzerWindow.
 */
namespace Reflector
{
    public static class StandardWindows
    {
        public const string Analyser = "AnalyzerWindow";
        public const string Bookmark = "BookmarkWindow";
        public const string Disassembler = "DisassemblerWindow";
        public const string Search = "SearchWindow";
    }
}
