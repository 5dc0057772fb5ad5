/*
 * Declares a property with getter and setter method references, an initializer expression, a this
 * flag and special-name flags. It combines the property reference with the member, attribute and
 * documentation interfaces.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IPropertyDeclaration : IMemberDeclaration, ICustomAttributeProvider, IDocumentationProvider, IPropertyReference, IMemberReference, IComparable
    {
        IMethodReference GetMethod { get; set; }

        bool HasThis { get; set; }

        /// <summary>
        /// Initializer is an expression, separate from the getter and setter method references.
        /// </summary>
        IExpression Initializer { get; set; }

        bool RuntimeSpecialName { get; set; }


        IMethodReference SetMethod { get; set; }

        bool SpecialName { get; set; }
    }

}
