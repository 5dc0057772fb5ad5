/*
 * Describes a method's return: its type, plus a custom attribute collection that is created on
 * first request.
 */
using System;

namespace Reflector.CodeModel.Memory
{
    public class MethodReturnType : IMethodReturnType, ICustomAttributeProvider
    {
        private IType type;
        private ICustomAttributeCollection attributes;

        public ICustomAttributeCollection Attributes {
            get
            {
                if (attributes == null) {
                    attributes = new CustomAttributeCollection();
                }
                return attributes;
            }
        }

        public IType Type {
            get {
                return type;
            }
            set {
                // Assigns only when the reference differs. Since there are no other side effects,
                // the result is the same as a plain assignment.
                if (type != value) {
                    type = value;
                }
            }
        }
    }
}
