/*
 * A method declaration for a constructor. It adds an Initializer, a method invocation expression
 * that can hold the constructor call made before the body.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IConstructorDeclaration : IMethodDeclaration, IMemberDeclaration, ICustomAttributeProvider, IDocumentationProvider, IMethodReference, IGenericArgumentProvider, IMemberReference, IComparable, IMetadataItem, IMethodSignature
    {
        IMethodInvokeExpression Initializer { get; set; }
    }

}
