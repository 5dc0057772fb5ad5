/*
 * Static helpers that the language writers call. They cover type tests on the code model (integer
 * literals, void, value types, interface members), a C-family operator ranking, and name and
 * assembly-name formatting. They also include Scope, which opens a writer-delegate span matched to
 * the kind of object being written and returns it for a using block. No method keeps state, so
 * they can be called in any order.
 */
using System;
using System.Globalization;
using System.Text;
using Reflector.CodeModel;
using Reflector.Common;
using Reflector.Languages;

namespace Reflector.NS048 {
	/// <summary>
	/// Code-model questions and writer-delegate spans that the language writers share; nothing
	/// here depends on the language written.
	/// </summary>
	internal static class LanguageWriterHelper {
		/// <summary>An integer literal: a division by or of one is an integer division (Delphi div, VB \).</summary>
		internal static bool IsIntegerLiteral(IExpression value) {
			// A null or non-literal expression fails the cast and gives false. Only the eight
			// built-in integer types count, so char, decimal, float and double literals do not.
			ILiteralExpression le = value as ILiteralExpression;
			return (le != null) && ((le.Value is int) || (le.Value is long) || (le.Value is short) || (le.Value is byte) || (le.Value is uint) || (le.Value is ulong) || (le.Value is sbyte) || (le.Value is ushort));
		}

		/// <summary>The C-family priority of a binary operator (C#, C++).</summary>
		internal static OperatorPriority GetPriority(BinaryOperator op) {
			// Operators are grouped the C way: multiplicative, additive, shift, relational,
			// equality, then &, ^, | and &&. Every other operator, BooleanOr included, falls to
			// the default and gets Or.
			switch (op) {
				case BinaryOperator.Multiply:
				case BinaryOperator.Divide:
				case BinaryOperator.Modulus:
					return OperatorPriority.MulDiv;
				case BinaryOperator.Add:
				case BinaryOperator.Subtract:
					return OperatorPriority.AddSub;
				case BinaryOperator.ShiftLeft:
				case BinaryOperator.ShiftRight:
					return OperatorPriority.Shift;
				case BinaryOperator.LessThan:
				case BinaryOperator.LessThanOrEqual:
				case BinaryOperator.GreaterThan:
				case BinaryOperator.GreaterThanOrEqual:
					return OperatorPriority.Comp;
				case BinaryOperator.IdentityEquality:
				case BinaryOperator.IdentityInequality:
				case BinaryOperator.ValueEquality:
				case BinaryOperator.ValueInequality:
					return OperatorPriority.Equ;
				case BinaryOperator.BitwiseAnd:
					return OperatorPriority.BitwiseAnd;
				case BinaryOperator.BitwiseExclusiveOr:
					return OperatorPriority.BitwiseExclusiveOr;
				case BinaryOperator.BitwiseOr:
					return OperatorPriority.BitwiseOr;
				case BinaryOperator.BooleanAnd:
					return OperatorPriority.And;
				default:
					return OperatorPriority.Or;
			}
		}

		internal static string Clean(string name) {
			// Strips a generic arity suffix, so "List`1" gives "List". A name without a backtick
			// comes back unchanged.
			int index = name.IndexOf('`');
			return (index < 0) ? name : name.Substring(0, index);
		}

		internal static bool IsVoid(IType value) {
			ITypeReference type = value as ITypeReference;
			// A null type also counts as void, so callers that skip the ": T" of a void return
			// skip a missing one too.
			return (value == null) || ((type != null) && (type.Name == "Void") && (type.Namespace == "System"));
		}

		internal static bool IsBaseType(ITypeDeclaration value, string name) {
			ITypeReference baseType = value.BaseType;
			// The base type is matched by simple name and namespace System only; generic arguments
			// are not compared.
			return (baseType != null) && (baseType.Name == name) && (baseType.Namespace == "System");
		}

		internal static bool IsValueType(ITypeDeclaration value) {
			// System.Enum itself derives from ValueType but is excluded here. An ordinary enum
			// derives from System.Enum, so the ValueType test is already false for it.
			return IsBaseType(value, "ValueType") && !((value.Name == "Enum") && (value.Namespace == "System"));
		}

		/// <summary>
		/// Field visibility uses the same numbers as method visibility.
		/// </summary>
		internal static MethodVisibility ToMethodVisibility(FieldVisibility value) {
			return (MethodVisibility) (int) value;
		}

		internal static IMethodDeclaration Resolve(IMethodReference value) {
			// A missing accessor reference gives null instead of throwing, which lets callers
			// chain two lookups with ??.
			return (value != null) ? value.Resolve() : null;
		}

		internal static bool InInterface(IMemberReference value) {
			// A declaring type that is only a reference, not a declaration, gives false.
			ITypeDeclaration type = value.DeclaringType as ITypeDeclaration;
			return (type != null) && type.Interface;
		}

		internal static string FullName(IAssemblyReference value) {
			// Builds "Name, Version=…, Culture=…, PublicKeyToken=…". The Version part is left out
			// when Version is null, and an empty culture is written as neutral.
			StringBuilder text = new StringBuilder(value.Name);
			if (value.Version != null) {
				text.Append(", Version=").Append(value.Version);
			}
			text.Append(", Culture=").Append(String.IsNullOrEmpty(value.Culture) ? "neutral" : value.Culture);
			text.Append(", PublicKeyToken=");
			if ((value.PublicKeyToken == null) || (value.PublicKeyToken.Length == 0)) {
				text.Append("null");
			} else {
				foreach (byte b in value.PublicKeyToken) {
					// Each token byte becomes two lowercase hex digits, e.g. byte 10 gives "0a".
					text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
				}
			}
			return text.ToString();
		}

		/// <summary>
		/// Opens the writer delegate's span for a declaration or statement; null when no delegate
		/// listens. Disposing it sends the matching end call.
		/// </summary>
		internal static IDisposable Scope(LanguageWriterDelegateWrap writerDelegate, object value) {
			// A null return is valid in a using statement, so callers can always write using
			// (Scope(…)) whether or not a delegate listens.
			if ((writerDelegate == null) || (value == null)) {
				return null;
			}
			if (value is ITypeDeclaration) {
				return writerDelegate.StartType((ITypeDeclaration) value);
			}
			if (value is IMethodDeclaration) {
				return writerDelegate.StartMethod((IMethodDeclaration) value);
			}
			if (value is IFieldDeclaration) {
				return writerDelegate.StartField((IFieldDeclaration) value);
			}
			if (value is IPropertyDeclaration) {
				IPropertyDeclaration property = (IPropertyDeclaration) value;
				// A property span is keyed to its getter, or to the setter when there is no getter
				// or the getter does not resolve.
				return writerDelegate.StartProperty(Resolve(property.GetMethod) ?? Resolve(property.SetMethod));
			}
			if (value is IEventDeclaration) {
				return writerDelegate.StartEvent(Resolve(((IEventDeclaration) value).AddMethod));
			}
			// Any value that is not one of the declarations above must be an IStatement; the cast
			// throws for anything else. Statements report their IL offset.
			return writerDelegate.IlOffset(((IStatement) value).IlOffset);
		}
	}
}
