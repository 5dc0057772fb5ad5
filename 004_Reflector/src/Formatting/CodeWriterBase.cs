using System;
using System.Collections;
using System.Globalization;
using Reflector.CodeModel;
using Reflector.OpenWith;
using Reflector.PowerCommands.Configuration;

namespace Reflector.Formatting
{
	/// <summary>
	/// Base of the enum viewer's writers: holds the language writer (for attribute arguments), the
	/// formatter and the enum add-in settings, and writes one enum member per call.
	/// </summary>
	internal abstract class CodeWriterBase
	{
		private ILanguageWriter languageWriter;
		private IFormatter formatter;
		private EnumAddinConfiguration config;
		private ITypeDeclaration source;

		protected CodeWriterBase(ILanguageWriter languageWriter, IFormatter formatter, EnumAddinConfiguration config)
		{
			this.languageWriter = languageWriter;
			this.formatter = formatter;
			this.config = config;
		}

		protected EnumAddinConfiguration Config
		{
			get { return this.config; }
		}

		protected IFormatter GetFormatter()
		{
			return this.formatter;
		}

		protected ILanguageWriter GetLanguageWriter()
		{
			return this.languageWriter;
		}

		public abstract void WriteTypeDeclaration(ITypeDeclaration value);

		protected abstract void WriteAttributes(ICustomAttributeProvider provider);

		/// <summary>
		/// Sets the enum whose members the next calls write; null (a type the enum tools do not
		/// handle) makes every member show its value.
		/// </summary>
		protected void WriteFrom(object value)
		{
			this.source = value as ITypeDeclaration;
		}

		/// <summary>
		/// Adds the fields ordered by their constant value; fields without a constant go last in
		/// declaration order.
		/// </summary>
		protected void AddSortedFields(ArrayList list, IFieldDeclarationCollection fields)
		{
			ArrayList valued = new ArrayList();
			ArrayList others = new ArrayList();
			foreach (IFieldDeclaration field in fields)
			{
				if (GetValue(field) != null)
				{
					valued.Add(field);
				}
				else
				{
					others.Add(field);
				}
			}
			IFieldDeclaration[] array = (IFieldDeclaration[])valued.ToArray(typeof(IFieldDeclaration));
			decimal[] keys = new decimal[array.Length];
			for (int i = 0; i < array.Length; i++)
			{
				keys[i] = Convert.ToDecimal(GetValue(array[i]), CultureInfo.InvariantCulture);
			}
			Array.Sort(keys, array);
			list.AddRange(array);
			list.AddRange(others);
		}

		/// <summary>
		/// Writes "Name" or "Name = value". The value is shown when the settings ask for it, when
		/// the enum is a [Flags] enum, or when the values are not simply 0, 1, 2... in declaration
		/// order.
		/// </summary>
		protected virtual void WriteFieldDeclaration(IFieldDeclaration value)
		{
			this.formatter.WriteDeclaration(value.Name, value);
			object constant = GetValue(value);
			if ((constant != null) && this.ShowValues())
			{
				this.formatter.Write(" = ");
				this.formatter.WriteLiteral(this.FormatNumber(constant));
			}
		}

		/// <summary>
		/// Decimal, or hexadecimal with the C# prefix when the settings ask for it.
		/// </summary>
		protected virtual string FormatNumber(object value)
		{
			if ((this.config != null) && (this.config.GetNumericFormat() == NumericFormat.Hexidecimal))
			{
				return "0x" + string.Format(CultureInfo.InvariantCulture, "{0:X}", value);
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		private bool ShowValues()
		{
			if ((this.source == null) || ((this.config != null) && this.config.GetShowValues()))
			{
				return true;
			}
			foreach (ICustomAttribute attribute in this.source.Attributes)
			{
				ITypeReference type = attribute.Constructor.DeclaringType as ITypeReference;
				if ((type != null) && (type.Name == "FlagsAttribute") && (type.Namespace == "System"))
				{
					return true;
				}
			}
			decimal expected = 0;
			foreach (IFieldDeclaration field in this.source.Fields)
			{
				object constant = GetValue(field);
				if (field.SpecialName || (constant == null))
				{
					continue;
				}
				if (Convert.ToDecimal(constant, CultureInfo.InvariantCulture) != expected)
				{
					return true;
				}
				expected++;
			}
			return false;
		}

		private static object GetValue(IFieldDeclaration field)
		{
			ILiteralExpression literal = field.Initializer as ILiteralExpression;
			if ((literal == null) || (literal.Value == null) || (literal.Value is string) || (literal.Value is bool))
			{
				return null;
			}
			return literal.Value;
		}
	}
}
