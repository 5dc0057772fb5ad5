/*
 * Reads typed values from an XElement's attributes; every accessor goes through
 * GetStringAttribute, so an absent attribute reads as an empty string.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;

namespace Reflector.AssemblyLoading {

	internal static class XmlAttributeReader {

		/// <summary>
		/// An absent attribute gives -1, while an empty or non-numeric value makes int.Parse throw.
		/// </summary>
		public static int GetIntAttribute(XElement element, string attributeName) {
			if (element.Attribute(attributeName) == null) {
				return -1;
			}
			return int.Parse(GetStringAttribute(element, attributeName));
		}

		public static string GetStringAttribute(XElement element, string attributeName) {
			string str = (string) element.Attribute(attributeName);
			if (str == null) {
				return string.Empty;
			}
			return str;
		}

		public static T GetEnumAttribute<T>(XElement element, string attributeName) {
			string str = GetStringAttribute(element, attributeName).Trim();
			Type enumType = typeof(T);
			if (!enumType.IsEnum) {
				throw new ArgumentException("Type must be an Enum", "T");
			}
			// For a Flags enum, "A|B" becomes "A,B" so Enum.Parse can read it, and an empty value
			// yields default(T).
			if (enumType.GetCustomAttributes(typeof(FlagsAttribute), true).Length > 0) {
				str = str.Replace('|', ',');
				if (str.Length == 0) {
					return default(T);
				}
			}
			return (T) Enum.Parse(enumType, str, true);
		}
	}
}
