/*
 * Describes a method parameter by its name, its type and a custom attribute collection that is
 * created on first access. Resolve returns the instance itself, and ToString renders the type
 * followed by the name.
 */
using System;
using System.Globalization;
using System.IO;

namespace Reflector.CodeModel.Memory
{
    public class ParameterDeclaration : IParameterDeclaration, ICustomAttributeProvider, IParameterReference
    {
        private ICustomAttributeCollection attributes;
        private string name;
        private IType parameterType;

        public IParameterDeclaration Resolve() {
            return this;
        }

        public override string ToString() {
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) {
                // Produces text such as "int count". Both ParameterType and Name must be set,
                // because each is dereferenced without a null check.
                writer.Write(this.ParameterType.ToString());

                writer.Write(" ");

                writer.Write(this.Name.ToString());

                return writer.ToString();
            }
        }

        public ICustomAttributeCollection Attributes {
            get
            {
                if (attributes == null) {
                    attributes = new CustomAttributeCollection();
                }
                return attributes;
            }
        }


        public string Name {
            get {
                return name;
            }
            set {
                // String inequality here compares contents, so assigning an equal string keeps the
                // instance already stored.
                if (name != value) {
                    name = value;
                }
            }
        }


        public IType ParameterType {
            get
            {
                return parameterType;
            }
            set
            {
                if (parameterType != value) {
                    parameterType = value;
                }
            }
        }
    }
}
