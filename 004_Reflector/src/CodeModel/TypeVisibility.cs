namespace Reflector.CodeModel
{
    /// <summary>
    /// Values are the metadata type-visibility bits (flags &amp; 7), which the readers cast directly.
    /// </summary>
    public enum TypeVisibility
    {
        Private = 0,
        Public = 1,
        NestedPublic = 2,
        NestedPrivate = 3,
        NestedFamily = 4,
        NestedAssembly = 5,
        NestedFamilyAndAssembly = 6,
        NestedFamilyOrAssembly = 7
    }
}
