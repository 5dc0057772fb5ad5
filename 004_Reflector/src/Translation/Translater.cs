/*
 * Translates the IL instructions of one method into code-model expressions by acting out the
 * evaluation stack. GetExp reads the next instruction through _Insts, pops its operands from
 * _ExpStack, builds an expression for it and returns it. The GetExp(int) overload first moves the
 * cursor to an offset and then pushes that result back, so nested expressions are built up as
 * instructions are consumed in order. Attribute helpers read the current method's DllImport and
 * MethodImpl attributes to classify how its body is implemented. GetTypeRef caches system type
 * references, so repeated loads and casts share one reference object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Translation
{
	internal sealed partial class Translater
	{
		/// <summary>
		/// Configuration supplied to the constructor; it is readonly, so it stays fixed for the
		/// life of the translater.
		/// </summary>
		private readonly TranslateConfig _Cofig;

		private readonly List<string> _Names = new List<string>();

		/// <summary>
		/// Method being translated. The attribute checks, GetDeclaringAssembly and the jmp case
		/// dereference it directly, so it must be assigned before they run; only DeclaringType
		/// guards against null.
		/// </summary>
		private IMethodDeclaration _Method;

		/// <summary>
		/// Expression stack standing in for the IL evaluation stack. Binary, unary, cast and call
		/// translations take their operands from its top, and translated loads are pushed onto it
		/// by GetExp(int).
		/// </summary>
		private readonly Stack<IExpression> _ExpStack = new Stack<IExpression>();

		private IExceptionHandler[] exceptionHandlers;

		/// <summary>
		/// Instruction cursor. GetExp reads Offset before calling MoveNext, and assigning Offset
		/// rewinds or seeks; TryCreateObjectFromStatement and GetExp(int) both rely on this.
		/// </summary>
		private InstructionProcessor _Insts;

		private readonly Stack<IBlockStatement> _BlockSmStack = new Stack<IBlockStatement>();

		private readonly Stack<List<int>> _OffsetListStack = new Stack<List<int>>();

		private IVariableDeclaration[] varDeclars;

		private int localVariableCount;

		/// <summary>
		/// Offsets that are labels. TryCreateObjectFromStatement only folds a constructor call into
		/// an object creation when the offset after the following load is in this collection.
		/// </summary>
		private LabelCollection _Lables;

		/// <summary>
		/// Cache of type references keyed by "namespace.name" and filled by GetTypeRef. It is a
		/// non-generic Hashtable, so each value is cast back to ITypeReference when read.
		/// </summary>
		private readonly Hashtable hashTable = new Hashtable();

		private IVariableDeclaration[] varDeclars2;

		private int varOffset;

		private readonly Dictionary<IExpression, IExpression> _VarRefAssignExps = new Dictionary<IExpression, IExpression>();

		/// <summary>
		/// Initializes a new instance of the Reflector.Translation.Translater class.
		/// </summary>
		/// <param name="p0">The configuration settings to load the translater with.</param>
		public Translater(TranslateConfig p0)
		{
			this._Cofig = p0;
		}

		/// <summary>
		/// Walks the provider's Attributes in order and returns the first attribute whose
		/// constructor's declaring type satisfies TranslateHelper.IsType, or null when none does.
		/// If an attribute appears more than once, the earliest one wins.
		/// </summary>
		private static ICustomAttribute GetCustomAttribute(ICustomAttributeProvider method, string typeName, string typeNamespace)
		{
			foreach (ICustomAttribute current in method.Attributes)
			{
				if (TranslateHelper.IsType(current.Constructor.DeclaringType, typeName, typeNamespace))
				{
					return current;
				}
			}
			return null;
		}

		/// <summary>
		/// Resolves the current method's declaring type to its declaration. Returns null when no
		/// method is set or when the declaring type is not an ITypeReference. GetTypeRef passes
		/// this result straight to TranslateHelper.CreateSystemTypeReference.
		/// </summary>
		private ITypeDeclaration DeclaringType()
		{
			if (this.Method != null)
			{
				ITypeReference typeReference = this.Method.DeclaringType as ITypeReference;
				if (typeReference != null)
				{
					return typeReference.Resolve();
				}
			}
			return null;
		}

		private IMethodDeclaration Method
		{
			get
			{
				return _Method;
			}
		}

		private bool IsDllImport()
		{
			return GetCustomAttribute(this._Method, "System.Runtime.InteropServices", "DllImportAttribute") != null;
		}

		/// <summary>
		/// Tests the InternalCall bit. GetValue maps the field name InternalCall to 4096, so
		/// InternalCall | NoInlining gives 4096 | 8 = 4104, and 4104 &amp; 4096 == 4096 is true.
		/// </summary>
		private bool IsInternalCall()
		{
			return (this.GetMethodCodeType(this._Method) & 4096) == 4096;
		}

		/// <summary>
		/// Combines the options from the attribute's first positional argument with its
		/// MethodCodeType named argument into one int. The low two bits hold the code type (IL 0,
		/// Native 1, OPTIL 2, Runtime 3) and the higher bits hold option flags. Returns 0 when
		/// there is no MethodImpl attribute, which reads as IL with no options.
		/// </summary>
		private int GetMethodCodeType(IMethodDeclaration method)
		{
			ICustomAttribute customAttribute = GetCustomAttribute(method, "System.Runtime.CompilerServices", "MethodImplAttribute");
			if (customAttribute != null)
			{
				return this.GetValue(customAttribute.Arguments[0]) | this.GetAttributeArgValue(customAttribute);
			}
			return 0;
		}

		/// <summary>
		/// Evaluates an attribute argument to an int. Literals are unboxed, bitwise-or trees are
		/// folded recursively, known field names map to fixed flag values, and casts are unwrapped.
		/// For example, a cast around NoInlining | Synchronized gives 8 | 32 = 40. Any other
		/// expression shape throws NotSupportedException.
		/// </summary>
		private int GetValue(IExpression exp)
		{
			ILiteralExpression literalExpression = exp as ILiteralExpression;
			if (literalExpression != null)
			{
				// An unboxing cast to int needs the boxed literal to be exactly an int; a boxed
				// value of any other numeric type throws InvalidCastException.
				return (int)literalExpression.Value;
			}
			IBinaryExpression binaryExpression = exp as IBinaryExpression;
			if (binaryExpression != null && binaryExpression.Operator == BinaryOperator.BitwiseOr)
			{
				return this.GetValue(binaryExpression.Left) | this.GetValue(binaryExpression.Right);
			}
			IFieldReferenceExpression fieldReferenceExpression = exp as IFieldReferenceExpression;
			if (fieldReferenceExpression != null)
			{
				// A field name missing from this switch falls through. It is not a cast either, so
				// it ends at the NotSupportedException below.
				switch (fieldReferenceExpression.Field.Name)
				{
				case "Unmanaged":
					return 4;
				case "Synchronized":
					return 32;
				case "PreserveSig":
					return 128;
				case "NoInlining":
					return 8;
				case "Managed":
					return 0;
				case "InternalCall":
					return 4096;
				case "ForwardRef":
					return 16;
				}
			}
			ICastExpression castExpression = exp as ICastExpression;
			if (castExpression != null)
			{
				return this.GetValue(castExpression.Expression);
			}
			throw new NotSupportedException(exp.GetType().Name);
		}

		/// <summary>
		/// Looks through the named arguments for a MethodCodeType initializer and maps its field
		/// name to the code-type bits, returning at the first recognised name. Returns 0 when no
		/// such argument exists or when its value is not a recognised field reference, so an
		/// unrecognised value looks the same as IL.
		/// </summary>
		private int GetAttributeArgValue(ICustomAttribute attribute)
		{
			for (int i = 0; i < attribute.Arguments.Count; i++)
			{
				IMemberInitializerExpression memberInitializerExpression = attribute.Arguments[i] as IMemberInitializerExpression;
				if (memberInitializerExpression != null)
				{
					IFieldReference fieldReference = memberInitializerExpression.Member as IFieldReference;
					if (fieldReference != null && fieldReference.Name == "MethodCodeType")
					{
						IFieldReferenceExpression fieldReferenceExpression = memberInitializerExpression.Value as IFieldReferenceExpression;
						if (fieldReferenceExpression != null)
						{
							switch (fieldReferenceExpression.Field.Name)
							{
							case "Runtime":
								return 3;
							case "Native":
								return 1;
							case "OPTIL":
								return 2;
							case "IL":
								return 0;
							}
						}
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Memoizes type references by "namespace.name"; for example, ("System", "Int32") uses the
		/// key "System.Int32". The first request creates the reference against the current
		/// declaring type, and every later request with the same pair returns that same object.
		/// </summary>
		private ITypeReference GetTypeRef(string p0, string p1)
		{
			string key = p0 + "." + p1;
			if (!this.hashTable.Contains(key))
			{
				ITypeReference value = TranslateHelper.CreateSystemTypeReference(this.DeclaringType(), p0, p1);
				this.hashTable.Add(key, value);
			}
			return (ITypeReference)this.hashTable[key];
		}

		/// <summary>
		/// Consumes one instruction and returns its expression, popping operands from the
		/// expression stack where the instruction needs them. Returns null for instructions that
		/// produce no value here (nop, pop and some numeric codes), so GetExp(int) pushes nothing
		/// for them. Unsupported codes throw NotSupportedException, with the code and offset
		/// formatted as four hex digits.
		/// </summary>
		private IExpression GetExp()
		{
			IExpression expression;
			// Taken before MoveNext so the result records where this instruction starts, even when
			// more instructions are consumed afterwards, as in the jmp case.
			int offset = this._Insts.Offset;
			IInstruction instruction = this._Insts.MoveNext();
			ushort code = (ushort)instruction.Code;
			switch (code)
			{
			case Code.Nop:
				return null;
			case Code.Ldarg_0:
			case Code.Ldarg_1:
			case Code.Ldarg_2:
			case Code.Ldarg_3:
				expression = this.LoadArgumentExpression(instruction);
				break;
			case Code.Ldloc_0:
			case Code.Ldloc_1:
			case Code.Ldloc_2:
			case Code.Ldloc_3:
			case Code.Ldloc_S:
			case Code.Ldloc:
				expression = this.CreateVarRefAssignExp(instruction);
				break;
			case Code.Ldarg_S:
				expression = this.LoadArgumentExpression(instruction);
				break;
			case Code.Ldarga_S:
				// -2 is passed as the inner reference's offset. Only the outer address-of
				// expression receives instruction.Offset, and the final check only looks at that
				// outer expression.
				expression = this.WrapAddressOf(this.CreateRefExp((int)instruction.Value, -2), instruction.Offset);
				break;
			case Code.Ldloca_S:
				expression = this.ParseNewObjectOrVarRef(instruction);
				break;
			case Code.Ldnull:
				expression = TranslateHelper.CreateLitExp(null);
				break;
			case Code.Ldc_I4_M1:
				expression = this.CreateIntLiteral(-1);
				break;
			case Code.Ldc_I4_0:
				expression = this.CreateIntLiteral(0);
				break;
			case Code.Ldc_I4_1:
				expression = this.CreateIntLiteral(1);
				break;
			case Code.Ldc_I4_2:
				expression = this.CreateIntLiteral(2);
				break;
			case Code.Ldc_I4_3:
				expression = this.CreateIntLiteral(3);
				break;
			case Code.Ldc_I4_4:
				expression = this.CreateIntLiteral(4);
				break;
			case Code.Ldc_I4_5:
				expression = this.CreateIntLiteral(5);
				break;
			case Code.Ldc_I4_6:
				expression = this.CreateIntLiteral(6);
				break;
			case Code.Ldc_I4_7:
				expression = this.CreateIntLiteral(7);
				break;
			case Code.Ldc_I4_8:
				expression = this.CreateIntLiteral(8);
				break;
			case Code.Ldc_I4_S:
				// The operand is unboxed as sbyte and then widened, so it keeps its sign; an
				// operand of -1 yields the int literal -1, not 255.
				expression = TranslateHelper.CreateLitExp(unchecked((int)((sbyte)instruction.Value)));
				break;
			case Code.Ldc_I4:
				expression = TranslateHelper.CreateLitExp((int)instruction.Value);
				break;
			case Code.Ldc_I8:
				expression = TranslateHelper.CreateLitExp((long)instruction.Value);
				break;
			case Code.Ldc_R4:
				expression = TranslateHelper.CreateLitExp((float)instruction.Value);
				break;
			case Code.Ldc_R8:
				expression = TranslateHelper.CreateLitExp((double)instruction.Value);
				break;
			case Code.Pop:
				// The popped expression is thrown away and null is returned, so nothing replaces
				// it on the stack.
				this.PopExpression();
				return null;
			case Code.Jmp:
			case Code.Call:
			case Code.Callvirt:
				{
					// For Code.Jmp every parameter is pushed as an argument before the call is
					// translated. They are pushed from index 0 up to the last parameter, so the
					// stack top is the last parameter.
					if (instruction.Code == Code.Jmp)
					{
						int i = 0;
						while (i < this._Method.Parameters.Count)
						{
							this.PushExpression(this.CreateRefExp(i, -2));
							i++;
						}
					}
					// A null result is rejected, because each of these call codes must produce an
					// expression here.
					IExpression expression3 = this.TranslateCallExpression(instruction);
					if (expression3 == null)
					{
						throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Instruction 'call' at offset {0} is not an expression.", new object[]
						{
							instruction.Offset.ToString("X4", CultureInfo.InvariantCulture)
						}));
					}
					// When TranslateHelper.IsGenericMethodCall accepts the call as @SetNew, it is
					// rewritten as a new byte array whose single dimension is the call's first
					// argument. Its IlOffset of -2 is replaced by this instruction's offset at the
					// end of the method.
					if (TranslateHelper.IsGenericMethodCall(expression3, "Borland.Delphi.Units", "System", 0, "@SetNew", 0, 1))
					{
						IMethodInvokeExpression methodInvokeExpression = (IMethodInvokeExpression)expression3;
						ArrayCreateExpression arrayCreateExpression = new ArrayCreateExpression();
						arrayCreateExpression.Type = this.GetTypeRef("System", "Byte");
						arrayCreateExpression.Dimensions.Add(methodInvokeExpression.Arguments[0]);
						arrayCreateExpression.IlOffset = -2;
						expression = arrayCreateExpression;
					}
					else
					{
						// After a jmp, the next instruction must be Code.Ret or translation is
						// refused. This MoveNext consumes that instruction.
						if (instruction.Code == Code.Jmp && this._Insts.MoveNext().Code != Code.Ret)
						{
							throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Instruction 'jmp' at offset {0} can not be translated.", new object[]
							{
								instruction.Offset.ToString("X4", CultureInfo.InvariantCulture)
							}));
						}
						expression = expression3;
					}
					break;
				}
			case Code.Calli:
				{
					IExpression expression2 = this.TranslateCalliExpression(instruction);
					if (expression2 == null)
					{
						throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Instruction 'calli' at offset {0} is not an expression.", new object[]
						{
							instruction.Offset.ToString("X4", CultureInfo.InvariantCulture)
						}));
					}
					expression = expression2;
					break;
				}
			case Code.Ldind_I1:
				// Each indirect load pops an address and reads it as the element type named by the
				// opcode, through GetValueExp. offset and instruction.Offset are equal here,
				// because only one instruction has been consumed.
				expression = this.GetValueExp(this.GetTypeRef("System", "SByte"), this.PopExpression(), offset);
				break;
			case Code.Ldind_U1:
				expression = this.GetValueExp(this.GetTypeRef("System", "Byte"), this.PopExpression(), offset);
				break;
			case Code.Ldind_I2:
				expression = this.GetValueExp(this.GetTypeRef("System", "Int16"), this.PopExpression(), offset);
				break;
			case Code.Ldind_U2:
				expression = this.GetValueExp(this.GetTypeRef("System", "UInt16"), this.PopExpression(), offset);
				break;
			case Code.Ldind_I4:
				expression = this.GetValueExp(this.GetTypeRef("System", "Int32"), this.PopExpression(), offset);
				break;
			case Code.Ldind_U4:
				expression = this.GetValueExp(this.GetTypeRef("System", "UInt32"), this.PopExpression(), offset);
				break;
			case Code.Ldind_I8:
				expression = this.GetValueExp(this.GetTypeRef("System", "Int64"), this.PopExpression(), offset);
				break;
			case Code.Ldind_I:
				expression = this.GetValueExp(this.GetTypeRef("System", "IntPtr"), this.PopExpression(), offset);
				break;
			case Code.Ldind_R4:
				expression = this.GetValueExp(this.GetTypeRef("System", "Single"), this.PopExpression(), offset);
				break;
			case Code.Ldind_R8:
				expression = this.GetValueExp(this.GetTypeRef("System", "Double"), this.PopExpression(), offset);
				break;
			// A null element type is passed, as it is for Ldobj below.
			case 80:
				expression = this.GetValueExp(null, this.PopExpression(), offset);
				break;
			case Code.Add:
				expression = this.CreateBinaryExpression(BinaryOperator.Add, offset);
				break;
			case Code.Sub:
				expression = this.CreateBinaryExpression(BinaryOperator.Subtract, offset);
				break;
			case Code.Mul:
				expression = this.CreateBinaryExpression(BinaryOperator.Multiply, offset);
				break;
			case Code.Div:
			// Signed and unsigned forms share one operator, so the tree does not record whether
			// the operation was unsigned; the same holds for Rem_Un and Shr_Un.
			case Code.Div_Un:
				expression = this.CreateBinaryExpression(BinaryOperator.Divide, offset);
				break;
			case Code.Rem:
			case Code.Rem_Un:
				expression = this.CreateBinaryExpression(BinaryOperator.Modulus, offset);
				break;
			case Code.And:
				expression = this.CreateBinaryExpression(BinaryOperator.BitwiseAnd, offset);
				break;
			case Code.Or:
				expression = this.CreateBinaryExpression(BinaryOperator.BitwiseOr, offset);
				break;
			case Code.Xor:
				expression = this.CreateBinaryExpression(BinaryOperator.BitwiseExclusiveOr, offset);
				break;
			case Code.Shl:
				expression = this.CreateBinaryExpression(BinaryOperator.ShiftLeft, offset);
				break;
			case Code.Shr:
			case Code.Shr_Un:
				expression = this.CreateBinaryExpression(BinaryOperator.ShiftRight, offset);
				break;
			case Code.Neg:
				expression = this.CreateUnaryExpression(UnaryOperator.Negate, offset);
				break;
			case Code.Not:
				expression = this.CreateUnaryExpression(UnaryOperator.BitwiseNot, offset);
				break;
			case Code.Conv_I1:
				// These Conv codes go through TranslateConversion, while the remaining conversion
				// codes further down build a plain cast with CreateCast.
				expression = this.TranslateConversion(this.GetTypeRef("System", "SByte"), this.PopExpression());
				break;
			case Code.Conv_I2:
				expression = this.TranslateConversion(this.GetTypeRef("System", "Int16"), this.PopExpression());
				break;
			case Code.Conv_I4:
				expression = this.TranslateConversion(this.GetTypeRef("System", "Int32"), this.PopExpression());
				break;
			case Code.Conv_I8:
				expression = this.TranslateConversion(this.GetTypeRef("System", "Int64"), this.PopExpression());
				break;
			case Code.Conv_R4:
				expression = this.TranslateConversion(this.GetTypeRef("System", "Single"), this.PopExpression());
				break;
			case Code.Conv_R8:
				expression = this.TranslateConversion(this.GetTypeRef("System", "Double"), this.PopExpression());
				break;
			case Code.Conv_U4:
				expression = this.TranslateConversion(this.GetTypeRef("System", "UInt32"), this.PopExpression());
				break;
			case Code.Conv_U8:
				expression = this.TranslateConversion(this.GetTypeRef("System", "UInt64"), this.PopExpression());
				break;
			case Code.Ldobj:
				expression = this.GetValueExp(null, this.PopExpression(), offset);
				break;
			case Code.Ldstr:
				expression = TranslateHelper.CreateLitExp(instruction.Value);
				break;
			case Code.Newobj:
				// The operand is normally a constructor reference. CreateConstructorExpression
				// turns a boxed int 0 into a null literal instead.
				expression = this.CreateConstructorExpression(instruction.Value, offset);
				break;
			case Code.Castclass:
				expression = this.CreateCast((IType)instruction.Value, this.PopExpression());
				break;
			case Code.Isinst:
				expression = this.CreateTryCastExpression((IType)instruction.Value, this.PopExpression(), instruction.Offset);
				break;
			case 118:
				expression = this.CreateCast(this.GetTypeRef("System", "Double"), this.PopExpression());
				break;
			case Code.Unbox:
				expression = this.CreateCast((IType)instruction.Value, this.PopExpression());
				break;
			case Code.Ldfld:
				expression = this.TranslateFieldLoad(instruction);
				break;
			case Code.Ldflda:
				expression = this.WrapAddressOf(this.TranslateFieldLoad(instruction), offset);
				break;
			case Code.Ldsfld:
				expression = this.TranslateFieldLoad(instruction);
				break;
			case Code.Ldsflda:
				expression = this.WrapAddressOf(this.TranslateFieldLoad(instruction), offset);
				break;
			// Each of these numeric codes pops the top value and wraps it in a plain cast to the
			// type shown.
			case 130:
				expression = this.CreateCast(this.GetTypeRef("System", "SByte"), this.PopExpression());
				break;
			case 131:
				expression = this.CreateCast(this.GetTypeRef("System", "Int16"), this.PopExpression());
				break;
			case 132:
				expression = this.CreateCast(this.GetTypeRef("System", "Int32"), this.PopExpression());
				break;
			case 133:
				expression = this.CreateCast(this.GetTypeRef("System", "Int64"), this.PopExpression());
				break;
			case 134:
				expression = this.CreateCast(this.GetTypeRef("System", "Byte"), this.PopExpression());
				break;
			case 135:
				expression = this.CreateCast(this.GetTypeRef("System", "UInt16"), this.PopExpression());
				break;
			case 136:
				expression = this.CreateCast(this.GetTypeRef("System", "UInt32"), this.PopExpression());
				break;
			case 137:
				expression = this.CreateCast(this.GetTypeRef("System", "UInt64"), this.PopExpression());
				break;
			case 138:
				expression = this.CreateCast(this.GetTypeRef("System", "IntPtr"), this.PopExpression());
				break;
			case 139:
				expression = this.CreateCast(this.GetTypeRef("System", "UIntPtr"), this.PopExpression());
				break;
			case Code.Box:
				expression = this.CreateCast((IType)instruction.Value, this.PopExpression());
				break;
			case Code.Newarr:
				expression = this.CreateArrayCreate((IType)instruction.Value, instruction.Offset);
				break;
			case Code.Ldlen:
				expression = this.CreateArrayLengthExpression(this.PopExpression(), instruction.Offset);
				break;
			case Code.Ldelema:
				// The indexer is built with offset -2 and then wrapped, so only the address-of
				// expression carries this instruction's offset.
				expression = this.WrapAddressOf(this.CreateArrayIndexer(-2), offset);
				break;
			case Code.Ldelem_I1:
			case Code.Ldelem_U1:
			case Code.Ldelem_I2:
			case Code.Ldelem_U2:
			case Code.Ldelem_I4:
			case Code.Ldelem_U4:
			case Code.Ldelem_I8:
			case Code.Ldelem_I:
			case Code.Ldelem_R4:
			case Code.Ldelem_R8:
			case Code.Ldelem_Ref:
			case 163:
				// Every typed element load produces the same indexer expression; the element type
				// implied by each opcode is not recorded.
				expression = this.CreateArrayIndexer(instruction.Offset);
				break;
			case Code.Unbox_Any:
				expression = this.CreateCast((IType)instruction.Value, this.PopExpression());
				break;
			case 179:
				expression = this.CreateCast(this.GetTypeRef("System", "SByte"), this.PopExpression());
				break;
			case 180:
				expression = this.CreateCast(this.GetTypeRef("System", "Byte"), this.PopExpression());
				break;
			case 181:
				expression = this.CreateCast(this.GetTypeRef("System", "Int16"), this.PopExpression());
				break;
			case 182:
				expression = this.CreateCast(this.GetTypeRef("System", "UInt16"), this.PopExpression());
				break;
			case 183:
				expression = this.CreateCast(this.GetTypeRef("System", "Int32"), this.PopExpression());
				break;
			case 184:
				expression = this.CreateCast(this.GetTypeRef("System", "UInt32"), this.PopExpression());
				break;
			case 185:
				expression = this.CreateCast(this.GetTypeRef("System", "Int64"), this.PopExpression());
				break;
			case 186:
				expression = this.CreateCast(this.GetTypeRef("System", "UInt64"), this.PopExpression());
				break;
			case 194:
				expression = this.CreateValueOfTypedReference(instruction);
				break;
			case 195:
				// The top expression is returned unchanged, so GetExp(int) pushes it straight back
				// and the stack depth does not change.
				expression = this.PopExpression();
				break;
			case 198:
				expression = this.CreateTypedReference(instruction.Offset);
				break;
			case Code.Ldtoken:
				expression = this.TranslateLdtokenExpression(instruction);
				break;
			case Code.Conv_U2:
				expression = this.CreateCast(this.GetTypeRef("System", "UInt16"), this.PopExpression());
				break;
			case Code.Conv_U1:
				expression = this.CreateCast(this.GetTypeRef("System", "Byte"), this.PopExpression());
				break;
			case Code.Conv_I:
				expression = this.CreateCast(this.GetTypeRef("System", "IntPtr"), this.PopExpression());
				break;
			case Code.Conv_Ovf_I:
				expression = this.CreateCast(this.GetTypeRef("System", "IntPtr"), this.PopExpression());
				break;
			case Code.Conv_Ovf_U:
				expression = this.CreateCast(this.GetTypeRef("System", "UIntPtr"), this.PopExpression());
				break;
			// These numeric codes map to add, multiply and subtract, like the plain arithmetic
			// codes above.
			case 214:
				expression = this.CreateBinaryExpression(BinaryOperator.Add, offset);
				break;
			case 215:
				expression = this.CreateBinaryExpression(BinaryOperator.Add, offset);
				break;
			case 216:
				expression = this.CreateBinaryExpression(BinaryOperator.Multiply, offset);
				break;
			case 217:
				expression = this.CreateBinaryExpression(BinaryOperator.Multiply, offset);
				break;
			case 218:
				expression = this.CreateBinaryExpression(BinaryOperator.Subtract, offset);
				break;
			case 219:
				expression = this.CreateBinaryExpression(BinaryOperator.Subtract, offset);
				break;
			case Code.Conv_U:
				expression = this.CreateCast(this.GetTypeRef("System", "IntPtr"), this.PopExpression());
				break;
			case Code.Arglist:
				{
					ArgumentListExpression argumentListExpression = new ArgumentListExpression();
					argumentListExpression.IlOffset = instruction.Offset;
					expression = argumentListExpression;
					break;
				}
			case Code.Ceq:
				// Comparisons become binary expressions. Ceq maps to identity equality, and the
				// unsigned Cgt_Un and Clt_Un map to the same operators as their signed forms.
				expression = this.CreateBinaryExpression(BinaryOperator.IdentityEquality, offset);
				break;
			case Code.Cgt:
				expression = this.CreateBinaryExpression(BinaryOperator.GreaterThan, offset);
				break;
			case Code.Cgt_Un:
				expression = this.CreateBinaryExpression(BinaryOperator.GreaterThan, offset);
				break;
			case Code.Clt:
				expression = this.CreateBinaryExpression(BinaryOperator.LessThan, offset);
				break;
			case Code.Clt_Un:
				expression = this.CreateBinaryExpression(BinaryOperator.LessThan, offset);
				break;
			case Code.Ldftn:
				expression = this.CreateMethodReferenceWithTarget(instruction);
				break;
			case Code.Ldvirtftn:
				expression = this.CreateMethodReferenceFromStack(instruction);
				break;
			case 65033:
				expression = this.LoadArgumentExpression(instruction);
				break;
			case 65034:
				expression = this.WrapAddressOf(this.CreateRefExp((int)instruction.Value, -2), offset);
				break;
			case 65037:
				expression = this.ParseNewObjectOrVarRef(instruction);
				break;
			case 65039:
				expression = this.CreateStackAllocate(this.PopExpression(), instruction.Offset);
				break;
			case 65042:
				expression = this.PopExpression();
				break;
			case 65043:
				// These codes yield no expression, and they leave the stack untouched.
				return null;
			case 65044:
				return null;
			case Code.Constrained:
				// Pops the top expression and returns it, so after GetExp(int) the net effect on
				// the stack is nothing.
				expression = this.PopExpression();
				break;
			case 65052:
				expression = this.CreateSizeOf((IType)instruction.Value, instruction.Offset);
				break;
			case 65053:
				expression = this.PopExpression();
				break;
			case 65054:
				return null;
			default:
				throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "{0} at offset {1} can not be translated into an expression.", new object[]
				{
					instruction.Code.ToString("X4", CultureInfo.InvariantCulture),
					instruction.Offset.ToString("X4", CultureInfo.InvariantCulture)
				}));
			}
			// Only negative offsets are replaced; expressions already built with a real offset
			// keep it. For example, the byte array built for @SetNew starts at -2 and ends up with
			// the call's start offset.
			if (expression != null && expression.IlOffset < 0)
			{
				expression.IlOffset = offset;
			}
			return expression;
		}

		/// <summary>
		/// Moves the cursor to p0, translates one instruction and pushes its result. When GetExp
		/// returns null, nothing is pushed, and any pop that GetExp already performed stays in
		/// effect.
		/// </summary>
		private void GetExp(int p0)
		{
			this._Insts.Offset = p0;
			IExpression expression = this.GetExp();
			if (expression != null)
			{
				this.PushExpression(expression);
			}
		}

		/// <summary>
		/// Right is popped before Left because IL pushes the left operand first. For ldloc a,
		/// ldc.i4.3, sub the stack holds [a, 3], giving a - 3 rather than 3 - a.
		/// </summary>
		private IExpression CreateBinaryExpression(BinaryOperator p0, int p1)
		{
			IBinaryExpression binaryExpression = new BinaryExpression();
			binaryExpression.Operator = p0;
			binaryExpression.Right = this.PopExpression();
			binaryExpression.Left = this.PopExpression();
			binaryExpression.IlOffset = p1;
			return binaryExpression;
		}

		/// <summary>
		/// Recognises a .ctor call on the address of a local that is followed by a load of that
		/// same local, and folds the pair into one object creation. The statement must invoke .ctor
		/// with an address-of target, and the next instruction is then consumed. The offset after
		/// that instruction must be a label, the loaded local must equal the address-of operand,
		/// and CanTreatLocalAsInline must allow it. On any mismatch the cursor is put back where it
		/// started and null is returned, so a failed attempt consumes no instructions.
		/// </summary>
		private IExpression TryCreateObjectFromStatement(IStatement p0)
		{
			int offset = this._Insts.Offset;
			IExpressionStatement expressionStatement = p0 as IExpressionStatement;
			if (expressionStatement != null)
			{
				IMethodInvokeExpression methodInvokeExpression = expressionStatement.Expression as IMethodInvokeExpression;
				if (methodInvokeExpression != null)
				{
					IMethodReferenceExpression methodReferenceExpression = methodInvokeExpression.Method as IMethodReferenceExpression;
					if (methodReferenceExpression != null)
					{
						IMethodReference method = methodReferenceExpression.Method;
						IAddressOfExpression addressOfExpression = methodReferenceExpression.Target as IAddressOfExpression;
						if (method.Name == ".ctor" && addressOfExpression != null)
						{
							IInstruction instruction = this._Insts.MoveNext();
							if (this._Lables.Contains(this._Insts.Offset))
							{
								int num = this.GetLoadLocalIndex(instruction);
								// A result of -1 means no local index was found, and folding is
								// skipped.
								if (num != -1)
								{
									IExpression expression = this.CreateVarRefAssignExp(instruction);
									if (expression != null && expression.Equals(addressOfExpression.Expression) && this.CanTreatLocalAsInline(num))
									{
										IObjectCreateExpression objectCreateExpression = new ObjectCreateExpression();
										objectCreateExpression.Type = method.DeclaringType;
										objectCreateExpression.Constructor = method;
										objectCreateExpression.Arguments.AddRange(methodInvokeExpression.Arguments);
										// The folded expression takes the load instruction's
										// offset, not the constructor call's.
										objectCreateExpression.IlOffset = instruction.Offset;
										return objectCreateExpression;
									}
								}
							}
						}
					}
				}
			}
			this._Insts.Offset = offset;
			return null;
		}

		/// <summary>
		/// Builds the result of newobj. For a delegate constructor, the top of the stack must be a
		/// method reference expression; an instance method takes the next value as its target,
		/// while a static method gets a type-reference target and the next value is discarded.
		/// Other constructors pop one argument per parameter and insert each at index 0 to restore
		/// source order. For stack [x, y] and two parameters, y is taken first and x is put in
		/// front of it, giving (x, y). Array types get their dimensions popped the same way; any
		/// other declaring type throws.
		/// </summary>
		private IExpression CreateObjectOrDelegate(IMethodReference p0, int p1)
		{
			ITypeReference typeReference = p0.DeclaringType as ITypeReference;
			if (typeReference != null)
			{
				if (TranslateHelper.IsDelegateConstructor(p0))
				{
					// A direct cast, so a top entry that is not a method reference throws
					// InvalidCastException.
					IMethodReferenceExpression methodReferenceExpression = (IMethodReferenceExpression)this.PopExpression();
					IDelegateCreateExpression delegateCreateExpression = new DelegateCreateExpression();
					delegateCreateExpression.DelegateType = typeReference;
					delegateCreateExpression.Method = methodReferenceExpression.Method;
					delegateCreateExpression.IlOffset = p1;
					if (methodReferenceExpression.Method.HasThis)
					{
						delegateCreateExpression.Target = this.PopExpression();
					}
					else
					{
						ITypeReference targetTypeReference = methodReferenceExpression.Method.DeclaringType as ITypeReference;
						delegateCreateExpression.Target = this.CreateTypeReferenceExpression(targetTypeReference);
						this.PopExpression();
					}
					return delegateCreateExpression;
				}
				IObjectCreateExpression objectCreateExpression = new ObjectCreateExpression();
				objectCreateExpression.Type = typeReference;
				objectCreateExpression.Constructor = p0;
				for (int i = 0; i < p0.Parameters.Count; i++)
				{
					objectCreateExpression.Arguments.Insert(0, this.PopExpression());
				}
				objectCreateExpression.IlOffset = p1;
				return objectCreateExpression;
			}
			else
			{
				IArrayType arrayType = p0.DeclaringType as IArrayType;
				if (arrayType == null)
				{
					throw new NotSupportedException("Unexpected error during object create expression translation.");
				}
				IArrayCreateExpression arrayCreateExpression = new ArrayCreateExpression();
				arrayCreateExpression.Type = arrayType.ElementType;
				arrayCreateExpression.Initializer = null;
				for (int i = 0; i < p0.Parameters.Count; i++)
				{
					arrayCreateExpression.Dimensions.Insert(0, this.PopExpression());
				}
				arrayCreateExpression.IlOffset = p1;
				return arrayCreateExpression;
			}
		}

		private IExpression CreateConstructorExpression(object p0, int p1)
		{
			// A boxed int 0 operand becomes a null literal without popping anything, so any values
			// pushed for that constructor stay on the stack. Any other operand must be an
			// IMethodReference, or the cast throws.
			if (p0 is int && p0.Equals(0))
			{
				return TranslateHelper.CreateLitExp(null);
			}
			return this.CreateObjectOrDelegate((IMethodReference)p0, p1);
		}

		/// <summary>
		/// True for a read of Current on a variable when the property belongs to IEnumerator or to
		/// generic IEnumerator with one type argument. Also true for a read on the address of a
		/// variable when the property belongs to a nested type named Enumerator whose owner has the
		/// same generic-argument count. Every other shape returns false.
		/// </summary>
		private bool IsEnumeratorCurrent(IPropertyReferenceExpression p0)
		{
			if (p0.Target is IVariableReferenceExpression)
			{
				IPropertyReference property = p0.Property;
				if (property.Name == "Current")
				{
					IType declaringType = property.DeclaringType;
					if (TranslateHelper.IsType(declaringType, "System.Collections", "IEnumerator") || TranslateHelper.IsType(declaringType, "System.Collections.Generic", "IEnumerator", 1))
					{
						return true;
					}
				}
			}
			IAddressOfExpression addressOfExpression = p0.Target as IAddressOfExpression;
			if (addressOfExpression != null && addressOfExpression.Expression is IVariableReferenceExpression)
			{
				IPropertyReference property2 = p0.Property;
				if (property2.Name == "Current")
				{
					ITypeReference typeReference = property2.DeclaringType as ITypeReference;
					// The namespace of this Enumerator reference must be empty. The arity check
					// then accepts, for example, an owner with one generic argument and an
					// Enumerator reference that carries one argument.
					if (typeReference != null && typeReference.Name == "Enumerator" && typeReference.Namespace == string.Empty)
					{
						ITypeReference typeReference2 = typeReference.Owner as ITypeReference;
						if (typeReference2 != null && typeReference2.GenericArguments.Count == typeReference.GenericArguments.Count)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		private bool IsNativeCode()
		{
			// Only the low two bits are compared. Native plus NoInlining gives 1 | 8 = 9, and 9 &
			// 3 == 1, so it counts as native.
			return (this.GetMethodCodeType(this._Method) & 3) == 1;
		}

		private bool IsRuntimeCode()
		{
			// Runtime maps to 3, so Runtime combined with any option flags still gives 3 after &
			// 3; Native (1) or OPTIL (2) on its own does not match.
			return (this.GetMethodCodeType(this._Method) & 3) == 3;
		}

		private IAssembly GetDeclaringAssembly()
		{
			// Finds the assembly reference for the current method's declaring type through
			// TranslateHelper and resolves it. Returns null when no reference is found.
			IAssemblyReference assemblyReference = TranslateHelper.GetTypeAssemblyReference(this._Method.DeclaringType);
			if (assemblyReference != null)
			{
				return assemblyReference.Resolve();
			}
			return null;
		}
	}
}
