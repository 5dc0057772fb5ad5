/*
 * Context-menu identifiers as string constants, sorted by field name. Each value is "Browser."
 * plus the field's suffix. Being const, the values are copied into each referencing assembly when
 * it is compiled.
 */
namespace Reflector
{
    public static class StandardContextMenus
    {
        /// <summary>
        /// Field name and value match with the underscore read as a dot, so either can be derived
        /// from the other.
        /// </summary>
        public const string Browser_Assembly = "Browser.Assembly";
        public const string Browser_AssemblyReference = "Browser.AssemblyReference";
        public const string Browser_BaseType = "Browser.BaseType";
        public const string Browser_Default = "Browser.Default";
        public const string Browser_DerivedType = "Browser.DerivedType";
        public const string Browser_EventDeclaration = "Browser.EventDeclaration";
        public const string Browser_FieldDeclaration = "Browser.FieldDeclaration";
        public const string Browser_MethodDeclaration = "Browser.MethodDeclaration";
        public const string Browser_MethodReference = "Browser.MethodReference";
        public const string Browser_Module = "Browser.Module";
        public const string Browser_ModuleReference = "Browser.ModuleReference";
        public const string Browser_Namespace = "Browser.Namespace";
        public const string Browser_PropertyDeclaration = "Browser.PropertyDeclaration";
        public const string Browser_Resource = "Browser.Resource";
        public const string Browser_TypeDeclaration = "Browser.TypeDeclaration";
        public const string Browser_TypeReference = "Browser.TypeReference";
    }
}
