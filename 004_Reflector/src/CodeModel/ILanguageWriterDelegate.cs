/*
 * Callback target notified while a language writer emits code. It receives IL offsets, local
 * variable aliases, and start and end signals around types, methods, anonymous methods, fields,
 * properties, events, fault regions and definition ends.
 */
namespace Reflector.CodeModel
{
    public interface ILanguageWriterDelegate
    {
        /// <summary>
        /// Takes an integer offset marking where a constituent expression starts.
        /// </summary>
        void AddConstituentExpressionStart(int offset);
        void DefinitionEndEnd();
        void DefinitionEndStart();
        void EndAnonymousMethod(IMethodDeclaration method);
        void EndEvent(IMethodDeclaration property);
        void EndField(IFieldDeclaration field);
        void EndInsideFault();
        void EndMethod(IMethodDeclaration method);
        void EndProperty(IMethodDeclaration property);
        void EndType(ITypeDeclaration type);
        /// <summary>
        /// Three variants report an IL offset: plain, end and weak.
        /// </summary>
        void IlOffset(int offset);
        void IlOffsetEnd(int offset);
        void IlOffsetWeak(int offset);
        /// <summary>
        /// Maps an integer local variable identifier to the alias text the writer uses for it.
        /// </summary>
        void LocalVariableAlias(int identifier, string alias);
        /// <summary>
        /// Each Start method below has an End counterpart above that takes the same parameter type,
        /// so calls are expected to come in matched pairs.
        /// </summary>
        void StartAnonymousMethod(IMethodDeclaration method);
        void StartEvent(IMethodDeclaration property);
        void StartField(IFieldDeclaration field);
        void StartInsideFault();
        void StartMethod(IMethodDeclaration method);
        void StartProperty(IMethodDeclaration property);
        void StartType(ITypeDeclaration type);
    }
}
