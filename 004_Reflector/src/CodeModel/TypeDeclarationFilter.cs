namespace Reflector.CodeModel
{
    /// <summary>
    /// Decides which type declarations the enum tools (viewer, bit-flag converter) work on.
    /// </summary>
    public static class TypeDeclarationFilter
    {
        /// <summary>
        /// A type is an enum when it derives directly from System.Enum.
        /// </summary>
        public static bool IsEnum(ITypeDeclaration value)
        {
            ITypeReference baseType = value.BaseType;
            return (baseType != null) && (baseType.Name == "Enum") && (baseType.Namespace == "System");
        }

        /// <summary>
        /// The bit-flag converter handles enums only.
        /// </summary>
        public static bool IsSupported(ITypeDeclaration value)
        {
            return IsEnum(value);
        }

        /// <summary>
        /// Returns the declaration when the enum tools handle it, else null.
        /// </summary>
        public static ITypeDeclaration Filter(ITypeDeclaration value)
        {
            return ((value != null) && IsSupported(value)) ? value : null;
        }
    }
}
