/*
 * Writes an enum type declaration as C#-style source. The output is one bracketed attribute list,
 * a visibility keyword, "enum" and the name, then the member fields inside braces with one member
 * per line. Member order follows the configured order type: declaration order, the order built by
 * AddSortedFields, or ArrayList.Sort. Attribute arguments are written by the wrapped base language
 * writer, and members are written through WriteFieldDeclaration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Reflector.AssemblyLoading;
using Reflector.CodeModel;
using Reflector.OpenWith;

namespace Reflector.Formatting
{
    class EnumDeclarationWriter : CodeWriterBase
    {
        public EnumDeclarationWriter(ILanguageWriter baseLanguageWriter, IFormatter formatter, EnumAddinConfiguration options)
            : base(baseLanguageWriter, formatter, options)
        {
        }

        public override void WriteTypeDeclaration(ITypeDeclaration value)
        {
            this.WriteFrom(TypeDeclarationFilter.Filter(value));
            if (value.Attributes.Count > 0)
            {
                this.WriteAttributes(value);
                this.GetFormatter().WriteLine();
            }

            // Maps metadata visibility to keywords. Private, which is the non-public top-level
            // case, is written as "internal". Any visibility not listed throws
            // NotSupportedException.
            switch (value.Visibility)
            {
                case TypeVisibility.Private:
                case TypeVisibility.NestedAssembly:
                    this.GetFormatter().WriteKeyword("internal"); break;
                case TypeVisibility.Public:
                case TypeVisibility.NestedPublic:
                    this.GetFormatter().WriteKeyword("public"); break;
                case TypeVisibility.NestedPrivate:
                    this.GetFormatter().WriteKeyword("private"); break;
                case TypeVisibility.NestedFamily:
                    this.GetFormatter().WriteKeyword("protected"); break;
                case TypeVisibility.NestedFamilyAndAssembly:
                case TypeVisibility.NestedFamilyOrAssembly:
                    this.GetFormatter().WriteKeyword("protected");
                    this.GetFormatter().Write(" ");
                    this.GetFormatter().WriteKeyword("internal");
                    break;
                default: throw new NotSupportedException();
            }
            this.GetFormatter().Write(" ");

            this.GetFormatter().WriteKeyword("enum");
            this.GetFormatter().Write(" ");
            this.GetFormatter().WriteDeclaration(value.Name, value);
            this.GetFormatter().WriteLine();
            this.GetFormatter().Write("{");
            this.GetFormatter().WriteLine();
            this.GetFormatter().WriteIndent();
            // Auto keeps declaration order and Value delegates to AddSortedFields. Name uses
            // ArrayList.Sort with the default comparer, which throws InvalidOperationException
            // unless the field objects implement IComparable. Any other order type leaves the list
            // empty, so no members are written.
            ArrayList list = new ArrayList();
            switch (Config.GetOrderType())
            {
                case PowerCommands.Configuration.OrderType.Auto:
                    list.AddRange(value.Fields); break;
                case PowerCommands.Configuration.OrderType.Value:
                    AddSortedFields(list, value.Fields); break;
                case PowerCommands.Configuration.OrderType.Name:
                    list.AddRange(value.Fields);
                    list.Sort();
                    break;
            }
            for (int i = 0; i < list.Count; i++)
            {
                IFieldDeclaration field = (IFieldDeclaration)list[i];
                // Skips special-name fields and "value__", which in enum metadata is the instance
                // field that holds the underlying value rather than a named member.
                if (!field.SpecialName && field.Name != "value__")
                {
                    this.WriteFieldDeclaration(field);
                    if (i < value.Fields.Count - 1)
                        this.GetFormatter().Write(",");
                    this.GetFormatter().WriteLine();
                }
            }

            this.GetFormatter().WriteOutdent();
            this.GetFormatter().Write("}");
            this.GetFormatter().WriteLine();
        }

		/// <summary>
		/// Puts all attributes in one bracket pair separated by ", ", giving for example "[Flags,
		/// Serializable]" rather than one bracket per attribute. In this class it is called only
		/// when at least one attribute exists.
		/// </summary>
		protected override void WriteAttributes(ICustomAttributeProvider provider)
		{
			this.GetFormatter().Write("[");
			for (int i = 0; i < provider.Attributes.Count; i++)
			{
				if (i != 0)
					this.GetFormatter().Write(", ");
				this.WriteAttribute(provider.Attributes[i]);
			}
			this.GetFormatter().Write("]");
		}

		/// <summary>
		/// Removes a trailing "Attribute" (9 characters) from the constructor's declaring type
		/// name, so FlagsAttribute is written as "Flags". Parentheses appear only when the
		/// attribute has arguments, and each argument is written as an expression by the base
		/// language writer.
		/// </summary>
		private void WriteAttribute(ICustomAttribute value)
        {
            ITypeReference attribute = value.Constructor.DeclaringType as ITypeReference;
            string name = attribute.Name;
            if (name.EndsWith("Attribute"))
                name = name.Substring(0, name.Length - 9);
            this.GetFormatter().Write(name);
            var arguments = value.Arguments;
            if (arguments.Count != 0)
            {
                this.GetFormatter().Write("(");
                for (int i = 0; i < arguments.Count; i++)
                {
                    if (i != 0) this.GetFormatter().Write(", ");
					this.GetLanguageWriter().WriteExpression(arguments[i]);
                }
                this.GetFormatter().Write(")");
            }
        }
    }
}
