/*
 * Writes one enum declaration in Visual Basic syntax: an attribute line when the type has
 * attributes, then the visibility keyword, Enum and the name, an As clause for a non-Int32
 * underlying type, one member per indented line, and End Enum. Before the members are written, the
 * filtered type is handed to the base through WriteFrom; the base's WriteFieldDeclaration later
 * uses it to decide whether each member shows "= value". The member order comes from the enum
 * settings. Numbers are formatted by the base and then rewritten from the 0x prefix to &H.
 */
using System;
using System.Collections;
using System.Globalization;
using Reflector.CodeModel;
using Reflector.OpenWith;
using Reflector.PowerCommands.Configuration;

namespace Reflector.Formatting
{
    /// <summary>
    /// The enum viewer's writer for Visual Basic: the Visual Basic form of EnumDeclarationWriter,
    /// with the members in the configured order, one per line, and hexadecimal values as &amp;H.
    /// </summary>
    class VisualBasicWriter : CodeWriterBase
    {
        public VisualBasicWriter(ILanguageWriter baseLanguageWriter, IFormatter formatter, EnumAddinConfiguration options)
            : base(baseLanguageWriter, formatter, options)
        {
        }

        /// <summary>
        /// The formatter must be at the start of a line, since the attribute block and the Enum
        /// line are written without a leading line break.
        /// </summary>
        public override void WriteTypeDeclaration(ITypeDeclaration value)
        {
            // This has to come before any WriteFieldDeclaration call, because the base decides
            // from this source whether values are shown. If the filter returns anything that is
            // not a type declaration, the source becomes null and every member is written with its
            // value.
            this.WriteFrom(TypeDeclarationFilter.Filter(value));
            if (value.Attributes.Count > 0)
            {
                this.WriteAttributes(value);
                this.GetFormatter().WriteLine();
            }

            // Top-level non-public types and every nested visibility not listed here fall through
            // to Friend.
            switch (value.Visibility)
            {
                case TypeVisibility.Public:
                case TypeVisibility.NestedPublic:
                    this.GetFormatter().WriteKeyword("Public"); break;
                case TypeVisibility.NestedPrivate:
                    this.GetFormatter().WriteKeyword("Private"); break;
                case TypeVisibility.NestedFamily:
                    this.GetFormatter().WriteKeyword("Protected"); break;
                case TypeVisibility.NestedFamilyOrAssembly:
                    this.GetFormatter().WriteKeyword("Protected Friend"); break;
                case TypeVisibility.NestedFamilyAndAssembly:
                    this.GetFormatter().WriteKeyword("Private Protected"); break;
                default:
                    this.GetFormatter().WriteKeyword("Friend"); break;
            }
            this.GetFormatter().Write(" ");
            this.GetFormatter().WriteKeyword("Enum");
            this.GetFormatter().Write(" ");
            this.GetFormatter().WriteDeclaration(value.Name, value);
            // The hidden value__ field carries the underlying type. The CLR type name is written
            // as is, so a Byte enum gets "As Byte" and a long enum gets "As Int64". Int32 is left
            // out because it is Visual Basic's default.
            foreach (IFieldDeclaration field in value.Fields)
            {
                ITypeReference type = field.FieldType as ITypeReference;
                if ((field.Name == "value__") && (type != null) && (type.Name != "Int32"))
                {
                    this.GetFormatter().Write(" ");
                    this.GetFormatter().WriteKeyword("As");
                    this.GetFormatter().Write(" ");
                    this.GetFormatter().WriteReference(type.Name, type.Namespace + "." + type.Name, type);
                }
            }
            this.GetFormatter().WriteLine();
            this.GetFormatter().WriteIndent();
            ArrayList list = new ArrayList();
            // With no settings the order is Auto, which is the default branch: declaration order.
            switch ((this.Config != null) ? this.Config.GetOrderType() : OrderType.Auto)
            {
                case OrderType.Value:
                    // Members with a constant are sorted by value, and members without one follow
                    // in declaration order.
                    this.AddSortedFields(list, value.Fields); break;
                case OrderType.Name:
                    list.AddRange(value.Fields);
                    // Ordinal comparison sorts by character code, so "Zeta" comes before "alpha".
                    list.Sort(new NameComparer());
                    break;
                default:
                    list.AddRange(value.Fields); break;
            }
            foreach (IFieldDeclaration field in list)
            {
                // Special-name fields and value__ are dropped here in every order, because the
                // lists above still contain them.
                if (!field.SpecialName && (field.Name != "value__"))
                {
                    this.WriteFieldDeclaration(field);
                    this.GetFormatter().WriteLine();
                }
            }
            this.GetFormatter().WriteOutdent();
            this.GetFormatter().WriteKeyword("End Enum");
            this.GetFormatter().WriteLine();
        }

        /// <summary>
        /// In hexadecimal mode the base returns "0xFF", which becomes "&amp;HFF". Decimal text such
        /// as "255" has no prefix and passes unchanged.
        /// </summary>
        protected override string FormatNumber(object value)
        {
            string text = base.FormatNumber(value);
            return text.StartsWith("0x") ? "&H" + text.Substring(2) : text;
        }

        /// <summary>
        /// Writes all attributes in one bracket pair, for example &lt;Flags, Description("x")&gt;.
        /// Argument expressions go through the language writer rather than the formatter.
        /// </summary>
        protected override void WriteAttributes(ICustomAttributeProvider provider)
        {
            this.GetFormatter().Write("<");
            for (int i = 0; i < provider.Attributes.Count; i++)
            {
                if (i != 0)
                    this.GetFormatter().Write(", ");
                ICustomAttribute attribute = provider.Attributes[i];
                ITypeReference type = attribute.Constructor.DeclaringType as ITypeReference;
                string name = type.Name;
                // Nine is the length of "Attribute", so "FlagsAttribute" is written as "Flags".
                if (name.EndsWith("Attribute"))
                    name = name.Substring(0, name.Length - 9);
                this.GetFormatter().Write(name);
                if (attribute.Arguments.Count != 0)
                {
                    this.GetFormatter().Write("(");
                    for (int j = 0; j < attribute.Arguments.Count; j++)
                    {
                        if (j != 0) this.GetFormatter().Write(", ");
                        this.GetLanguageWriter().WriteExpression(attribute.Arguments[j]);
                    }
                    this.GetFormatter().Write(")");
                }
            }
            this.GetFormatter().Write(">");
        }

        /// <summary>
        /// Casts both arguments to IFieldDeclaration, so the list being sorted may hold only field
        /// declarations.
        /// </summary>
        private class NameComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                return string.Compare(((IFieldDeclaration)x).Name, ((IFieldDeclaration)y).Name, StringComparison.Ordinal);
            }
        }
    }
}
