namespace Reflector.CodeModel
{
    /// <summary>
    /// Values are the metadata member-access bits (flags &amp; 7), which the readers cast directly.
    /// </summary>
    public enum MethodVisibility
    {
        PrivateScope = 0,
        Private = 1,
        FamilyAndAssembly = 2,
        Assembly = 3,
        Family = 4,
        FamilyOrAssembly = 5,
        Public = 6
    }
}
