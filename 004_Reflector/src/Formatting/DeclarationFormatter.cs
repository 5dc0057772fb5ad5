/*
 * Renders a code-model node (a method, field, property, event or type declaration) as declaration
 * text in the currently active language. The IFormatter passed in sets the output style, and each
 * public entry point differs only in which formatter it creates. Each node is first translated by
 * a disassembler from ITranslatorManager and then written by the active language's writer. The
 * result is read back from the formatter, not from the TextBuffer that is handed to GetWriter.
 */
using Reflector.AssemblyLoading;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using System;

namespace Reflector.Formatting
{
	internal static class DeclarationFormatter
	{
		/// <summary>
		/// Gives the same output as GetPlainDeclarationText, since both use a new DefaultFormatter.
		/// </summary>
		public static string GetDeclarationText(IServiceProvider services, object node)
		{
			return GetDeclarationTextWithFormatter(services, node, new DefaultFormatter());
		}

		public static string GetDeclarationTextWithFormatter(IServiceProvider services, object node, IFormatter formatter)
		{
			TextBuffer writer = new TextBuffer();
			// The writer comes from the active language, so the same node produces different text
			// after the user switches languages.
			ILanguageWriter langWriter = ServiceLocator.GetService<ILanguageManager>(services).ActiveLanguage.GetWriter(formatter, writer);

			if (node is IMethodDeclaration)
			{
				IMethodDeclaration method = (IMethodDeclaration)node;
				method = ServiceLocator.GetService<ITranslatorManager>(services).CreateDisassembler(null, null).TranslateMethodDeclaration(method);
				langWriter.WriteMethodDeclaration(method);
			}
			else if (node is IFieldDeclaration)
			{
				IFieldDeclaration field = (IFieldDeclaration)node;
				field = ServiceLocator.GetService<ITranslatorManager>(services).CreateDisassembler(null, null).TranslateFieldDeclaration(field);
				langWriter.WriteFieldDeclaration(field);
			}
			else if (node is IPropertyDeclaration)
			{
				IPropertyDeclaration property = (IPropertyDeclaration)node;
				property = ServiceLocator.GetService<ITranslatorManager>(services).CreateDisassembler(null, null).TranslatePropertyDeclaration(property);
				langWriter.WritePropertyDeclaration(property);
			}
			else if (node is IEventDeclaration)
			{
				IEventDeclaration @event = (IEventDeclaration)node;
				@event = ServiceLocator.GetService<ITranslatorManager>(services).CreateDisassembler(null, null).TranslateEventDeclaration(@event);
				langWriter.WriteEventDeclaration(@event);
			}
			else if (node is ITypeDeclaration)
			{
				ITypeDeclaration type = (ITypeDeclaration)node;
				// A type is wrapped in a new Namespace that carries the type's namespace name, so
				// WriteNamespace writes the namespace around the translated type.
				Namespace @namespace = new Namespace();
				@namespace.Name = type.Namespace;
				type = ServiceLocator.GetService<ITranslatorManager>(services).CreateDisassembler(null, null).TranslateTypeDeclaration(type, true, true);
				@namespace.Types.Add(type);
				langWriter.WriteNamespace(@namespace);
			}
			// A node of any other kind writes nothing, so the result is whatever a fresh formatter
			// returns from ToString.
			return formatter.ToString();
		}

		public static string GetHtmlDeclarationText(IServiceProvider services, object node)
		{
			return GetDeclarationTextWithFormatter(services, node, new Reflector.NS060.HtmlFormatter());
		}

		public static string GetPlainDeclarationText(IServiceProvider services, object node)
		{
			return GetDeclarationTextWithFormatter(services, node, new DefaultFormatter());
		}

		public static string GetSourceDeclarationText(IServiceProvider services, object node)
		{
			return GetDeclarationTextWithFormatter(services, node, new Reflector.NS058.SourceFormatter());
		}
	}
}
