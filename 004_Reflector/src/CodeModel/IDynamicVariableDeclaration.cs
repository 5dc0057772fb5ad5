/*
 * Marks a variable declaration with a settable flag named Dynamic.
 */
namespace Reflector.CodeModel
{
    public interface IDynamicVariableDeclaration
    {
        bool Dynamic { get; set; }
    }
}
