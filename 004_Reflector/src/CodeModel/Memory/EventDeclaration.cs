/*
 * Holds what is known about one event: where it is declared, its name and handler type, its add,
 * remove and invoke accessors, flags, documentation and attributes. All values come in through
 * setters, and nothing is computed except the lazily created attribute list. Comparison and
 * equality hand off to TypeEquivalence, and Resolve returns the object itself because it is
 * already a declaration.
 */
using System;
using Reflector.Comparison;

namespace Reflector.CodeModel.Memory
{
    /// <summary>
    /// Event node of the code model. Equality and ordering are delegated to TypeEquivalence, so a
    /// declaration matches any IEventReference with the same declaring type, name and type.
    /// </summary>
    public class EventDeclaration : IEventDeclaration
    {
        private IType declaringType;
        private string name;
        private ITypeReference eventType;
        private IEventReference genericEvent;
        private IMethodReference addMethod;
        private IMethodReference removeMethod;
        private IMethodReference invokeMethod;
        private bool specialName;
        private bool runtimeSpecialName;
        private string documentation;
        private ICustomAttributeCollection attributes;

        public int CompareTo(object obj)
        {
            // A null or any object that is not an IEventReference makes CompareTo throw
            // NotSupportedException instead of ordering it.
            IEventReference reference = obj as IEventReference;
            if (reference == null)
            {
                throw new NotSupportedException();
            }
            return TypeEquivalence.CompareEventReferences(this, reference);
        }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            IEventReference reference = obj as IEventReference;
            // Non-event objects and null fail the cast and give false without calling
            // TypeEquivalence.
            return ((reference != null) && TypeEquivalence.AreEventReferencesEqual(this, reference));
        }

        public override int GetHashCode()
        {
            // Hashing only the name keeps equal events in the same bucket; Name must be set first,
            // or this throws NullReferenceException.
            return this.name.GetHashCode();
        }

        public IEventDeclaration Resolve()
        {
            // This is already a declaration, so no lookup is needed and the instance itself is
            // returned.
            return this;
        }

        public override string ToString()
        {
            // Returns only the name, which is null if it was never set.
            return this.name;
        }

        public IMethodReference AddMethod
        {
            get { return this.addMethod; }
            set { this.addMethod = value; }
        }

        public ICustomAttributeCollection Attributes
        {
            get
            {
                // The list is created on first access, so callers never get null and add
                // attributes through the returned collection.
                if (this.attributes == null)
                {
                    this.attributes = new CustomAttributeCollection();
                }
                return this.attributes;
            }
        }

        public IType DeclaringType
        {
            get { return this.declaringType; }
            set { this.declaringType = value; }
        }

        public string Documentation
        {
            get { return this.documentation; }
            set { this.documentation = value; }
        }

        public ITypeReference EventType
        {
            get { return this.eventType; }
            set { this.eventType = value; }
        }

        public IEventReference GenericEvent
        {
            get { return this.genericEvent; }
            set { this.genericEvent = value; }
        }

        public IMethodReference InvokeMethod
        {
            get { return this.invokeMethod; }
            set { this.invokeMethod = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public IMethodReference RemoveMethod
        {
            get { return this.removeMethod; }
            set { this.removeMethod = value; }
        }

        public bool RuntimeSpecialName
        {
            get { return this.runtimeSpecialName; }
            set { this.runtimeSpecialName = value; }
        }

        public bool SpecialName
        {
            get { return this.specialName; }
            set { this.specialName = value; }
        }
    }
}
