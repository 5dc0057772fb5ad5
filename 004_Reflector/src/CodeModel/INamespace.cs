/*
 * A named namespace and the type declarations it contains.
 */
namespace Reflector.CodeModel
{
    public interface INamespace
{
        string Name { get; set; }
        ITypeDeclarationCollection Types { get; }
}
}
