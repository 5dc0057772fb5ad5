/*
 * References a parameter by name; Resolve returns an IParameterDeclaration.
 */
namespace Reflector.CodeModel
{
    public interface IParameterReference
    {
        string Name { get; set; }
        IParameterDeclaration Resolve();
    }

}
