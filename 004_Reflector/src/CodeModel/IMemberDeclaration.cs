using System;

namespace Reflector.CodeModel
{
    /// <summary>
    /// A declared member: a member reference that carries attributes and documentation.
    /// </summary>
    public interface IMemberDeclaration : ICustomAttributeProvider, IDocumentationProvider, IMemberReference, IComparable
    {
    }
}
