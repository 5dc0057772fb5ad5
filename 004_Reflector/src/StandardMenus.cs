/*
 * Top-level menu identifiers; each constant's value is exactly its field name.
 */
namespace Reflector
{
    public static class StandardMenus
    {
        public const string Edit = "Edit";
        public const string File = "File";
        public const string Help = "Help";
        public const string Tools = "Tools";
        public const string View = "View";
    }
}
