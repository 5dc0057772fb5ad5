/*
 * A parameter with a type and custom attributes, built on a parameter reference.
 */
namespace Reflector.CodeModel
{
    public interface IParameterDeclaration : ICustomAttributeProvider, IParameterReference
{
        IType ParameterType { get; set; }
}

}
