/*
 * Maps code-model types, members and resources to integer image indexes, and types and members to
 * ARGB text colours, for display. Each member or type image index is a base number for its kind
 * plus offsets: usually 6 when static and 0 to 5 by visibility, so neighbouring numbers are the
 * variants of one kind. Unresolved fields, methods, properties and types get 166, and a member
 * that is not a field, method, property or event throws NotSupportedException. Colours come from
 * the nested ColorPalette, which mixes the system window text and window colours once. The
 * Effective methods walk outward through declaring and enclosing types, so a blended container
 * makes everything inside it blended.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Globalization;
using Reflector.CodeModel;
using Reflector.ImageIndexing;

namespace Reflector.Common
{
	internal sealed class ImageIndexResolver
	{
		/// <summary>
		/// Returns the text from the last dot on, dot included, so "a.b.png" gives ".png"; a name
		/// without a dot gives an empty string, which matches no table entry.
		/// </summary>
		private static string GetExtension(string name)
		{
			string result = string.Empty;
			int index = name.LastIndexOf('.');
			if (index != -1)
			{
				result = name.Substring(index);
			}
			return result;
		}

		/// <summary>
		/// Starts from a per-kind base, adds 6 for static members, then adds the visibility offset:
		/// Public 0, Assembly 1, FamilyOrAssembly 2, Family 3, Private or PrivateScope 4,
		/// FamilyAndAssembly 5. For example a private static field gives 85 + 6 + 4 = 95.
		/// </summary>
		internal static int GetMemberImageIndex(IMemberReference member)
		{
			if (member is IFieldReference)
			{
				IFieldDeclaration iFieldDeclaration = (member as IFieldReference).Resolve();
				if (iFieldDeclaration == null)
				{
					return 166;
				}
				int index = 85;
				// Enum values use base 97 and skip the static offset, so a public enum value is 97
				// whatever its static flag.
				if (IsEnumValueField(member as IFieldReference))
				{
					index = 97;
				}
				else if (iFieldDeclaration.Static)
				{
					index += 6;
				}
				// A field whose visibility is not listed falls out of this block; no later test
				// matches a field, so it ends in NotSupportedException.
				switch (iFieldDeclaration.Visibility)
				{
					case FieldVisibility.PrivateScope:
					case FieldVisibility.Private:
						return index + 4;
					case FieldVisibility.FamilyAndAssembly:
						return index + 5;
					case FieldVisibility.Assembly:
						return index + 1;
					case FieldVisibility.Family:
						return index + 3;
					case FieldVisibility.FamilyOrAssembly:
						return index + 2;
					case FieldVisibility.Public:
						return index;
				}
			}
			if (member is IMethodReference)
			{
				// Methods of array types return 61 at once, before any resolution, so they never
				// get 166.
				if ((member as IMethodReference).DeclaringType is IArrayType)
				{
					return 61;
				}
				IMethodDeclaration iMethodDeclaration = (member as IMethodReference).Resolve();
				if (iMethodDeclaration == null)
				{
					return 166;
				}
				// Plain methods start at 61; virtual methods that are not abstract add 12, so
				// abstract methods keep 61 and a public virtual instance method gives 73.
				int methodIndex = 61;
				string name = (member as IMethodReference).Name;
				// Constructors, instance or static, use base 49 and skip the virtual offset; the
				// static offset still applies, so a private static constructor gives 49 + 6 + 4 =
				// 59.
				if (name == ".ctor" || name == ".cctor")
				{
					methodIndex = 49;
				}
				else if (iMethodDeclaration.Virtual && !iMethodDeclaration.Abstract)
				{
					methodIndex += 12;
				}
				if (iMethodDeclaration.Static)
				{
					methodIndex += 6;
				}
				MethodVisibility visibility = iMethodDeclaration.Visibility;
				switch (visibility)
				{
					case MethodVisibility.PrivateScope:
					case MethodVisibility.Private:
						return methodIndex + 4;
					case MethodVisibility.FamilyAndAssembly:
						return methodIndex + 5;
					case MethodVisibility.Assembly:
						return methodIndex + 1;
					case MethodVisibility.Family:
						return methodIndex + 3;
					case MethodVisibility.FamilyOrAssembly:
						return methodIndex + 2;
					case MethodVisibility.Public:
						return methodIndex;
				}
			}
			if (member is IPropertyReference)
			{
				// An unresolved property, or one whose visibility is not listed, falls through to
				// 166 below instead of throwing.
				IPropertyDeclaration iPropertyDeclaration = (member as IPropertyReference).Resolve();
				if (iPropertyDeclaration != null)
				{
					IMethodReference getMethod = iPropertyDeclaration.GetMethod;
					IMethodDeclaration getMethodDeclaration = (getMethod == null) ? null : getMethod.Resolve();
					IMethodReference setMethod = iPropertyDeclaration.SetMethod;
					IMethodDeclaration setMethodDeclaration = (setMethod == null) ? null : setMethod.Resolve();
					// The base follows the resolved accessors: 103 for both, 115 for get only, 127
					// for set only, and it stays 103 when neither resolves. Static and visibility
					// come from MemberSignatureFormatter, not from the declaration; a public
					// static get-only property gives 115 + 6 = 121.
					int propertyIndex = 103;
					if (setMethodDeclaration != null && getMethodDeclaration != null)
					{
						propertyIndex = 103;
					}
					else if (setMethodDeclaration != null)
					{
						propertyIndex = 127;
					}
					else if (getMethodDeclaration != null)
					{
						propertyIndex = 115;
					}
					if (MemberSignatureFormatter.IsStatic(member as IPropertyReference))
					{
						propertyIndex += 6;
					}
					MethodVisibility propertyVisibility = MemberSignatureFormatter.GetVisibility(member as IPropertyReference);
					switch (propertyVisibility)
					{
						case MethodVisibility.PrivateScope:
						case MethodVisibility.Private:
							return propertyIndex + 4;
						case MethodVisibility.FamilyAndAssembly:
							return propertyIndex + 5;
						case MethodVisibility.Assembly:
							return propertyIndex + 1;
						case MethodVisibility.Family:
							return propertyIndex + 3;
						case MethodVisibility.FamilyOrAssembly:
							return propertyIndex + 2;
						case MethodVisibility.Public:
							return propertyIndex;
					}
				}
				return 166;
			}
			if (member is IEventReference)
			{
				// Events are not resolved: base 139, plus 6 when static, plus the visibility
				// offset, so a Family instance event gives 139 + 3 = 142.
				int eventIndex = 139;
				if (MemberSignatureFormatter.IsStatic(member as IEventReference))
				{
					eventIndex += 6;
				}
				MethodVisibility eventVisibility = MemberSignatureFormatter.GetVisibility(member as IEventReference);
				switch (eventVisibility)
				{
					case MethodVisibility.PrivateScope:
					case MethodVisibility.Private:
						return eventIndex + 4;
					case MethodVisibility.FamilyAndAssembly:
						return eventIndex + 5;
					case MethodVisibility.Assembly:
						return eventIndex + 1;
					case MethodVisibility.Family:
						return eventIndex + 3;
					case MethodVisibility.FamilyOrAssembly:
						return eventIndex + 2;
					case MethodVisibility.Public:
						return eventIndex;
				}
			}
			throw new NotSupportedException();
		}

		internal static int GetResourceImageIndex(IResource resource)
		{
			// The extension is lower-cased with the invariant culture, so ".PNG" and ".png" match
			// the same entry.
			string extension = GetExtension(resource.Name).ToLower(CultureInfo.InvariantCulture);
			if (extension != null)
			{
				// The table is built on first use and kept in a shared static field, so later
				// calls only look it up. Its numbers are keys for the switch below, not image
				// indexes.
				if (ZalriLio.Licensing.NS003.ExtensionTable.ResourceExtensions == null)
				{
					Dictionary<string, int> extensions = new Dictionary<string, int>(26);
					extensions.Add(".bmp", 0);
					extensions.Add(".emf", 1);
					extensions.Add(".gif", 2);
					extensions.Add(".jpg", 3);
					extensions.Add(".png", 4);
					extensions.Add(".tif", 5);
					extensions.Add(".wmf", 6);
					extensions.Add(".ico", 7);
					extensions.Add(".cur", 8);
					extensions.Add(".exif", 9);
					extensions.Add(".jpeg", 10);
					extensions.Add(".tiff", 11);
					extensions.Add(".js", 12);
					extensions.Add(".cs", 13);
					extensions.Add(".vb", 14);
					extensions.Add(".txt", 15);
					extensions.Add(".xml", 16);
					extensions.Add(".xsl", 17);
					extensions.Add(".xsd", 18);
					extensions.Add(".css", 19);
					extensions.Add(".htm", 20);
					extensions.Add(".mht", 21);
					extensions.Add(".asp", 22);
					extensions.Add(".aspx", 23);
					extensions.Add(".html", 24);
					extensions.Add(".resources", 25);
					ZalriLio.Licensing.NS003.ExtensionTable.ResourceExtensions = extensions;
				}

				int value;
				if (ZalriLio.Licensing.NS003.ExtensionTable.ResourceExtensions.TryGetValue(extension, out value))
				{
					int kind = value;
					// Picture extensions (keys 0 to 11) give 160, code, text and web extensions
					// (12 to 24) give 161, and ".resources" gives 159.
					switch (kind)
					{
						case 0:
						case 1:
						case 2:
						case 3:
						case 4:
						case 5:
						case 6:
						case 7:
						case 8:
						case 9:
						case 10:
						case 11:
							return 160;
						case 12:
						case 13:
						case 14:
						case 15:
						case 16:
						case 17:
						case 18:
						case 19:
						case 20:
						case 21:
						case 22:
						case 23:
						case 24:
							return 161;
						case 25:
							return 159;
					}
				}
			}
			// Unknown extensions and names without a dot end here with 158.
			return 158;
		}

		/// <summary>
		/// Interfaces use 13; other types start at 7 and, when they have a base type, become 25 for
		/// enums, 19 for non-abstract value types or 31 for delegates. The enum test runs first, so
		/// a type passing both the enum and value-type tests takes 25.
		/// </summary>
		internal static int GetTypeImageIndex(ITypeReference type)
		{
			ITypeDeclaration iTypeDeclaration = type.Resolve();
			if (iTypeDeclaration == null)
			{
				return 166;
			}
			int index = 13;
			if (!iTypeDeclaration.Interface)
			{
				index = 7;
				if (iTypeDeclaration.BaseType != null)
				{
					if (MemberSignatureFormatter.IsEnumType(iTypeDeclaration))
					{
						index = 25;
					}
					else if (MemberSignatureFormatter.IsValueType(iTypeDeclaration) && !iTypeDeclaration.Abstract)
					{
						index = 19;
					}
					else if (MemberSignatureFormatter.IsDelegateType(iTypeDeclaration))
					{
						index = 31;
					}
				}
			}
			// Type offsets differ from member ones: Public and NestedPublic add 0, Private and
			// NestedAssembly 1, NestedFamilyOrAssembly 2, NestedFamily 3, NestedPrivate 4,
			// NestedFamilyAndAssembly 5. There is no static offset, so a NestedPrivate delegate
			// gives 31 + 4 = 35.
			switch (iTypeDeclaration.Visibility)
			{
				case TypeVisibility.Private:
				case TypeVisibility.NestedAssembly:
					return index + 1;
				case TypeVisibility.Public:
				case TypeVisibility.NestedPublic:
					return index;
				case TypeVisibility.NestedPrivate:
					return index + 4;
				case TypeVisibility.NestedFamily:
					return index + 3;
				case TypeVisibility.NestedFamilyAndAssembly:
					return index + 5;
				case TypeVisibility.NestedFamilyOrAssembly:
					return index + 2;
			}
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns an ARGB colour, not an image index: blended for Private, PrivateScope, Assembly
		/// and FamilyAndAssembly, the text colour for Family, FamilyOrAssembly and Public.
		/// Unresolved fields and methods get the default colour; properties and events are not
		/// resolved first.
		/// </summary>
		internal static int GetMemberColorIndex(IMemberReference member)
		{
			if (member is IFieldReference)
			{
				IFieldDeclaration iFieldDeclaration = (member as IFieldReference).Resolve();
				if (iFieldDeclaration == null)
				{
					return ColorPalette.GetDefaultColor();
				}
				switch (iFieldDeclaration.Visibility)
				{
					case FieldVisibility.PrivateScope:
					case FieldVisibility.Private:
					case FieldVisibility.FamilyAndAssembly:
					case FieldVisibility.Assembly:
						return ColorPalette.GetBlendedColor();
					case FieldVisibility.Family:
					case FieldVisibility.FamilyOrAssembly:
					case FieldVisibility.Public:
						return ColorPalette.GetTextColor();
				}
			}
			if (member is IMethodReference)
			{
				if ((member as IMethodReference).DeclaringType is IArrayType)
				{
					// Array methods take the colour of the element type. An array of arrays or of a
					// type parameter has no element type to resolve.
					ITypeReference elementType = ((member as IMethodReference).DeclaringType as IArrayType).ElementType as ITypeReference;
					return (elementType != null) ? GetTypeColorIndex(elementType) : ColorPalette.GetDefaultColor();
				}
				IMethodDeclaration iMethodDeclaration = (member as IMethodReference).Resolve();
				if (iMethodDeclaration == null)
				{
					return ColorPalette.GetDefaultColor();
				}
				switch (iMethodDeclaration.Visibility)
				{
					case MethodVisibility.PrivateScope:
					case MethodVisibility.Private:
					case MethodVisibility.FamilyAndAssembly:
					case MethodVisibility.Assembly:
						return ColorPalette.GetBlendedColor();
					case MethodVisibility.Family:
					case MethodVisibility.FamilyOrAssembly:
					case MethodVisibility.Public:
						return ColorPalette.GetTextColor();
				}
			}
			if (member is IPropertyReference)
			{
				switch (MemberSignatureFormatter.GetVisibility(member as IPropertyReference))
				{
					case MethodVisibility.PrivateScope:
					case MethodVisibility.Private:
					case MethodVisibility.FamilyAndAssembly:
					case MethodVisibility.Assembly:
						return ColorPalette.GetBlendedColor();
					case MethodVisibility.Family:
					case MethodVisibility.FamilyOrAssembly:
					case MethodVisibility.Public:
						return ColorPalette.GetTextColor();
				}
			}

			if (member is IEventReference)
			{
				switch (MemberSignatureFormatter.GetVisibility(member as IEventReference))
				{
					case MethodVisibility.PrivateScope:
					case MethodVisibility.Private:
					case MethodVisibility.FamilyAndAssembly:
					case MethodVisibility.Assembly:
						return ColorPalette.GetBlendedColor();
					case MethodVisibility.Family:
					case MethodVisibility.FamilyOrAssembly:
					case MethodVisibility.Public:
						return ColorPalette.GetTextColor();
				}
			}
			throw new NotSupportedException();
		}

		/// <summary>
		/// Same split for types: Private and nested private, assembly or FamilyAndAssembly types
		/// are blended, the rest use the text colour, and unresolved types get the default.
		/// </summary>
		internal static int GetTypeColorIndex(ITypeReference type)
		{
			ITypeDeclaration iTypeDeclaration = type.Resolve();
			if (iTypeDeclaration == null)
			{
				return ImageIndexResolver.ColorPalette.GetDefaultColor();
			}
			switch (iTypeDeclaration.Visibility)
			{
				case TypeVisibility.Private:
				case TypeVisibility.NestedPrivate:
				case TypeVisibility.NestedAssembly:
				case TypeVisibility.NestedFamilyAndAssembly:
					return ImageIndexResolver.ColorPalette.GetBlendedColor();
				case TypeVisibility.Public:
				case TypeVisibility.NestedPublic:
				case TypeVisibility.NestedFamily:
				case TypeVisibility.NestedFamilyOrAssembly:
					return ImageIndexResolver.ColorPalette.GetTextColor();
			}
			throw new NotSupportedException();
		}

		/// <summary>
		/// A member is blended when its declaring type, or any type enclosing that, is blended;
		/// otherwise its own visibility decides. A public method of a NestedPrivate type is
		/// therefore blended.
		/// </summary>
		internal static int GetEffectiveMemberColorIndex(IMemberReference member)
		{
			if ((member.DeclaringType as ITypeReference) != null)
			{
				int color = GetEffectiveTypeColorIndex(member.DeclaringType as ITypeReference);
				if (color == ImageIndexResolver.ColorPalette.GetBlendedColor())
				{
					return color;
				}
			}
			return GetMemberColorIndex(member);
		}

		internal static int GetEffectiveTypeColorIndex(ITypeReference type)
		{
			// Recurses outward through enclosing types first, so a blended owner at any level wins
			// and a public type nested in a private one comes out blended.
			if (type.Owner is ITypeReference)
			{
				int color = GetEffectiveTypeColorIndex(type.Owner as ITypeReference);
				if (color == ImageIndexResolver.ColorPalette.GetBlendedColor())
					return color;
			}
			return GetTypeColorIndex(type);
		}

		/// <summary>
		/// A field counts as an enum value when its type equals its declaring type and that type is
		/// an enum, which is how enum members appear as fields.
		/// </summary>
		private static bool IsEnumValueField(IFieldReference field)
		{
			IType type = field.FieldType;
			IType declaringType = field.DeclaringType;
			if (type.Equals(declaringType))
			{
				ITypeReference typeReference = type as ITypeReference;
				if (typeReference != null)
				{
					return MemberSignatureFormatter.IsEnumType(typeReference);
				}
			}
			return false;
		}

		private ImageIndexResolver()
		{}

		/// <summary>
		/// Holds two ARGB values fixed when the class is first used; the default colour is the text
		/// colour.
		/// </summary>
		internal sealed class ColorPalette
		{
			private static int blendedColor;
			private static int textColor;
			/// <summary>
			/// Reads WindowText and Window only here, so later changes to system colours are not
			/// seen. Each channel is blended and shifted into its ARGB position, alpha in the top
			/// byte down to blue in the bottom byte, the layout ToArgb also uses.
			/// </summary>
			static ColorPalette()
			{
				Color windowText = System.Drawing.SystemColors.WindowText;
				Color window = System.Drawing.SystemColors.Window;
				ColorPalette.blendedColor |= BlendChannel(windowText.A, window.A) << 24;
				ColorPalette.blendedColor |= BlendChannel(windowText.R, window.R) << 16;
				ColorPalette.blendedColor |= BlendChannel(windowText.G, window.G) << 8;
				ColorPalette.blendedColor |= BlendChannel(windowText.B, window.B);
				ColorPalette.textColor = windowText.ToArgb();
			}

			public static int GetBlendedColor()
			{
				return blendedColor;
			}

			public static int GetTextColor()
			{
				return textColor;
			}

			public static int GetDefaultColor()
			{
				return GetTextColor();
			}

			/// <summary>
			/// Returns the midpoint of two channel values, rounded down by the byte cast. Branching
			/// on the larger value keeps the subtraction non-negative; foreground 0 and background
			/// 255 give 255 - 127.5 = 127.5, stored as 127.
			/// </summary>
			public static byte BlendChannel(byte foreground, byte background)
			{
				if (foreground > background)
				{
					return (byte)(background + (foreground - background) * 0.5);
				}
				return (byte)(background - (background - foreground) * 0.5);
			}
		}
	}
}
