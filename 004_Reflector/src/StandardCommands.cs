/*
 * Command names as string constants in Area.Action form, sorted by field name, with the prefix
 * grouping related commands. Because they are const, their values are copied into each referencing
 * assembly at compile time. Changing a value therefore requires those assemblies to be rebuilt.
 */
namespace Reflector
{
    public static class StandardCommands
    {
        /// <summary>
        /// Apart from the one exception noted below, each value is the field name with its
        /// underscore turned into a dot.
        /// </summary>
        public const string ActiveItem_Close = "ActiveItem.Close";
        public const string ActiveItem_Copy = "ActiveItem.Copy";
        public const string ActiveItem_FileDisassembler = "ActiveItem.FileDisassembler";
        public const string ActiveItem_GoToAssembly = "ActiveItem.GoToAssembly";
        public const string ActiveItem_GoToBaseType = "ActiveItem.GoToBaseType";
        /// <summary>
        /// The value ends in ShowDocumentation while the field says GoToDocumentation, so code that
        /// matches on the string must use the value.
        /// </summary>
        public const string ActiveItem_GoToDocumentation = "ActiveItem.ShowDocumentation";
        public const string ActiveItem_GoToEntryPoint = "ActiveItem.GoToEntryPoint";
        public const string ActiveItem_GoToEventType = "ActiveItem.GoToEventType";
        public const string ActiveItem_GoToFieldType = "ActiveItem.GoToFieldType";
        public const string ActiveItem_GoToMethodDeclaration = "ActiveItem.GoToMethodDeclaration";
        public const string ActiveItem_GoToPropertyType = "ActiveItem.GoToPropertyType";
        public const string ActiveItem_GoToTypeDeclaration = "ActiveItem.GoToTypeDeclaration";
        public const string ActiveItem_SaveResource = "ActiveItem.SaveResource";
        public const string ActiveItem_SearchBing = "ActiveItem.SearchBing";
        public const string ActiveItem_SearchMsdn = "ActiveItem.SearchMsdn";
        public const string ActiveItem_ShowAnalyzer = "ActiveItem.ShowAnalyzer";
        public const string ActiveItem_ShowDisassembler = "ActiveItem.ShowDisassembler";
        public const string ActiveItem_ToggleBookmark = "ActiveItem.ToggleBookmark";
        public const string ActiveItem_ToggleInheritedMembers = "ActiveItem.ToggleInheritedMembers";
        public const string ActiveItem_ViewResource = "ActiveItem.ViewResource";
        /// <summary>
        /// The Application group; like the other groups, it is ordered alphabetically.
        /// </summary>
        public const string Application_About = "Application.About";
        public const string Application_Activate = "Application.Activate";
        public const string Application_AddIns = "Application.AddIns";
        public const string Application_Bookmark = "Application.Bookmark";
        public const string Application_CheckForUpdates = "Application.CheckForUpdates";
        public const string Application_CloseFile = "Application.CloseFile";
        public const string Application_Deactivate = "Application.Deactivate";
        public const string Application_DotNetReflectorSupportForum = "Application.DotNetReflectorSupportForum";
        public const string Application_Exit = "Application.Exit";
        public const string Application_HelpTopics = "Application.HelpTopics";
        public const string Application_InstallVSAddin = "Application.InstallVSAddin";
        public const string Application_OpenCache = "Application.OpenCache";
        public const string Application_OpenFile = "Application.OpenFile";
        public const string Application_OpenList = "Application.OpenList";
        public const string Application_Options = "Application.Options";
        public const string Application_Refresh = "Application.Refresh";
        public const string Application_Search = "Application.Search";
        /// <summary>
        /// The AssemblyBrowser group, which keeps the same prefix-dot form.
        /// </summary>
        public const string AssemblyBrowser_CopyCodeIdentifier = "AssemblyBrowser.CopyCodeIdentifier";
        public const string AssemblyBrowser_GoBack = "AssemblyBrowser.GoBack";
        public const string AssemblyBrowser_GoForward = "AssemblyBrowser.GoForward";
        /// <summary>
        /// The Disassembler group; the values follow the same prefix-dot form.
        /// </summary>
        public const string Disassembler_CloseCurrentTab = "Disassembler.CloseCurrentTab";
        public const string Disassembler_NextTab = "Disassembler.NextTab";
        public const string Disassembler_PreviousTab = "Disassembler.PreviousTab";
    }
}
