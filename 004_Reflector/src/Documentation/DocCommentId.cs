/*
 * Parses an XML documentation comment ID such as "M:N.T.Run(System.Int32)" into a kind prefix,
 * namespace, type name, member name and parameter list, then uses those parts three ways. Resolve
 * searches the modules of loaded assemblies for the type with FindType. It then matches the member
 * by rebuilding each candidate's ID fragment with GetMethodName, GetParameterList and GetTypeName.
 * Identifier reassembles an ID from the parts, and Text gives a readable name with generic arity
 * turned into angle brackets.
 */
namespace Reflector.Documentation
{
	using CodeModel;
	using System;
	using System.Globalization;
	using System.Collections;
	using System.IO;

	internal sealed class DocCommentId
	{
		private string originalId;
		/// <summary>
		/// Two-character kind such as "T:", "M:" or "N:"; stays "T:" when the ID has no prefix.
		/// </summary>
		private string prefix;
		private string namespaceName;
		private string typeName;
		private string memberName;
		/// <summary>
		/// Includes the parentheses, e.g. "(System.Int32,System.String&amp;)", or is empty when
		/// there are none.
		/// </summary>
		private string parameterList;

		private DocCommentId()
		{
			this.originalId = string.Empty;
		}

		/// <summary>
		/// Trace for "M:N.T.Add(System.Int32@)": prefix "M:", parameter list "(System.Int32&amp;)",
		/// member "Add", type "T", namespace "N". A nested path such as "T:A.B.C" gives type "C"
		/// and namespace "A.B", which FindType later treats as a possible enclosing type.
		/// </summary>
		public DocCommentId(string id)
		{
			this.originalId = string.Empty;
			string value = id;
			this.namespaceName = string.Empty;
			this.typeName = string.Empty;
			this.memberName = string.Empty;
			this.parameterList = string.Empty;
			this.prefix = "T:";
			if ((value.Length >= 2) && (value[1] == ':'))
			{
				this.prefix = value.Substring(0, 2);
				value = value.Substring(2);
			}
			// Parentheses are split off only for members; a type ID keeps them in its name.
			if (this.prefix != "T:")
			{
				int parenIndex = value.IndexOf('(');
				if (parenIndex != -1)
				{
					this.parameterList = value.Substring(parenIndex).Replace('@', '&');
					value = value.Substring(0, parenIndex);
				}
			}
			if (this.prefix == "N:")
			{
				this.namespaceName = value;
			}
			else
			{
				if (this.prefix != "T:")
				{
					int dotIndex = value.LastIndexOf('.');
					if (dotIndex != -1)
					{
						this.memberName = value.Substring(dotIndex + 1);
						value = value.Substring(0, dotIndex);
					}
					else
					{
						this.memberName = value;
						value = string.Empty;
					}
					// '#' stands for '.' inside member names, so "#ctor" becomes ".ctor";
					// Identifier swaps it back.
					this.memberName = this.memberName.Replace('#', '.');
				}
				if ((value != null) && (value.Length > 0))
				{
					int typeDotIndex = value.LastIndexOf('.');
					if (typeDotIndex != -1)
					{
						this.typeName = value.Substring(typeDotIndex + 1);
						this.namespaceName = value.Substring(0, typeDotIndex);
					}
					else
					{
						this.typeName = value;
						this.namespaceName = string.Empty;
					}
				}
			}
			this.originalId = id;
		}

		/// <summary>
		/// For a nested type, the owners are joined into the namespace, e.g. Inner inside N.Outer`1
		/// gives "N.Outer`1"; a top-level type returns its own Namespace.
		/// </summary>
		private static string GetNamespace(ITypeReference type)
		{
			ITypeReference owner = type.Owner as ITypeReference;
			if (owner != null)
			{
				string ns = DocCommentId.GetNamespace(owner);
				if (ns.Length > 0)
				{
					ns += ".";
				}
				return ns + DocCommentId.GetSimpleTypeName(owner);
			}
			return type.Namespace;
		}

		/// <summary>
		/// Turns a backtick arity into empty brackets: "Dictionary`2" gives "Dictionary&lt;,&gt;";
		/// a non-numeric suffix makes int.Parse throw.
		/// </summary>
		private string GetTypeText()
		{
			int tickIndex = this.typeName.IndexOf('`');
			int count, i;
			string result;
			if (tickIndex != -1)
			{
				count = int.Parse(this.typeName.Substring(tickIndex + 1), CultureInfo.InvariantCulture);
				using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
				{
					writer.Write(this.typeName.Substring(0, tickIndex));
					writer.Write("<");
					for (i = 0; i < (count - 1); i++)
					{
						writer.Write(",");
					}
					writer.Write(">");
					result = writer.ToString();
				}
			}
			else
			{
				return this.typeName;
			}
			return result;
		}

		/// <summary>
		/// Builds the ID spelling of a type. Generic arguments go in braces, e.g.
		/// "N.List{System.Int32}". By-ref adds "&amp;" and pointers add "*". Modifiers are dropped,
		/// and any unhandled kind gives "?".
		/// </summary>
		private string GetTypeName(IType type)
		{
			ITypeReference typeReference = type as ITypeReference;
			string name;
			int i;
			string ns;
			if (typeReference != null)
			{
				name = typeReference.Name;
				if (typeReference.GenericArguments.Count != 0)
				{
					name += "{";
					for (i = 0; i < typeReference.GenericArguments.Count; i++)
					{
						if (i != 0)
						{
							name += ",";
						}
						name += this.GetTypeName(typeReference.GenericArguments[i]);
					}
					name += "}";
				}
				ns = DocCommentId.GetNamespace(typeReference);
				if (ns.Length > 0)
				{
					return ns + "." + name;
				}
				return name;
			}
			IArrayType arrayType = type as IArrayType;
			IArrayDimensionCollection dimensions;
			int index, lowerBound, upperBound;
			IReferenceType referenceType;
			IPointerType pointerType;
			IOptionalModifier optionalModifier;
			IRequiredModifier requiredModifier;
			IGenericParameter genericParameter;
			IGenericArgument genericArgument;
			string result;
			if (arrayType != null)
			{
				using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
				{
					writer.Write(this.GetTypeName(arrayType.ElementType));
					writer.Write("[");
					dimensions = arrayType.Dimensions;
					for (index = 0; index < dimensions.Count; index++)
					{
						if (index != 0)
						{
							writer.Write(",");
						}
						lowerBound = dimensions[index].LowerBound;
						upperBound = dimensions[index].UpperBound;
						// -1 means no bound. A bounded dimension is written as "lower:upper", e.g.
						// 0 and 5 give "0:5"; unbounded ones leave only the commas, as in "[,]".
						if (lowerBound != -1)
						{
							writer.Write(lowerBound.ToString(CultureInfo.InvariantCulture));
						}
						if ((lowerBound != -1) || (upperBound != -1))
						{
							writer.Write(":");
						}
						if (upperBound != -1)
						{
							writer.Write(upperBound.ToString(CultureInfo.InvariantCulture));
						}
					}
					writer.Write("]");
					result = writer.ToString();
				}
			}
			else
			{
				referenceType = type as IReferenceType;
				if (referenceType != null)
				{
					return this.GetTypeName(referenceType.ElementType) + "&";
				}
				pointerType = type as IPointerType;
				if (pointerType != null)
				{
					return this.GetTypeName(pointerType.ElementType) + "*";
				}
				optionalModifier = type as IOptionalModifier;
				if (optionalModifier != null)
				{
					return this.GetTypeName(optionalModifier.ElementType);
				}
				requiredModifier = type as IRequiredModifier;
				if (requiredModifier != null)
				{
					return this.GetTypeName(requiredModifier.ElementType);
				}
				genericParameter = type as IGenericParameter;
				if (genericParameter != null)
				{
					return genericParameter.Name;
				}
				// Positional generic arguments use one backtick for a type's parameter and two for
				// a method's, e.g. "`0" and "``0".
				genericArgument = type as IGenericArgument;
				if (genericArgument != null)
				{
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
			return result;
		}

		/// <summary>
		/// Generic methods carry their arity, e.g. "Select``2", to match the member name parsed
		/// from a method ID.
		/// </summary>
		private string GetMethodName(IMethodDeclaration method)
		{
			if (method.GenericArguments.Count != 0)
			{
				return method.Name + "``" + method.GenericArguments.Count.ToString(CultureInfo.InvariantCulture);
			}
			return method.Name;
		}

		/// <summary>
		/// Returns an empty string when there are no parameters, so a parameterless method matches
		/// an ID without parentheses. Variable-argument methods get a trailing comma inside the
		/// parentheses. Conversion operators add "~" and the return type, e.g. "(N.A)~N.B".
		/// </summary>
		private string GetParameterList(IParameterDeclarationCollection parameters, MethodCallingConvention callingConvention, IMethodReturnType returnType, string methodName)
		{
			int i;
			IType parameterType;
			string result;
			if (parameters.Count > 0)
			{
				using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
				{
					writer.Write("(");
					for (i = 0; i < parameters.Count; i++)
					{
						if (i != 0)
						{
							writer.Write(",");
						}
						parameterType = parameters[i].ParameterType;
						writer.Write(this.GetTypeName(parameterType));
					}
					if (callingConvention == MethodCallingConvention.VariableArguments)
					{
						writer.Write(",");
					}
					writer.Write(")");
					if ((returnType != null) && (methodName != null) && (methodName.Length > 0))
					{
						if ((methodName == "op_Explicit") || (methodName == "op_Implicit"))
						{
							writer.Write("~");
							writer.Write(this.GetTypeName(returnType.Type));
						}
					}
					result = writer.ToString();
				}
			}
			else
			{
				return string.Empty;
			}
			return result;
		}

		/// <summary>
		/// Same as GetTypeText but for the double-backtick method arity: "Select``2" becomes
		/// "Select&lt;,&gt;".
		/// </summary>
		private string GetMethodText()
		{
			int tickIndex = this.memberName.IndexOf("``");
			int count, i;
			string result;
			if (tickIndex != -1)
			{
				count = int.Parse(this.memberName.Substring(tickIndex + 2), CultureInfo.InvariantCulture);
				using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
				{
					writer.Write(this.memberName.Substring(0, tickIndex));
					writer.Write("<");
					for (i = 0; i < (count - 1); i++)
					{
						writer.Write(",");
					}
					writer.Write(">");
					result = writer.ToString();
				}
			}
			else
			{
				return this.memberName;
			}
			return result;
		}

		/// <summary>
		/// Counts only the generic arguments a type adds beyond its owner's. For example, Inner
		/// declared in Outer&lt;T&gt; with its own U has two arguments, one of them inherited, so
		/// the name is "Inner`1".
		/// </summary>
		private static string GetSimpleTypeName(ITypeReference type)
		{
			int count = type.GenericArguments.Count;
			ITypeReference owner = type.Owner as ITypeReference;
			if (owner != null)
			{
				count -= owner.GenericArguments.Count;
			}
			if (count != 0)
			{
				return type.Name + "`" + count.ToString(CultureInfo.InvariantCulture);
			}
			return type.Name;
		}

		/// <summary>
		/// Resolves the scope from the right: for scope "A.B" and name "C" it first looks for a
		/// type B in namespace A. If B is found, C is sought among B's nested types; otherwise
		/// among the module's top-level types in namespace "A.B". The expected generic count adds
		/// the enclosing type's arguments to the backtick number.
		/// </summary>
		private static ITypeDeclaration FindType(IModule module, string resolutionScope, string name)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			if (resolutionScope == null)
			{
				throw new ArgumentNullException("resolutionScope");
			}
			if (module == null)
			{
				throw new ArgumentNullException("module");
			}
			int genericCount = 0;
			IEnumerable types = null;
			ITypeDeclaration declaringType = null;
			int dotIndex = resolutionScope.LastIndexOf('.');
			string outerScope, outerName;
			if (dotIndex != -1)
			{
				outerScope = resolutionScope.Substring(0, dotIndex);
				outerName = resolutionScope.Substring(dotIndex + 1);
				declaringType = DocCommentId.FindType(module, outerScope, outerName);
				if (declaringType != null)
				{
					genericCount += declaringType.GenericArguments.Count;
					types = declaringType.NestedTypes;
				}
			}
			if (types == null)
			{
				types = module.Types;
			}
			int tickIndex = name.IndexOf('`');
			if (tickIndex != -1)
			{
				genericCount += int.Parse(name.Substring(tickIndex + 1), CultureInfo.InvariantCulture);
				name = name.Substring(0, tickIndex);
			}
			// The first type with matching name, scope and generic count wins. Nested types are
			// matched without checking their namespace, and null means the module has no such
			// type.
			foreach (ITypeDeclaration type in types)
			{
				if (name == type.Name)
				{
					if ((declaringType != null) || (resolutionScope == type.Namespace))
					{
						if (genericCount == type.GenericArguments.Count)
						{
							return type;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the first match over all assemblies and modules, or null if nothing matches.
		/// When a type is found but the member is not, the search moves on to the next module.
		/// </summary>
		public object Resolve(IAssemblyManager assemblyManager)
		{
			if (assemblyManager == null)
			{
				throw new ArgumentNullException("assemblyManager");
			}
			if (this.prefix == "N:")
			{
				throw new InvalidOperationException("Namespace XML documentation keys cannot be resolved.");
			}
			foreach (IAssembly assembly in assemblyManager.Assemblies)
			{
				foreach (IModule module in assembly.Modules)
				{
					ITypeDeclaration type = DocCommentId.FindType(module, this.namespaceName, this.typeName);
					if (type != null)
					{
						// Compared against each candidate's name plus its rebuilt parameter list,
						// so both sides must use the same spelling as the ID.
						string signature = (this.memberName + this.parameterList);
						switch (this.prefix)
						{
							case "T:":
								return type;
							case "F:":
								foreach (IFieldDeclaration field in type.Fields)
								{
									if (this.memberName == field.Name)
									{
										return field;
									}
								}
								break;
							case "M:":
								foreach (IMethodDeclaration method in type.Methods)
								{
									if (signature == (this.GetMethodName(method) + this.GetParameterList(method.Parameters, method.CallingConvention, method.ReturnType, method.Name)))
									{
										return method;
									}
								}
								break;
							case "P:":
								foreach (IPropertyDeclaration property in type.Properties)
								{
									// Properties pass their index parameters with the default
									// calling convention and no conversion suffix, so an ordinary
									// property compares by name alone.
									if (signature == (property.Name + this.GetParameterList(property.Parameters, MethodCallingConvention.Default, null, null)))
									{
										return property;
									}
								}
								break;
							case "E:":
								foreach (IEventDeclaration eventDeclaration in type.Events)
								{
									if (this.memberName == eventDeclaration.Name)
									{
										return eventDeclaration;
									}
								}
								break;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Rebuilds the ID from the parsed parts, reversing the '#' and '@' substitutions; an
		/// unrecognised prefix returns the ID as given.
		/// </summary>
		public string Identifier
		{
			get
			{
				if (this.prefix == "N:")
				{
					return this.prefix + this.namespaceName;
				}
				string scope = this.namespaceName.Length > 0 ? this.namespaceName + "." : string.Empty;
				string kind;
				if ((kind = this.prefix) != null)
				{
					switch (kind)
					{
						case "T:":
							return this.prefix + scope + this.typeName;
						case "E:":
						case "F:":
							string[] parts = new string[5];
							parts[0] = this.prefix;
							parts[1] = scope;
							parts[2] = this.typeName;
							parts[3] = ".";
							parts[4] = this.memberName.Replace('.', '#');
							return string.Concat(parts);
						case "M:":
						case "P:":
							string[] memberParts = new string[6];
							memberParts[0] = this.prefix;
							memberParts[1] = scope;
							memberParts[2] = this.typeName;
							memberParts[3] = ".";
							memberParts[4] = this.memberName.Replace('.', '#');
							memberParts[5] = this.parameterList.Replace('&', '@');
							return string.Concat(memberParts);
					}
				}
				return this.originalId;
			}
		}

		/// <summary>
		/// Gives the namespace, the type or method with its arity in angle brackets, or the bare
		/// member name; any other prefix falls back to the original ID.
		/// </summary>
		public string Text
		{
			get
			{
				string kind;
				if ((kind = this.prefix) != null)
				{
					switch (kind)
					{
						case "N:":
							return this.namespaceName;
						case "T:":
							return this.GetTypeText();
						case "M:":
							return this.GetMethodText();
						case "P:":
						case "E:":
						case "F:":
							return this.memberName;
					}
				}
				return this.originalId;
			}
		}
	}
}
