using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Reflector.Cloning;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Translation
{
	/// <summary>
	/// Holds only static members; the nested visitor classes and the operand-kind enum are its only
	/// instance-bearing parts.
	/// </summary>
	sealed class TranslateHelper
	{
		/// <summary>
		/// The private constructor keeps the helper from being instantiated, so every member is
		/// reached through the type name.
		/// </summary>
		private TranslateHelper()
		{
		}

		#region Methods

		/// <summary>
		/// Builds the display name as Name&lt;arg,arg,...&gt; from the reference's generic
		/// arguments, writing each argument's ToString text with invariant culture. For example,
		/// arguments whose ToString texts are "A" and "B" give "Name&lt;A,B&gt;". A type with no
		/// generic arguments returns Name unchanged.
		/// </summary>
		public static string FormatGenericName(ITypeReference type)
		{
			ITypeCollection arguments = type.GenericArguments;
			if (arguments.Count > 0)
			{
				using (StringWriter output = new StringWriter(CultureInfo.InvariantCulture))
				{
					for (int index = 0; index < arguments.Count; index ++)
					{
						// The separator depends only on position, so a null argument still gets
						// its comma: a null first argument of two gives "Name<,B>".
						if (index != 0)
						{
							output.Write(",");
						}

						IType genArg = arguments[index];
						if (genArg != null)
						{
							output.Write(genArg.ToString());
						}
					}
					return type.Name + "<" + output.ToString() + ">";
				}
			}
			return type.Name;
		}

		/// <summary>
		/// Scans the provider's attributes in order and returns the first whose constructor's
		/// declaring type matches the namespace and name with zero generic arguments, or null when
		/// none match.
		/// </summary>
		public static ICustomAttribute GetCustomAttribute(ICustomAttributeProvider provider, string nameSpace, string name)
		{
			foreach (ICustomAttribute attribute in provider.Attributes)
			{
				if (IsType(attribute.Constructor.DeclaringType, nameSpace, name))
				{
					return attribute;
				}
			}
			return null;
		}

		/// <summary>
		/// Shorthand for a non-generic match; a reference that carries any generic arguments never
		/// matches through this overload.
		/// </summary>
		public static bool IsType(IType type, string nameSpace, string name)
		{
			return IsType(type, nameSpace, name, 0);
		}

		/// <summary>
		/// Matches exactly on Name, Namespace and generic-argument count using ordinal string
		/// equality. Required and optional modifiers are peeled off recursively so a modified type
		/// still matches its element type. Arrays, pointers, by-ref types and anything else that is
		/// neither a type reference nor a modifier return false.
		/// </summary>
		public static bool IsType(IType type, string nameSpace, string name, int genArgCount)
		{
			ITypeReference typeRef = type as ITypeReference;
			if (typeRef != null)
			{
				return ((typeRef.Name == name) && (typeRef.Namespace == nameSpace) && (typeRef.GenericArguments.Count == genArgCount));
			}
			IRequiredModifier reqType = type as IRequiredModifier;
			if (reqType != null)
			{
				return IsType(reqType.ElementType, nameSpace, name, genArgCount);
			}
			IOptionalModifier optType = type as IOptionalModifier;
			return ((optType != null) && IsType(optType.ElementType, nameSpace, name, genArgCount));
		}
		
		/// <summary>
		/// Finds the assembly a type reference belongs to by following its owner: nested types
		/// recurse to their enclosing type, a module owner is resolved to its assembly, and an
		/// assembly owner is returned directly. Anything else, including input that is not a type
		/// reference, throws NotSupportedException.
		/// </summary>
		public static IAssemblyReference GetTypeAssemblyReference(IType type)
		{
			ITypeReference typeReference = type as ITypeReference;
			if (typeReference != null)
			{
				ITypeReference owner = typeReference.Owner as ITypeReference;
				if (owner != null)
				{
					return GetTypeAssemblyReference(owner);
				}

				IModuleReference module = typeReference.Owner as IModuleReference;
				if (module != null)
				{
					return module.Resolve().Assembly;
				}
				
				IAssemblyReference assembly = typeReference.Owner as IAssemblyReference;
				if (assembly != null)
				{
					return assembly;
				}
			}
			throw new NotSupportedException("Translator unable to get assembly reference for type.");
		}

		/// <summary>
		/// Climbs through enclosing type declarations to the owning module, then returns the
		/// module's own assembly if its name equals the given one, otherwise the first referenced
		/// assembly with that name. Returns null when no name matches or the top owner is not a
		/// module; callers use a non-null result as "this module references that assembly".
		/// </summary>
		public static IAssemblyReference FindAssemblyReference(ITypeDeclaration type, string system)
		{
			Object owner = type.Owner;
			while (owner is ITypeDeclaration)
			{
				ITypeDeclaration ownerType = (ITypeDeclaration)owner;
				owner = ownerType.Owner;
			}

			IModule module = owner as IModule;
			if (module != null)
			{
				if (module.Assembly.Name == system)
				{
					return module.Assembly;
				}
				foreach (IAssemblyReference reference in module.AssemblyReferences)
				{
					if (reference.Name == system)
					{
						return reference;
					}
				}
			}
			return null;
		}

		#region GetFullTypeName

		/// <summary>
		/// Produces a reflection-style full name: enclosing types are joined with '+' and the
		/// namespace with '.'. For type B nested in A in namespace N this gives "N.A+B", with each
		/// level's generic arguments added by FormatGenericName. The namespace is read from the
		/// outermost type only, and it must be non-null because its Length is read.
		/// </summary>
		public static string GetFullTypeName(ITypeReference typeReference)
		{
			ITypeReference owner = typeReference.Owner as ITypeReference;
			if (owner != null)
			{
				return GetFullTypeName(owner) + "+" + TranslateHelper.FormatGenericName(typeReference);
			}
			string nameSpace = typeReference.Namespace;
			// An empty namespace yields just the formatted name, so no leading dot is written.
			if (nameSpace.Length == 0)
			{
				return TranslateHelper.FormatGenericName(typeReference);
			}
			return nameSpace + "." + TranslateHelper.FormatGenericName(typeReference);
		}

		#endregion

		#region Type Kinds

		/// <summary>
		/// Resolves the reference and reports true only when the direct base type is
		/// System.ValueType or System.Enum. Only the immediate base is inspected, and a null
		/// reference, an unresolved type or a missing base type all give false.
		/// </summary>
		public static bool IsValueType(ITypeReference typeReference)
		{
			if (typeReference != null)
			{
				ITypeDeclaration type = typeReference.Resolve();
				if (type != null)
				{
					ITypeReference baseType = type.BaseType;
					if (baseType != null)
					{
						return ((baseType.Name == "ValueType" || baseType.Name == "Enum") && (baseType.Namespace == "System"));
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Reports whether a type is a user delegate: System.MulticastDelegate itself is excluded,
		/// and the resolved type's direct base must be System.MulticastDelegate or System.Delegate.
		/// Anything that is not a type reference, or that fails to resolve, gives false.
		/// </summary>
		public static bool IsDelegateType(IType type)
		{
			ITypeReference typeReference = type as ITypeReference;
			if (typeReference != null && (typeReference.Name != "MulticastDelegate" || typeReference.Namespace != "System"))
			{
				ITypeDeclaration resolvedType = typeReference.Resolve();
				if (resolvedType != null)
				{
					ITypeReference baseType = resolvedType.BaseType;
					if (baseType != null && baseType.Namespace == "System")
					{
						if (baseType.Name == "MulticastDelegate" || baseType.Name == "Delegate")
						{
							return baseType.Namespace == "System";
						}
					}
					return false;
				}
			}
			return false;
		}

		/// <summary>
		/// True only for a resolvable type reference whose direct base type is System.Enum; other
		/// inputs give false.
		/// </summary>
		public static bool IsEnumType(IType type)
		{
			ITypeReference typeReference = type as ITypeReference;
			if (typeReference != null)
			{
				ITypeDeclaration resolvedType = typeReference.Resolve();
				if (resolvedType != null)
				{
					ITypeReference baseType = resolvedType.BaseType;
					return (baseType != null)
						&& (baseType.Name == "Enum" && (baseType.Namespace == "System"));
				}
			}
			return false;
		}

		#endregion

		/// <summary>
		/// Detects a static field read of the form T.F where F's type is T itself, such as a field
		/// of an enum-like class holding an instance of that class. Both the
		/// field-type/declaring-type check and the target check rely on the code model's Equals on
		/// type objects.
		/// </summary>
		public static bool IsSelfTypedStaticField(IFieldReferenceExpression field)
		{
			if (field.Field.FieldType.Equals(field.Field.DeclaringType))
			{
				ITypeReferenceExpression typeReference = field.Target as ITypeReferenceExpression;
				if (typeReference != null && typeReference.Type.Equals(field.Field.FieldType))
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Looks for names the C# compiler gives to generated types: names starting with
		/// "&lt;Projection&gt;" that contain "__", and names starting with
		/// "&lt;&gt;f__AnonymousType". The search recurses into generic arguments and array element
		/// types, so an array of a generic type whose argument is anonymous also returns true.
		/// </summary>
		public static bool ContainsCompilerGeneratedType(IType type)
		{
			ITypeReference typeReference = type as ITypeReference;
			if (typeReference != null)
			{
				if (typeReference.Name.StartsWith("<Projection>") && (typeReference.Name.IndexOf("__") >= 0))
				{
					return true;
				}
				if (typeReference.Name.StartsWith("<>f__AnonymousType"))
				{
					return true;
				}
				// Generic arguments are searched depth-first and the first generated type found
				// ends the search.
				if (typeReference.GenericArguments.Count > 0)
				{
					for (int index = 0; index < typeReference.GenericArguments.Count; index ++)
					{
						if (ContainsCompilerGeneratedType(typeReference.GenericArguments[index]))
						{
							return true;
						}
					}
				}
			}
			
			IArrayType arrayType = type as IArrayType;
			return (arrayType != null) && ContainsCompilerGeneratedType(arrayType.ElementType);
		}
		
		/// <summary>
		/// Null or empty blocks count as all member initializers (true); otherwise every expression
		/// must be an IMemberInitializerExpression.
		/// </summary>
		public static bool AllAreMemberInitializers(IBlockExpression block)
		{
			if ((block != null) && (block.Expressions.Count > 0))
			{
				for (int index = 0; index < block.Expressions.Count; index++)
				{
					if (!(block.Expressions[index] is IMemberInitializerExpression))
					{
						return false;
					}
				}
			}
			return true;
		}
		
		/// <summary>
		/// Builds the logical negation of a condition. Comparisons are flipped to their
		/// complementary operator, &amp;&amp; and || are negated by De Morgan's rule with both
		/// sides negated recursively, a leading ! is removed, and anything else is wrapped in a new
		/// ! node. For example, (a &lt; b) || !c becomes (a &gt;= b) &amp;&amp; c. The new nodes
		/// reuse the original operand objects rather than copies.
		/// </summary>
		public static IExpression GetNegatedCondition(IExpression exp)
		{
			// Check Binary Expression
			IBinaryExpression binaryExp = exp as IBinaryExpression;
			if (binaryExp != null)
			{
				switch (binaryExp.Operator)
				{
					// The eight comparison operators here are the same set
					// GetContraryBinaryOperator handles, so the flip below cannot reach its
					// InvalidOperationException.
					case BinaryOperator.IdentityEquality:
					case BinaryOperator.IdentityInequality:
					case BinaryOperator.ValueEquality:
					case BinaryOperator.ValueInequality:
					case BinaryOperator.LessThan:
					case BinaryOperator.LessThanOrEqual:
					case BinaryOperator.GreaterThan:
					case BinaryOperator.GreaterThanOrEqual:
						{
							IBinaryExpression newBinaryExp = new Reflector.CodeModel.Memory.BinaryExpression();
							// A flipped comparison keeps the IL offset of the expression it
							// replaces, unlike the fallback wrapper further down.
							newBinaryExp.IlOffset = exp.IlOffset;
							newBinaryExp.Left = binaryExp.Left;
							newBinaryExp.Operator = TranslateHelper.GetContraryBinaryOperator(binaryExp.Operator);
							newBinaryExp.Right = binaryExp.Right;
							return newBinaryExp;
						}
					// De Morgan: !(x || y) becomes !x && !y, with each side negated by the same
					// method.
					case BinaryOperator.BooleanOr:
						{
							IExpression contraExpLeft = GetNegatedCondition(binaryExp.Left);
							IExpression contraExpRight = GetNegatedCondition(binaryExp.Right);
							if (contraExpLeft != null && contraExpRight != null)
							{
								IBinaryExpression newBinaryExp = new Reflector.CodeModel.Memory.BinaryExpression();
								newBinaryExp.IlOffset = exp.IlOffset;
								newBinaryExp.Left = contraExpLeft;
								newBinaryExp.Operator = BinaryOperator.BooleanAnd;
								newBinaryExp.Right = contraExpRight;
								return newBinaryExp;
							}
							break;
						}
					case BinaryOperator.BooleanAnd:
						{
							IExpression contraExpLeft = GetNegatedCondition(binaryExp.Left);
							IExpression contraExpRight = GetNegatedCondition(binaryExp.Right);
							if (contraExpLeft != null && contraExpRight != null)
							{
								IBinaryExpression newBinaryExp = new Reflector.CodeModel.Memory.BinaryExpression();
								newBinaryExp.IlOffset = exp.IlOffset;
								newBinaryExp.Left = contraExpLeft;
								newBinaryExp.Operator = BinaryOperator.BooleanOr;
								newBinaryExp.Right = contraExpRight;
								return newBinaryExp;
							}
							break;
						}
				}
			}

			// Check Unary Expression
			IUnaryExpression unaryExp = exp as IUnaryExpression;
			// Double negation is removed by returning the operand itself rather than wrapping it
			// again.
			if (unaryExp != null && unaryExp.Operator == UnaryOperator.BooleanNot)
			{
				return unaryExp.Expression;
			}

			IUnaryExpression newUnaryExp = new Reflector.CodeModel.Memory.UnaryExpression();
			newUnaryExp.Operator = UnaryOperator.BooleanNot;
			newUnaryExp.Expression = exp;
			// The fallback wrapper gets offset -2, the same value the Create helpers at the end of
			// this class assign to nodes they build.
			newUnaryExp.IlOffset = -2;
			return newUnaryExp;
		}

		#region GetOperandKind

		/// <summary>
		/// Maps a numeric instruction code to the kind of operand that follows it. Single-byte
		/// codes are below 0x100, and two-byte codes start at 65024 (0xFE00). Any code not listed,
		/// including gaps between the listed ranges, yields InvalidOperand, which SizeOfInstruction
		/// turns into a size of -1.
		/// </summary>
		internal static SizeOfInstructionType GetOperandKind(int code)
		{
			switch (code)
			{
				case 0: case 1: case 2: case 3: case 4: case 5: case 6:
				case 7: case 8: case 9: case 10: case 11: case 12: case 13:
					return SizeOfInstructionType.NoOperand;

				case 14: case 15: case 16: case 17: case 18: case 19:
					return SizeOfInstructionType.ByteArgumentOperand;

				case 20: case 21: case 22: case 23: case 24: case 25:
				case 26: case 27: case 28: case 29: case 30:
					return SizeOfInstructionType.NoOperand;

				case 31:
					return SizeOfInstructionType.VariableIndexOperand;

				case 32:
					return SizeOfInstructionType.Int16Operand;

				case 33:
					return SizeOfInstructionType.Int64Operand;

				case 34:
					return SizeOfInstructionType.Float32Operand;

				case 35:
					return SizeOfInstructionType.Float64Operand;

				case 37: case 38:
					return SizeOfInstructionType.NoOperand;

				case 39: case 40:
					return SizeOfInstructionType.ShortBranchOperand;

				case 41:
					return SizeOfInstructionType.MethodOperand;

				case 42:
					return SizeOfInstructionType.NoOperand;

				case 43: case 44: case 45: case 46: case 47: case 48: case 49:
				case 50: case 51: case 52: case 53: case 54: case 55:
					return SizeOfInstructionType.ByteVariableOperand;

				case 56: case 57: case 58: case 59: case 60: case 61: case 62:
				case 63: case 64: case 65: case 66: case 67: case 68:
					return SizeOfInstructionType.Int32Operand;

				case 69:
					return SizeOfInstructionType.SwitchTableOperand;

				case 70: case 71: case 72: case 73: case 74: case 75: case 76:
				case 77: case 78: case 79: case 80: case 81: case 82: case 83:
				case 84: case 85: case 86: case 87: case 88: case 89: case 90:
				case 91: case 92: case 93: case 94: case 95: case 96: case 97:
				case 98: case 99: case 100: case 101: case 102: case 103: case 104:
				case 105: case 106: case 107: case 108: case 109: case 110:
					return SizeOfInstructionType.NoOperand;

				case 111:
					return SizeOfInstructionType.ShortBranchOperand;

				case 112: case 113:
					return SizeOfInstructionType.TokenOperand;

				case 114:
					return SizeOfInstructionType.FieldOperand;

				case 115:
					return SizeOfInstructionType.ShortBranchOperand;

				case 116: case 117:
					return SizeOfInstructionType.TokenOperand;

				case 118:
					return SizeOfInstructionType.NoOperand;

				case 121:
					return SizeOfInstructionType.TokenOperand;

				case 122:
					return SizeOfInstructionType.NoOperand;

				case 123: case 124: case 125: case 126: case 127: case 128:
					return SizeOfInstructionType.SByteOperand;

				case 129:
					return SizeOfInstructionType.TokenOperand;

				case 130: case 131: case 132: case 133: case 134:
				case 135: case 136: case 137: case 138: case 139:
					return SizeOfInstructionType.NoOperand;

				case 140: case 141:
					return SizeOfInstructionType.TokenOperand;

				case 142:
					return SizeOfInstructionType.NoOperand;

				case 143:
					return SizeOfInstructionType.TokenOperand;

				case 144: case 145: case 146: case 147: case 148: case 149: case 150:
				case 151: case 152: case 153: case 154: case 155: case 156: case 157:
				case 158: case 159: case 160: case 161: case 162:
					return SizeOfInstructionType.NoOperand;

				case 163: case 164: case 165:
					return SizeOfInstructionType.TokenOperand;

				case 179: case 180: case 181: case 182:
				case 183: case 184: case 185: case 186:
					return SizeOfInstructionType.NoOperand;

				case 194:
					return SizeOfInstructionType.TokenOperand;

				case 195:
					return SizeOfInstructionType.NoOperand;

				case 198:
					return SizeOfInstructionType.TokenOperand;

				case 208:
					return SizeOfInstructionType.TypeOperand;

				case 209: case 210: case 211: case 212: case 213: case 214:
				case 215: case 216: case 217: case 218: case 219: case 220:
					return SizeOfInstructionType.NoOperand;

				case 221:
					return SizeOfInstructionType.Int32Operand;

				case 222:
					return SizeOfInstructionType.ByteVariableOperand;

				case 223: case 224:
					return SizeOfInstructionType.NoOperand;

				case 245:
					return SizeOfInstructionType.NoOperand;

				case 248: case 249: case 250: case 251:
				case 252: case 253: case 254: case 255:
					return SizeOfInstructionType.NoOperand;

				case 65024: case 65025: case 65026: case 65027: case 65028: case 65029:
					return SizeOfInstructionType.NoOperand;

				case 65030: case 65031:
					return SizeOfInstructionType.ShortBranchOperand;

				case 65033: case 65034: case 65035: case 65036: case 65037: case 65038:
					return SizeOfInstructionType.UInt16Operand;

				case 65039:
					return SizeOfInstructionType.NoOperand;

				case 65041:
					return SizeOfInstructionType.NoOperand;

				case 65042:
					return SizeOfInstructionType.VariableIndexOperand;

				case 65043: case 65044:
					return SizeOfInstructionType.NoOperand;

				case 65045: case 65046:
					return SizeOfInstructionType.TokenOperand;

				case 65047: case 65048:
					return SizeOfInstructionType.NoOperand;

				case 65050:
					return SizeOfInstructionType.NoOperand;

				case 65052:
					return SizeOfInstructionType.TokenOperand;

				case 65053: case 65054:
					return SizeOfInstructionType.NoOperand;

				default:
					return SizeOfInstructionType.InvalidOperand;
			}
		}

		#endregion
		
		#region GetExpressionType
		/// <summary>
		/// Infers the static type of a code-model expression. A chain of interface tests runs in a
		/// fixed order, and the first match decides the result. p_Type is the declaring type: it is
		/// returned for this, its base type for base, and it anchors the owner chain used by
		/// CreateSystemTypeReference to build System types. Unknown node kinds, unlisted literal
		/// types, unlisted binary operators, and conditional, group or lambda nodes whose type
		/// cannot be built all throw NotSupportedException.
		/// </summary>
		public static IType GetExpressionType(IExpression p_Expression, ITypeDeclaration p_Type)
		{
			IArgumentReferenceExpression argRef = p_Expression as IArgumentReferenceExpression;
			if (argRef != null)
			{
				// The parameter reference is resolved and used directly, so an argument whose
				// parameter does not resolve fails here.
				IParameterDeclaration param = argRef.Parameter.Resolve();
				return param.ParameterType;
			}
			
			IFieldReferenceExpression fieldRef = p_Expression as IFieldReferenceExpression;
			if (fieldRef != null)
			{
				return fieldRef.Field.FieldType;
			}
			
			IPropertyReferenceExpression propertyRef = p_Expression as IPropertyReferenceExpression;
			if (propertyRef != null)
			{
				return propertyRef.Property.PropertyType;
			}
			
			IMethodInvokeExpression invokeExp = p_Expression as IMethodInvokeExpression;
			if (invokeExp != null)
			{
				// An invocation's type is taken from its Method expression; for a method reference
				// that is the declared return type.
				return TranslateHelper.GetExpressionType(invokeExp.Method, p_Type);
			}
			
			IMethodReferenceExpression methodRef = p_Expression as IMethodReferenceExpression;
			if (methodRef != null)
			{
				return methodRef.Method.ReturnType.Type;
			}
			
			ITypeReferenceExpression typeRef = p_Expression as ITypeReferenceExpression;
			if (typeRef != null)
			{
				return typeRef.Type;
			}
			
			if (p_Expression is IThisReferenceExpression)
			{
				return p_Type;
			}
			
			if (p_Expression is IBaseReferenceExpression)
			{
				return p_Type.BaseType;
			}
			
			// Variables come in two forms: a reference is resolved to its declaration, while a
			// declaration expression carries the declaration directly. Both then share the pinned
			// handling below.
			IVariableDeclaration variableDec = null;

			IVariableReferenceExpression varRef = p_Expression as IVariableReferenceExpression;
			if (varRef != null)
			{
				variableDec = varRef.Variable.Resolve();
			}

			IVariableDeclarationExpression varDecExp = p_Expression as IVariableDeclarationExpression;
			if (varDecExp != null)
			{
				variableDec = varDecExp.Variable;
			}
			
			if (variableDec != null)
			{
				IType type = variableDec.VariableType;
				// Pinned variables are reported as pointers. A pinned by-ref variable becomes a
				// pointer to its element type (a pinned ref Int32 is typed Int32*), and a pinned
				// String becomes a pointer to System.Char. Other pinned variables keep their
				// declared type.
				if (variableDec.Pinned)
				{
					IReferenceType refType = type as IReferenceType;
					if (refType != null)
					{
						IPointerType ptrType = new Reflector.CodeModel.Memory.PointerType();
						ptrType.ElementType = refType.ElementType;
						return ptrType;
					}
					if (TranslateHelper.IsType(type, "System", "String"))
					{
						IPointerType ptrType = new Reflector.CodeModel.Memory.PointerType();
						ptrType.ElementType = CreateSystemTypeReference(p_Type, "System", "Char");
						return ptrType;
					}
				}
				return type;
			}
			
			ILiteralExpression litExp = p_Expression as ILiteralExpression;
			if (litExp != null)
			{
				// A null literal has no runtime type, so it is typed System.Object.
				if (litExp.Value == null)
				{
					return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Object");
				}
				// Switches on the runtime type of the boxed literal value. Each supported
				// primitive maps to the System type of the same name; any other value type, such
				// as DateTime, reaches the throw after the switch.
				switch (litExp.Value.GetType().FullName)
				{
					case "System.Boolean":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Boolean");

					case "System.SByte":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "SByte");

					case "System.Byte":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Byte");

					case "System.Int16":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Int16");

					case "System.UInt16":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "UInt16");

					case "System.Int32":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Int32");

					case "System.UInt32":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "UInt32");

					case "System.Int64":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Int64");

					case "System.UInt64":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "UInt64");

					case "System.Single":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Single");

					case "System.Double":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Double");

					case "System.Decimal":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Decimal");

					case "System.String":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "String");

					case "System.Char":
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Char");
				}
				throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "Invalid literal type '{0}'.", litExp.Value.GetType().FullName));
			}
			
			IUnaryExpression unaryExp = p_Expression as IUnaryExpression;
			if (unaryExp != null)
			{
				switch (unaryExp.Operator)
				{
					// These unary operators yield their operand's type. Any other unary operator
					// matches nothing here and falls through to later checks, eventually reaching
					// the final throw unless the node also matches a later interface.
					case UnaryOperator.Negate:
					case UnaryOperator.BooleanNot:
					case UnaryOperator.BitwiseNot:
					case UnaryOperator.PreIncrement:
					case UnaryOperator.PreDecrement:
					case UnaryOperator.PostIncrement:
					case UnaryOperator.PostDecrement:
						return TranslateHelper.GetExpressionType(unaryExp.Expression, p_Type);
				}
			}
			
			IBinaryExpression binaryExp = p_Expression as IBinaryExpression;
			if (binaryExp != null)
			{
				switch (binaryExp.Operator)
				{
					case BinaryOperator.Add:
					case BinaryOperator.Subtract:
					case BinaryOperator.Multiply:
					case BinaryOperator.Divide:
					case BinaryOperator.Modulus:
					case BinaryOperator.BitwiseOr:
					case BinaryOperator.BitwiseAnd:
					case BinaryOperator.BitwiseExclusiveOr:
						{
							// Arithmetic and bitwise results follow a promotion ladder when at
							// least one operand is in the System namespace. Char is first treated
							// as UInt16. Decimal on either side wins; then Double, Single, UInt64
							// and Int64 in that order; UInt32 stays UInt32 unless its partner is
							// signed, which gives Int64; and two small integrals give Int32. For
							// example, Byte + Int16 gives Int32, UInt32 + Int32 gives Int64,
							// UInt32 + Byte gives UInt32, and Char + Char gives Int32.
							IType leftType = TranslateHelper.GetExpressionType(binaryExp.Left, p_Type);
							IType rightType = TranslateHelper.GetExpressionType(binaryExp.Right, p_Type);

							// Char is mapped to UInt16 so it joins the small-integral group;
							// without this, 'a' + 'b' would fall through the ladder and be typed
							// Char.
							if (TranslateHelper.IsType(leftType, "System", "Char"))
							{
								leftType = TranslateHelper.CreateSystemTypeReference(p_Type, "System", "UInt16");
							}
							if (TranslateHelper.IsType(rightType, "System", "Char"))
							{
								rightType = TranslateHelper.CreateSystemTypeReference(p_Type, "System", "UInt16");
							}

							if (TranslateHelper.IsSystemType(leftType) || TranslateHelper.IsSystemType(rightType))
							{
								if (!TranslateHelper.IsType(leftType, "System", "Decimal") && !TranslateHelper.IsType(rightType, "System", "Decimal"))
								{
									if (TranslateHelper.IsType(leftType, "System", "Double") || TranslateHelper.IsType(rightType, "System", "Double"))
									{
										return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Double");
									}
									if (TranslateHelper.IsType(leftType, "System", "Single") || TranslateHelper.IsType(rightType, "System", "Single"))
									{
										return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Single");
									}
									if (TranslateHelper.IsType(leftType, "System", "UInt64") || TranslateHelper.IsType(rightType, "System", "UInt64"))
									{
										return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "UInt64");
									}
									if (TranslateHelper.IsType(leftType, "System", "Int64") || TranslateHelper.IsType(rightType, "System", "Int64"))
									{
										return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Int64");
									}
									if (TranslateHelper.IsType(leftType, "System", "UInt32"))
									{
										if (!TranslateHelper.IsType(rightType, "System", "SByte") && !TranslateHelper.IsType(rightType, "System", "Int16") && !TranslateHelper.IsType(rightType, "System", "Int32") && !TranslateHelper.IsType(rightType, "System", "Int64"))
										{
											return leftType;
										}
										return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Int64");
									}
									if (TranslateHelper.IsType(rightType, "System", "UInt32"))
									{
										if (!TranslateHelper.IsType(leftType, "System", "SByte") && !TranslateHelper.IsType(leftType, "System", "Int16") && !TranslateHelper.IsType(leftType, "System", "Int32") && !TranslateHelper.IsType(leftType, "System", "Int64"))
										{
											return rightType;
										}
										return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Int64");
									}
									if ((TranslateHelper.IsType(leftType, "System", "SByte") || TranslateHelper.IsType(leftType, "System", "Byte") || TranslateHelper.IsType(leftType, "System", "Int16") || TranslateHelper.IsType(leftType, "System", "UInt16") || TranslateHelper.IsType(leftType, "System", "Int32")) && (TranslateHelper.IsType(rightType, "System", "SByte") || TranslateHelper.IsType(rightType, "System", "Byte") || TranslateHelper.IsType(rightType, "System", "Int16") || TranslateHelper.IsType(rightType, "System", "UInt16") || TranslateHelper.IsType(rightType, "System", "Int32")))
									{
										return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Int32");
									}
								}
								else
								{
									return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Decimal");
								}
							}
							// Operands outside the ladder, such as user types or two Boolean
							// operands, are typed as the left operand.
							switch (binaryExp.Operator)
							{
								case BinaryOperator.BitwiseOr:
								case BinaryOperator.BitwiseAnd:
								case BinaryOperator.BitwiseExclusiveOr:
									return leftType;
							}
							return leftType;
						}
					case BinaryOperator.ShiftLeft:
					case BinaryOperator.ShiftRight:
						{
							// Shifts take their type from the left operand only. Small integrals
							// are promoted to Int32, while Int64, UInt32 and others keep their own
							// type; the shift count is never inspected.
							IType leftType = TranslateHelper.GetExpressionType(binaryExp.Left, p_Type);
							if (TranslateHelper.IsType(leftType, "System", "SByte") || TranslateHelper.IsType(leftType, "System", "Byte") || TranslateHelper.IsType(leftType, "System", "Int16") || TranslateHelper.IsType(leftType, "System", "UInt16") || TranslateHelper.IsType(leftType, "System", "Int32"))
							{
								return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Int32");
							}
							return leftType;
						}
					case BinaryOperator.IdentityEquality:
					case BinaryOperator.IdentityInequality:
					case BinaryOperator.ValueEquality:
					case BinaryOperator.ValueInequality:
					case BinaryOperator.BooleanOr:
					case BinaryOperator.BooleanAnd:
					case BinaryOperator.LessThan:
					case BinaryOperator.LessThanOrEqual:
					case BinaryOperator.GreaterThan:
					case BinaryOperator.GreaterThanOrEqual:
						// Comparisons and short-circuit logic always produce System.Boolean,
						// whatever their operand types.
						return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Boolean");
				}
				throw new NotSupportedException(binaryExp.Operator.ToString());
			}
			
			IObjectCreateExpression createExp = p_Expression as IObjectCreateExpression;
			if (createExp != null)
			{
				return createExp.Type;
			}
			
			IArrayIndexerExpression arrayIndex = p_Expression as IArrayIndexerExpression;
			if (arrayIndex != null)
			{
				// Element access first unwraps a by-ref target, then takes the element type of an
				// array or pointer. For example, a ref Int32[] target yields Int32. A target that
				// is neither array nor pointer is returned as is.
				IType targetType = TranslateHelper.GetExpressionType(arrayIndex.Target, p_Type);
				IReferenceType refType = targetType as IReferenceType;
				if (refType != null)
				{
					targetType = refType.ElementType;
				}
				IArrayType arrayType = targetType as IArrayType;
				if (arrayType != null)
				{
					return arrayType.ElementType;
				}
				IPointerType ptrType = targetType as IPointerType;
				if (ptrType != null)
				{
					return ptrType.ElementType;
				}
				return targetType;
			}
			
			IPropertyIndexerExpression propertyIndexed = p_Expression as IPropertyIndexerExpression;
			if (propertyIndexed != null)
			{
				return TranslateHelper.GetExpressionType(propertyIndexed.Target, p_Type);
			}
			
			IConditionExpression conditionExp = p_Expression as IConditionExpression;
			if (conditionExp != null)
			{
				// Try to resolve type, if does not resolve will throw
				if (conditionExp.Then != null)
				{
					return TranslateHelper.GetExpressionType(conditionExp.Then, p_Type);
				}
				if (conditionExp.Else == null)
				{
					throw new NotSupportedException("Unabled to evaluate expression type of condition expression.");
				}
				return TranslateHelper.GetExpressionType(conditionExp.Else, p_Type);
			}

			INullCoalescingExpression nullCoalescingExp = p_Expression as INullCoalescingExpression;
			if (nullCoalescingExp != null)
			{
				// A null-coalescing expression is typed by its left-hand operand.
				return GetExpressionType(nullCoalescingExp.Expression, p_Type);
			}
			
			IAddressDereferenceExpression derefExp = p_Expression as IAddressDereferenceExpression;
			if (derefExp != null)
			{
				// Dereferencing strips one pointer level; a non-pointer operand keeps its type.
				IType type = TranslateHelper.GetExpressionType(derefExp.Expression, p_Type);
				IPointerType ptrType = type as IPointerType;
				if (ptrType != null)
				{
					return ptrType.ElementType;
				}
				return type;
			}
			
			IAddressOfExpression addressOfExp = p_Expression as IAddressOfExpression;
			if (addressOfExp != null)
			{
				IPointerType ptrType = new Reflector.CodeModel.Memory.PointerType();
				ptrType.ElementType = TranslateHelper.GetExpressionType(addressOfExp.Expression, p_Type);
				return ptrType;
			}
			
			IAddressReferenceExpression addressRefExp = p_Expression as IAddressReferenceExpression;
			if (addressRefExp != null)
			{
				IType type = TranslateHelper.GetExpressionType(addressRefExp.Expression, p_Type);
				// Taking a reference reuses an operand that is already by-ref instead of nesting a
				// second by-ref level; the out form below always wraps.
				IReferenceType refType = type as IReferenceType;
				if (refType == null)
				{
					refType = new Reflector.CodeModel.Memory.ReferenceType();
					refType.ElementType = type;
				}
				return refType;
			}
			
			IAddressOutExpression addressOutExp = p_Expression as IAddressOutExpression;
			if (addressOutExp != null)
			{
				IReferenceType refType = new Reflector.CodeModel.Memory.ReferenceType();
				refType.ElementType = TranslateHelper.GetExpressionType(addressOutExp.Expression, p_Type);
				return refType;
			}
			
			if (p_Expression is ITypeOfExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Type");
			}
			
			if (p_Expression is IFieldOfExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System.Reflection", "FieldInfo");
			}
			
			if (p_Expression is IMethodOfExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System.Reflection", "MethodBase");
			}
			
			if (p_Expression is ISizeOfExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Int32");
			}
			
			if (p_Expression is ICanCastExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Boolean");
			}
			
			ICastExpression castExp = p_Expression as ICastExpression;
			if (castExp != null)
			{
				return castExp.TargetType;
			}
			
			ITryCastExpression tryCastExp = p_Expression as ITryCastExpression;
			if (tryCastExp != null)
			{
				return tryCastExp.TargetType;
			}
			
			IArrayCreateExpression arrayCreateExp = p_Expression as IArrayCreateExpression;
			if (arrayCreateExp != null)
			{
				// Array creation is typed as an array of the created element type; only
				// ElementType is set on the new array type.
				IArrayType arrayType = new Reflector.CodeModel.Memory.ArrayType();
				arrayType.ElementType = arrayCreateExp.Type;
				return arrayType;
			}
			
			IDelegateCreateExpression delegateCreateExp = p_Expression as IDelegateCreateExpression;
			if (delegateCreateExp != null)
			{
				return delegateCreateExp.DelegateType;
			}
			
			IAnonymousMethodExpression anonymousMethodExp = p_Expression as IAnonymousMethodExpression;
			if (anonymousMethodExp != null)
			{
				return anonymousMethodExp.DelegateType;
			}
			
			IStackAllocateExpression stackAllocExp = p_Expression as IStackAllocateExpression;
			if (stackAllocExp != null)
			{
				IPointerType ptrType = new Reflector.CodeModel.Memory.PointerType();
				ptrType.ElementType = stackAllocExp.Type;
				return ptrType;
			}
			
			IAssignExpression assignExp = p_Expression as IAssignExpression;
			if (assignExp != null)
			{
				return TranslateHelper.GetExpressionType(assignExp.Expression, p_Type);
			}
			
			if (p_Expression is ITypeOfTypedReferenceExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Type");
			}
			
			IValueOfTypedReferenceExpression valueOfTypedExp = p_Expression as IValueOfTypedReferenceExpression;
			if (valueOfTypedExp != null)
			{
				return valueOfTypedExp.TargetType;
			}
			
			if (p_Expression is ITypedReferenceCreateExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "TypedReference");
			}
			
			if (p_Expression is ISnippetExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Object");
			}
			
			if (p_Expression is IArgumentListExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "RuntimeArgumentHandle");
			}
			
			IQueryExpression queryExp = p_Expression as IQueryExpression;
			if (queryExp != null)
			{
				// For a query, only the final operation matters: the loop follows each
				// continuation to its innermost body, so from x in a select y into z select w is
				// typed by the last select.
				IQueryOperation op = queryExp.Body.Operation;
				for (IQueryContinuation cont = queryExp.Body.Continuation; cont != null; cont = cont.Body.Continuation)
				{
					op = cont.Body.Operation;
				}
				
				ISelectOperation selectOp = op as ISelectOperation;
				if (selectOp != null)
				{
					// A select result is modelled as IEnumerable of the selected expression's type
					// in System.Collections.Generic.
					ITypeReference enumerableType = new TypeInstanceReference();
					// The IEnumerable reference built here has no generic arguments of its own;
					// the element type is attached to the surrounding TypeInstanceReference
					// instead.
					enumerableType.GenericType = TranslateHelper.CreateSystemTypeReference(p_Type, "System.Collections.Generic", "IEnumerable");
					enumerableType.GenericArguments.Add(TranslateHelper.GetExpressionType(selectOp.Expression, p_Type));
					return enumerableType;
				}

				IGroupOperation groupOp = op as IGroupOperation;
				if (groupOp != null)
				{
					ITypeReference groupingType = new TypeInstanceReference();
					ITypeReference queryableType = new TypeInstanceReference();
					
					// When both System.Query and System.Core are referenced, the System.Query
					// types are kept, because the System.Core branch only fills slots that are
					// still null. The result is IQueryable of IGrouping of key and item types.
					if (TranslateHelper.FindAssemblyReference(p_Type, "System.Query") != null)
					{
						groupingType.GenericType = TranslateHelper.CreateGenericTypeReference(p_Type, "System.Query", "System.Query", "IGrouping", 2);
						queryableType.GenericType = TranslateHelper.CreateGenericTypeReference(p_Type, "System.Query", "System.Query", "IQueryable", 1);
					}
					if (TranslateHelper.FindAssemblyReference(p_Type, "System.Core") != null)
					{
						if (groupingType.GenericType == null || queryableType.GenericType == null)
						{
							groupingType.GenericType = TranslateHelper.CreateGenericTypeReference(p_Type, "System.Core", "System.Linq", "IGrouping", 2);
							queryableType.GenericType = TranslateHelper.CreateGenericTypeReference(p_Type, "System.Core", "System.Linq", "IQueryable", 1);
						}
					}
					// If neither assembly is referenced, both slots stay null and no grouping type
					// can be built, so the method throws rather than return an incomplete
					// instance.
					if (groupingType.GenericType == null && queryableType.GenericType == null)
					{
						throw new NotSupportedException("Unabled to evaluate expression type of group operation.");
					}
					else
					{
						groupingType.GenericArguments.Add(TranslateHelper.GetExpressionType(groupOp.Key, p_Type));
						groupingType.GenericArguments.Add(TranslateHelper.GetExpressionType(groupOp.Item, p_Type));
						queryableType.GenericArguments.Add(groupingType);
					}
					return queryableType;
				}
			}
			
			ILambdaExpression lambdaExp = p_Expression as ILambdaExpression;
			if (lambdaExp != null)
			{
				TypeInstanceReference funcType;
				TypeInstanceReference expressionType;
				// A lambda is typed as Expression of Func. Func receives each parameter's declared
				// type in order, then the body's type as its last argument. A two-parameter lambda
				// therefore needs a Func with three generic slots, which
				// ResolveLambdaTypeReferences requests as parameters + 1.
				if (!TranslateHelper.ResolveLambdaTypeReferences(p_Type, lambdaExp.Parameters.Count, out funcType, out expressionType) || expressionType.GenericType == null || funcType.GenericType == null)
				{
					throw new NotSupportedException("Unabled to evaluate expression type of lambda expression.");
				}
				for (int index = 0; index < lambdaExp.Parameters.Count; index ++)
				{
					funcType.GenericArguments.Add(lambdaExp.Parameters[index].VariableType);
				}
				funcType.GenericArguments.Add(TranslateHelper.GetExpressionType(lambdaExp.Body, p_Type));
				expressionType.GenericArguments.Add(funcType);
				return expressionType;
			}
			
			IGenericDefaultExpression genericDefaultExp = p_Expression as IGenericDefaultExpression;
			if (genericDefaultExp != null)
			{
				// default(T) is typed as the generic argument it names.
				return genericDefaultExp.GenericArgument;
			}
			
			// Dynamic operations have no static type beyond System.Object, so each of the five
			// dynamic node kinds maps to Object.
			if (p_Expression is IDynamicMethodReferenceExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Object");
			}
			
			if (p_Expression is IDynamicPropertyReferenceExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Object");
			}
			
			if (p_Expression is IDynamicPropertyIndexerExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Object");
			}
			
			if (p_Expression is IDynamicBinaryExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Object");
			}
			
			if (p_Expression is IDynamicUnaryExpression)
			{
				return TranslateHelper.CreateSystemTypeReference(p_Type, "System", "Object");
			}
			
			// Reached by every node kind not handled above, including unary operators outside the
			// earlier list and query operations other than select or group.
			throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "Unkown expression type '{0}'.", p_Expression.GetType().FullName));
		}
		#endregion
		
		#region IsSystemType
		/// <summary>
		/// True only when the namespace is exactly "System", after peeling required and optional
		/// modifiers. Sub-namespaces such as System.Collections do not count, and arrays or
		/// pointers give false.
		/// </summary>
		public static bool IsSystemType(IType type)
		{
			ITypeReference typeRef = type as ITypeReference;
			if (typeRef != null)
			{
				return typeRef.Namespace == "System";
			}
			IRequiredModifier reqType = type as IRequiredModifier;
			if (reqType != null)
			{
				return IsSystemType(reqType.ElementType);
			}
			IOptionalModifier optType = type as IOptionalModifier;
			return ((optType != null) && IsSystemType(optType.ElementType));
		}
		#endregion
		
		#region CreateTypeReference
		
		/// <summary>
		/// Builds a bare reference to a System type in the core library. The declaring type's owner
		/// chain is climbed to its module. If the module is itself mscorlib or sscorlib, its
		/// assembly is used; otherwise the first referenced assembly with one of those names is
		/// used, and the module's own assembly is kept when none is found. The reference has no
		/// generic arguments, so it matches IsType with arity 0.
		/// </summary>
		public static ITypeReference CreateSystemTypeReference(ITypeDeclaration p_Type, string p_Namespace, string p_Name)
		{
			Object owner = p_Type.Owner;
			while (owner is ITypeDeclaration)
			{
				ITypeDeclaration ownerType = (ITypeDeclaration)owner;
				owner = ownerType.Owner;
			}
			
			IModule module = owner as IModule;
			if (module == null)
			{
				// Without a module at the top of the owner chain there is nowhere to anchor the
				// reference, so callers such as GetExpressionType pass the null on as the
				// expression's type.
				return null;
			}
			
			IAssemblyReference assemblyReference = module.Assembly;
			if (assemblyReference.Name != "mscorlib" && assemblyReference.Name != "sscorlib")
			{
				foreach (IAssemblyReference assemblyRef in module.AssemblyReferences)
				{
					if (assemblyRef.Name == "mscorlib" || assemblyRef.Name == "sscorlib")
					{
						assemblyReference = assemblyRef;
						break;
					}
				}
			}
			
			ITypeReference typeReference = new Reflector.CodeModel.Memory.TypeReference();
			typeReference.Owner = assemblyReference;
			typeReference.Namespace = p_Namespace;
			typeReference.Name = p_Name;
			return typeReference;
		}
		
		/// <summary>
		/// Like CreateSystemTypeReference, but the assembly must match the given name exactly,
		/// either as the module's own assembly or as one of its references. Returns null when the
		/// owner chain does not end in a module or no assembly matches, and callers such as
		/// ResolveLambdaTypeReferences treat that null as "not available".
		/// </summary>
		public static ITypeReference CreateGenericTypeReference(ITypeDeclaration declaringType, string assembly, string nameSpace, string name, int genArgCount)
		{
			Object owner = declaringType.Owner;
			while (owner is ITypeDeclaration)
			{
				ITypeDeclaration ownerType = (ITypeDeclaration) owner;
				owner = ownerType.Owner;
			}
			
			IModule module = owner as IModule;
			if (module != null)
			{
				IAssemblyReference assemblyReference = null;
	
				if (module.Assembly.Name == assembly)
				{
					assemblyReference = module.Assembly;
				}
				else
				{
					foreach (IAssemblyReference assemblyRef in module.AssemblyReferences)
					{
						if (assemblyRef.Name == assembly)
						{
							assemblyReference = assemblyRef;
							break;
						}
					}
				}
				
				if (assemblyReference != null)
				{
					return GetCustomTypeReference(assemblyReference, nameSpace, name, genArgCount);
				}
			}
			return null;
		}
		
		#endregion
		
		#region GetEnumValueFieldType
		/// <summary>
		/// Finds an enum's underlying type by scanning the resolved type's fields for the first one
		/// marked both SpecialName and RuntimeSpecialName whose type is not the enum itself.
		/// Returns null for non-enums, unresolved types, or when no such field exists.
		/// </summary>
		public static IType GetEnumValueFieldType(IType type)
		{
			ITypeReference typeRef = type as ITypeReference;
			if (typeRef != null)
			{
				ITypeDeclaration typeDec = typeRef.Resolve();
				if ((typeDec != null) && IsEnumType(typeDec))
				{
					IFieldDeclarationCollection fields = typeDec.Fields;
					for (int i = 0; i < fields.Count; i++)
					{
						if ((fields[i].SpecialName) && (fields[i].RuntimeSpecialName) && 
							(!fields[i].FieldType.Equals(typeDec)))
						{
							return fields[i].FieldType;
						}
					}
				}
			}

			return null;
		}
		#endregion
		
		#region GetParameterTypes
		/// <summary>
		/// Copies parameter types in declaration order; an empty collection yields an empty array.
		/// </summary>
		public static IType[] GetParameterTypes(IParameterDeclarationCollection properties)
		{
			IType[] parameters = new IType[properties.Count];
			for (int i = 0; i < properties.Count; i ++)
			{
				parameters[i] = properties[i].ParameterType;
			}
			return parameters;
		}
		#endregion

		#region GetCustomTypeReference
		
		/// <summary>
		/// Creates an open generic reference with token -1 and p_GenArgCount placeholder generic
		/// parameters at positions 0 to n-1, each owned by the new reference. A count of 2 gives
		/// two parameters at positions 0 and 1, so IsType with arity 2 matches the result.
		/// </summary>
		private static ITypeReference GetCustomTypeReference(IAssemblyReference assemblyRef, string p_Namespace, string p_Name, int p_GenArgCount)
		{
			Reflector.CodeModel.Memory.TypeReference typeReference = new Reflector.CodeModel.Memory.TypeReference();
			typeReference.Owner = assemblyRef;
			typeReference.Namespace = p_Namespace;
			typeReference.Name = p_Name;
			typeReference.Token = -1;

			for (int index = 0; index < p_GenArgCount; index ++)
			{
				IGenericParameter genericParam = new Reflector.CodeModel.Memory.GenericParameter();
				genericParam.Position = index;
				genericParam.Owner = typeReference;
				typeReference.GenericArguments.Add(genericParam);
			}

			return typeReference;
		}
		
		#endregion

		#region FindProperty

		/// <summary>
		/// Maps a property accessor back to its property. The four-character "get_" or "set_"
		/// prefix is stripped to get the property name, and the method must resolve and be marked
		/// SpecialName. A getter's parameters are all index types. A setter's final parameter is
		/// the assigned value and is left out, so set_Item(Int32, String) looks up property Item
		/// with index types [Int32].
		/// </summary>
		public static IPropertyDeclaration GetPropertyForAccessor(IMethodReference p_Method)
		{
			if (p_Method.Name.StartsWith("get_"))
			{
				IMethodDeclaration getMethod = p_Method.Resolve();
				if ((getMethod != null) && (getMethod.SpecialName))
				{
					ITypeReference declaringType = p_Method.DeclaringType as ITypeReference;
					String name = p_Method.Name.Substring(4);
					
					IParameterDeclarationCollection parameters = p_Method.Parameters;
					IType[] indices = new IType[parameters.Count];
					if (parameters.Count > 0)
					{
						for (int i = 0; i < parameters.Count; i ++)
						{
							indices[i] = parameters[i].ParameterType;
						}
					}
					return FindPropertyDeclaration(declaringType, name, indices);
				}
			}
			else if (p_Method.Name.StartsWith("set_"))
			{
				IMethodDeclaration setMethod = p_Method.Resolve();
				if ((setMethod != null) && (setMethod.SpecialName))
				{
					ITypeReference declaringType = p_Method.DeclaringType as ITypeReference;
					String name = p_Method.Name.Substring(4);

					IParameterDeclarationCollection parameters = p_Method.Parameters;
					IType[] indices = new IType[parameters.Count - 1];
					if (parameters.Count > 1)
					{
						for (int i = 0; i < parameters.Count - 1; i ++)
						{
							indices[i] = parameters[i].ParameterType;
						}
					}
					return FindPropertyDeclaration(declaringType, name, indices);
				}
			}
			return null;
		}

		/// <summary>
		/// Searches the type and then each base type in turn. The first property in declaration
		/// order with the same name, the same parameter count and Equals-matching index types wins.
		/// The walk stops and returns null as soon as a type in the chain fails to resolve, or
		/// after the last base type.
		/// </summary>
		public static IPropertyDeclaration FindPropertyDeclaration(ITypeReference p_Type, string p_Name, IType[] p_Parameters)
		{
			while (p_Type != null)
			{
				ITypeDeclaration type = p_Type.Resolve();
				if (type == null)
				{
					break;
				}
				IPropertyDeclarationCollection properties = type.Properties;
				for (int i = 0; i < properties.Count; i++)
				{
					if (p_Name == properties[i].Name && p_Parameters.Length == properties[i].Parameters.Count)
					{
						bool equal = true;
						for (int j = 0; j < p_Parameters.Length; j++)
						{
							if (!p_Parameters[j].Equals(properties[i].Parameters[j].ParameterType))
							{
								equal = false;
								break;
							}
						}
						if (equal)
						{
							return properties[i];
						}
					}
				}
				// Climbing to the base type lets an accessor declared in a derived class find a
				// property inherited from its base.
				p_Type = type.BaseType;
			}
			return null;
		}

		#endregion

		#region IsMethodOf

		/// <summary>
		/// Matches a method by declaring type (namespace, name, type arity), method name and
		/// parameter count. The method's own generic arity is not checked here; IsGenericMethodCall
		/// covers that.
		/// </summary>
		public static bool IsMethodOf(IMethodReference method, string nameSpace, string name, int genArgCount, string methodName, int parameters)
		{
			if (!IsType(method.DeclaringType, nameSpace, name, genArgCount))
			{
				return false;
			}
			if ((method.Name != methodName) || (method.Parameters.Count != parameters))
			{
				return false;
			}
			return true;
		}

		#endregion

		#region IsPropertyOf
		/// <summary>
		/// Matches a non-indexed property only: it must have zero parameters, and its type is
		/// compared with arity 0, so a generic property type never matches.
		/// </summary>
		public static bool IsPropertyOf(IPropertyReference property, string nameSpace, string name, int genArgCount, string propertyName, string propertyNameSpace, string propertyType)
		{
			if (!IsType(property.DeclaringType, nameSpace, name, genArgCount))
			{
				return false;
			}
			if ((property.Name != propertyName) || (property.Parameters.Count != 0))
			{
				return false;
			}
			if (!IsType(property.PropertyType, propertyNameSpace, propertyType))
			{
				return false;
			}
			return true;
		}
		#endregion

		#region IsVoidType

		public static bool IsVoidType(IType type)
		{
			return IsType(type, "System", "Void");
		}

		#endregion

		#region IsNullableType

		public static bool IsNullableType(IType type)
		{
			// Requires exactly one generic argument, so an open Nullable reference with no
			// arguments does not match.
			return IsType(type, "System", "Nullable", 1);
		}

		#endregion

		#region ImplementsICollection

		/// <summary>
		/// Tests for ICollection of one argument on the type itself, then recursively on the
		/// interfaces listed by its resolved declaration. Base classes are not walked, so the
		/// interface must be reachable through the declaration's Interfaces or their own
		/// interfaces.
		/// </summary>
		public static bool ImplementsICollection(IType type)
		{
			if (IsType(type, "System.Collections.Generic", "ICollection", 1))
			{
				return true;
			}
			
			ITypeReference typeReference = type as ITypeReference;
			if (typeReference != null)
			{
				ITypeDeclaration resolvedType = typeReference.Resolve();
				if (resolvedType != null)
				{
					foreach (IType intf in resolvedType.Interfaces)
					{
						if (ImplementsICollection(intf))
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		#endregion

		#region IsDefaultMemberProperty

		/// <summary>
		/// A property is the default member when its declaring type carries DefaultMemberAttribute
		/// with exactly one argument that is a string literal equal to the property's name. For
		/// example, an attribute holding "Item" marks property Item. Unresolvable declaring types
		/// give false.
		/// </summary>
		public static bool IsDefaultMemberProperty(IPropertyDeclaration property)
		{
			ITypeReference type = property.DeclaringType as ITypeReference;
			if (type != null)
			{
				ITypeDeclaration resolvedType = type.Resolve();
				if (resolvedType != null)
				{
					ICustomAttributeCollection customAttributes = resolvedType.Attributes;
					for (int index = 0; index < customAttributes.Count; index ++)
					{
						ICustomAttribute attribute = customAttributes[index];
						IExpressionCollection arguments = attribute.Arguments;
						if ((TranslateHelper.IsType(attribute.Constructor.DeclaringType, "System.Reflection", "DefaultMemberAttribute") && (arguments.Count == 1)))
						{
							ILiteralExpression literalArgument = arguments[0] as ILiteralExpression;
							if ((literalArgument != null) && (literalArgument.Value != null) && (literalArgument.Value is string) && literalArgument.Value.Equals(property.Name))
							{
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		#endregion

		#region IsDelegateConstructor

		/// <summary>
		/// Recognises the signature delegate constructors use, (Object, IntPtr) or (Object,
		/// UIntPtr), and then checks that the declaring type really is a delegate.
		/// </summary>
		public static bool IsDelegateConstructor(IMethodReference method)
		{
			ITypeReference declaringType = method.DeclaringType as ITypeReference;
			if (declaringType != null && method.Parameters.Count == 2 && IsType(method.Parameters[0].ParameterType, "System", "Object"))
			{
				if (IsType(method.Parameters[1].ParameterType, "System", "IntPtr") || IsType(method.Parameters[1].ParameterType, "System", "UIntPtr"))
				{
					return IsDelegateType(declaringType);
				}
			}
			return false;
		}

		#endregion

		#region IsExtensionMethod

		public static bool IsExtensionMethod(IMethodDeclaration method)
		{
			return GetCustomAttribute(method, "System.Runtime.CompilerServices", "ExtensionAttribute") != null;
		}

		#endregion

		#region MatchesCompilerGeneratedName

		/// <summary>
		/// Compares a method's name to the generated-name prefix of a declaration. A declaration
		/// name without '&gt;' is wrapped as "&lt;Name&gt;". A name starting with '&lt;' is cut
		/// after its first '&gt;', and a name containing '&gt;' without a leading '&lt;' is used
		/// whole. The method name must start with that prefix and contain "__". For example,
		/// declaration Main gives prefix "&lt;Main&gt;", which matches "&lt;Main&gt;b__0", and
		/// declaration "&lt;Main&gt;b__0" also gives "&lt;Main&gt;".
		/// </summary>
		public static bool MatchesCompilerGeneratedName(IMethodReference method, IMethodDeclaration declaration)
		{
			string prefix = declaration.Name;
			int index = prefix.IndexOf(">");
			if (index != -1)
			{
				if (prefix.StartsWith("<"))
				{
					prefix = prefix.Substring(0, index + 1);
				}
			}
			else
			{
				prefix = "<" + prefix + ">";
			}
			return method.Name.StartsWith(prefix) && (method.Name.IndexOf("__") >= 0);
		}

		#endregion
		
		#region IsNumericType
		/// <summary>
		/// Covers the eleven numeric System types; Char and Boolean are not included.
		/// </summary>
		public static bool IsNumericType(IType p_Type)
		{
			return IsType(p_Type, "System", "SByte") || IsType(p_Type, "System", "Byte") || IsType(p_Type, "System", "Int16") || IsType(p_Type, "System", "UInt16") || IsType(p_Type, "System", "Int32") || IsType(p_Type, "System", "UInt32") || IsType(p_Type, "System", "Int64") || IsType(p_Type, "System", "UInt64") || IsType(p_Type, "System", "Single") || IsType(p_Type, "System", "Double") || IsType(p_Type, "System", "Decimal");
		}
		#endregion

		#region SwitchHasCaseFor

		/// <summary>
		/// Only condition cases are examined. Both the case value and the candidate must pass
		/// IsConstantOrStaticField, and they are compared with Equals on the code-model nodes, so a
		/// match depends on how those nodes define equality.
		/// </summary>
		public static bool SwitchHasCaseFor(ISwitchStatement statement, IExpression p_Expression)
		{
			for (int index = 0; index < statement.Cases.Count; index ++)
			{
				IConditionCase conditionCase = statement.Cases[index] as IConditionCase;
				if ((conditionCase != null) && IsConstantOrStaticField(conditionCase.Condition) && IsConstantOrStaticField(p_Expression) && conditionCase.Condition.Equals(p_Expression))
				{
					return true;
				}
			}
			return false;
		}

		#endregion

		#region IsConstantOrStaticField

		/// <summary>
		/// Accepts literals, binary expressions whose two sides both qualify recursively, and
		/// self-typed static field reads (see IsSelfTypedStaticField). A binary expression with a
		/// non-constant side does not return early but reaches the final false.
		/// </summary>
		public static bool IsConstantOrStaticField(IExpression p_Expression)
		{
			if (p_Expression is ILiteralExpression)
			{
				return true;
			}

			IBinaryExpression be = p_Expression as IBinaryExpression;
			if (be != null)
			{
				if (IsConstantOrStaticField(be.Left) && IsConstantOrStaticField(be.Right))
				{
					return true;
				}
			}

			IFieldReferenceExpression fr = p_Expression as IFieldReferenceExpression;
			if (fr != null)
			{
				return IsSelfTypedStaticField(fr);
			}

			return false;
		}
		
		/// <summary>
		/// A null p_Value matches only a null literal. Otherwise the boxed values are compared with
		/// p_Value.Equals, which needs matching runtime types: an Int32 0 does not equal an Int64 0
		/// literal.
		/// </summary>
		public static bool IsLiteralEqualTo(IExpression p_Expression, object p_Value)
		{
			ILiteralExpression literalExpression = p_Expression as ILiteralExpression;
			if (literalExpression != null)
			{
				if (p_Value == null)
				{
					return (literalExpression.Value == null);
				}
				return p_Value.Equals(literalExpression.Value);
			}
			return false;
		}

		#endregion

		#region IsParameterExpressionCreation

		/// <summary>
		/// Recognises Expression.Parameter(typeof(T), "name"): exactly two arguments, the first a
		/// typeof expression and the second a string literal, on a non-generic Expression type in
		/// either expression namespace.
		/// </summary>
		public static bool IsParameterExpressionCreation(IExpression p_Expression)
		{
			IMethodInvokeExpression methodInvoke = p_Expression as IMethodInvokeExpression;
			if ((methodInvoke != null) && TranslateHelper.IsExpressionFactoryCall(methodInvoke, "Expression", 0, "Parameter", 0, 2))
			{
				ITypeOfExpression typeOfExp = methodInvoke.Arguments[0] as ITypeOfExpression;
				ILiteralExpression literalExp = methodInvoke.Arguments[1] as ILiteralExpression;
				if (typeOfExp != null && literalExp != null && (literalExp.Value is string))
				{
					return true;
				}
			}
			return false;
		}
		#endregion

		#region Query and Expression Calls

		/// <summary>
		/// Accepts a call whose declaring type is one of four non-generic query classes: Sequence
		/// or Queryable in System.Query, and Enumerable or Queryable in System.Linq. Name, method
		/// generic arity and argument count must all match.
		/// </summary>
		public static bool IsQueryMethodCall(IMethodInvokeExpression methodInvoke, string methodName, int methodGenArgCount, int methodArgCount)
		{
			return TranslateHelper.IsGenericMethodCall(methodInvoke, "System.Query", "Sequence", 0, methodName, methodGenArgCount, methodArgCount) ||
				TranslateHelper.IsGenericMethodCall(methodInvoke, "System.Query", "Queryable", 0, methodName, methodGenArgCount, methodArgCount) ||
				TranslateHelper.IsGenericMethodCall(methodInvoke, "System.Linq", "Enumerable", 0, methodName, methodGenArgCount, methodArgCount) ||
				TranslateHelper.IsGenericMethodCall(methodInvoke, "System.Linq", "Queryable", 0, methodName, methodGenArgCount, methodArgCount);
		}

		/// <summary>
		/// Checks both System.Linq.Expressions and System.Expressions, so either namespace's
		/// factory methods are recognised.
		/// </summary>
		public static bool IsExpressionFactoryCall(IMethodInvokeExpression methodInvoke, string typeName, int typeGenArgCount, string methodName, int methodGenArgCount, int methodArgCount)
		{
			return TranslateHelper.IsGenericMethodCall(methodInvoke, "System.Linq.Expressions", typeName, typeGenArgCount, methodName, methodGenArgCount, methodArgCount) || 
				TranslateHelper.IsGenericMethodCall(methodInvoke, "System.Expressions", typeName, typeGenArgCount, methodName, methodGenArgCount, methodArgCount);
		}

		public static bool IsExpressionType(IType type, string typeName, int typeGenArgCount)
		{
			return TranslateHelper.IsType(type, "System.Linq.Expressions", typeName, typeGenArgCount) || 
				TranslateHelper.IsType(type, "System.Expressions", typeName, typeGenArgCount);
		}
		#endregion

		#region IsComparisonToNull

		/// <summary>
		/// Matches only when the operator equals op and the null literal is on the right, so x ==
		/// null is recognised but null == x is not.
		/// </summary>
		public static bool IsComparisonToNull(IExpression exp, BinaryOperator op)
		{
			// Check Binary Expression
			IBinaryExpression binaryExp = exp as IBinaryExpression;
			if (binaryExp != null)
			{
				if (binaryExp.Operator == op)
				{
					ILiteralExpression literalExp = binaryExp.Right as ILiteralExpression;
					if (literalExp != null && literalExp.Value == null)
					{
						return true;
					}
				}
			}

			return false;
		}

		#endregion

		#region IsBooleanCondition
		public static bool IsBooleanCondition(IExpression exp)
		{
			// Check Unary Expression
			IUnaryExpression unaryExp = exp as IUnaryExpression;
			if (unaryExp == null || unaryExp.Operator != UnaryOperator.BooleanNot)
			{
				// Check Binary Expression
				IBinaryExpression binaryExp = exp as IBinaryExpression;
				if (binaryExp == null)
				{
					return false;
				}
				else
				{
					switch (binaryExp.Operator)
					{
						case BinaryOperator.IdentityEquality:
						case BinaryOperator.IdentityInequality:
						case BinaryOperator.ValueEquality:
						case BinaryOperator.ValueInequality:
						case BinaryOperator.LessThan:
						case BinaryOperator.LessThanOrEqual:
						case BinaryOperator.GreaterThan:
						case BinaryOperator.GreaterThanOrEqual:
							break;
					}
				}
			}
			return true;
		}
		#endregion

		#region IsAssignableTo

		/// <summary>
		/// Decides assignability through ordered checks, returning true at the first success. A
		/// null source gives false and Equals types give true. A generic-argument target is
		/// resolved first. The source's base type and interfaces are then tried recursively,
		/// followed by Nullable of T targets, a table of implicit numeric widenings, required and
		/// optional modifiers on either side, Object targets, user op_Implicit operators, and
		/// finally generic instances, delegates and Expression wrappers. For example, Int32 to
		/// Int64 and Byte to Double both succeed through the numeric table.
		/// </summary>
		public static bool IsAssignableTo(IType target, IType source)
		{
			if (source != null)
			{
				if (source.Equals(target))
				{
					return true;
				}
				IGenericArgument genArg = target as IGenericArgument;
				if (genArg != null)
				{
					// A generic-argument target is replaced by what it resolves to, so later
					// checks compare against the concrete type.
					target = genArg.Resolve();
				}
				
				ITypeReference sourceRef = source as ITypeReference;
				if (sourceRef != null)
				{
					ITypeDeclaration sourceDec = sourceRef.Resolve();
					if (sourceDec == null)
					{
						// A source type that does not resolve is treated as assignable, so the
						// check leans toward true when metadata is unavailable.
						return true;
					}
					// Recursion up the base chain ends when BaseType becomes null, which is caught
					// by the null-source test at the top of this method.
					if (IsAssignableTo(target, sourceDec.BaseType))
					{
						return true;
					}
					foreach (ITypeReference intf in sourceDec.Interfaces)
					{
						if (IsAssignableTo(target, intf))
						{
							return true;
						}
					}
				}
				
				ITypeReference nullableType = target as ITypeReference;
				// A Nullable of T target accepts any source assignable to T, so Int32 can be
				// assigned to Nullable of Int64.
				if ((nullableType != null) && IsType(nullableType, "System", "Nullable", 1) && IsAssignableTo(nullableType.GenericArguments[0], source))
				{
					return true;
				}
				// The widening table below lists, per target, the source types accepted
				// implicitly. For example, target Int32 accepts Char, target UInt16 accepts Byte
				// and Char, and target Double accepts Single and every integral type listed.
				if (IsSystemType(target) || IsSystemType(source))
				{
					if (IsType(target, "System", "Double"))
					{
						if (IsType(source, "System", "Single"))
						{
							return true;
						}
						if (IsType(source, "System", "Int64") || IsType(source, "System", "Int32") || IsType(source, "System", "Int16") || IsType(source, "System", "SByte"))
						{
							return true;
						}
						if (IsType(source, "System", "UInt64") || IsType(source, "System", "UInt32") || IsType(source, "System", "UInt16") || IsType(source, "System", "Byte"))
						{
							return true;
						}
					}
					if (IsType(target, "System", "Single"))
					{
						if (IsType(source, "System", "Int64") || IsType(source, "System", "Int32") || IsType(source, "System", "Int16") || IsType(source, "System", "SByte"))
						{
							return true;
						}
						if (IsType(source, "System", "UInt64") || IsType(source, "System", "UInt32") || IsType(source, "System", "UInt16") || IsType(source, "System", "Byte"))
						{
							return true;
						}
					}
					if (IsType(target, "System", "Int64"))
					{
						if (IsType(source, "System", "Int32") || IsType(source, "System", "Int16") || IsType(source, "System", "SByte"))
						{
							return true;
						}
						if (IsType(source, "System", "UInt32") || IsType(source, "System", "UInt16") || IsType(source, "System", "Byte"))
						{
							return true;
						}
					}
					if (IsType(target, "System", "Int32"))
					{
						if (IsType(source, "System", "Int16") || IsType(source, "System", "SByte") || IsType(source, "System", "UInt16") || IsType(source, "System", "Byte") || IsType(source, "System", "Char"))
						{
							return true;
						}
					}
					if (IsType(target, "System", "Int16"))
					{
						if (IsType(source, "System", "SByte") || IsType(source, "System", "Byte"))
						{
							return true;
						}
					}
					if (IsType(target, "System", "UInt16"))
					{
						if (IsType(source, "System", "Byte") || IsType(source, "System", "Char"))
						{
							return true;
						}
					}
					if (IsType(target, "System", "UInt32"))
					{
						if (IsType(source, "System", "UInt16") || IsType(source, "System", "Byte") || IsType(source, "System", "Char"))
						{
							return true;
						}
					}
					if (IsType(target, "System", "UInt64"))
					{
						if (IsType(source, "System", "UInt32") || IsType(source, "System", "UInt16") || IsType(source, "System", "Byte") || IsType(source, "System", "Char"))
						{
							return true;
						}
					}
				}
				
				IOptionalModifier targetOpt = target as IOptionalModifier;
				if (targetOpt != null)
				{
					if (IsAssignableTo(targetOpt.ElementType, source))
					{
						return true;
					}
				}
				
				IOptionalModifier sourceOpt = source as IOptionalModifier;
				if (sourceOpt != null)
				{
					if (IsAssignableTo(target, sourceOpt.ElementType))
					{
						return true;
					}
				}
				
				IRequiredModifier targetReq = target as IRequiredModifier;
				if (targetReq != null)
				{
					if (IsAssignableTo(targetReq.ElementType, source))
					{
						return true;
					}
				}
				
				IRequiredModifier sourceReq = source as IRequiredModifier;
				if (sourceReq != null)
				{
					if (IsAssignableTo(target, sourceReq.ElementType))
					{
						return true;
					}
				}
				
				// Any source is assignable to System.Object; this check comes after the modifier
				// unwrapping so modified Object targets are also caught above.
				if (IsType(target, "System", "Object"))
				{
					return true;
				}
				
				// User-defined conversions are searched only on the target type (see
				// HasImplicitConversion).
				if (HasImplicitConversion(target, source))
				{
					return true;
				}
				
				// nullableType is simply the target as a type reference; the branches below need
				// both sides to be references.
				if (sourceRef != null && nullableType != null)
				{
					if (IsType(sourceRef, "System", "Nullable", 1) && IsType(nullableType, "System", "Nullable", 1))
					{
						// Two Nullable instances are compared through their single arguments, so
						// Nullable of Int32 is assignable to Nullable of Int64.
						return IsAssignableTo(nullableType.GenericArguments[0], sourceRef.GenericArguments[0]);
					}
					else if (sourceRef.GenericType != null && nullableType.GenericType != null &&
							IsAssignableTo(nullableType.GenericType, sourceRef.GenericType) && 
							(nullableType.GenericArguments.Count == sourceRef.GenericArguments.Count) && 
							IsAssignableTo(nullableType.GenericType, sourceRef.GenericType))
					{
						// Generic instances need assignable generic definitions and equal argument
						// counts, and then each target argument must accept the matching source
						// argument via this same method.
						for (int i = 0; i < sourceRef.GenericArguments.Count; i++)
						{
							if (!IsAssignableTo(nullableType.GenericArguments[i], sourceRef.GenericArguments[i]))
							{
								return false;
							}
						}
						return true;
					}
					else if (TranslateHelper.IsDelegateType(sourceRef) && TranslateHelper.IsDelegateType(nullableType))
					{
						// Two delegate types are interchangeable when their Invoke methods have
						// the same parameter count, an Equals-matching return type and
						// Equals-matching parameter types in order. When either Invoke is missing
						// or the counts differ, control falls to the final false.
						IMethodReference sourceMethod = TranslateHelper.GetDelegateMethod(sourceRef);
						IMethodReference targetMethod = TranslateHelper.GetDelegateMethod(nullableType);
						if (sourceMethod != null && targetMethod != null && sourceMethod.Parameters.Count == targetMethod.Parameters.Count)
						{
							if (!sourceMethod.ReturnType.Type.Equals(targetMethod.ReturnType.Type))
							{
								return false;
							}
							for (int i = 0; i < sourceMethod.Parameters.Count; i ++)
							{
								if (!sourceMethod.Parameters[i].ParameterType.Equals(targetMethod.Parameters[i].ParameterType))
								{
									return false;
								}
							}
							return true;
						}
					}
					else if (TranslateHelper.IsExpressionType(sourceRef, "Expression", 1))
					{
						// An Expression of T source is treated as assignable when T itself is
						// assignable to the target.
						return IsAssignableTo(nullableType, sourceRef.GenericArguments[0]);
					}
				}
			}
			return false;
		}
		#endregion

		#region HasImplicitConversion

		/// <summary>
		/// Searches only the target type's resolved methods for a static op_Implicit taking exactly
		/// the source type and returning exactly the target type; both checks use Equals. Operators
		/// declared on the source type are not considered.
		/// </summary>
		public static bool HasImplicitConversion(IType p_Target, IType p_Source)
		{
			ITypeReference declaringTargetType = p_Target as ITypeReference;
			ITypeReference declaringSourceType = p_Source as ITypeReference;
			if (declaringTargetType != null && declaringSourceType != null)
			{
				ITypeDeclaration targetResolvedType = declaringTargetType.Resolve();
				if (targetResolvedType != null)
				{
					IMethodDeclarationCollection methods = targetResolvedType.Methods;
					for (int index = 0, length = methods.Count; index < length; index ++)
					{
						IMethodDeclaration method = methods[index];
						if ((method.Static && method.Name == "op_Implicit" && method.Parameters.Count == 1 && method.Parameters[0].ParameterType.Equals(p_Source) && method.ReturnType.Type.Equals(p_Target)))
						{
							return true;
						}
					}
				}
			}
			return false;
		}
		#endregion

		#region IsCachedAnonymousDelegateName
		/// <summary>
		/// Matches cached anonymous-method delegate field names: a "&lt;&gt;" or "CS$&lt;&gt;"
		/// prefix plus the "__CachedAnonymousMethodDelegate" marker anywhere in the name.
		/// </summary>
		public static bool IsCachedAnonymousDelegateName(string p_Name)
		{
			return (p_Name.StartsWith("<>") || p_Name.StartsWith("CS$<>")) &&
					(p_Name.IndexOf("__CachedAnonymousMethodDelegate") >= 0);
		}
		#endregion
		
		#region AlwaysReturns
		/// <summary>
		/// Decides whether control can never fall out of a statement. A return statement qualifies.
		/// A switch qualifies when every case body always returns and a default case exists, so two
		/// returning cases without a default give false. A block qualifies when its last statement,
		/// with any label removed, always returns. Every other statement, including throw and if,
		/// gives false.
		/// </summary>
		public static bool AlwaysReturns(IStatement p_Statement)
		{
			if (p_Statement is IMethodReturnStatement)
			{
				return true;
			}
			
			ISwitchStatement switchStatement = p_Statement as ISwitchStatement;
			if (switchStatement != null)
			{
				bool returnDefault = false;
				foreach (ISwitchCase switchCase in switchStatement.Cases)
				{
					if (switchCase is IDefaultCase)
					{
						returnDefault = true;
					}
					// Case bodies are checked recursively as blocks, so a case ending in a nested
					// switch with a default also counts.
					if (!AlwaysReturns(switchCase.Body))
					{
						return false;
					}
				}
				return returnDefault;
			}
			
			IBlockStatement blockStatement = p_Statement as IBlockStatement;
			if (blockStatement != null && blockStatement.Statements.Count > 0)
			{
				// Only the last statement of the block is inspected; earlier returns do not matter
				// to this test.
				return AlwaysReturns(GetLabeledTrueStatement(blockStatement, blockStatement.Statements.Count - 1));
			}
			return false;
		}
		#endregion

		#region IsJumpStatement

		/// <summary>
		/// Goto, return and throw end the current flow; FindNextJumpIndex uses this set.
		/// </summary>
		public static bool IsJumpStatement(IStatement p_Statement)
		{
			return p_Statement is IGotoStatement || 
				p_Statement is IMethodReturnStatement || 
				p_Statement is IThrowExceptionStatement;
		}

		#endregion

		#region Query Method/Member Helper Members

		/// <summary>
		/// Despite its name, this works for non-generic calls too: pass methodGenArgCount 0. The
		/// invocation must have exactly methodArgCount arguments, target a plain method reference
		/// with that name and generic arity, and be declared on the matching type.
		/// </summary>
		public static bool IsGenericMethodCall(IExpression expression, string nameSpace, string typeName, int typeGenArgCount, string methodName, int methodGenArgCount, int methodArgCount)
		{
			IMethodInvokeExpression methodInvoke = expression as IMethodInvokeExpression;
			if ((methodInvoke != null) && (methodInvoke.Arguments.Count == methodArgCount))
			{
				IMethodReferenceExpression methodRef = methodInvoke.Method as IMethodReferenceExpression;
				if ((methodRef != null) && (methodRef.Method.Name == methodName) && (methodRef.Method.GenericArguments.Count == methodGenArgCount) && TranslateHelper.IsType(methodRef.Method.DeclaringType, nameSpace, typeName, typeGenArgCount))
				{
					return true;
				}
			}
			return false;
		}

		#endregion

		#region IsPrimitiveOrString

		public static bool IsPrimitiveOrString(IType p_ElementType)
		{
			return TranslateHelper.IsNumericType(p_ElementType) || TranslateHelper.IsType(p_ElementType, "System", "String") || TranslateHelper.IsType(p_ElementType, "System", "Char");
		}

		#endregion

		#region IsNumericPairMethod

		/// <summary>
		/// True for two-parameter methods whose parameter types are Equals-identical and numeric,
		/// String or Char, such as (Int32, Int32); (Int32, Int64) fails the equality test.
		/// </summary>
		public static bool IsNumericPairMethod(IMethodReference constant)
		{
			if (constant.Parameters.Count == 2)
			{
				IType type1 = constant.Parameters[0].ParameterType;
				IType type2 = constant.Parameters[1].ParameterType;
				if (type1.Equals(type2) && TranslateHelper.IsPrimitiveOrString(type1) && TranslateHelper.IsPrimitiveOrString(type2))
				{
					return true;
				}
			}
			return false;
		}

		#endregion

		#region HasDefaultCase

		public static bool HasDefaultCase(ISwitchStatement switchStatement)
		{
			return TranslateHelper.GetDefaultCase(switchStatement) != null;
		}

		/// <summary>
		/// Returns the first default case in case order, or null when the switch has none.
		/// </summary>
		public static IDefaultCase GetDefaultCase(ISwitchStatement switchStatement)
		{
			foreach (ISwitchCase switchCase in switchStatement.Cases)
			{
				IDefaultCase defaultCase = switchCase as IDefaultCase;
				if (defaultCase != null)
				{
					return defaultCase;
				}
			}
			return null;
		}

		#endregion

		#region GetLastStatement
		public static IStatement GetLastStatement(IBlockStatement blockStatement)
		{
			// An empty block gives index -1 and so returns null.
			int index = blockStatement.Statements.Count - 1;
			if (index >= 0)
			{
				return blockStatement.Statements[index];
			}
			return null;
		}
		#endregion
		
		#region GetLabeledTrueStatement
		/// <summary>
		/// Unwraps one level of label so callers see the statement the label is attached to; index
		/// must be within the block.
		/// </summary>
		public static IStatement GetLabeledTrueStatement(IBlockStatement blockStatement, int index)
		{
			IStatement statement = blockStatement.Statements[index];
			if (statement is ILabeledStatement)
			{
				return (statement as ILabeledStatement).Statement;
			}
			return statement;
		}
		#endregion
		
		#region FindNextLabelIndex

		/// <summary>
		/// Search starts at from inclusive and returns -1 when no labeled statement follows.
		/// </summary>
		public static int FindNextLabelIndex(IBlockStatement blockStatement, int from)
		{
			for (int index = from; index < blockStatement.Statements.Count; index ++)
			{
				if (blockStatement.Statements[index] is ILabeledStatement)
				{
					return index;
				}
			}
			return -1;
		}
		#endregion
		
		#region FindNextJumpIndex

		/// <summary>
		/// Finds the next goto, return or throw before the next label. For statements [x, goto,
		/// label, return], searching from 0 returns 1, while searching from 2 returns -1 because
		/// index 2 is labeled and ends the search.
		/// </summary>
		public static int FindNextJumpIndex(IBlockStatement blockStatement, int from)
		{
			for (int index = from; index < blockStatement.Statements.Count; index ++)
			{
				if (blockStatement.Statements[index] is ILabeledStatement)
				{
					break;
				}
				if (TranslateHelper.IsJumpStatement(blockStatement.Statements[index]))
				{
					return index;
				}
			}
			return -1;
		}
		#endregion
		
		#region IsDisposePattern
		/// <summary>
		/// Recognises the cleanup block generated for a using statement on exp, returning true for
		/// any of five shapes. The first is t = exp as IDisposable; if (t != null) t.Dispose(). The
		/// others are: if (exp is IDisposable) exp.Dispose(); if (exp != null) exp.Dispose(); t =
		/// exp == null; if (!t) exp.Dispose(); and a lone exp.Dispose(). Every if must have a
		/// single-statement Then and an empty Else.
		/// </summary>
		public static bool IsDisposePattern(IBlockStatement p_Block, IExpression exp)
		{
			if (p_Block.Statements.Count == 2)
			{
				IAssignExpression assignExp = TranslateHelper.GetAssignExp(p_Block.Statements[0]);
				IConditionStatement condition = p_Block.Statements[1] as IConditionStatement;
				if (assignExp != null && condition != null && condition.Then.Statements.Count == 1 && condition.Else.Statements.Count == 0)
				{
					ITryCastExpression tryCast = assignExp.Expression as ITryCastExpression;
					if (tryCast != null && tryCast.Expression.Equals(exp) && TranslateHelper.IsType(tryCast.TargetType, "System", "IDisposable"))
					{
						IBinaryExpression conditionExp = condition.Condition as IBinaryExpression;
						if (conditionExp != null && conditionExp.Operator == BinaryOperator.IdentityInequality)
						{
							// The variable tested against null must be the same target the
							// try-cast was assigned to, which ties the two statements together.
							if (assignExp.Target.Equals(conditionExp.Left))
							{
								ILiteralExpression literalExp = conditionExp.Right as ILiteralExpression;
								if ((literalExp != null) && (literalExp.Value == null) && TranslateHelper.IsDisposeCall(condition.Then.Statements[0], assignExp.Target))
								{
									return true;
								}
							}
						}
					}
				}
			}
			if (p_Block.Statements.Count == 1)
			{
				IConditionStatement condition = p_Block.Statements[0] as IConditionStatement;
				if (condition != null && condition.Then.Statements.Count == 1 && condition.Else.Statements.Count == 0)
				{
					ICanCastExpression canCast = condition.Condition as ICanCastExpression;
					// The can-cast form is accepted only when the tested expression is exp itself
					// and the target type is System.IDisposable.
					if ((canCast != null) && canCast.Expression.Equals(exp) && TranslateHelper.IsType(canCast.TargetType, "System", "IDisposable"))
					{
						if (TranslateHelper.IsDisposeCall(condition.Then.Statements[0], exp))
						{
							return true;
						}
					}
				}
			}
			if (p_Block.Statements.Count == 1)
			{
				IConditionStatement condition = p_Block.Statements[0] as IConditionStatement;
				if (condition != null && condition.Then.Statements.Count == 1 && condition.Else.Statements.Count == 0)
				{
					IBinaryExpression conditionExp = condition.Condition as IBinaryExpression;
					if (conditionExp != null && conditionExp.Operator == BinaryOperator.IdentityInequality)
					{
						IVariableReferenceExpression varRefExp = conditionExp.Left as IVariableReferenceExpression;
						ILiteralExpression literalExp = conditionExp.Right as ILiteralExpression;
						if ((varRefExp != null) && varRefExp.Equals(exp) && (literalExp != null) && (literalExp.Value == null))
						{
							if (TranslateHelper.IsDisposeCall(condition.Then.Statements[0], exp))
							{
								return true;
							}
						}
					}
				}
			}
			// In this shape the assigned flag holds exp == null and the if tests its negation, so
			// Dispose runs only for a non-null exp.
			if (p_Block.Statements.Count == 2)
			{
				IAssignExpression assignExp = TranslateHelper.GetAssignExp(p_Block.Statements[0]);
				IConditionStatement condition = p_Block.Statements[1] as IConditionStatement;
				if (assignExp != null && condition != null && condition.Then.Statements.Count == 1 && condition.Else.Statements.Count == 0)
				{
					IBinaryExpression rightAssignExp = assignExp.Expression as IBinaryExpression;
					if (rightAssignExp != null && rightAssignExp.Operator == BinaryOperator.IdentityEquality)
					{
						IVariableReferenceExpression left = rightAssignExp.Left as IVariableReferenceExpression;
						ILiteralExpression literalExp = rightAssignExp.Right as ILiteralExpression;
						if ((left != null) && left.Equals(exp) && (literalExp != null) && (literalExp.Value == null))
						{
							IUnaryExpression unaryExp = condition.Condition as IUnaryExpression;
							if (unaryExp != null && unaryExp.Operator == UnaryOperator.BooleanNot)
							{
								if (assignExp.Target.Equals(unaryExp.Expression))
								{
									if (TranslateHelper.IsDisposeCall(condition.Then.Statements[0], exp))
									{
										return true;
									}
								}
							}
						}
					}
				}
			}
			// The last shape needs no guard at all: the block is just the Dispose call.
			return p_Block.Statements.Count == 1 && TranslateHelper.IsDisposeCall(p_Block.Statements[0], exp);
		}
		#endregion

		#region IsDisposeCall
		/// <summary>
		/// Accepts an expression statement that calls a parameterless method named Dispose on exp,
		/// either directly or through a cast to System.IDisposable. The method's declaring type is
		/// not checked, and exp is compared with Equals on the variable reference.
		/// </summary>
		public static bool IsDisposeCall(IStatement p_Statement, IExpression exp)
		{
			IExpressionStatement expressionStatement = p_Statement as IExpressionStatement;
			if (expressionStatement != null)
			{
				IMethodInvokeExpression methodInvoke = expressionStatement.Expression as IMethodInvokeExpression;
				if ((methodInvoke != null) && (methodInvoke.Arguments.Count == 0))
				{
					IMethodReferenceExpression methodRef = methodInvoke.Method as IMethodReferenceExpression;
					if ((methodRef != null) && (methodRef.Method.Name == "Dispose"))
					{
						IVariableReferenceExpression varRef = methodRef.Target as IVariableReferenceExpression;
						if (varRef == null)
						{
							ICastExpression castExp = methodRef.Target as ICastExpression;
							if ((castExp != null) && IsType(castExp.TargetType, "System", "IDisposable"))
							{
								varRef = castExp.Expression as IVariableReferenceExpression;
							}
						}
						if ((varRef != null) && (varRef.Equals(exp)))
						{
							return true;
						}
					}
				}
			}
			return false;
		}
		#endregion

		#region GetVariableDeclaration
		/// <summary>
		/// Returns the declaration behind a variable reference or declaration expression; other
		/// expressions give null.
		/// </summary>
		public static IVariableDeclaration GetVariableDeclaration(IExpression p_Expression)
		{
			IVariableReferenceExpression variableReference = p_Expression as IVariableReferenceExpression;
			if (variableReference != null)
			{
				return variableReference.Variable.Resolve();
			}

			IVariableDeclarationExpression variableDeclaration = p_Expression as IVariableDeclarationExpression;
			if (variableDeclaration != null)
			{
				return variableDeclaration.Variable;
			}

			return null;
		}
		#endregion

		#region GetNullCheckedVariable
		/// <summary>
		/// Finds the variable tested by a chain of equality checks. With hasNonNullLiteral false,
		/// it accepts v == c, or a || of such tests on the same variable; with true, it accepts !=
		/// tests joined by &amp;&amp;. The right side must pass IsConstantOrStaticField, so it need
		/// not be null. For example, (v == 1) || (v == 2) returns v, while (v == 1) || (w == 2)
		/// returns null.
		/// </summary>
		public static IVariableReferenceExpression GetNullCheckedVariable(IExpression exp, bool hasNonNullLiteral)
		{
			BinaryOperator eqooeq = (hasNonNullLiteral) ? BinaryOperator.IdentityInequality : BinaryOperator.IdentityEquality;
			BinaryOperator valeqval = (hasNonNullLiteral) ? BinaryOperator.ValueInequality : BinaryOperator.ValueEquality;
			BinaryOperator orop = (hasNonNullLiteral) ? BinaryOperator.BooleanAnd : BinaryOperator.BooleanOr;

			IBinaryExpression nullCheck = exp as IBinaryExpression;
			if (nullCheck != null)
			{
				if ((nullCheck.Operator == eqooeq) || (nullCheck.Operator == valeqval))
				{
					IVariableReferenceExpression varRef = nullCheck.Left as IVariableReferenceExpression;
					if ((varRef != null) && TranslateHelper.IsConstantOrStaticField(nullCheck.Right))
					{
						return varRef;
					}
				}

				if (nullCheck.Operator == orop)
				{
					IVariableReferenceExpression varRefLeft = TranslateHelper.GetNullCheckedVariable(nullCheck.Left, hasNonNullLiteral);
					IVariableReferenceExpression varRefRight = TranslateHelper.GetNullCheckedVariable(nullCheck.Right, hasNonNullLiteral);
					// Both sides must name the same variable, judged by Equals on the reference
					// expressions.
					if ((varRefLeft != null) && (varRefRight != null) && varRefLeft.Equals(varRefRight))
					{
						return varRefLeft;
					}
				}
			}
			return null;
		}
		#endregion

		#region GetAssignExp
		public static IAssignExpression GetAssignExp(IStatement p_Statement)
		{
			IExpressionStatement expressionStatement = p_Statement as IExpressionStatement;
			if (expressionStatement != null)
			{
				return expressionStatement.Expression as IAssignExpression;
			}

			return null;
		}
		#endregion
		
		#region GetUnaryFromStatement
		public static IUnaryExpression GetUnaryFromStatement(IStatement p_Statement)
		{
			IExpressionStatement expressionStatement = p_Statement as IExpressionStatement;
			if (expressionStatement != null)
			{
				return expressionStatement.Expression as IUnaryExpression;
			}

			return null;
		}
		#endregion

		#region ReplaceStatementAt
		/// <summary>
		/// When the slot holds a labeled statement, only the inner statement is replaced, so gotos
		/// that target the label still land on the new statement.
		/// </summary>
		public static void ReplaceStatementAt(IBlockStatement p_Body, int index, IStatement p_Statement)
		{
			ILabeledStatement labeled = p_Body.Statements[index] as ILabeledStatement;
			if (labeled != null)
			{
				labeled.Statement = p_Statement;
				return;
			}
			p_Body.Statements[index] = p_Statement;
		}
		#endregion

		#region GetContraryBinaryOperator

		/// <summary>
		/// Returns the logical complement of a comparison: == and != swap, and &lt; becomes &gt;=,
		/// &lt;= becomes &gt;, and so on. Any other operator throws InvalidOperationException, so
		/// callers must pass one of the eight comparisons.
		/// </summary>
		public static BinaryOperator GetContraryBinaryOperator(BinaryOperator binaryOP)
		{
			switch (binaryOP)
			{
				case BinaryOperator.IdentityEquality:
					return BinaryOperator.IdentityInequality;

				case BinaryOperator.IdentityInequality:
					return BinaryOperator.IdentityEquality;

				case BinaryOperator.ValueEquality:
					return BinaryOperator.ValueInequality;

				case BinaryOperator.ValueInequality:
					return BinaryOperator.ValueEquality;

				case BinaryOperator.LessThan:
					return BinaryOperator.GreaterThanOrEqual;

				case BinaryOperator.LessThanOrEqual:
					return BinaryOperator.GreaterThan;

				case BinaryOperator.GreaterThan:
					return BinaryOperator.LessThanOrEqual;

				case BinaryOperator.GreaterThanOrEqual:
					return BinaryOperator.LessThan;
			}
			throw new InvalidOperationException();
		}
		
		#endregion
		
		#region ReadLiteralOfType
		/// <summary>
		/// Reads one value of the given primitive type from the reader's current position, using
		/// BinaryReader's little-endian formats, and wraps it as a literal with offset -2. Boolean
		/// is one byte where non-zero means true. Char is read as an Int16 and stored as an Int32
		/// value. Types not listed, such as String or Decimal, return null without consuming any
		/// bytes.
		/// </summary>
		public static ILiteralExpression ReadLiteralOfType(BinaryReader reader, IType p_Type)
		{
			if (TranslateHelper.IsType(p_Type, "System", "Boolean"))
			{
				return TranslateHelper.CreateLitExp(reader.ReadByte() != 0, -2);
			}
			if (TranslateHelper.IsType(p_Type, "System", "Char"))
			{
				return TranslateHelper.CreateLitExp((int) reader.ReadInt16(), -2);
			}
			if (TranslateHelper.IsType(p_Type, "System", "SByte"))
			{
				return TranslateHelper.CreateLitExp(reader.ReadSByte(), -2);
			}
			if (TranslateHelper.IsType(p_Type, "System", "Byte"))
			{
				return TranslateHelper.CreateLitExp(reader.ReadByte(), -2);
			}
			if (TranslateHelper.IsType(p_Type, "System", "Int16"))
			{
				return TranslateHelper.CreateLitExp(reader.ReadInt16(), -2);
			}
			if (TranslateHelper.IsType(p_Type, "System", "UInt16"))
			{
				return TranslateHelper.CreateLitExp(reader.ReadUInt16(), -2);
			}
			if (TranslateHelper.IsType(p_Type, "System", "Int32"))
			{
				return TranslateHelper.CreateLitExp(reader.ReadInt32(), -2);
			}
			if (TranslateHelper.IsType(p_Type, "System", "UInt32"))
			{
				return TranslateHelper.CreateLitExp(reader.ReadUInt32(), -2);
			}
			if (TranslateHelper.IsType(p_Type, "System", "Int64"))
			{
				return TranslateHelper.CreateLitExp(reader.ReadInt64(), -2);
			}
			if (TranslateHelper.IsType(p_Type, "System", "UInt64"))
			{
				return TranslateHelper.CreateLitExp(reader.ReadUInt64(), -2);
			}
			if (TranslateHelper.IsType(p_Type, "System", "Single"))
			{
				return TranslateHelper.CreateLitExp(reader.ReadSingle(), -2);
			}
			if (TranslateHelper.IsType(p_Type, "System", "Double"))
			{
				return TranslateHelper.CreateLitExp(reader.ReadDouble(), -2);
			}
			return null;
		}
		#endregion
		
		#region Create ArgRefExp
		/// <summary>
		/// Each Create helper below builds a fresh node and sets IlOffset to -2, except where an
		/// offset is passed in or, as in CreateTypeRefExp, not set at all.
		/// </summary>
		public static IArgumentReferenceExpression CreateArgRefExp(IParameterDeclaration parameter)
		{
			IArgumentReferenceExpression argumentRef = new Reflector.CodeModel.Memory.ArgumentReferenceExpression();
			argumentRef.Parameter = parameter;
			argumentRef.IlOffset = -2;
			return argumentRef;
		}
		#endregion
		
		#region Create VarDecExp
		public static IVariableDeclarationExpression CreateVarDecExp(IVariableDeclaration variable)
		{
			IVariableDeclarationExpression varDecExp = new Reflector.CodeModel.Memory.VariableDeclarationExpression();
			varDecExp.Variable = variable;
			varDecExp.IlOffset = -2;
			return varDecExp;
		}
		#endregion
		
		#region Create VarRefExp
		public static IVariableReferenceExpression CreateVarRefExp(IVariableDeclaration variable)
		{
			IVariableReferenceExpression varRefExp = new Reflector.CodeModel.Memory.VariableReferenceExpression();
			// A new VariableReference is wrapped around the declaration, so each call yields its
			// own reference object.
			varRefExp.Variable = new Reflector.CodeModel.Memory.VariableReference(variable);
			varRefExp.IlOffset = -2;
			return varRefExp;
		}
		#endregion

		#region Create CastExp
		public static ICastExpression CreateCastExp(IType type, IExpression exp)
		{
			ICastExpression castExp = new Reflector.CodeModel.Memory.CastExpression();
			castExp.TargetType = type;
			castExp.Expression = exp;
			castExp.IlOffset = -2;
			return castExp;
		}
		#endregion
		
		#region Create LitExp
		public static ILiteralExpression CreateLitExp(object value)
		{
			// Uses offset -1, unlike the -2 that ReadLiteralOfType passes through the two-argument
			// overload.
			return TranslateHelper.CreateLitExp(value, -1);
		}

		public static ILiteralExpression CreateLitExp(object value, int ilOffset)
		{
			ILiteralExpression litExp = new Reflector.CodeModel.Memory.LiteralExpression();
			litExp.Value = value;
			litExp.IlOffset = ilOffset;
			return litExp;
		}
		#endregion
		
		#region Create BinaryExp
		public static IBinaryExpression CreateBinaryExp(BinaryOperator binaryOperator, IExpression left, IExpression right)
		{
			IBinaryExpression binaryExp = new Reflector.CodeModel.Memory.BinaryExpression();
			binaryExp.Operator = binaryOperator;
			binaryExp.Left = left;
			binaryExp.Right = right;
			binaryExp.IlOffset = -2;
			return binaryExp;
		}
		#endregion
		
		#region Create TypeOfExp
		public static ITypeOfExpression CreateTypeExp(IType type)
		{
			ITypeOfExpression typeOfExp = new Reflector.CodeModel.Memory.TypeOfExpression();
			typeOfExp.Type = type;
			typeOfExp.IlOffset = -2;
			return typeOfExp;
		}
		#endregion
		
		#region Create TypeRefExp
		public static ITypeReferenceExpression CreateTypeRefExp(ITypeReference type)
		{
			ITypeReferenceExpression typeRefExp = new Reflector.CodeModel.Memory.TypeReferenceExpression();
			typeRefExp.Type = type;
			return typeRefExp;
		}
		#endregion
		
		#region Create ExpStatement
		public static IExpressionStatement CreateExpStatement(IExpression exp)
		{
			IExpressionStatement expressionStatement = new Reflector.CodeModel.Memory.ExpressionStatement();
			expressionStatement.Expression = exp;
			expressionStatement.IlOffset = -2;
			return expressionStatement;
		}
		#endregion
		
		#region Create GotoStatement
		public static IGotoStatement CreateGoto(int label)
		{
			return TranslateHelper.CreateGoto(label, -1);
		}

		public static IGotoStatement CreateGoto(int label, int ilOffset)
		{
			IGotoStatement gotoStatement = new Reflector.CodeModel.Memory.GotoStatement();
			// Label names are "Label_" plus the number as at least four uppercase hex digits, so
			// label 26 gives "Label_001A". CreateLabel uses the same format, so a goto and a label
			// built from the same number always share a name.
			gotoStatement.Name = "Label_" + label.ToString("X4", CultureInfo.InvariantCulture);
			gotoStatement.IlOffset = ilOffset;
			return gotoStatement;
		}
		#endregion
		
		#region Create LabelStatement
		public static ILabeledStatement CreateLabel(int label)
		{
			ILabeledStatement labeledStatement = new Reflector.CodeModel.Memory.LabeledStatement();
			labeledStatement.Name = "Label_" + label.ToString("X4", CultureInfo.InvariantCulture);
			// A label's IlOffset is its number itself, unlike the synthetic offsets on other
			// created nodes.
			labeledStatement.IlOffset = label;
			return labeledStatement;
		}
		#endregion

		#region Private Helper Classes

		/// <summary>
		/// Searches a block for the label a goto names. Once a match is recorded, VisitStatement
		/// and VisitExpression stop descending, so the first label in visit order with that name is
		/// kept.
		/// </summary>
		private class GotoLabelFinder : CodeModelVisitor
		{
			/// <summary>
			/// The goto whose Name is searched for; set once by the constructor.
			/// </summary>
			private IGotoStatement m_gotoStatement;
			/// <summary>
			/// Null until a label with the goto's name is visited; non-null also switches off
			/// further traversal.
			/// </summary>
			private ILabeledStatement m_labelStatement;
			public GotoLabelFinder(IGotoStatement statement)
			{
				m_gotoStatement = statement;
			}

			public override void VisitStatement(IStatement statement)
			{
				if (m_labelStatement == null)
				{
					base.VisitStatement(statement);
				}
			}

			public override void VisitLabeledStatement(ILabeledStatement statement)
			{
				if (statement.Name == m_gotoStatement.Name)
				{
					m_labelStatement = statement;
				}
				// The base call visits the labeled inner statement, but that goes through
				// VisitStatement, which does nothing once a match has been found.
				base.VisitLabeledStatement(statement);				
			}

			public override void VisitExpression(IExpression expression)
			{
				if (m_labelStatement == null)
				{
					base.VisitExpression(expression);
				}
			}

			public ILabeledStatement GetFoundLabel()
			{
				return m_labelStatement;
			}
		}

		/// <summary>
		/// Reports whether an expression tree mentions a given variable. It is created only through
		/// the static ContainsVariableReference because its constructor is private.
		/// </summary>
		private class VariableReferenceFinder : CodeModelVisitor
		{
			/// <summary>
			/// The declaration each visited variable reference is compared against with Equals.
			/// </summary>
			private readonly IVariableDeclaration variableDeclaration;
			/// <summary>
			/// Latches to true at the first match and is never reset.
			/// </summary>
			private bool found;

			private VariableReferenceFinder(IVariableDeclaration variableDeclaration)
			{
				this.variableDeclaration = variableDeclaration;
			}

			public override void VisitVariableReference(IVariableReference variableReference)
			{
				// On a match the reference is not descended into, but visiting the rest of the
				// tree continues.
				if (variableReference.Equals(this.variableDeclaration))
				{
					this.found = true;
				}
				else
				{
					base.VisitVariableReference(variableReference);
				}
			}

			public static bool ContainsVariableReference(IVariableDeclaration variableDeclaration, IExpression expression)
			{
				VariableReferenceFinder visitor = new VariableReferenceFinder(variableDeclaration);
				visitor.VisitExpression(expression);
				return visitor.IsReferenced();
			}

			public bool IsReferenced()
			{
				return this.found;
			}
		}

		/// <summary>
		/// Checks that every goto in a method has a matching label name. Both name lists ignore
		/// duplicates. Labels with no goto are allowed, and a method without gotos validates as
		/// true.
		/// </summary>
		private class GotoLabelValidator : CodeModelVisitor
		{
			/// <summary>
			/// Distinct goto target names in visit order.
			/// </summary>
			private ArrayList goLabels = new ArrayList();
			/// <summary>
			/// Distinct label names seen anywhere in the visited tree.
			/// </summary>
			private ArrayList valLabels = new ArrayList();

			public override void VisitGotoStatement(IGotoStatement statement)
			{
				// Goto statements are not descended into, since only their Name is needed.
				if (!this.goLabels.Contains(statement.Name))
				{
					this.goLabels.Add(statement.Name);
				}
			}

			public override void VisitLabeledStatement(ILabeledStatement statement)
			{
				if (!this.valLabels.Contains(statement.Name))
				{
					this.valLabels.Add(statement.Name);
				}
				base.VisitLabeledStatement (statement);
			}

			public bool Validate()
			{
				foreach (string go in this.goLabels)
				{
					if (!this.valLabels.Contains(go))
					{
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Operand kinds returned by GetOperandKind and consumed by SizeOfInstruction. The helpers
		/// in this class only compare members by name; ReservedOperand has no case in
		/// SizeOfInstruction and would reach its throw.
		/// </summary>
		internal enum SizeOfInstructionType
		{
			Int32Operand = 0,
			ByteVariableOperand = 15,
			SByteOperand = 1,
			Int16Operand = 2,
			Int64Operand = 3,
			ShortBranchOperand = 4,
			NoOperand = 5,
			ReservedOperand = 6,
			Float64Operand = 7,
			MethodOperand = 9,
			FieldOperand = 10,
			SwitchTableOperand = 11,
			TypeOperand = 12,
			TokenOperand = 13,
			UInt16Operand = 14,
			VariableIndexOperand = 16,
			Float32Operand = 17,
			ByteArgumentOperand = 18,
			InvalidOperand = 19,
		}

		/// <summary>
		/// Collects the highest Identifier among distinct variable declarations in a visited
		/// method.
		/// </summary>
		private class MaxVariableIdentifierFinder : CodeModelVisitor
		{
			/// <summary>
			/// Declarations already counted, so a declaration visited twice is compared only once.
			/// </summary>
			private ArrayList declarations = new ArrayList();
			/// <summary>
			/// Starts at -1 so that a method with no variables yields 0 from
			/// GetNextVariableIdentifier.
			/// </summary>
			private int count = -1;

			public override void VisitVariableDeclaration(IVariableDeclaration variableDeclaration)
			{
				if (!this.declarations.Contains(variableDeclaration))
				{
					this.declarations.Add(variableDeclaration);
					if (variableDeclaration.Identifier > this.count)
					{
						this.count = variableDeclaration.Identifier;
					}
				}
				base.VisitVariableDeclaration(variableDeclaration);
			}

			public int GetMaxIdentifier()
			{
				return this.count;
			}
		}

		#endregion

		#region ResolveLambdaTypes

		/// <summary>
		/// Prepares the generic definitions for Expression of Func with parameters + 1 Func slots.
		/// System.Query's types are chosen first, and System.Core's replace them when both are
		/// referenced. Func then falls back to System.Func in mscorlib. Expression falls back to a
		/// System.Core reference synthesised from mscorlib's identity. Returns true only when both
		/// definitions were found. The out instances come back with no generic arguments; callers
		/// add them.
		/// </summary>
		private static bool ResolveLambdaTypeReferences(ITypeDeclaration declaringType, int parameters, out TypeInstanceReference funcType, out TypeInstanceReference expressionType)
		{
			expressionType = new TypeInstanceReference();
			funcType = new TypeInstanceReference();
			if (FindAssemblyReference(declaringType, "System.Query") != null)
			{
				expressionType.GenericType = TranslateHelper.CreateGenericTypeReference(declaringType, "System.Query", "System.Expressions", "Expression", 1);
				funcType.GenericType = TranslateHelper.CreateGenericTypeReference(declaringType, "System.Query", "System.Query", "Func", parameters + 1);
			}
			if (FindAssemblyReference(declaringType, "System.Core") != null)
			{
				expressionType.GenericType = TranslateHelper.CreateGenericTypeReference(declaringType, "System.Core", "System.Linq.Expressions", "Expression", 1);
				funcType.GenericType = TranslateHelper.CreateGenericTypeReference(declaringType, "System.Core", "System", "Func", parameters + 1);
			}
			if (funcType.GenericType == null)
			{
				funcType.GenericType = TranslateHelper.CreateGenericTypeReference(declaringType, "mscorlib", "System", "Func", parameters + 1);
			}
			if (expressionType.GenericType == null)
			{
				AssemblyReference assemblyReference = TranslateHelper.CreateSystemCoreAssemblyReference("System.Core", declaringType);
				if (assemblyReference != null)
				{
					expressionType.GenericType = TranslateHelper.GetCustomTypeReference(assemblyReference, "System.Linq.Expressions", "Expression", 1);
				}
			}
			return expressionType.GenericType != null && funcType.GenericType != null;
		}

		/// <summary>
		/// Fabricates an assembly reference with the given name that copies mscorlib's public key
		/// token, version, culture and context, for use when the module does not reference that
		/// assembly. Returns null when declaringType is null or mscorlib is not found through
		/// FindAssemblyReference.
		/// </summary>
		public static AssemblyReference CreateSystemCoreAssemblyReference(string name, ITypeDeclaration declaringType)
		{
			if (declaringType != null)
			{
				IAssemblyReference mscorlib = TranslateHelper.FindAssemblyReference(declaringType, "mscorlib");
				if (mscorlib != null)
				{
					Version version = mscorlib.Version;
					AssemblyReference assembly = new AssemblyReference();
					assembly.Name = name;
					assembly.PublicKeyToken = mscorlib.PublicKeyToken;
					assembly.Version = version;
					assembly.Culture = mscorlib.Culture;
					assembly.Context = mscorlib.Context;
					return assembly;
				}
			}
			return null;
		}
		#endregion
		
		#region CanCreateLambdaType

		/// <summary>
		/// Probes with a one-parameter lambda and discards the built types, keeping only whether
		/// both Expression and Func could be found.
		/// </summary>
		public static bool CanCreateLambdaType(ITypeDeclaration decl)
		{
			TypeInstanceReference funcType, expressionType;
			return TranslateHelper.ResolveLambdaTypeReferences(decl, 1, out funcType, out expressionType);
		}
		#endregion

		#region FindLabelForGoto

		/// <summary>
		/// Returns the first label in the block whose name equals the goto's, or null.
		/// </summary>
		public static ILabeledStatement FindLabelForGoto(IGotoStatement p_Goto, IBlockStatement p_Block)
		{
			GotoLabelFinder visitor = new GotoLabelFinder(p_Goto);
			visitor.VisitBlockStatement(p_Block);
			ILabeledStatement labelStatement = visitor.GetFoundLabel();
			if (labelStatement != null)
			{
				return labelStatement;
			}
			return null;
		}

		#endregion

		#region IsBranchOpcode

		/// <summary>
		/// Treats every code from Code.Br_S through Code.Blt_Un inclusive as a branch, plus the two
		/// Leave forms. This relies on the Code constants being numbered contiguously over that
		/// range.
		/// </summary>
		public static bool IsBranchOpcode(int code)
		{
			return ((code >= Code.Br_S) && (code <= Code.Blt_Un)) || (code == Code.Leave_S) || (code == Code.Leave);
		}

		#endregion
		
		#region SizeOfInstruction

		/// <summary>
		/// Computes an instruction's byte size as opcode bytes plus operand bytes. Codes below
		/// 0x100 take one byte and codes below 0x10000 take two; larger codes add none. For
		/// example, a one-byte code with an Int64Operand gives 1 + 8 = 9, a two-byte code with a
		/// UInt16Operand gives 2 + 2 = 4, and an InvalidOperand gives -1.
		/// </summary>
		public static int SizeOfInstruction(IInstruction p_Instruction)
		{
			int size = 0;
			if (p_Instruction.Code < 0x100)
			{
				size++;
			}
			else if (p_Instruction.Code < 0x10000)
			{
				size += 2;
			}
			 
			switch (TranslateHelper.GetOperandKind(p_Instruction.Code))
			{
				case SizeOfInstructionType.Int32Operand:
				case SizeOfInstructionType.SByteOperand:
				case SizeOfInstructionType.Int16Operand:
				case SizeOfInstructionType.ShortBranchOperand:
				case SizeOfInstructionType.MethodOperand:
				case SizeOfInstructionType.FieldOperand:
				case SizeOfInstructionType.TypeOperand:
				case SizeOfInstructionType.TokenOperand:
				case SizeOfInstructionType.Float32Operand:
					return (size + 4);

				case SizeOfInstructionType.Int64Operand:
				case SizeOfInstructionType.Float64Operand:
					return (size + 8);

				case SizeOfInstructionType.NoOperand:
					return size;

				case SizeOfInstructionType.SwitchTableOperand:
					// A switch operand is a four-byte count followed by four bytes per target, so
					// a one-byte code with three targets gives 1 + 4 + 12 = 17. The instruction's
					// Value must be an int array holding the targets.
					size += 4;
					int[] switchArray = (int[]) p_Instruction.Value;
					return (size + (switchArray.Length * 4));

				case SizeOfInstructionType.UInt16Operand:
					return (size + 2);

				case SizeOfInstructionType.ByteVariableOperand:
				case SizeOfInstructionType.VariableIndexOperand:
				case SizeOfInstructionType.ByteArgumentOperand:
					size++;
					return size;

				case SizeOfInstructionType.InvalidOperand:
					return -1;
			}
			// Reached only by kinds without a case above, with the code shown as four hex digits.
			throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "Unknown operand type for operator '{0}'.", p_Instruction.Code.ToString("x4")));
		} 
		#endregion

		#region IsDelegateInvoke

		/// <summary>
		/// A delegate's Invoke method: named Invoke and declared on a type that IsDelegateType
		/// accepts.
		/// </summary>
		public static bool IsDelegateInvoke(IMethodReference method)
		{
			ITypeReference type = method.DeclaringType as ITypeReference;
			return ((method.Name == "Invoke") && TranslateHelper.IsDelegateType(type));
		}

		#endregion

		#region GetDelegateMethod

		/// <summary>
		/// Returns the first Invoke method of a resolvable delegate type, or null for non-delegates
		/// or when none is found; IsAssignableTo uses it to compare delegate signatures.
		/// </summary>
		private static IMethodReference GetDelegateMethod(IType p_Type)
		{
			ITypeReference typeRef = p_Type as ITypeReference;
			if (typeRef != null)
			{
				ITypeDeclaration typeDecl = typeRef.Resolve();
				if (typeDecl != null && IsDelegateType(typeDecl))
				{
					for (int index = 0; index < typeDecl.Methods.Count; index ++)
					{
						IMethodDeclaration method = typeDecl.Methods[index];
						if (IsDelegateInvoke(method))
						{
							return method;
						}
					}
				}
			}
			return null;
		}
		#endregion

		#region IsVariableUsedIn
		/// <summary>
		/// A null declaration gives false without visiting the expression.
		/// </summary>
		public static bool IsVariableUsedIn(IVariableDeclaration variableDeclaration, IExpression expression)
		{
			if (variableDeclaration == null)
			{
				return false;
			}
			return TranslateHelper.VariableReferenceFinder.ContainsVariableReference(variableDeclaration, expression);
		}

		#endregion
		
		#region HasNoMemberInitializers
		/// <summary>
		/// The counterpart of AllAreMemberInitializers: null or empty blocks give true, and any
		/// single member initializer gives false.
		/// </summary>
		public static bool HasNoMemberInitializers(IBlockExpression block)
		{
			if ((block != null) && (block.Expressions.Count > 0))
			{
				for (int index = 0; index < block.Expressions.Count; index++)
				{
					if (block.Expressions[index] is IMemberInitializerExpression)
					{
						return false;
					}
				}
			}
			return true;
		}
		#endregion
		
		#region FindMemberInitializer
		/// <summary>
		/// Returns the first member initializer whose Member equals p_Member, or null when there is
		/// none or the block is null.
		/// </summary>
		public static IMemberInitializerExpression FindMemberInitializer(IBlockExpression p_Block, IMemberReference p_Member)
		{
			if (p_Block != null)
			{
				foreach (IExpression exp in p_Block.Expressions)
				{
					IMemberInitializerExpression initializer = exp as IMemberInitializerExpression;
					if ((initializer != null) && initializer.Member.Equals(p_Member))
					{
						return initializer;
					}
				}
			}
			return null;
		}
		#endregion

		#region GetNextVariableIdentifier

		/// <summary>
		/// Returns one more than the largest variable identifier in the method, so identifiers 0
		/// and 3 give 4, and a method with no variables gives 0.
		/// </summary>
		public static int GetNextVariableIdentifier(IMethodDeclaration method)
		{
			MaxVariableIdentifierFinder visitor = new MaxVariableIdentifierFinder();
			visitor.VisitMethodDeclaration(method);
			return (visitor.GetMaxIdentifier() + 1);
		}

		#endregion

		#region HasMatchedGotos

		/// <summary>
		/// True when every goto in the method targets a label that exists somewhere in it (see
		/// GotoLabelValidator).
		/// </summary>
		public static bool HasMatchedGotos(IMethodDeclaration method)
		{
			GotoLabelValidator visitor = new GotoLabelValidator();
			visitor.VisitMethodDeclaration(method);
			return visitor.Validate();
		}

		#endregion

		#endregion
	}
}
