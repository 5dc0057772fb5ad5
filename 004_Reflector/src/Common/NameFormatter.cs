/*
 * Turns code-model types and members into the text the browser panes show, decides which of them
 * the visibility settings let through, and builds a type node's sorted child lists. Every
 * formatter ends in the private TypeName and TypeText pair. TypeName writes a named type with its
 * generic arguments. TypeText maps any type shape (keyword, array, pointer, reference, modifier,
 * generic parameter) to text and calls TypeName for named types. IsVisible walks up through
 * declaring types, and the member lists filter through it before sorting by GetMemberName text. No
 * state is kept between calls.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using Reflector.CodeModel;

namespace Reflector.Common
{
	/// <summary>
	/// Display names of types and members for the browser, search and analyzer panes, the
	/// visibility test those panes share, and the member lists of a type node. Member names read
	/// "Name(int, string) : void", "Name : Type"; type names carry their generic parameters, as
	/// "List&lt;T&gt;", and full type names put the namespace first and join nested types with '+'.
	/// </summary>
	internal static class NameFormatter
	{
		#region Type names

		/// <summary>
		/// A type gives its short name with its generic arguments but no namespace or outer type. A
		/// member gives its bare name, null gives an empty string, and anything else gives its
		/// ToString text.
		/// </summary>
		public static string GetName(object value)
		{
			ITypeReference typeReference = value as ITypeReference;
			if (typeReference != null)
			{
				return TypeName(typeReference, false);
			}
			IMemberReference memberReference = value as IMemberReference;
			if (memberReference != null)
			{
				return memberReference.Name;
			}
			return (value != null) ? value.ToString() : string.Empty;
		}

		/// <summary>
		/// "Namespace.Outer+Inner&lt;T&gt;" for a type, "Type.Member" for a member.
		/// </summary>
		public static string GetFullName(object value)
		{
			ITypeReference typeReference = value as ITypeReference;
			if (typeReference != null)
			{
				return TypeName(typeReference, true);
			}
			IMemberReference memberReference = value as IMemberReference;
			if (memberReference != null)
			{
				// The declaring type goes through TypeText, so a member of System.String reads
				// "string.Length", not "System.String.Length".
				return TypeText(memberReference.DeclaringType, true) + "." + memberReference.Name;
			}
			return GetName(value);
		}

		/// <summary>
		/// Gives the same text that GetFullName gives for a type reference, as do the next three
		/// methods.
		/// </summary>
		public static string GetTypeName(ITypeReference value)
		{
			return TypeName(value, true);
		}

		public static string FormatType(ITypeReference value)
		{
			return TypeName(value, true);
		}

		public static string FormatTypeName(ITypeReference value)
		{
			return TypeName(value, true);
		}

		public static string GetFullTypeName(ITypeReference value)
		{
			return TypeName(value, true);
		}

		/// <summary>
		/// The namespace a type sits in; a nested type gives its outermost type's namespace.
		/// </summary>
		public static string GetTypeNamespace(ITypeReference value)
		{
			// Climbs while the owner is a type, so for Ns.Outer+Inner the loop stops at Outer and
			// returns Ns. A null type gives an empty string.
			while ((value != null) && (value.Owner is ITypeReference))
			{
				value = (ITypeReference)value.Owner;
			}
			return (value != null) ? value.Namespace : string.Empty;
		}

		public static string GetNamespace(ITypeDeclaration value)
		{
			return GetTypeNamespace(value);
		}

		public static bool IsNested(ITypeReference value)
		{
			return (value != null) && (value.Owner is ITypeReference);
		}

		/// <summary>
		/// A delegate type derives directly from System.MulticastDelegate (System.Delegate itself
		/// derives from it too but is not a delegate type).
		/// </summary>
		public static bool IsDelegate(ITypeDeclaration value)
		{
			// A null declaration, or one with no base type, is not a delegate.
			ITypeReference baseType = (value != null) ? value.BaseType : null;
			return (baseType != null) && (baseType.Namespace == "System") && (baseType.Name == "MulticastDelegate")
				&& !((value.Namespace == "System") && (value.Name == "Delegate"));
		}

		private static string TypeName(ITypeReference value, bool full)
		{
			if (value == null)
			{
				return string.Empty;
			}
			// The arguments are copied into a list so that the nested-type case can split them
			// between a type and its owner.
			ArrayList arguments = new ArrayList();
			ITypeCollection list = value.GenericArguments;
			for (int i = 0; (list != null) && (i < list.Count); i++)
			{
				arguments.Add(list[i]);
			}
			return TypeName(value, full, arguments);
		}

		/// <summary>
		/// A nested type's argument list starts with its outer types' arguments: those go on the
		/// outer type ("Outer&lt;string&gt;+Inner"), and only a full name shows the outer type.
		/// </summary>
		private static string TypeName(ITypeReference value, bool full, IList arguments)
		{
			StringBuilder builder = new StringBuilder();
			ITypeReference owner = value.Owner as ITypeReference;
			int skip = 0;
			if (owner != null)
			{
				// Math.Min covers a list shorter than the owner's own arguments: the owner then
				// takes all of them and the nested type gets none.
				skip = Math.Min(owner.GenericArguments.Count, arguments.Count);
				if (full)
				{
					ArrayList ownerArguments = new ArrayList();
					for (int i = 0; i < skip; i++)
					{
						ownerArguments.Add(arguments[i]);
					}
					// Example: Inner nested in Outer<T>, with arguments [string, int], gives skip
					// 1. The owner call writes "Ns.Outer<string>", then "+Inner<int>" follows.
					// Without full, only "Inner<int>" is written.
					builder.Append(TypeName(owner, true, ownerArguments));
					builder.Append('+');
				}
			}
			else if (full && !string.IsNullOrEmpty(value.Namespace))
			{
				builder.Append(value.Namespace);
				builder.Append('.');
			}
			// Generic names carry an arity suffix, which StripArity drops: "List`1" becomes
			// "List".
			builder.Append(StripArity(value.Name));
			if (arguments.Count > skip)
			{
				builder.Append('<');
				for (int i = skip; i < arguments.Count; i++)
				{
					if (i != skip)
					{
						builder.Append(", ");
					}
					// Arguments always use short names and keywords, so the full name of a list of
					// strings reads "System.Collections.Generic.List<string>".
					builder.Append(TypeText((IType)arguments[i], false));
				}
				builder.Append('>');
			}
			return builder.ToString();
		}

		private static string StripArity(string name)
		{
			// The backtick must come after position 0, so a name that starts with '`', or has no
			// backtick, comes back unchanged. Null stays null.
			int index = (name != null) ? name.IndexOf('`') : -1;
			return (index > 0) ? name.Substring(0, index) : name;
		}

		/// <summary>
		/// Any type as text: C# keywords for the built-in types, [] * and &amp; for arrays,
		/// pointers and references.
		/// </summary>
		private static string TypeText(IType type, bool full)
		{
			ITypeReference typeReference = type as ITypeReference;
			if (typeReference != null)
			{
				// Only top-level types in the System namespace become keywords, so a nested type
				// or a type elsewhere named Int32 keeps its own name.
				if (typeReference.Namespace == "System" && !(typeReference.Owner is ITypeReference))
				{
					string keyword = Keyword(typeReference.Name);
					if (keyword != null)
					{
						return keyword;
					}
				}
				return TypeName(typeReference, full);
			}
			IArrayType arrayType = type as IArrayType;
			if (arrayType != null)
			{
				// Dimensions.Count of 2 gives "[,]", and 0 or 1 gives "[]".
				return TypeText(arrayType.ElementType, full) + "[" + new string(',', Math.Max(0, arrayType.Dimensions.Count - 1)) + "]";
			}
			IPointerType pointerType = type as IPointerType;
			if (pointerType != null)
			{
				return TypeText(pointerType.ElementType, full) + "*";
			}
			IReferenceType referenceType = type as IReferenceType;
			if (referenceType != null)
			{
				return TypeText(referenceType.ElementType, full) + "&";
			}
			IOptionalModifier optionalModifier = type as IOptionalModifier;
			if (optionalModifier != null)
			{
				// The modifier itself is dropped and only the modified type shows.
				return TypeText(optionalModifier.ElementType, full);
			}
			IRequiredModifier requiredModifier = type as IRequiredModifier;
			if (requiredModifier != null)
			{
				return TypeText(requiredModifier.ElementType, full);
			}
			IGenericParameter genericParameter = type as IGenericParameter;
			if (genericParameter != null)
			{
				return genericParameter.Name;
			}
			IGenericArgument genericArgument = type as IGenericArgument;
			if (genericArgument != null)
			{
				// A generic argument takes the name of the parameter at its position in the
				// owner's argument list. When no parameter is found there, it reads as "T" plus
				// the position, for example "T0".
				IGenericParameter parameter = (genericArgument.Owner != null) && (genericArgument.Position < genericArgument.Owner.GenericArguments.Count)
					? genericArgument.Owner.GenericArguments[genericArgument.Position] as IGenericParameter : null;
				return (parameter != null) ? parameter.Name : "T" + genericArgument.Position.ToString(CultureInfo.InvariantCulture);
			}
			return (type != null) ? type.ToString() : string.Empty;
		}

		/// <summary>
		/// Maps a System type's simple name to its C# keyword. Any other name gives null, which
		/// TypeText treats as "no keyword".
		/// </summary>
		internal static string Keyword(string name)
		{
			switch (name)
			{
				case "Void": return "void";
				case "Boolean": return "bool";
				case "Char": return "char";
				case "SByte": return "sbyte";
				case "Byte": return "byte";
				case "Int16": return "short";
				case "UInt16": return "ushort";
				case "Int32": return "int";
				case "UInt32": return "uint";
				case "Int64": return "long";
				case "UInt64": return "ulong";
				case "Single": return "float";
				case "Double": return "double";
				case "Decimal": return "decimal";
				case "String": return "string";
				case "Object": return "object";
			}
			return null;
		}

		#endregion

		#region Member names

		/// <summary>
		/// "Name(int, string) : void" for a method, "Name : Type" for a field, property or event,
		/// "Item[int] : Type" for an indexer, the type name for a type.
		/// </summary>
		public static string GetMemberName(object value)
		{
			IMethodReference methodReference = value as IMethodReference;
			if (methodReference != null)
			{
				// A method with no return type gets empty type text, so the result ends in " : ",
				// as in "Run() : ".
				return GetNameWithParameters(methodReference) + " : " + TypeText((methodReference.ReturnType != null) ? methodReference.ReturnType.Type : null, false);
			}
			IFieldReference fieldReference = value as IFieldReference;
			if (fieldReference != null)
			{
				return fieldReference.Name + " : " + TypeText(fieldReference.FieldType, false);
			}
			IPropertyReference propertyReference = value as IPropertyReference;
			if (propertyReference != null)
			{
				string name = propertyReference.Name;
				// A property without parameters keeps its plain name with no brackets.
				if (propertyReference.Parameters.Count > 0)
				{
					name += "[" + ParameterList(propertyReference.Parameters) + "]";
				}
				return name + " : " + TypeText(propertyReference.PropertyType, false);
			}
			IEventReference eventReference = value as IEventReference;
			if (eventReference != null)
			{
				return eventReference.Name + " : " + TypeText(eventReference.EventType, false);
			}
			return GetName(value);
		}

		/// <summary>
		/// "Name&lt;T&gt;(int, string)" for a method; any other item gives its name.
		/// </summary>
		public static string GetNameWithParameters(object value)
		{
			IMethodReference methodReference = value as IMethodReference;
			if (methodReference == null)
			{
				return GetName(value);
			}
			// A method's own generic arguments come before the parameter list, as in
			// "Convert<int>(string)".
			StringBuilder builder = new StringBuilder(methodReference.Name);
			ITypeCollection arguments = methodReference.GenericArguments;
			if ((arguments != null) && (arguments.Count > 0))
			{
				builder.Append('<');
				for (int i = 0; i < arguments.Count; i++)
				{
					if (i != 0)
					{
						builder.Append(", ");
					}
					builder.Append(TypeText(arguments[i], false));
				}
				builder.Append('>');
			}
			builder.Append('(');
			builder.Append(ParameterList(methodReference.Parameters));
			if (methodReference.CallingConvention == MethodCallingConvention.VariableArguments)
			{
				// A varargs method shows a trailing ellipsis: "Format(string, ...)", or "(...)"
				// when it has no fixed parameters.
				builder.Append((methodReference.Parameters.Count > 0) ? ", ..." : "...");
			}
			builder.Append(')');
			return builder.ToString();
		}

		/// <summary>
		/// Writes parameter types only, with no parameter names, joined by ", ". An empty
		/// collection gives an empty string.
		/// </summary>
		private static string ParameterList(IParameterDeclarationCollection parameters)
		{
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < parameters.Count; i++)
			{
				if (i != 0)
				{
					builder.Append(", ");
				}
				builder.Append(TypeText(parameters[i].ParameterType, false));
			}
			return builder.ToString();
		}

		/// <summary>
		/// The member's name with its type's full name before it.
		/// </summary>
		public static string GetMemberFullName(object value)
		{
			IMemberReference memberReference = value as IMemberReference;
			if (memberReference != null)
			{
				// Unlike GetFullName, this includes the signature and type, as in "Ns.Foo.Run(int)
				// : void".
				return TypeText(memberReference.DeclaringType, true) + "." + GetMemberName(value);
			}
			return GetFullName(value);
		}

		/// <summary>
		/// Gives the same text as GetMemberName, and so does each method from here through
		/// GetDisplayName.
		/// </summary>
		public static string FormatMemberName(object value)
		{
			return GetMemberName(value);
		}

		public static string FormatName(IMethodDeclaration value)
		{
			return GetMemberName(value);
		}

		public static string GetMethodName(IMethodReference value)
		{
			return GetMemberName(value);
		}

		public static string GetPropertyName(IPropertyReference value)
		{
			return GetMemberName(value);
		}

		public static string Format(IFieldReference value)
		{
			return GetMemberName(value);
		}

		public static string FormatField(IFieldReference value)
		{
			return GetMemberName(value);
		}

		public static string GetDisplayName(object value)
		{
			return GetMemberName(value);
		}

		/// <summary>
		/// Same declaring type, name, generic arity, return and parameter types; a generic
		/// instance is compared through its generic method.
		/// </summary>
		public static bool IsSameMethod(IMethodReference left, IMethodReference right)
		{
			if ((left == null) || (right == null))
			{
				// Two nulls count as the same method; a single null does not.
				return left == right;
			}
			// A generic instance is replaced by its generic method before comparing, so two
			// instances of one generic method with different type arguments match.
			if (left.GenericMethod != null)
			{
				left = left.GenericMethod;
			}
			if (right.GenericMethod != null)
			{
				right = right.GenericMethod;
			}
			// The cheap name and count checks run before any type text is built. Types are
			// compared by their full text, which carries no assembly, so identically named types
			// from different assemblies count as equal.
			if ((left.Name != right.Name) || (left.Parameters.Count != right.Parameters.Count)
				|| (left.GenericArguments.Count != right.GenericArguments.Count)
				|| (TypeText(left.DeclaringType, true) != TypeText(right.DeclaringType, true))
				|| (ReturnText(left) != ReturnText(right)))
			{
				return false;
			}
			for (int i = 0; i < left.Parameters.Count; i++)
			{
				if (TypeText(left.Parameters[i].ParameterType, true) != TypeText(right.Parameters[i].ParameterType, true))
				{
					return false;
				}
			}
			return true;
		}

		private static string ReturnText(IMethodReference value)
		{
			// A missing return type gives an empty string, which matches only another method with
			// no return type.
			return (value.ReturnType != null) ? TypeText(value.ReturnType.Type, true) : string.Empty;
		}

		#endregion

		#region Assemblies and accessors

		/// <summary>
		/// The assembly a type (or a member's declaring type) comes from, found through the
		/// type's owner chain; null when it cannot be told.
		/// </summary>
		public static IAssemblyReference GetAssembly(object value)
		{
			IMemberReference memberReference = value as IMemberReference;
			if (memberReference != null)
			{
				// A member is looked up through its declaring type. A value that is neither a
				// member nor a type makes the cast below null, and the result is null.
				value = memberReference.DeclaringType;
			}
			return GetAssemblyReference(value as ITypeReference);
		}

		public static IAssemblyReference GetAssemblyReference(ITypeReference value)
		{
			object owner = (value != null) ? value.Owner : null;
			// Nested types are climbed to the outermost type, whose owner is checked below as a
			// module, a module reference or an assembly reference.
			while (owner is ITypeReference)
			{
				owner = ((ITypeReference)owner).Owner;
			}
			IModule module = owner as IModule;
			if (module != null)
			{
				return module.Assembly;
			}
			IModuleReference moduleReference = owner as IModuleReference;
			if (moduleReference != null)
			{
				// A module reference must be resolved first, and the result is null when that
				// fails.
				module = moduleReference.Resolve();
				return (module != null) ? module.Assembly : null;
			}
			// Any other owner is returned as an assembly reference when it is one, and as null
			// otherwise.
			return owner as IAssemblyReference;
		}

		public static IMethodDeclaration GetAddMethod(IEventDeclaration value)
		{
			return Resolve(value.AddMethod);
		}

		public static IMethodDeclaration GetRemoveMethod(IEventDeclaration value)
		{
			return Resolve(value.RemoveMethod);
		}

		public static IMethodDeclaration GetInvokeMethod(IEventDeclaration value)
		{
			return Resolve(value.InvokeMethod);
		}

		private static IMethodDeclaration Resolve(IMethodReference value)
		{
			if (value == null)
			{
				return null;
			}
			IMethodDeclaration declaration = value as IMethodDeclaration;
			// A value that is already a declaration is used as it is; only a bare reference calls
			// Resolve.
			return (declaration != null) ? declaration : value.Resolve();
		}

		#endregion

		#region Visibility

		/// <summary>
		/// The most visible accessor's visibility of a property or event; PrivateScope when it
		/// has none.
		/// </summary>
		public static MethodVisibility GetAccessorVisibility(object value)
		{
			ArrayList accessors = new ArrayList();
			IPropertyReference propertyReference = value as IPropertyReference;
			if (propertyReference != null)
			{
				IPropertyDeclaration property = (propertyReference as IPropertyDeclaration) ?? propertyReference.Resolve();
				if (property != null)
				{
					accessors.Add(property.GetMethod);
					accessors.Add(property.SetMethod);
				}
			}
			IEventReference eventReference = value as IEventReference;
			if (eventReference != null)
			{
				IEventDeclaration eventDeclaration = (eventReference as IEventDeclaration) ?? eventReference.Resolve();
				if (eventDeclaration != null)
				{
					accessors.Add(eventDeclaration.AddMethod);
					accessors.Add(eventDeclaration.RemoveMethod);
					accessors.Add(eventDeclaration.InvokeMethod);
				}
			}
			// Starts at PrivateScope, which ranks 0, so any resolved accessor with a listed
			// visibility replaces it. A public getter with a private setter gives Public.
			MethodVisibility result = MethodVisibility.PrivateScope;
			foreach (IMethodReference accessor in accessors)
			{
				// Accessors the declaration lacks are null entries here; Resolve returns null for
				// them and they are skipped.
				IMethodDeclaration method = Resolve(accessor);
				if ((method != null) && (Rank(method.Visibility) > Rank(result)))
				{
					result = method.Visibility;
				}
			}
			return result;
		}

		/// <summary>
		/// Orders visibilities from least to most visible (protected counts above internal).
		/// </summary>
		private static int Rank(MethodVisibility value)
		{
			// PrivateScope, and any value not listed, ranks 0, below Private.
			switch (value)
			{
				case MethodVisibility.Private: return 1;
				case MethodVisibility.FamilyAndAssembly: return 2;
				case MethodVisibility.Assembly: return 3;
				case MethodVisibility.Family: return 4;
				case MethodVisibility.FamilyOrAssembly: return 5;
				case MethodVisibility.Public: return 6;
			}
			return 0;
		}

		/// <summary>
		/// Tells whether the settings show a type or member; no settings show everything. A nested
		/// type or a member is hidden with its declaring type; a property or event follows its most
		/// visible accessor.
		/// </summary>
		public static bool IsVisible(object value, IVisibilityConfiguration visibility)
		{
			// Only this check handles null settings; every path below reads them.
			if (visibility == null)
			{
				return true;
			}
			ITypeDeclaration typeDeclaration = value as ITypeDeclaration;
			if (typeDeclaration != null)
			{
				if (!IsShown(typeDeclaration.Visibility, visibility))
				{
					return false;
				}
				ITypeReference owner = typeDeclaration.Owner as ITypeReference;
				if (owner != null)
				{
					ITypeDeclaration declaringType = (owner as ITypeDeclaration) ?? owner.Resolve();
					// If the declaring type cannot be resolved, the nested type is judged on its
					// own visibility alone.
					return (declaringType == null) || IsVisible(declaringType, visibility);
				}
				return true;
			}
			IMemberDeclaration member = value as IMemberDeclaration;
			if (member == null)
			{
				// Values that are neither type nor member declarations are always visible.
				return true;
			}
			ITypeReference declaring = member.DeclaringType as ITypeReference;
			ITypeDeclaration declaringDeclaration = (declaring != null) ? ((declaring as ITypeDeclaration) ?? declaring.Resolve()) : null;
			// A member of a hidden type is hidden whatever its own visibility. A declaring type
			// that cannot be resolved is not checked.
			if ((declaringDeclaration != null) && !IsVisible(declaringDeclaration, visibility))
			{
				return false;
			}
			IFieldDeclaration field = value as IFieldDeclaration;
			if (field != null)
			{
				return IsShown((MethodVisibility)(int)field.Visibility, visibility);
			}
			IMethodDeclaration method = value as IMethodDeclaration;
			if (method != null)
			{
				return IsShown(method.Visibility, visibility);
			}
			// Properties and events reach this point and use their accessors' best visibility. One
			// with no resolvable accessor gets PrivateScope and so follows the Private setting.
			return IsShown(GetAccessorVisibility(value), visibility);
		}

		private static bool IsShown(MethodVisibility value, IVisibilityConfiguration visibility)
		{
			switch (value)
			{
				case MethodVisibility.Public: return visibility.Public;
				case MethodVisibility.Family: return visibility.Family;
				case MethodVisibility.Assembly: return visibility.Assembly;
				case MethodVisibility.FamilyAndAssembly: return visibility.FamilyAndAssembly;
				case MethodVisibility.FamilyOrAssembly: return visibility.FamilyOrAssembly;
			}
			// Private, PrivateScope and any other unlisted value fall back to the Private setting.
			return visibility.Private;
		}

		private static bool IsShown(TypeVisibility value, IVisibilityConfiguration visibility)
		{
			switch (value)
			{
				case TypeVisibility.Public:
				case TypeVisibility.NestedPublic: return visibility.Public;
				// A TypeVisibility.Private type follows the Assembly setting, the same as
				// NestedAssembly.
				case TypeVisibility.Private:
				case TypeVisibility.NestedAssembly: return visibility.Assembly;
				case TypeVisibility.NestedFamily: return visibility.Family;
				case TypeVisibility.NestedFamilyAndAssembly: return visibility.FamilyAndAssembly;
				case TypeVisibility.NestedFamilyOrAssembly: return visibility.FamilyOrAssembly;
			}
			// Any value not listed above follows the Private setting.
			return visibility.Private;
		}

		#endregion

		#region Member lists of a type node

		/// <summary>Visible nested types, sorted by name.</summary>
		public static ICollection GetNestedTypes(ITypeDeclaration value, IVisibilityConfiguration visibility)
		{
			return Sorted(value.NestedTypes, visibility);
		}

		/// <summary>Visible fields, sorted by name.</summary>
		public static ICollection GetFields(ITypeDeclaration value, IVisibilityConfiguration visibility)
		{
			return Sorted(value.Fields, visibility);
		}

		/// <summary>
		/// Visible methods other than property and event accessors, sorted by name.
		/// </summary>
		public static ICollection GetMethods(ITypeDeclaration value, IVisibilityConfiguration visibility)
		{
			// Accessors are collected as resolved declarations so that Contains can compare them
			// with the Methods entries. Accessors that cannot be resolved add null entries.
			ArrayList accessors = new ArrayList();
			foreach (IPropertyDeclaration property in value.Properties)
			{
				accessors.Add(Resolve(property.GetMethod));
				accessors.Add(Resolve(property.SetMethod));
			}
			foreach (IEventDeclaration eventDeclaration in value.Events)
			{
				accessors.Add(Resolve(eventDeclaration.AddMethod));
				accessors.Add(Resolve(eventDeclaration.RemoveMethod));
				accessors.Add(Resolve(eventDeclaration.InvokeMethod));
			}
			ArrayList methods = new ArrayList();
			foreach (IMethodDeclaration method in value.Methods)
			{
				if (!accessors.Contains(method))
				{
					methods.Add(method);
				}
			}
			return Sorted(methods, visibility);
		}

		/// <summary>Visible properties, sorted by name.</summary>
		public static ICollection GetProperties(ITypeDeclaration value, IVisibilityConfiguration visibility)
		{
			return Sorted(value.Properties, visibility);
		}

		/// <summary>Visible events, sorted by name.</summary>
		public static ICollection GetEvents(ITypeDeclaration value, IVisibilityConfiguration visibility)
		{
			return Sorted(value.Events, visibility);
		}

		private static ICollection Sorted(IEnumerable items, IVisibilityConfiguration visibility)
		{
			// Hidden items are dropped first. The rest are sorted by their GetMemberName text, so
			// methods sort by their whole signature text.
			ArrayList list = new ArrayList();
			foreach (object item in items)
			{
				if (IsVisible(item, visibility))
				{
					list.Add(item);
				}
			}
			list.Sort(new NameComparer());
			return list;
		}

		private class NameComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				// The comparison is ordinal, so uppercase letters sort before lowercase ones: "Zed
				// : int" comes before "add : int".
				return string.Compare(GetMemberName(x), GetMemberName(y), StringComparison.Ordinal);
			}
		}

		#endregion
	}
}
