/*
 * Each Translate method takes a code-model object and returns an object of the same interface
 * type, so the result can stand in the input's place. The bool arguments are passed through to the
 * implementation, and this interface gives them no fixed meaning.
 */
using Reflector.CodeModel;

namespace Reflector
{
    public interface ITranslator
    {
        IAssembly TranslateAssembly(IAssembly value, bool moduleList);
        IAssemblyReference TranslateAssemblyReference(IAssemblyReference value);
        IEventDeclaration TranslateEventDeclaration(IEventDeclaration value);
        IFieldDeclaration TranslateFieldDeclaration(IFieldDeclaration value);
        IMethodDeclaration TranslateMethodDeclaration(IMethodDeclaration value);
        IModule TranslateModule(IModule value, bool typeDeclarationList);
        IModuleReference TranslateModuleReference(IModuleReference value);
        INamespace TranslateNamespace(INamespace value, bool memberDeclarationList);
        IPropertyDeclaration TranslatePropertyDeclaration(IPropertyDeclaration value);
        /// <summary>
        /// This is the only method taking two flags: one for the member list and one for method
        /// bodies.
        /// </summary>
        ITypeDeclaration TranslateTypeDeclaration(ITypeDeclaration value, bool memberDeclarationList, bool methodDeclarationBody);
    }
}
