/*
 * Suggests local variable names from a type. BuildName derives a base word, and GetName appends
 * the smallest number, starting at 1, that gives a name not already in the list.
 */
using System;
using System.Globalization;
using Reflector.CodeModel;

namespace Reflector.Translation
{
	internal sealed class NameResolver
	{
		private NameResolver()
		{
		}

		private static string BuildName(IType type)
		{
			string name = "local";

			IArrayType arrayType = type as IArrayType;
			if (arrayType != null)
			{
				// Byte arrays become 'buffer'. Other arrays recurse on the element type and add
				// 'Array', so a string[] gives 'text' plus 'Array', which is 'textArray'.
				if (TranslateHelper.IsType(arrayType.ElementType, "System", "Byte"))
					name = "buffer";
				else
					name = BuildName(arrayType.ElementType) + "Array";
			}

			IReferenceType referenceType = type as IReferenceType;
			if (referenceType != null)
				name = BuildName(referenceType.ElementType) + "Ref";

			IPointerType pointerType = type as IPointerType;
			if (pointerType != null)
				name = BuildName(pointerType.ElementType) + "Ptr";

			ITypeReference typeReference = type as ITypeReference;
			if (typeReference != null)
			{
				string value = typeReference.Name;

				name = string.Empty;
				// Scans the type name from the end, skipping digits and lower-casing letters, and
				// stops after the first letter whose case differs from the non-digit letter after
				// it. For example, 'StringBuilder' yields 'builder', and 'Int32' yields 'int',
				// which then becomes 'num'.
				for (int i = value.Length - 1; i >= 0; i--)
				{
					char character = value[i];
					if (char.IsDigit(character) == false)
					{
						name = char.ToLower(character, CultureInfo.InvariantCulture) + name;
						if ((value.Length > 1) && (i + 1 < value.Length) && (char.IsDigit(value[i + 1]) == false) && (char.IsLower(value[i]) != char.IsLower(value[i + 1])))
							break;
					}
				}
			}

			// Numeric primitive names collapse to 'num', and the switch below maps a few other
			// common names.
			if ((name == "int") || (name == "uint") || (name == "byte") || (name == "float") || (name == "double"))
				return "num";

			switch (name)
			{
				case "boolean": return "flag";
				case "char": return "ch";
				case "string": return "text";
				case "object": return "obj";
			}
			return name;
		}

		public static string GetName(IType type, string[] localVariables)
		{
			string name = string.Empty;
			string prefix = BuildName(type);
			int suffix = 1;
			// The do-while always appends a number, so the first candidate is the prefix plus 1.
			// For example, if 'text1' is already taken, the result is 'text2'.
			do
			{
				name = prefix + suffix.ToString(CultureInfo.InvariantCulture);
				suffix++;
			} while (Array.IndexOf(localVariables, name) != -1);

			return name;
		}
	}
}
