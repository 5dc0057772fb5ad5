/*
 * References an event by type and by a generic event reference; Resolve returns an
 * IEventDeclaration.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IEventReference : IMemberReference, IComparable
    {
        ITypeReference EventType { get; set; }

        IEventReference GenericEvent { get; set; }
        IEventDeclaration Resolve();
    }

}
