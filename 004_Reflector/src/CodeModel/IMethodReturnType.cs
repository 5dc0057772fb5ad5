/*
 * A method's return type, which can also carry its own custom attributes.
 */
using System;

namespace Reflector.CodeModel
{
    public interface IMethodReturnType : ICustomAttributeProvider
{
        IType Type { get; set; }
}
}
