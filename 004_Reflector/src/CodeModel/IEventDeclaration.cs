/*
 * Declares an event with its add, remove and invoke method references and two special-name flags.
 * It combines the event reference with the member, attribute and documentation interfaces.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IEventDeclaration : IEventReference, IMemberDeclaration, ICustomAttributeProvider, IDocumentationProvider, IMemberReference, IComparable
    {
        IMethodReference AddMethod { get; set; }

        IMethodReference InvokeMethod { get; set; }

        IMethodReference RemoveMethod { get; set; }

        /// <summary>
        /// RuntimeSpecialName and SpecialName are separate booleans, so either can be set without
        /// the other.
        /// </summary>
        bool RuntimeSpecialName { get; set; }

        bool SpecialName { get; set; }
    }
}
