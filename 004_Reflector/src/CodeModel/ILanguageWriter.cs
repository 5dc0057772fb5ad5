/*
 * Writes code model items as source text in one language, with one call per item kind. The calls
 * cover assemblies and references, modules, namespaces, types and their members, resources,
 * statements and expressions.
 */
namespace Reflector.CodeModel
{
    public interface ILanguageWriter
	{
        void WriteAssembly(IAssembly value);

        void WriteAssemblyReference(IAssemblyReference value);

        void WriteEventDeclaration(IEventDeclaration value);

        /// <summary>
        /// WriteExpression and WriteStatement take the node interfaces, so any concrete expression
        /// or statement kind can be passed in.
        /// </summary>
        void WriteExpression(IExpression value);

        void WriteFieldDeclaration(IFieldDeclaration value);

        void WriteMethodDeclaration(IMethodDeclaration value);

        void WriteModule(IModule value);

        void WriteModuleReference(IModuleReference value);

        void WriteNamespace(INamespace value);

        void WritePropertyDeclaration(IPropertyDeclaration value);

        void WriteResource(IResource value);

        void WriteStatement(IStatement value);

        /// <summary>
        /// Type declarations have their own entry point, separate from namespaces, so a single type
        /// can be written on its own.
        /// </summary>
        void WriteTypeDeclaration(ITypeDeclaration value);
    }
}
