namespace Reflector.AssemblyLoading
{
    using System;
    using Reflector.CodeModel;
    using Reflector.Formatting;

    internal static class ServiceLocator
    {
        public static T GetService<T>(IServiceProvider serviceProvider)
        {
            // Because this is a direct cast, a missing service gives null for a reference type T,
            // while a service of another type throws InvalidCastException.
            return (T)serviceProvider.GetService(typeof(T));
        }

        /// <summary>
        /// Text of a type or member declaration, bodies included, in the active language; a
        /// language that needs translation gets the translated declaration. Other items give "".
        /// </summary>
        public static string Decompile(IServiceProvider serviceProvider, object item)
        {
            ILanguage language = GetService<ILanguageManager>(serviceProvider).ActiveLanguage;
            DefaultFormatter formatter = new DefaultFormatter();
            TextBuffer configuration = new TextBuffer();
            configuration["ShowMethodDeclarationBody"] = "true";
            configuration["ShowTypeDeclarationBody"] = "true";
            configuration["ShowCustomAttributes"] = "true";
            ILanguageWriter writer = language.GetWriter(formatter, configuration);
            // A translator is created only when the active language asks for translation;
            // otherwise each declaration is written exactly as given.
            ITranslator translator = language.Translate ? GetService<ITranslatorManager>(serviceProvider).CreateDisassembler(null, null) : null;
            // The checks run in this order and stop at the first match. An item of none of these
            // kinds writes nothing, so the formatter stays empty.
            if (item is ITypeDeclaration)
            {
                ITypeDeclaration type = (ITypeDeclaration)item;
                writer.WriteTypeDeclaration(translator != null ? translator.TranslateTypeDeclaration(type, true, true) : type);
            }
            else if (item is IMethodDeclaration)
            {
                IMethodDeclaration method = (IMethodDeclaration)item;
                writer.WriteMethodDeclaration(translator != null ? translator.TranslateMethodDeclaration(method) : method);
            }
            else if (item is IFieldDeclaration)
            {
                IFieldDeclaration field = (IFieldDeclaration)item;
                writer.WriteFieldDeclaration(translator != null ? translator.TranslateFieldDeclaration(field) : field);
            }
            else if (item is IPropertyDeclaration)
            {
                IPropertyDeclaration property = (IPropertyDeclaration)item;
                writer.WritePropertyDeclaration(translator != null ? translator.TranslatePropertyDeclaration(property) : property);
            }
            else if (item is IEventDeclaration)
            {
                IEventDeclaration @event = (IEventDeclaration)item;
                writer.WriteEventDeclaration(translator != null ? translator.TranslateEventDeclaration(@event) : @event);
            }
            return formatter.ToString();
        }
    }
}
