using System;

namespace Reflector.CodeModel.Memory
{
    public class RequiredModifier : CustomModifier, IRequiredModifier
    {
        public RequiredModifier() : base("modreq")
        {
        }

        /// <summary>
        /// Any other kind of object sorts after this one.
        /// </summary>
        public int CompareTo(object obj)
        {
            IRequiredModifier type = obj as IRequiredModifier;
            return (type != null) ? this.CompareTo(type.ElementType, type.Modifier) : -1;
        }
    }
}
