using System;

namespace Reflector.CodeModel.Memory
{
    public class OptionalModifier : CustomModifier, IOptionalModifier
    {
        public OptionalModifier() : base("modopt")
        {
        }

        /// <summary>
        /// Any other kind of object sorts after this one.
        /// </summary>
        public int CompareTo(object obj)
        {
            IOptionalModifier type = obj as IOptionalModifier;
            return (type != null) ? this.CompareTo(type.ElementType, type.Modifier) : -1;
        }
    }
}
