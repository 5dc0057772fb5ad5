/*
 * References a method by signature and generic arguments, with a generic method reference; Resolve
 * returns an IMethodDeclaration.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IMethodReference : IGenericArgumentProvider, IMemberReference, IComparable, IMetadataItem, IMethodSignature
    {
        IMethodReference GenericMethod { get; set; }
        IMethodDeclaration Resolve();
    }

}
