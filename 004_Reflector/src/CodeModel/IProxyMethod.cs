/*
 * Points from a proxy to the method declaration it targets.
 */
namespace Reflector.CodeModel
{
    public interface IProxyMethod
{
        IMethodDeclaration Target { get; set; }
}
}
