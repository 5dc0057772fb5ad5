/*
 * Turns runs of IL instructions from the shared _Insts cursor into expression and statement trees,
 * taking operands from the shared expression stack through PopExpression, PeekExpression and
 * _ExpStack. Several methods look ahead past the current instruction and consume it with MoveNext
 * only when a pattern matches; otherwise they restore _Insts.Offset so the main loop still sees
 * it. ldtoken is fused with a following reflection or array-initialization call, and array blob
 * data is decoded into literals and regrouped per dimension. Condition handling folds trailing
 * assignments into the pending expression, rebuilds conditional expressions from branch patterns,
 * and adds or removes branch targets in _Lables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.Translation
{
	internal sealed partial class Translater
	{
		/// <summary>
		/// Handles ldtoken by inspecting the following instruction. A one-argument handle call
		/// becomes a typeof, fieldof or methodof expression. InitializeArray becomes an array
		/// initializer. A second ldtoken plus a two-argument handle call becomes a member
		/// expression with a declaring type. Anything else must be a type token and becomes
		/// Type.TypeHandle.
		/// </summary>
		IExpression TranslateLdtokenExpression(IInstruction instruction)
		{
			// Current does not advance the cursor, so when no pattern matches, the following
			// instruction is left for the caller.
			var nextInsn = _Insts.Current();
			if (nextInsn.Code == OpCodes.Call) {
				var method = (IMethodReference)nextInsn.Value;
				if (TranslateHelper.IsMethodOf(method, "System", "Type", 0, "GetTypeFromHandle", 1)) {
					_Insts.MoveNext(); // Consume the call.
					var typeOfExp = new TypeOfExpression();
					typeOfExp.Type = (IType)instruction.Value;
					typeOfExp.IlOffset = instruction.Offset;
					return typeOfExp;
				}
				if (TranslateHelper.IsMethodOf(method, "System.Reflection", "FieldInfo", 0, "GetFieldFromHandle", 1)) {
					_Insts.MoveNext(); // Consume the call.
					var fieldExp = new FieldOfExpression();
					fieldExp.Field = (IFieldReference)instruction.Value;
					fieldExp.IlOffset = instruction.Offset;
					return fieldExp;
				}
				if (TranslateHelper.IsMethodOf(method, "System.Reflection", "MethodBase", 0, "GetMethodFromHandle", 1)) {
					_Insts.MoveNext(); // Consume the call.
					var methodExp = new MethodOfExpression();
					methodExp.Method = (IMethodReference)instruction.Value;
					methodExp.IlOffset = instruction.Offset;
					return methodExp;
				}
				// Deal with field initializers for arrays.
				if (TranslateHelper.IsMethodOf(method, "System.Runtime.CompilerServices", "RuntimeHelpers", 0, "InitializeArray", 2)) {
					_Insts.MoveNext(); // Consume the call.
					var field = (IFieldReference)instruction.Value;
					// Both popped entries must be the same expression and an array creation; any
					// other stack shape throws below.
					var arrayExp = PopExpression();
					var arrayCrExp = PopExpression(); // Pop off the array.
					if (arrayExp.Equals(arrayCrExp)) {
						var arrayCreate = arrayExp as IArrayCreateExpression;
						if (arrayCreate != null) {
							// The array's Type is the type every element is read as from the
							// field's initializer blob. The resulting flat block is then regrouped
							// by ReshapeArrayInitializer, and the casts assume both steps return
							// block expressions.
							arrayCreate.Initializer = (IBlockExpression)DecodeArrayInitializerData((IType)arrayCreate.Type, field.Resolve().Initializer);
							arrayCreate.Initializer = (IBlockExpression)ReshapeArrayInitializer(arrayCreate);
							return arrayExp;
						}
					}
					throw new NotSupportedException("Unexpected expression stack for ldtoken followed by InitializeArray.");
				}
			}
			// The first token is the member and the second is its declaring type, which becomes
			// the expression's Type. Both following instructions are consumed before the check, so
			// an unmatched third instruction throws rather than rewinding.
			if (nextInsn.Code == OpCodes.Ldtoken) {
				_Insts.MoveNext(); // Consume the ldtoken.
				var nnn = _Insts.MoveNext();
				if (nnn.Code == OpCodes.Call) {
					var method = (IMethodReference)nnn.Value;
					if (TranslateHelper.IsMethodOf(method, "System.Reflection", "MethodBase", 0, "GetMethodFromHandle", 2)) {
						var methodExp = new MethodOfExpression();
						methodExp.Method = (IMethodReference)instruction.Value;
						methodExp.Type = (ITypeReference)nextInsn.Value;
						methodExp.IlOffset = nnn.Offset;
						return methodExp;
					}
					if (TranslateHelper.IsMethodOf(method, "System.Reflection", "FieldInfo", 0, "GetFieldFromHandle", 2)) {
						var fieldExp = new FieldOfExpression();
						fieldExp.Field = (IFieldReference)instruction.Value;
						fieldExp.Type = (ITypeReference)nextInsn.Value;
						return fieldExp;
					}
				}
				throw new NotSupportedException("Unexpected instruction following ldtoken.");
			}
			// A bare ldtoken with no recognized call after it must name a type. Any other token
			// throws, with the offset formatted as four hex digits, for example 001A.
			var type = instruction.Value as IType;
			if (type == null) {
				throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "Unhandled 'ldtoken' at offset {0}.", instruction.Offset.ToString("X4", CultureInfo.InvariantCulture)));
			}
			var property = new PropertyReference();
			property.DeclaringType = TranslateHelper.CreateSystemTypeReference(DeclaringType(), "System", "Type");
			property.Name = "TypeHandle";
			property.PropertyType = TranslateHelper.CreateSystemTypeReference(DeclaringType(), "System", "RuntimeTypeHandle");
			var propertyRef = new PropertyReferenceExpression();
			propertyRef.Target = TranslateHelper.CreateTypeExp(type);
			propertyRef.Property = property;
			propertyRef.IlOffset = instruction.Offset;
			return propertyRef;
		}

		/// <summary>
		/// Regroups a flat initializer into nested blocks when the array has more than one
		/// dimension. Every dimension must be an Int32 literal, and their product must equal the
		/// flat element count; otherwise the flat initializer is returned unchanged. For new
		/// int[2,3] with six elements, dims is {2,3}, indices is 6, and the result is a block of
		/// two blocks of three.
		/// </summary>
		IExpression ReshapeArrayInitializer(IArrayCreateExpression arrayCreate)
		{
			var array = arrayCreate.Initializer;
			// 1 dimension arrays are easy, anything else check for multidimensional
			if (array != null && arrayCreate.Dimensions.Count > 1) {
				// Get the rank size of the arrays dimensions
				var indices = 1;
				var dims = new Int32[arrayCreate.Dimensions.Count];
				for (var i = 0; i < arrayCreate.Dimensions.Count; i++) {
					var data = arrayCreate.Dimensions[i] as ILiteralExpression;
					if (data != null && data.Value != null && data.Value is Int32) {
						dims[i] = (Int32)data.Value;
						indices *= dims[i];
					}
					else {
						return arrayCreate.Initializer;
					}
				}
				// For example, dims {2,3} with only five decoded elements leaves the initializer
				// flat.
				if (indices != array.Expressions.Count) {
					// unexpected size of array data
					return arrayCreate.Initializer;
				}
				var index = 0;
				// Build the multidimensional initializer.
				return BuildMultiDimensionalInitializer(array, dims, ref index);
			}
			return arrayCreate.Initializer;
		}

		/// <summary>
		/// Recurses once per dimension. The shared ref index walks the flat list in row-major
		/// order. For dims {2,3}, the outer loop makes two calls with {3}: the first takes elements
		/// 0 to 2 and the second takes 3 to 5. The caller must already have checked that the
		/// dimension product equals the element count. A zero first dimension yields an empty
		/// block.
		/// </summary>
		IExpression BuildMultiDimensionalInitializer(IBlockExpression array, Int32[] dimensions, ref Int32 index)
		{
			var block = new BlockExpression();
			block.IlOffset = -2;
			for (var i = 0; i < dimensions[0]; i++) {
				if (dimensions.Length == 1) {
					block.Expressions.Add(array.Expressions[index++]);
				}
				else {
					// Lower the number of dimensions that we need to initialize
					var newDimensions = new Int32[dimensions.Length - 1];
					// Drops the leading dimension, so {2,3,4} becomes {3,4} for the inner call.
					Array.Copy(dimensions, 1, newDimensions, 0, newDimensions.Length);
					block.Expressions.Add(BuildMultiDimensionalInitializer(array, newDimensions, ref index));
				}
			}
			return block;
		}

		/// <summary>
		/// Reads consecutive literals of fieldType from the byte blob until the stream ends. If
		/// ReadLiteralOfType returns null for any element, the partial block is discarded. In that
		/// case, or when the initializer is not a byte array, the result is a block holding the
		/// original initializer as its only entry.
		/// </summary>
		IExpression DecodeArrayInitializerData(IType fieldType, IExpression fieldInitializer)
		{
			// The Initializer must be a blob of binary data in a literal expression.
			IBlockExpression block = null;
			var literal = fieldInitializer as ILiteralExpression;
			if (literal != null && literal.Value is Byte[]) {
				// Convert the binary data based upon the type of the array
				var data = (Byte[])literal.Value;
				using (var reader = new BinaryReader(new MemoryStream(data))) {
					block = new BlockExpression();
					block.IlOffset = -2;
					// An empty blob skips the loop and yields an empty block, not the fallback
					// block.
					while (reader.BaseStream.Position < reader.BaseStream.Length) {
						var o = TranslateHelper.ReadLiteralOfType(reader, fieldType);
						if (o == null) {
							block = null;
							break;
						}
						((BlockExpression)block).Expressions.Add(o);
					}
				}
			}
			// If anything went wrong return the fieldInitializer
			if (block == null) {
				block = new BlockExpression();
				block.IlOffset = -2;
				block.Expressions.Add(fieldInitializer);
			}
			return block;
		}

		/// <summary>
		/// Matches a type token followed by a one-parameter RuntimeHelpers.RunClassConstructor
		/// call. It consumes the call and emits that call as a statement, with the token's type as
		/// the argument. It returns null without consuming anything when the pattern does not
		/// match.
		/// </summary>
		IStatement TranslateRunClassConstructor(IInstruction instruction)
		{
			var nextInsn = _Insts.Current();
			if (nextInsn.Code == OpCodes.Call) {
				var methodRef = (IMethodReference)nextInsn.Value;
				var declTypeRef = methodRef.DeclaringType as ITypeReference;
				if (declTypeRef.Name == "RuntimeHelpers" && declTypeRef.Namespace == "System.Runtime.CompilerServices" &&
					methodRef.Name == "RunClassConstructor" && methodRef.Parameters.Count == 1) {
					_Insts.MoveNext(); // Consume the call.
					var invokeExp = new MethodInvokeExpression();
					invokeExp.Method = CreateMethodReferenceExpression(nextInsn);
					invokeExp.Arguments.Add(CreateTypeReferenceExpression((ITypeReference)instruction.Value));
					invokeExp.IlOffset = -2;
					return TranslateHelper.CreateExpStatement(invokeExp);
				}
			}
			return null;
		}

		IExpression CreateTryCastExpression(IType type, IExpression expression, Int32 offset)
		{
			var expCast = new TryCastExpression();
			expCast.TargetType = type;
			expCast.Expression = expression;
			expCast.IlOffset = offset;
			return expCast;
		}

		IExpression CreateCast(IType type, IExpression expression)
		{
			return TranslateHelper.CreateCastExp(type, expression);
		}

		/// <summary>
		/// Converts an Int32 literal in place instead of wrapping it in a cast. The UInt64 path
		/// goes through UInt32, so -1 becomes 4294967295 rather than 18446744073709551615. The
		/// Int64 path sign-extends, so -1 stays -1. Every other case gets a cast expression.
		/// </summary>
		IExpression TranslateConversion(IType type, IExpression expression)
		{
			// Some compilers (C++?) seem to emit a "ldc.i4.xx, conv.uX"
			// which really means that the value is now a UINT_64 which
			// is often cast to an object.  This swizzles the ldc.i4.xx
			// to be a ldc.u4.xx so that the value can be properly decompiled.
			var literalExp = expression as ILiteralExpression;
			if (literalExp != null && TranslateHelper.IsType(type, "System", "UInt64") && literalExp.Value is Int32) {
				literalExp.Value = (UInt64)(UInt32)(Int32)literalExp.Value;
				return literalExp;
			}
			if (literalExp != null && TranslateHelper.IsType(type, "System", "Int64") && literalExp.Value is Int32) {
				literalExp.Value = (Int64)(Int32)literalExp.Value;
				return literalExp;
			}
			return CreateCast(type, expression);
		}

		IStatement CreateAssignFromStack(Int32 instOffset)
		{
			// The value is on top of the stack and the target is below it, so the first pop is the
			// right-hand side of the assignment.
			var expression1 = GetValueExp(null, PopExpression(), instOffset);
			var expression2 = GetValueExp(null, PopExpression(), instOffset);
			return CreateAssignStatement(expression2, expression1, -2);
		}

		IStatement CreateThrowExceptionStatement(Int32 offset)
		{
			var throwExp = new ThrowExceptionStatement();
			// The exception object is the top stack entry.
			throwExp.Expression = PopExpression();
			throwExp.IlOffset = offset;
			return throwExp;
		}

		IExpression CreateArrayLengthExpression(
			IExpression targetExp,
			Int32 offset)
		{
			// Array length is represented as a read of the Length property of System.Array on the
			// target.
			var propertyRef = new PropertyReference();
			propertyRef.DeclaringType = GetTypeRef("System", "Array");
			propertyRef.PropertyType = GetTypeRef("System", "Int32");
			propertyRef.Name = "Length";
			var arrayLengthExp = new PropertyReferenceExpression();
			arrayLengthExp.Property = propertyRef;
			arrayLengthExp.Target = targetExp;
			arrayLengthExp.IlOffset = offset;
			return arrayLengthExp;
		}

		/// <summary>
		/// First skips a run of pop instructions that are not branch targets; if that run ends
		/// exactly at destOffset, the cursor stays there, otherwise it returns to the start. It
		/// then looks for this sequence: a local load or ldnull, an unlabeled br, a br at
		/// destOffset, and a pop that the first br targets, each of the three labeled ones having a
		/// _Lables value of 1. On a match it removes the br and pop labels and returns a goto plus
		/// a label. Otherwise it returns a plain goto to destOffset.
		/// </summary>
		IStatement ParseLabeledGotoStatement(Int32 destOffset, Int32 instOffset)
		{
			Boolean exitsLoop = true;
			var endOffset = _Insts.Offset;
			if (_Insts.Offset < _Insts.EndOffset)
			{
				do
				{
					exitsLoop = false;
					var inst = _Insts.MoveNext();
					if (inst.Code == OpCodes.Pop && !_Lables.Contains(inst.Offset))
					{
						exitsLoop = true;
					}
					// The loop continues only while unlabeled pops are read. The first other
					// instruction ends it without moving endOffset.
					if (exitsLoop && destOffset == _Insts.Offset)
					{
						endOffset = _Insts.Offset;
						break;
					}
				}
				while (exitsLoop);
			}
			_Insts.Offset = endOffset;
			if (_Insts.Offset < _Insts.EndOffset)
			{
				var inst1 = _Insts.MoveNext();
				if ((GetLoadLocalIndex(inst1) != -1 || inst1.Code == OpCodes.Ldnull) && _Lables[inst1.Offset] == 1)
				{
					var nextInst = _Insts.MoveNext();
					if (nextInst.Code == OpCodes.Br && !_Lables.Contains(nextInst.Offset))
					{
						var inst3 = _Insts.MoveNext();
						if (inst3.Code == OpCodes.Br && inst3.Offset == destOffset && _Lables[inst3.Offset] == 1)
						{
							var inst4 = _Insts.MoveNext();
							// The first br must target this pop exactly; Value holds the branch
							// target offset.
							if (inst4.Code == OpCodes.Pop && nextInst.Value.Equals(inst4.Offset) && _Lables[inst4.Offset] == 1)
							{
								_Lables.Remove(inst3.Offset);
								_Lables.Remove(inst4.Offset);
								var blockStmt = new BlockStatement();
								blockStmt.IlOffset = inst3.Offset;
								// Jumps to where the br at destOffset itself branches, and labels
								// the load so other branches into it still resolve.
								blockStmt.Statements.Add(TranslateHelper.CreateGoto((Int32)inst3.Value, inst3.Offset));
								blockStmt.Statements.Add(TranslateHelper.CreateLabel(inst1.Offset));
								return blockStmt;
							}
						}
					}
				}
			}
			_Insts.Offset = endOffset;
			return TranslateHelper.CreateGoto(destOffset, instOffset);
		}

		/// <summary>
		/// Called at a branch whose target is start, while a value is being built on the stack.
		/// Depending on what the stack and the current block hold, it completes a pending
		/// conditional expression, starts a new one from an if-goto pattern, turns a branch to a
		/// ret into a return, or builds a Boolean temporary block. It returns null when the result
		/// was pushed as an expression, and throws when no pattern applies.
		/// </summary>
		IStatement ParseConditionExpression(Int32 start)
		{
			var blockStatement = _BlockSmStack.Peek();
			// With an empty block and two values, a conditional expression under the top value
			// only lacks its Then part. The top value fills it, and the two pops are undone if it
			// is not a conditional expression.
			if (blockStatement.Statements.Count == 0 && _ExpStack.Count > 1)
			{
				var falseExpression = _ExpStack.Pop();
				var trueExpression = _ExpStack.Pop();
				var conditionExpression = trueExpression as IConditionExpression;
				if (conditionExpression != null)
				{
					conditionExpression.Then = falseExpression;
					_ExpStack.Push(conditionExpression);
					return null;
				}
				_ExpStack.Push(trueExpression);
				_ExpStack.Push(falseExpression);
			}
			_Lables.Remove(start);
			// Repeats until the last statement is no longer an assignment, merging each one into
			// the top expression.
			while (FoldTrailingAssignment(blockStatement))
			{
			}
			// Labels for the offsets recorded on the top of _OffsetListStack are added only while
			// SimplifyConditions runs, then removed again, so they are not left in the block.
			var variables = new ArrayList();
			if (_OffsetListStack.Count > 0)
			{
				var offsets = _OffsetListStack.Peek();
				if (offsets.Count > 0)
				{
					foreach (var offset in offsets)
					{
						var label = TranslateHelper.CreateLabel(offset);
						blockStatement.Statements.Add(label);
						variables.Add(label);
					}
				}
			}
			SimplifyConditions(blockStatement, _Method, _Lables);
			foreach (ILabeledStatement stmt in variables)
			{
				if (blockStatement.Statements.Contains(stmt))
				{
					blockStatement.Statements.Remove(stmt);
				}
			}
			if (blockStatement.Statements.Count == 0)
			{
				throw new InvalidOperationException("Block statement count of zero during condition expression translation.");
			}
			// An if statement whose Then is a single goto and which has no Else marks the false
			// branch. The condition and the stack value become the conditional expression's
			// Condition and Else, and its Then is parsed from the instructions up to the true
			// branch's end.
			var exit = TranslateHelper.GetLabeledTrueStatement(blockStatement, blockStatement.Statements.Count - 1) as IConditionStatement;
			if (exit != null && exit.Then.Statements.Count == 1 && exit.Else.Statements.Count == 0)
			{
				var gotoS = exit.Then.Statements[0] as IGotoStatement;
				if (gotoS != null)
				{
					// Goto names are "Label_" followed by a hex offset, so "Label_001A" parses to
					// 26.
					_Lables.Remove((Int32.Parse(gotoS.Name.Replace("Label_", String.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture)));
					var conditionExp = new ConditionExpression();
					conditionExp.Else = PopExpression();
					conditionExp.Condition = exit.Condition;
					conditionExp.IlOffset = exit.IlOffset;
					PushExpression(conditionExp);
					var label = blockStatement.Statements[blockStatement.Statements.Count - 1] as ILabeledStatement;
					blockStatement.Statements.RemoveAt(blockStatement.Statements.Count - 1);
					var endOffset = _Insts.Offset;
					var end2 = start;
					var count = blockStatement.Statements.Count;
					// Searches for the end of the true part, end2, before start. A br whose next
					// instruction is the last if-goto's target ends it there. With an empty block,
					// a br to start ends it only if GetStackDepthDelta from endOffset gives the
					// same value for both offsets. Lowering end2 also stops the scan.
					while (_Insts.Offset < end2)
					{
						var inst = _Insts.MoveNext();
						if (inst.Code == OpCodes.Br_S || inst.Code == OpCodes.Br)
						{
							var ldloc = _Insts.MoveNext();
							if (blockStatement.Statements.Count > 0)
							{
								var exit2 = TranslateHelper.GetLabeledTrueStatement(blockStatement, blockStatement.Statements.Count - 1) as IConditionStatement;
								if (exit2 != null && exit2.Then.Statements.Count == 1 && exit2.Else.Statements.Count == 0)
								{
									var gotoS2 = exit2.Then.Statements[0] as IGotoStatement;
									if (gotoS2 != null && (Int32.Parse(gotoS2.Name.Replace("Label_", String.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture)) == ldloc.Offset)
									{
										end2 = inst.Offset;
									}
								}
							} else if (end2 == (Int32)inst.Value && end2 == start && GetStackDepthDelta(endOffset, end2) == GetStackDepthDelta(endOffset, inst.Offset))
							{
								end2 = inst.Offset;
							}
						}
					}
					// Rewinds to where the scan began, so the true part is parsed as a block; only
					// assignments added after count are folded into its value.
					_Insts.Offset = endOffset;
					var completeStmt = ParseBlockStatement(_Insts.Offset, end2);
					blockStatement.Statements.AddRange(completeStmt.Statements);
					while (count < blockStatement.Statements.Count && FoldTrailingAssignment(blockStatement))
					{
					}
					conditionExp.Then = PopExpression();
					// The removed last statement's label offset is recorded on the current offset
					// list, so the next call re-adds it as a label while simplifying.
					if (label != null)
					{
						var offsetList = _OffsetListStack.Peek();
						var offset = Int32.Parse(label.Name.Replace("Label_", String.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
						offsetList.Add(offset);
					}
					return null;
				}
			}
			if (_ExpStack.Count == 1)
			{
				// Peeks at the instruction at start without moving the cursor. If it is ret, the
				// single stack value feeds the return statement.
				var retoffset = _Insts.Offset;
				_Insts.Offset = start;
				var retInst = _Insts.MoveNext();
				_Insts.Offset = retoffset;
				if (retInst.Code == OpCodes.Ret)
				{
					return CreateReturn(retInst.Offset);
				}
			}
			// Translates the instructions up to a forward, unlabeled start, pushing each result.
			// Exactly two values must result; start is then added to _Lables because the new block
			// emits a goto to it.
			if (_ExpStack.Count == 1 && !_Lables.Contains(start) && start > _Insts.Offset)
			{
				var offset = _Insts.Offset;
				while (_Insts.Offset < start)
				{
					_ExpStack.Push(GetExp());
				}
				if (_ExpStack.Count == 2)
				{
					var then = _ExpStack.Pop();
					var exp = _ExpStack.Pop();
					var tempBlockStmt = CreateBooleanConditionBlock(blockStatement, offset, exp, then, start);
					_Lables.Add(start);
					return tempBlockStmt;
				}
			}
			throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "Invalid branching statement for condition expression with target offset {0}.", start.ToString("X4", CultureInfo.InvariantCulture)));
		}

		/// <summary>
		/// Declares a new Boolean temporary named from the varOffset counter, which is then
		/// incremented so each call gets a fresh name, and puts the declaration first in
		/// expBlockStmt. It returns temp = true; goto end; then, labeled at expParentOffset, temp =
		/// false; then the end label. Finally it pushes a conditional expression on the temporary,
		/// with the third argument as Then and the fourth as Else.
		/// </summary>
		BlockStatement CreateBooleanConditionBlock(IBlockStatement expBlockStmt, Int32 expParentOffset, IExpression then, IExpression exp, Int32 end)
		{
			var boolType = TranslateHelper.CreateSystemTypeReference(DeclaringType(), "System", "Boolean");
			var tempVar = new VariableDeclaration();
			tempVar.Name = "ReflectorVariable" + varOffset;
			tempVar.VariableType = boolType;
			var tempVarDeclExp = new VariableDeclarationExpression();
			tempVarDeclExp.Variable = tempVar;
			tempVarDeclExp.IlOffset = -2;
			var tempVarDeclStmt = new ExpressionStatement();
			tempVarDeclStmt.Expression = tempVarDeclExp;
			tempVarDeclStmt.IlOffset = -2;
			// A leading label is moved onto the declaration, so jumps to that label still land at
			// the start of the block.
			if (expBlockStmt.Statements.Count > 0 && expBlockStmt.Statements[0] is ILabeledStatement)
			{
				var stmt = (ILabeledStatement)expBlockStmt.Statements[0];
				expBlockStmt.Statements.RemoveAt(0);
				expBlockStmt.Statements.Insert(0, stmt.Statement);
				var labeledVarDec = new LabeledStatement();
				labeledVarDec.Name = stmt.Name;
				labeledVarDec.Statement = tempVarDeclStmt;
				labeledVarDec.IlOffset = -2;
				expBlockStmt.Statements.Insert(0, labeledVarDec);
			}
			else
			{
				expBlockStmt.Statements.Insert(0, tempVarDeclStmt);
			}
			var blockStmt = new BlockStatement();
			var literalExp = new LiteralExpression();
			literalExp.Value = true;
			literalExp.IlOffset = -2;
			var assignExp = new AssignExpression();
			assignExp.IlOffset = -2;
			var tempRef = new VariableReferenceExpression();
			tempRef.Variable = tempVar;
			tempRef.IlOffset = -2;
			assignExp.Target = tempRef;
			assignExp.Expression = literalExp;
			var exitStmt = new ExpressionStatement();
			exitStmt.Expression = assignExp;
			exitStmt.IlOffset = -2;
			blockStmt.Statements.Add(exitStmt);
			varOffset++;
			var gotoEndStmt = TranslateHelper.CreateGoto(end, -2);
			blockStmt.Statements.Add(gotoEndStmt);
			var literalExp2 = new LiteralExpression();
			literalExp2.Value = false;
			literalExp2.IlOffset = -2;
			var assignExp2 = new AssignExpression();
			assignExp2.IlOffset = -2;
			var tempRef2 = new VariableReferenceExpression();
			tempRef2.Variable = tempVar;
			tempRef2.IlOffset = -2;
			assignExp2.Target = tempRef2;
			assignExp2.Expression = literalExp2;
			var exitStmt2 = new ExpressionStatement();
			exitStmt2.Expression = assignExp2;
			exitStmt2.IlOffset = -2;
			var labelExitS = TranslateHelper.CreateLabel(expParentOffset);
			labelExitS.Statement = exitStmt2;
			labelExitS.IlOffset = -2;
			blockStmt.Statements.Add(labelExitS);
			var gotoEndLabel = new LabeledStatement();
			gotoEndLabel.Name = gotoEndStmt.Name;
			blockStmt.Statements.Add(gotoEndLabel);
			var newConditionExp = new ConditionExpression();
			newConditionExp.Then = then;
			newConditionExp.Else = exp;
			newConditionExp.IlOffset = -2;
			var tempRef3 = new VariableReferenceExpression();
			tempRef3.Variable = tempVar;
			tempRef3.IlOffset = -2;
			newConditionExp.Condition = tempRef3;
			_ExpStack.Push(newConditionExp);
			return blockStmt;
		}

		/// <summary>
		/// If the last statement is an assignment, AssignInliner rewrites the top stack value with
		/// it and the statement is dropped. If the assignment target was a declaration, that
		/// declaration moves to the top of the method body so the variable stays declared. It
		/// returns false on an empty block or a non-assignment, which ends the callers' loops.
		/// </summary>
		Boolean FoldTrailingAssignment(IBlockStatement blockStatement)
		{
			if (blockStatement.Statements.Count > 0)
			{
				var assignExp = TranslateHelper.GetAssignExp(blockStatement.Statements[blockStatement.Statements.Count - 1]);
				if (assignExp != null)
				{
					var expression = PopExpression();
					expression = new AssignInliner(assignExp).VisitExpression(expression);
					PushExpression(expression);
					blockStatement.Statements.RemoveAt(blockStatement.Statements.Count - 1);
					var varDeclExp = assignExp.Target as IVariableDeclarationExpression;
					if (varDeclExp != null)
					{
						var methodBodyBlockStmt = (IBlockStatement)_Method.Body;
						methodBodyBlockStmt.Statements.Insert(0, TranslateHelper.CreateExpStatement(varDeclExp));
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Handles a store to the local whose index GetInstValue returns; -1 yields null. The value
		/// is only peeked, so on each null return except the parameter-expression case it stays on
		/// the stack as a folded value. Enumerator Current reads, fields whose names start with
		/// "&lt;&gt;" or contain "__CachedAnonymousMethodDelegate", Expression.Lambda calls,
		/// Expression-typed locals and GetEnumerator calls are excluded from folding.
		/// </summary>
		IExpression ParseAssignExpression(IInstruction instruction)
		{
			var index = GetInstValue(instruction);
			if (index == -1)
			{
				return null;
			}
			var expression = PeekExpression();
			var propExp = expression as IPropertyReferenceExpression;
			if (propExp != null && !IsEnumeratorCurrent(propExp) && TryFoldAddressOf(index, false, false))
			{
				return null;
			}
			var fieldExp = expression as IFieldReferenceExpression;
			if (fieldExp != null && !fieldExp.Field.Name.StartsWith("<>") && fieldExp.Field.Name.IndexOf("__CachedAnonymousMethodDelegate") == -1 && TryFoldAddressOf(index, false, false))
			{
				return null;
			}
			if (expression is IVariableReferenceExpression && TryFoldAddressOf(index, false, true))
			{
				return null;
			}
			var invokeExp = expression as IMethodInvokeExpression;
			if (invokeExp != null)
			{
				if (!TranslateHelper.IsExpressionFactoryCall(invokeExp, "Expression", 0, "Lambda", 1, 2) && !TranslateHelper.IsExpressionType(varDeclars[index].VariableType, "Expression", 1) && !IsGetEnumeratorInvoke(invokeExp) && TryFoldAddressOf(index, false, false))
				{
					return null;
				}
				if (TranslateHelper.IsParameterExpressionCreation(expression))
				{
					// Parameter-expression creations are popped and recorded in _VarRefAssignExps,
					// keyed by a reference to the variable, instead of producing an assignment.
					_VarRefAssignExps.Add(CreateVarRefExp(varDeclars[index], -1), PopExpression());
					return null;
				}
			}
			var offset = _Insts.Offset;
			IInstruction inst;
			// A folded array creation yields null only when the next instruction is call, callvirt
			// or stfld. The one-instruction look-ahead is rewound either way.
			if (expression is IArrayCreateExpression && TryFoldAddressOf(index, false, false))
			{
				offset = _Insts.Offset;
				inst = _Insts.MoveNext();
				if (inst.Code == OpCodes.Call || inst.Code == OpCodes.Callvirt || inst.Code == OpCodes.Stfld)
				{
					_Insts.Offset = offset;
					return null;
				}
				_Insts.Offset = offset;
			}
			if (!(expression is ILiteralExpression) && TryFoldAddressOf(index, true, false))
			{
				return null;
			}
			// Only when no fold applies is the value popped and assigned, with the store
			// instruction's offset on the variable reference.
			var variable = CreateVarRefExp(varDeclars[index], instruction.Offset);
			PopExpression();
			return CreateAssignExp(variable, expression, -2);
		}

		IStatement ParseExpStatement(IInstruction instruction)
		{
			var assignExp = ParseAssignExpression(instruction);
			if (assignExp != null)
			{
				return TranslateHelper.CreateExpStatement(assignExp);
			}
			return null;
		}

		IExpression CreateRefAssignExp(IInstruction instruction)
		{
			// The instruction's Value is the Int32 index given to CreateRefExp, and the stored
			// value is the top stack entry.
			var variable = CreateRefExp((Int32)instruction.Value, instruction.Offset);
			var expression = PopExpression();
			return CreateAssignExp(variable, expression, -2);
		}

		IStatement CreateRefAssignStatement(IInstruction instruction)
		{
			var assignExp = CreateRefAssignExp(instruction);
			if (assignExp != null)
			{
				return TranslateHelper.CreateExpStatement(assignExp);
			}
			return null;
		}

		IStatement CreateDefaultAssignStatement(IType type, Int32 offset)
		{
			// The target arrives as an address; it is unwrapped, so the assignment targets the
			// variable itself. A generic argument gets a default-of-type expression; any other
			// type gets an object creation with no constructor.
			var variableExp = PopExpression();
			var addressOfExp = variableExp as IAddressOfExpression;
			if (addressOfExp != null)
			{
				variableExp = addressOfExp.Expression;
			}
			var assignExp = new AssignExpression();
			assignExp.Target = variableExp;
			assignExp.IlOffset = -2;
			var genType = type as IGenericArgument;
			if (genType != null)
			{
				var genExp = new GenericDefaultExpression();
				genExp.GenericArgument = genType;
				genExp.IlOffset = offset;
				assignExp.Expression = genExp;
			}
			else
			{
				var objExp = new ObjectCreateExpression();
				objExp.Type = type;
				objExp.Constructor = null;
				objExp.IlOffset = offset;
				assignExp.Expression = objExp;
			}
			return TranslateHelper.CreateExpStatement(assignExp);
		}

		IStatement CreateMemoryInitializeStatement(Int32 offset)
		{
			var initBlkStmt = new MemoryInitializeStatement();
			// Operands are popped in reverse push order: length, then value, then the start
			// address.
			initBlkStmt.Length = PopExpression();
			initBlkStmt.Value = PopExpression();
			initBlkStmt.Offset = PopExpression();
			initBlkStmt.IlOffset = offset;
			return initBlkStmt;
		}

		IStatement CreateMemoryCopyStatement(Int32 offset)
		{
			var cpBlkStmt = new MemoryCopyStatement();
			// Popped in reverse push order: length, then source, then destination.
			cpBlkStmt.Length = PopExpression();
			cpBlkStmt.Source = PopExpression();
			cpBlkStmt.Destination = PopExpression();
			cpBlkStmt.IlOffset = offset;
			return cpBlkStmt;
		}
	}
}
