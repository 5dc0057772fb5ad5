/*
 * Declares a method with its body, overrides, visibility, and abstract, final, virtual, static,
 * new-slot, hide-by-signature and special-name flags. It combines the method reference, signature,
 * generic argument, attribute and documentation interfaces.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IMethodDeclaration : IMemberDeclaration, ICustomAttributeProvider, IDocumentationProvider, IMethodReference, IGenericArgumentProvider, IMemberReference, IComparable, IMetadataItem, IMethodSignature
    {
        bool Abstract { get; set; }

        /// <summary>
        /// Body is typed object, so callers must check its runtime type, for example whether it is
        /// an IMethodBody, before using it.
        /// </summary>
        object Body { get; set; }

        bool Final { get; set; }

        bool HideBySignature { get; set; }

        bool NewSlot { get; set; }

        /// <summary>
        /// Overrides has only a getter; callers change it through the returned collection rather
        /// than by replacing it.
        /// </summary>
        IMethodReferenceCollection Overrides { get; }

        bool RuntimeSpecialName { get; set; }

        bool SpecialName { get; set; }

        bool Static { get; set; }

        bool Virtual { get; set; }

        MethodVisibility Visibility { get; set; }

    }

}
