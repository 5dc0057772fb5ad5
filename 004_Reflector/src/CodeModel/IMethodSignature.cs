/*
 * Method signature with a calling convention, this-pointer flags, a parameter collection and a
 * return type.
 */
namespace Reflector.CodeModel
{
    public interface IMethodSignature
    {
        MethodCallingConvention CallingConvention { get; set; }

        bool ExplicitThis { get; set; }

        bool HasThis { get; set; }

        IParameterDeclarationCollection Parameters { get; }
        IMethodReturnType ReturnType { get; set; }
    }

}
