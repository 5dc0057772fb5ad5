/*
 * Looks up XML documentation text for types and members, caching the documentation of one assembly
 * at a time. A request builds the element's documentation ID with the nested
 * DocumentationIdBuilder, finds the owning assembly, loads that assembly's XML file if it is not
 * the one already held, and returns the matching entry's trimmed inner XML. Asking for a different
 * assembly replaces the cache, and Unload drops it when that assembly goes away.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml;

using Reflector.CodeModel;

namespace Reflector.Metadata
{
	internal sealed class DocumentationProvider
	{
		/// <summary>
		/// Maps documentation IDs, the member elements' name attributes, to their inner XML for the
		/// assembly in loadedAssembly; null after Unload.
		/// </summary>
		private IDictionary documentation;
		/// <summary>
		/// Walks outward from nested types to the top-level owner, then takes the assembly from its
		/// resolved module or uses the assembly reference directly. Any other owner, or a type that
		/// is not a type reference, throws NotSupportedException.
		/// </summary>
		private static IAssemblyReference GetOwningAssembly(IType type)
		{
			if (type is ITypeReference)
			{
				ITypeReference typeReference = type as ITypeReference;
				if (typeReference.Owner is ITypeReference)
					return GetOwningAssembly(typeReference.Owner as ITypeReference);
				else if (typeReference.Owner is IModuleReference)
					return (typeReference.Owner as IModuleReference).Resolve().Assembly;
				else if (typeReference.Owner is IAssemblyReference)
					return typeReference.Owner as IAssemblyReference;
			}
			throw new NotSupportedException();
		}

		/// <summary>
		/// Accepts only type or member declarations; anything else throws NotSupportedException.
		/// Members are looked up in the assembly of their declaring type.
		/// </summary>
		public string GetDocumentation(object value)
		{
			if (value is ITypeDeclaration)
			{
				return GetDocumentation(DocumentationIdBuilder.GetDocumentationId(value), GetOwningAssembly(value as ITypeReference));
			}
			else
			{
				IMemberDeclaration member = value as IMemberDeclaration;
				if (member == null)
					throw new NotSupportedException();
				return GetDocumentation(DocumentationIdBuilder.GetDocumentationId(member), GetOwningAssembly(member.DeclaringType as ITypeReference));
			}
		}

		/// <summary>
		/// Returns null both when the ID is missing and when its text is blank after trimming;
		/// Windows line breaks become "\n".
		/// </summary>
		private string GetDocumentation(string id, IAssemblyReference assemblyReference)
		{
			LoadDocumentation(assemblyReference);
			if (documentation != null && documentation.Contains(id))
			{
				string text = (string)documentation[id];
				text = text.Trim().Replace("\r\n", "\n");
				if (text.Length > 0)
					return text;
			}
			return null;
		}

		/// <summary>
		/// The assembly whose file filled documentation; compared by reference, so a different
		/// resolved object forces a reload.
		/// </summary>
		private IAssembly loadedAssembly;
		private void LoadDocumentation(IAssemblyReference assemblyReference)
		{
			IAssembly assembly = assemblyReference.Resolve();
			if (!ReferenceEquals(assembly, loadedAssembly))
			{
				documentation = new Hashtable();
				// Looks beside the assembly for the same name with an .xml extension, expanding
				// environment variables in the path; if absent, it tries the subfolder named by
				// the current culture's two-letter code, e.g. "de\Foo.xml".
				string fileName = Environment.ExpandEnvironmentVariables(Path.ChangeExtension(assembly.Location, ".xml"));
				if (!File.Exists(fileName))
					fileName = Path.Combine(Path.Combine(Path.GetDirectoryName(fileName), CultureInfo.CurrentCulture.TwoLetterISOLanguageName), Path.GetFileName(fileName));
				if (File.Exists(fileName))
				{
					XmlTextReader reader = null;
					try
					{
						reader = new XmlTextReader(fileName);
						// Clearing the resolver stops the reader from fetching external DTDs or
						// entities the file names.
						reader.XmlResolver = null;
						while (true)
						{
							// Skips forward to the next member start element; the outer break
							// fires once the reader reaches the end without finding one.
							while (!reader.IsStartElement("member"))
							{
								if (!reader.Read())
									break;
							}
							if (!reader.IsStartElement("member"))
								break;
							string name = reader.GetAttribute("name");
							// An empty member element has no text; reading past it moves the
							// reader on, or the loop would find the same element again.
							if (reader.IsEmptyElement)
							{
								reader.ReadStartElement("member");
							}
							else
							{
								string content = reader.ReadInnerXml();
								// When a name appears twice the first entry wins, since
								// Hashtable.Add throws on a duplicate key.
								if (!documentation.Contains(name))
									documentation.Add(name, content);
							}
						}
					}
					catch (XmlException)
					{
						// A read error empties the table rather than keeping part of a file;
						// loadedAssembly is still set below, so the file is not read again until
						// another assembly is requested or Unload runs.
						documentation.Clear();
					}
					catch (InvalidOperationException)
					{
						documentation.Clear();
					}
					catch (UnauthorizedAccessException)
					{
						documentation.Clear();
					}
					catch (IOException)
					{
						documentation.Clear();
					}
					finally
					{
						if (reader != null)
						{
							reader.Close();
						}
					}
				}

				// Set even when no file was found, so a missing file is probed once per change of
				// assembly, not on every lookup.
				loadedAssembly = assembly;
			}
		}

		/// <summary>
		/// Drops the cache only if it belongs to the given assembly, so the next lookup reloads
		/// from disk.
		/// </summary>
		public void Unload(IAssembly assembly)
		{
			if (loadedAssembly != null && loadedAssembly.Equals(assembly))
			{
				loadedAssembly = null;
				documentation = null;
			}
		}

		/// <summary>
		/// Builds IDs in the form used by the name attributes of compiler-generated XML
		/// documentation files, e.g. "T:NS.List`1" or "M:NS.C.Run(System.Int32)".
		/// </summary>
		private sealed class DocumentationIdBuilder
		{

			/// <summary>
			/// For a nested type returns the outer namespace plus the enclosing type names with
			/// arity, so Inner inside Outer&lt;T&gt; in namespace NS yields "NS.Outer`1"; for a
			/// top-level type it is just its namespace.
			/// </summary>
			private static string GetNamespace(ITypeReference type)
			{
				if (type.Owner is ITypeReference)
				{
					ITypeReference owner = type.Owner as ITypeReference;
					string ownerNamespace = GetNamespace(owner);
					if (ownerNamespace.Length > 0)
						ownerNamespace += ".";
					return ownerNamespace + GetTypeNameWithArity(owner);
				}
				else
				{
					return type.Namespace;
				}
			}

			/// <summary>
			/// Writes a type as it appears inside a parameter list, with generic arguments in
			/// braces: a reference named List with argument Int32 gives "List{System.Int32}" after
			/// its namespace.
			/// </summary>
			private static string GetTypeName(IType type)
			{
				if (type is ITypeReference)
				{
					ITypeReference typeReference = (ITypeReference)type;
					string name = typeReference.Name;
					if (typeReference.GenericArguments.Count != 0)
					{
						name += "{";
						for (int i = 0; i < typeReference.GenericArguments.Count; i++)
						{
							if (i != 0)
							{
								name += ",";
							}
							name += GetTypeName(typeReference.GenericArguments[i]);
						}
						name += "}";
					}
					string @namespace = GetNamespace(typeReference);
					if (@namespace.Length > 0)
					{
						return @namespace + "." + name;
					}
					return name;
				}
				if (type is IArrayType)
				{
					IArrayType arrayType = (IArrayType)type;
					string result;
					using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
					{
						stringWriter.Write(GetTypeName(arrayType.ElementType));
						stringWriter.Write("[");
						IArrayDimensionCollection dimensions = arrayType.Dimensions;
						for (int i = 0; i < dimensions.Count; i++)
						{
							if (i != 0)
							{
								stringWriter.Write(",");
							}
							// A bound of -1 means absent and two absent bounds write nothing, so a
							// two-dimensional array gives "[,]" while a lone lower bound 0 gives
							// "[0:]".
							int lowerBound = dimensions[i].LowerBound;
							int upperBound = dimensions[i].UpperBound;
							if (lowerBound != -1)
							{
								stringWriter.Write(lowerBound.ToString(CultureInfo.InvariantCulture));
							}
							if (lowerBound != -1 || upperBound != -1)
							{
								stringWriter.Write(":");
							}
							if (upperBound != -1)
							{
								stringWriter.Write(upperBound.ToString(CultureInfo.InvariantCulture));
							}
						}
						stringWriter.Write("]");
						result = stringWriter.ToString();
					}
					return result;
				}
				// By-reference types get "&", which GetDocumentationId rewrites as "@"; pointers
				// get "*" and custom modifiers are dropped.
				if (type is IReferenceType)
				{
					return GetTypeName(((IReferenceType)type).ElementType) + "&";
				}
				if (type is IPointerType)
				{
					return GetTypeName(((IPointerType)type).ElementType) + "*";
				}
				if (type is IOptionalModifier)
				{
					return GetTypeName(((IOptionalModifier)type).ElementType);
				}
				if (type is IRequiredModifier)
				{
					return GetTypeName(((IRequiredModifier)type).ElementType);
				}
				if (type is IGenericParameter)
				{
					return ((IGenericParameter)type).Name;
				}
				// Generic arguments are written by position: "`0" for the first argument of a
				// type, "``0" for that of a method; any other shape becomes "?".
				if (type is IGenericArgument)
				{
					IGenericArgument genericArgument = (IGenericArgument)type;
					if (genericArgument.Owner is ITypeReference)
					{
						return "`" + genericArgument.Position.ToString(CultureInfo.InvariantCulture);
					}
					if (genericArgument.Owner is IMethodReference)
					{
						return "``" + genericArgument.Position.ToString(CultureInfo.InvariantCulture);
					}
				}
				return "?";
			}
			/// <summary>
			/// Picks the prefix by declaration kind, then takes namespace and type name from the
			/// declaring type for members. Dots in member names become '#', so constructor ".ctor"
			/// of NS.C with one Int32 parameter gives "M:NS.C.#ctor(System.Int32)", and '&amp;' in
			/// parameters becomes '@'. Fields and events carry no parameter list; a value of no
			/// known kind leaves the prefix null and throws NotSupportedException.
			/// </summary>
			public static string GetDocumentationId(object value)
			{
				string prefix = null;
				string namespaceName = null;
				string typeName = null;
				string memberName = null;
				string parameters = null;
				if (value is ITypeDeclaration)
				{
					prefix = "T:";
					namespaceName = GetNamespace((ITypeDeclaration)value);
					typeName = GetTypeNameWithArity((ITypeReference)(ITypeDeclaration)value);
				}
				if (value is IFieldDeclaration)
				{
					prefix = "F:";
					memberName = ((IFieldDeclaration)value).Name;
				}
				if (value is IMethodDeclaration)
				{
					prefix = "M:";
					memberName = GetMethodName((IMethodDeclaration)value);
					parameters = GetParameterList(((IMethodDeclaration)value).Parameters, ((IMethodDeclaration)value).CallingConvention, ((IMethodDeclaration)value).ReturnType, ((IMethodDeclaration)value).Name);
				}
				if (value is IPropertyDeclaration)
				{
					prefix = "P:";
					memberName = ((IPropertyDeclaration)value).Name;
					parameters = GetParameterList(((IPropertyDeclaration)value).Parameters, MethodCallingConvention.Default, null, null);
				}
				if (value is IEventDeclaration)
				{
					prefix = "E:";
					memberName = ((IEventDeclaration)value).Name;
				}
				if (value is IMemberDeclaration)
				{
					ITypeDeclaration declaringType = (((IMemberDeclaration)value).DeclaringType as ITypeReference).Resolve();
					namespaceName = GetNamespace(declaringType);
					typeName = GetTypeNameWithArity(declaringType);
				}
				if (prefix == "N:")
				{
					return prefix + namespaceName;
				}
				string namespacePrefix = (namespaceName.Length > 0) ? (namespaceName + ".") : string.Empty;
				string key;
				if ((key = prefix) != null)
				{
					if (!(key == "T:"))
					{
						if (key == "E:" || key == "F:")
						{
							return prefix + namespacePrefix + typeName + "." + memberName.Replace('.', '#');
						}
						if (key == "M:" || key == "P:")
						{
							return prefix + namespacePrefix + typeName + "." + memberName.Replace('.', '#') + parameters.Replace('&', '@');
						}
					}
					else
					{
						return prefix + namespacePrefix + typeName;
					}
				}
				throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Prefix '{0}' not supported.", prefix));
			}

			/// <summary>
			/// Generic methods get "``" and their type-parameter count, e.g. "Map``2".
			/// </summary>
			private static string GetMethodName(IMethodDeclaration method)
			{
				if (method.GenericArguments.Count != 0)
				{
					return method.Name + "``" + method.GenericArguments.Count.ToString(CultureInfo.InvariantCulture);
				}
				return method.Name;
			}

			/// <summary>
			/// Returns an empty string when there are no parameters, so parameterless methods and
			/// non-indexer properties get no parentheses. Vararg methods get a trailing comma, and
			/// op_Explicit or op_Implicit get "~" plus the return type, since conversions can
			/// differ only by result.
			/// </summary>
			private static string GetParameterList(IParameterDeclarationCollection parameters, MethodCallingConvention callingConvention, IMethodReturnType returnType, string methodName)
			{
				if (parameters.Count > 0)
				{
					string result;
					using (StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture))
					{
						stringWriter.Write("(");
						for (int i = 0; i < parameters.Count; i++)
						{
							if (i != 0)
							{
								stringWriter.Write(",");
							}
							IType parameterType = parameters[i].ParameterType;
							stringWriter.Write(GetTypeName(parameterType));
						}
						if (callingConvention == MethodCallingConvention.VariableArguments)
						{
							stringWriter.Write(",");
						}
						stringWriter.Write(")");
						if (returnType != null && methodName != null && methodName.Length > 0 && (methodName == "op_Explicit" || methodName == "op_Implicit"))
						{
							stringWriter.Write("~");
							stringWriter.Write(GetTypeName(returnType.Type));
						}
						result = stringWriter.ToString();
					}
					return result;
				}
				return string.Empty;
			}

			/// <summary>
			/// Counts only the generic arguments beyond those of the enclosing type: if Inner lists
			/// two arguments and its owner Outer one, it gives "Inner`1", and a type whose count
			/// matches its owner's gets no suffix.
			/// </summary>
			private static string GetTypeNameWithArity(ITypeReference type)
			{
				int count = type.GenericArguments.Count;
				ITypeReference typeReference = type.Owner as ITypeReference;
				if (typeReference != null)
				{
					count -= typeReference.GenericArguments.Count;
				}
				if (count != 0)
				{
					return type.Name + "`" + count.ToString(CultureInfo.InvariantCulture);
				}
				return type.Name;
			}

			private DocumentationIdBuilder()
			{ }
		}
	}
}
