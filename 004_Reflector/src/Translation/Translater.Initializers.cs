/*
 * Translates an IL method body into code-model statements, then folds statement sequences into
 * initializer syntax. The public TranslateMethodDeclaration fills state that the helpers here
 * share: the _Insts offset cursor, _Lables, varDeclars and _Names. It then hands the instruction
 * range to ParseBlockStatement. The instruction-matching helpers (TryInlineLabeledAssign,
 * CollectVariablesWithMethodCall, ParsePlacementNew) save _Insts.Offset and restore it whenever a
 * pattern fails, so the cursor moves only on a match. The static Parse* methods rewrite a block in
 * place. They merge trailing assignments, Add calls or element stores into the preceding creation
 * expression and return the index of the statement that absorbed them, or -1 when nothing changed.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Reflector.Cloning;

namespace Reflector.Translation
{
	internal sealed partial class Translater
	{
		# region CheckMethodStatement

		/// <summary>
		/// Visitor that sets IlOffset to -3 on every expression it reaches. The parent is stamped
		/// before base descends into its children, so one Visit call marks a whole tree.
		/// </summary>
		private sealed class ExpressionScanner:CodeModelVisitor
		{
			public override void VisitExpression(IExpression expression)
			{
				expression.IlOffset = -3;
				base.VisitExpression(expression);
			}
		}

		/// <summary>
		/// Rewriter that turns the first variable reference equal to the stored assignment's target
		/// into a new assignment of that target. The enclosing use then holds the assignment
		/// inline. Later references are left as they are.
		/// </summary>
		private sealed class AssignInliner:CodeModelRewriter
		{
			private IAssignExpression targetAssignment;
			/// <summary>
			/// Set once the first replacement happens. An instance therefore rewrites at most one
			/// reference over its whole life, even when it is reused on other trees.
			/// </summary>
			private bool targetReplaced;
			public AssignInliner(IAssignExpression assignment) {this.targetAssignment = assignment; }
			public override IExpression VisitVariableReferenceExpression(IVariableReferenceExpression expression)
			{
				if (!this.targetReplaced && expression.Equals(this.targetAssignment.Target)) 
				{
					IAssignExpression assign = new AssignExpression();
					assign.Target = expression;
					assign.Expression = this.targetAssignment.Expression;
					// The synthesized assignment keeps the IL offset of the assignment it
					// replaces, not that of the reference.
					assign.IlOffset = this.targetAssignment.IlOffset;
					this.targetReplaced = true;
					return assign;
				}
				else 
				{
					return base.VisitVariableReferenceExpression(expression);
				}
			}
		}

		#endregion

		/// <summary>
		/// True only for a call with no arguments, made through a method reference named
		/// GetEnumerator whose declaring type is non-generic IEnumerable, or the generic
		/// IEnumerable checked by IsType with the extra argument 1. The same method declared on a
		/// concrete collection type does not match, because the declaring type itself is compared.
		/// </summary>
		private bool IsGetEnumeratorInvoke(IMethodInvokeExpression invoke)
		{
			IMethodReferenceExpression methodExpression = invoke.Method as IMethodReferenceExpression;
			if (methodExpression != null && invoke.Arguments.Count == 0) 
			{
				IMethodReference method = methodExpression.Method;
				if (method.Name == "GetEnumerator" && (TranslateHelper.IsType(method.DeclaringType, "System.Collections", "IEnumerable") || TranslateHelper.IsType(method.DeclaringType, "System.Collections.Generic", "IEnumerable", 1))) 
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// If the statement at index, or the statement behind its label, assigns a local, and the
		/// next non-Nop instruction loads that same local, the assignment is taken out and its
		/// right side is returned. The caller uses that value in place of the load. Otherwise the
		/// cursor is restored and null is returned.
		/// </summary>
		private IExpression TryInlineLabeledAssign(IBlockStatement block, int index)
		{
			ILabeledStatement labeled = block.Statements[index] as ILabeledStatement;
			IAssignExpression assign = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(block, index));
			if (assign != null) 
			{
				IVariableReferenceExpression target = assign.Target as IVariableReferenceExpression;
				if (target != null) 
				{
					// Resolve yields the declaration, and its position in varDeclars is the IL
					// local slot, because varDeclars is filled in body order. A variable not
					// declared in this body gives -1 and ends the attempt.
					int variableIndex = Array.IndexOf(varDeclars, target.Variable.Resolve());
					if (variableIndex != -1) 
					{
						int savedOffset = this._Insts.Offset;
						int loadIndex = -1;
						// The scan stops at a label offset, because another path can jump there
						// and reach the load without this assignment. If a label comes before any
						// non-Nop instruction, loadIndex stays -1.
						while (!this._Lables.Contains(this._Insts.Offset)) 
						{
							IInstruction inst = this._Insts.MoveNext();
							if (inst.Code != Code.Nop) 
							{
								loadIndex = this.GetLoadLocalIndex(inst);
								break;
							}
						}
						// On success the cursor stays past the load, so that load instruction is
						// consumed by the inlining.
						if (loadIndex != -1 && variableIndex == loadIndex && this.CanTreatLocalAsInline(loadIndex)) 
						{
							// A labeled statement keeps its label with an empty body, so jumps to
							// it still have a target. An unlabeled statement is removed outright.
							if (labeled != null) 
							{
								labeled.Statement = null;
							}
							else 
							{
								block.Statements.RemoveAt(index);
							}
							return assign.Expression;
						}
						// Any mismatch after the cursor moved puts it back, so the instruction
						// stream is unchanged for the caller.
						this._Insts.Offset = savedOffset;
					}
				}
			}
			return null;
		}

		# region ParsePropertyFieldRef

		/// <summary>
		/// Folds the block's last statement, when it assigns a field or property, into an object
		/// initializer. Example: "v = new P(); v.X = 1;" becomes "v = new P() { X = 1 };" and the
		/// method returns 0. One level of nesting is handled: "v.In.X = e" becomes "In = { X = e
		/// }". An assignment whose target is itself a new expression also folds. Each call absorbs
		/// at most one statement.
		/// </summary>
		internal static int ParsePropertyFieldRef(IBlockStatement block, IVariableDeclaration[] variables)
		{
			if (block.Statements.Count > 0) 
			{
				IExpressionStatement lastStatement = block.Statements[block.Statements.Count - 1] as IExpressionStatement;
				if (lastStatement != null) 
				{
					IAssignExpression assign = lastStatement.Expression as IAssignExpression;
					if (assign != null) 
					{
						IVariableReferenceExpression createdVariable = null;
						IObjectCreateExpression createExpression = null;
						if (block.Statements.Count > 1) 
						{
							// The previous statement is looked for behind a possible label.
							// ParseMethodInvoke instead reads its previous statement directly.
							IExpressionStatement previousStatement = TranslateHelper.GetLabeledTrueStatement(block, block.Statements.Count - 2) as IExpressionStatement;
							if (previousStatement != null) 
							{
								IAssignExpression previousAssign = previousStatement.Expression as IAssignExpression;
								if (previousAssign != null) 
								{
									IObjectCreateExpression previousCreate = previousAssign.Expression as IObjectCreateExpression;
									if (previousCreate != null) 
									{
										createdVariable = previousAssign.Target as IVariableReferenceExpression;
										createExpression = previousCreate;
									}
								}
							}
						}
						IExpression memberTarget = null;
						IMemberReference member = null;
						IFieldReferenceExpression fieldReference = assign.Target as IFieldReferenceExpression;
						if (fieldReference != null) 
						{
							memberTarget = fieldReference.Target;
							member = fieldReference.Field;
						}
						// A field and a property reference cannot both match one target, so at
						// most one of the two blocks sets memberTarget and member.
						IPropertyReferenceExpression propertyReference = assign.Target as IPropertyReferenceExpression;
						if (propertyReference != null) 
						{
							memberTarget = propertyReference.Target;
							member = propertyReference.Property;
						}
						if (memberTarget != null && member != null) 
						{
							if (createExpression != null && createdVariable != null) 
							{
								// A created variable listed in variables is never folded.
								if (Array.IndexOf(variables, createdVariable.Variable.Resolve()) == -1) 
								{
									// The empty initializer block is attached before the fold
									// conditions are checked. A creation that then fails them
									// still ends up with an empty initializer.
									if (createExpression.Initializer == null) 
									{
										createExpression.Initializer = new BlockExpression();
										createExpression.Initializer.IlOffset = -2;
									}
									// The assignment must be to the created variable itself. The
									// existing initializer must hold only member initializers. The
									// value must not read the variable, so "v.X = v.Y" is kept as
									// a statement.
									if (memberTarget.Equals(createdVariable) && TranslateHelper.AllAreMemberInitializers(createExpression.Initializer) && !TranslateHelper.IsVariableUsedIn(createdVariable.Variable.Resolve(), assign.Expression)) 
									{
										IMemberInitializerExpression initializer = new MemberInitializerExpression();
										initializer.Member = member;
										initializer.Value = assign.Expression;
										initializer.IlOffset = -2;
										createExpression.Initializer.Expressions.Add(initializer);
										block.Statements.RemoveAt(block.Statements.Count - 1);
										// After the assignment is removed, Count - 1 is the
										// creation statement. A block of 2 statements shrinks to 1
										// and the method returns 0.
										return block.Statements.Count - 1;
									}
									// Peels one member access off the target, so for "v.In.X = e"
									// parentMember is In and memberTarget becomes v.
									IMemberReference parentMember = null;
									IPropertyReferenceExpression parentProperty = memberTarget as IPropertyReferenceExpression;
									if (parentProperty != null) 
									{
										parentMember = parentProperty.Property;
										memberTarget = parentProperty.Target;
									}
									IFieldReferenceExpression parentField = memberTarget as IFieldReferenceExpression;
									if (parentField != null) 
									{
										parentMember = parentField.Field;
										memberTarget = parentField.Target;
									}
									if (parentMember != null && memberTarget.Equals(createdVariable)) 
									{
										IBlockExpression nestedBlock = new BlockExpression();
										nestedBlock.IlOffset = -2;
										// An existing In initializer is reused, so consecutive
										// assignments to v.In.* gather in one nested block.
										IMemberInitializerExpression parentInitializer = TranslateHelper.FindMemberInitializer(createExpression.Initializer, parentMember);
										if (parentInitializer == null) 
										{
											nestedBlock = new BlockExpression();
											nestedBlock.IlOffset = -2;
											parentInitializer = new MemberInitializerExpression();
											parentInitializer.Member = parentMember;
											parentInitializer.Value = nestedBlock;
											parentInitializer.IlOffset = -2;
											createExpression.Initializer.Expressions.Add(parentInitializer);
										}
										else 
										{
											// If In was initialized with something other than a
											// block, the cast yields null and no fold happens.
											nestedBlock = parentInitializer.Value as IBlockExpression;
										}
										if (nestedBlock != null && TranslateHelper.AllAreMemberInitializers(nestedBlock)) 
										{
											IMemberInitializerExpression nestedInitializer = new MemberInitializerExpression();
											nestedInitializer.Member = member;
											nestedInitializer.Value = assign.Expression;
											nestedInitializer.IlOffset = -2;
											nestedBlock.Expressions.Add(nestedInitializer);
											block.Statements.RemoveAt(block.Statements.Count - 1);
											return block.Statements.Count - 1;
										}
									}
								}
							}
							else 
							{
								// With no preceding creation statement, the target itself may be a
								// creation, as in "new T().X = e". The statement is replaced by
								// that creation carrying the new member initializer.
								createExpression = memberTarget as IObjectCreateExpression;
								if (createExpression != null && TranslateHelper.AllAreMemberInitializers(createExpression.Initializer)) 
								{
									if (createExpression.Initializer == null) 
									{
										createExpression.Initializer = new BlockExpression();
										createExpression.Initializer.IlOffset = -2;
									}
									if (TranslateHelper.AllAreMemberInitializers(createExpression.Initializer)) 
									{
										IMemberInitializerExpression memberInitializer = new MemberInitializerExpression();
										memberInitializer.Member = member;
										memberInitializer.Value = assign.Expression;
										memberInitializer.IlOffset = -2;
										createExpression.Initializer.Expressions.Add(memberInitializer);
										lastStatement.Expression = createExpression;
										return block.Statements.Count - 1;
									}
								}
							}
						}
					}
				}
			}
			return -1;
		}

		# endregion

		# region ParseMethodInvoke

		/// <summary>
		/// Folds a trailing single-argument Add call, on a type that ImplementsICollection accepts,
		/// into a collection initializer. Example: "v = new L(); v.Add(a);" becomes "v = new L() {
		/// a };" and returns 0. "v.Items.Add(a)" becomes "Items = { a }". A bare "new L().Add(a)"
		/// also folds. The result is -1 when nothing matched.
		/// </summary>
		internal static int ParseMethodInvoke(IBlockStatement block)
		{
			if (block.Statements.Count > 0) 
			{
				IExpressionStatement lastStatement = block.Statements[block.Statements.Count - 1] as IExpressionStatement;
				if (lastStatement != null) 
				{
					IMethodInvokeExpression invoke = lastStatement.Expression as IMethodInvokeExpression;
					if (invoke != null) 
					{
						IMethodReferenceExpression methodReference = invoke.Method as IMethodReferenceExpression;
						if (methodReference != null && methodReference.Method.Name == "Add" && methodReference.Method.Parameters.Count == 1 && TranslateHelper.ImplementsICollection(methodReference.Method.DeclaringType)) 
						{
							IVariableReferenceExpression createdVariable = null;
							IObjectCreateExpression createExpression = null;
							if (block.Statements.Count > 1) 
							{
								IExpressionStatement previousStatement = block.Statements[block.Statements.Count - 2] as IExpressionStatement;
								if (previousStatement != null) 
								{
									IAssignExpression previousAssign = previousStatement.Expression as IAssignExpression;
									if (previousAssign != null) 
									{
										IObjectCreateExpression previousCreate = previousAssign.Expression as IObjectCreateExpression;
										if (previousCreate != null) 
										{
											createdVariable = previousAssign.Target as IVariableReferenceExpression;
											createExpression = previousCreate;
										}
									}
								}
							}
							IExpression collectionTarget = methodReference.Target;
							// Casts on the receiver are stripped, so "((IList)v).Add(a)" still
							// matches v.
							while (collectionTarget is ICastExpression) 
							{
								ICastExpression cast = collectionTarget as ICastExpression;
								collectionTarget = cast.Expression;
							}
							if (createExpression != null && createdVariable != null) 
							{
								// The initializer block is created before the checks, so a failed
								// fold leaves an empty block on the creation.
								if (createExpression.Initializer == null) 
								{
									createExpression.Initializer = new BlockExpression();
									createExpression.Initializer.IlOffset = -2;
								}
								// Collection items go in only when the block holds no member
								// initializers, so the two kinds are never mixed. The item must
								// not read the variable being created.
								if (collectionTarget.Equals(createdVariable) && TranslateHelper.HasNoMemberInitializers(createExpression.Initializer) && !TranslateHelper.IsVariableUsedIn(createdVariable.Variable.Resolve(), invoke.Arguments[0])) 
								{
									createExpression.Initializer.Expressions.Add(invoke.Arguments[0]);
									block.Statements.RemoveAt(block.Statements.Count - 1);
									return block.Statements.Count - 1;
								}
								// Peels one member access, as in ParsePropertyFieldRef, to reach
								// "v.Items" for a nested collection initializer.
								IMemberReference parentMember = null;
								IPropertyReferenceExpression parentProperty = collectionTarget as IPropertyReferenceExpression;
								if (parentProperty != null) 
								{
									parentMember = parentProperty.Property;
									collectionTarget = parentProperty.Target;
								}
								IFieldReferenceExpression parentField = collectionTarget as IFieldReferenceExpression;
								if (parentField != null) 
								{
									parentMember = parentField.Field;
									collectionTarget = parentField.Target;
								}
								if (parentMember != null && collectionTarget.Equals(createdVariable)) 
								{
									IBlockExpression nestedBlock = new BlockExpression();
									nestedBlock.IlOffset = -2;
									IMemberInitializerExpression parentInitializer = TranslateHelper.FindMemberInitializer(createExpression.Initializer, parentMember);
									if (parentInitializer == null) 
									{
										nestedBlock = new BlockExpression();
										nestedBlock.IlOffset = -2;
										parentInitializer = new MemberInitializerExpression();
										parentInitializer.Member = parentMember;
										parentInitializer.Value = nestedBlock;
										parentInitializer.IlOffset = -2;
										createExpression.Initializer.Expressions.Add(parentInitializer);
									}
									else 
									{
										nestedBlock = parentInitializer.Value as IBlockExpression;
									}
									if (nestedBlock != null && TranslateHelper.HasNoMemberInitializers(nestedBlock)) 
									{
										nestedBlock.Expressions.Add(invoke.Arguments[0]);
										block.Statements.RemoveAt(block.Statements.Count - 1);
										return block.Statements.Count - 1;
									}
								}
							}
							else 
							{
								// No preceding creation statement: the receiver may be a bare
								// creation, which then replaces the call statement.
								createExpression = collectionTarget as IObjectCreateExpression;
								if (createExpression != null) 
								{
									if (createExpression.Initializer == null) 
									{
										createExpression.Initializer = new BlockExpression();
										createExpression.Initializer.IlOffset = -2;
									}
									if (TranslateHelper.HasNoMemberInitializers(createExpression.Initializer)) 
									{
										createExpression.Initializer.Expressions.Add(invoke.Arguments[0]);
										lastStatement.Expression = createExpression;
										return block.Statements.Count - 1;
									}
								}
							}
						}
					}
				}
			}
			return -1;
		}

		# endregion

		# region ParseArrayAssign

		/// <summary>
		/// Finds the first statement assigning an array creation whose dimensions are all integer
		/// literals, with the first one above zero. It checks that the statements after it store
		/// every element in row-major order, builds nested initializer blocks from those values and
		/// removes the stores. Example: "a = new int[2]; a[0] = 5; a[1] = 7;" gets initializer {5,
		/// 7}, and the method returns 0. A broken sequence moves the search on to the next
		/// statement.
		/// </summary>
		internal static int ParseArrayAssign(IBlockStatement block)
		{
			for (int index = 0; index < block.Statements.Count; index++) 
			{
				IAssignExpression assign = TranslateHelper.GetAssignExp(TranslateHelper.GetLabeledTrueStatement(block, index));
				if (assign != null) 
				{
					IArrayCreateExpression arrayCreate = assign.Expression as IArrayCreateExpression;
					if (arrayCreate != null) 
					{
						int[] dimensions = ToIntArray(arrayCreate.Dimensions);
						if (dimensions != null && dimensions.Length > 0 && dimensions[0] > 0) 
						{
							bool matched = true;
							int current = index;
							// Starts with every index 0, the first element expected.
							int[] indices = new int[dimensions.Length];
							IBlockExpression initializer = new BlockExpression();
							initializer.IlOffset = -2;
							// Each pass takes the next statement as the element at the current
							// indices, so at least one element store is required.
							do 
							{
								current++;
								// Reaching the end of the block before every element was matched
								// fails this creation.
								if (current >= block.Statements.Count) 
								{
									matched = false;
									break;
								}
								IExpression value = MatchArrayElementValue(block, current, assign.Target, indices);
								if (value == null) 
								{
									matched = false;
									break;
								}
								if (!AddToNestedInitializer(initializer, indices, value)) 
								{
									matched = false;
									break;
								}
							} 
							while (AdvanceIndices(indices, dimensions, dimensions.Length - 1));
							if (matched) 
							{
								arrayCreate.Initializer = initializer;
								// Removal runs backwards from the last store consumed, so earlier
								// positions keep their indices.
								for (int removeIndex = current; removeIndex >= index + 1; removeIndex--) 
								{
									block.Statements.RemoveAt(removeIndex);
								}
								return index;
							}
						}
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Odometer increment with the last position fastest. With dims [2,3], [0,2] becomes [1,0]
		/// and returns true. [1,2] wraps both positions to [0,0] and returns false.
		/// </summary>
		private static bool AdvanceIndices(int[] indices, int[] dimensions, int position)
		{
			indices[position]++;
			if (indices[position] >= dimensions[position]) 
			{
				indices[position] = 0;
				position--;
				return position >= 0 && AdvanceIndices(indices, dimensions, position);
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Scans the whole instruction stream for a local load, then an ldftn of a method that
		/// MatchesCompilerGeneratedName pairs with the current method, then a newobj of a delegate
		/// constructor. It returns the declarations of those locals, one entry per occurrence, so
		/// duplicates are possible. varDeclars must already hold this method's locals. The cursor
		/// ends where it started.
		/// </summary>
		private IVariableDeclaration[] CollectVariablesWithMethodCall()
		{
			ArrayList result = new ArrayList();
			int savedOffset = this._Insts.Offset;
			this._Insts.Offset = 0;
			while (this._Insts.Offset < this._Insts.EndOffset) 
			{
				IInstruction inst = this._Insts.MoveNext();
				int localIndex = this.GetLoadLocalIndex(inst);
				if (localIndex != -1) 
				{
					// On a mismatch the cursor goes back to just after the load, so the next
					// instruction is examined again as a possible load. A full match continues
					// after the newobj.
					int nextOffset = this._Insts.Offset;
					IInstruction loadFunction = this._Insts.MoveNext();
					if (loadFunction.Code == Code.Ldftn) 
					{
						IMethodReference function = (IMethodReference)loadFunction.Value;
						if (TranslateHelper.MatchesCompilerGeneratedName(function, this.Method)) 
						{
							IInstruction createInst = this._Insts.MoveNext();
							if (createInst.Code == Code.Newobj) 
							{
								IMethodReference constructor = (IMethodReference)createInst.Value;
								if (TranslateHelper.IsDelegateConstructor(constructor)) 
								{
									IVariableDeclaration variable = this.varDeclars[localIndex];
									result.Add(variable);
									continue;
								}
							}
						}
					}
					this._Insts.Offset = nextOffset;
				}
			}
			this._Insts.Offset = savedOffset;
			IVariableDeclaration[] variables = new IVariableDeclaration[result.Count];
			result.CopyTo(variables, 0);
			return variables;
		}

		/// <summary>
		/// Returns null as soon as any entry is not an int literal. An empty collection yields an
		/// empty array, which ParseArrayAssign rejects by length.
		/// </summary>
		private static int[] ToIntArray(IExpressionCollection expressions)
		{
			int[] values = new int[expressions.Count];
			for (int i = 0; i < expressions.Count; i++) 
			{
				ILiteralExpression literal = expressions[i] as ILiteralExpression;
				if (literal != null && literal.Value is int) 
				{
					values[i] = (int)literal.Value;
				}
				else 
				{
					return null;
				}
			}
			return values;
		}

		/// <summary>
		/// Returns the stored value only when the statement assigns into the same array with
		/// literal indices exactly equal to the expected ones. Out-of-order stores therefore fail.
		/// The statement is read without the label unwrapping used for the creation statement.
		/// </summary>
		private static IExpression MatchArrayElementValue(IBlockStatement block, int statementIndex, IExpression arrayTarget, int[] indices)
		{
			IAssignExpression assign = TranslateHelper.GetAssignExp(block.Statements[statementIndex]);
			if (assign != null) 
			{
				IArrayIndexerExpression indexer = assign.Target as IArrayIndexerExpression;
				if (indexer != null && indexer.Target.Equals(arrayTarget)) 
				{
					int[] elementIndices = ToIntArray(indexer.Indices);
					if (elementIndices != null && elementIndices.Length == indices.Length) 
					{
						for (int i = 0; i < elementIndices.Length; i++) 
						{
							if (!elementIndices[i].Equals(indices[i])) 
							{
								return null;
							}
						}
						return assign.Expression;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Places value in a tree of blocks with one level per dimension. Every index must equal
		/// the current count at its level, so values only append. For a 2x2 array, [0,0] creates
		/// row block 0, [0,1] appends to it, and [1,0] creates row block 1. An index past the end
		/// returns false.
		/// </summary>
		private static bool AddToNestedInitializer(IBlockExpression initializer, int[] indices, IExpression value)
		{
			if (indices.Length == 1) 
			{
				if (indices[0] != initializer.Expressions.Count) 
				{
					return false;
				}
				initializer.Expressions.Add(value);
				return true;
			}
			int[] remaining = new int[indices.Length - 1];
			Array.Copy(indices, 1, remaining, 0, remaining.Length);
			if (indices[0] < initializer.Expressions.Count) 
			{
				// The cast holds because non-final levels only ever receive blocks from this
				// method.
				IBlockExpression nested = (IBlockExpression)initializer.Expressions[indices[0]];
				return AddToNestedInitializer(nested, remaining, value);
			}
			else if (indices[0] == initializer.Expressions.Count) 
			{
				IBlockExpression created = new BlockExpression();
				created.IlOffset = -2;
				initializer.Expressions.Add(created);
				return AddToNestedInitializer(created, remaining, value);
			}
			else
			{
				return false;
			}
		}

		# endregion

		# region ParseNewDelete

		/// <summary>
		/// Matches a fixed instruction sequence at the cursor. It starts with a call to a
		/// module-level "new(uint)" that returns a pointer, stores the result in a temp and
		/// branches on null. The non-null path calls a module-level ".{ctor}" on it. Both paths
		/// join, store into a result local, leave, and pass the temp to a module-level void
		/// "delete". The sequence becomes one statement, "result = new T()", where T is the
		/// pointer's element type. On any mismatch the cursor is restored and null is returned.
		/// </summary>
		private IStatement ParsePlacementNew()
		{
			int savedOffset = this._Insts.Offset;
			IInstruction newCall = this._Insts.MoveNext();
			if (newCall.Code == Code.Call) 
			{
				IMethodReference newMethod = newCall.Value as IMethodReference;
				if (newMethod != null && newMethod.Name == "new" && TranslateHelper.IsType(newMethod.DeclaringType, String.Empty, "<Module>") && newMethod.Parameters.Count == 1 && TranslateHelper.IsType(newMethod.Parameters[0].ParameterType, "System", "UInt32") && newMethod.ReturnType.Type is IPointerType) 
				{
					// The next instruction must give a local index through GetInstValue, and the
					// one after must load that same local.
					int tempIndex = this.GetInstValue(this._Insts.MoveNext());
					if (tempIndex != -1 && tempIndex == this.GetLoadLocalIndex(this._Insts.MoveNext())) 
					{
						IInstruction nullBranch = this._Insts.MoveNext();
						if (nullBranch.Code == Code.Brfalse_S && tempIndex == this.GetLoadLocalIndex(this._Insts.MoveNext())) 
						{
							IInstruction ctorCall = this._Insts.MoveNext();
							if (ctorCall.Code == Code.Call) 
							{
								IMethodReference ctor = ctorCall.Value as IMethodReference;
								if (ctor != null && ctor.Name.EndsWith(".{ctor}") && TranslateHelper.IsType(ctor.DeclaringType, String.Empty, "<Module>") && ctor.Parameters.Count == 1 && ctor.Parameters[0].ParameterType.Equals(ctor.ReturnType.Type) && ctor.Parameters[0].ParameterType is IPointerType && this._Insts.MoveNext().Code == Code.Pop && tempIndex == this.GetLoadLocalIndex(this._Insts.MoveNext()) && this._Insts.MoveNext().Code == Code.Ldsflda && this._Insts.MoveNext().Code == Code.Stind_I4 && tempIndex == this.GetLoadLocalIndex(this._Insts.MoveNext())) 
								{
									IInstruction endBranch = this._Insts.MoveNext();
									if (endBranch.Code == Code.Br_S) 
									{
										int nullOffset = this._Insts.Offset;
										// The null branch must land right after the unconditional
										// branch, on an instruction pushing 0. The unconditional
										// branch must land right after that, so both paths reach
										// the result store.
										if (nullOffset.Equals(nullBranch.Value) && this._Insts.MoveNext().Code == Code.Ldc_I4_0) 
										{
											if (this._Insts.Offset.Equals(endBranch.Value)) 
											{
												int resultIndex = this.GetInstValue(this._Insts.MoveNext());
												if (resultIndex != -1 && this._Insts.MoveNext().Code == Code.Leave_S && tempIndex == this.GetLoadLocalIndex(this._Insts.MoveNext()) && this.CanTreatLocalAsInline(tempIndex)) 
												{
													IInstruction deleteCall = this._Insts.MoveNext();
													if (deleteCall.Code == Code.Call) 
													{
														IMethodReference deleteMethod = deleteCall.Value as IMethodReference;
														if (deleteMethod != null && deleteMethod.Name == "delete" && TranslateHelper.IsType(deleteMethod.DeclaringType, String.Empty, "<Module>") && deleteMethod.Parameters.Count == 1 && deleteMethod.Parameters[0].ParameterType is IPointerType && TranslateHelper.IsVoidType(deleteMethod.ReturnType.Type)) 
														{
															IPointerType pointerType = (IPointerType)ctor.Parameters[0].ParameterType;
															IVariableDeclaration resultVariable = this.varDeclars[resultIndex];
															// The result local must have exactly the
															// constructor's pointer type. Otherwise the sequence
															// is not folded.
															if (resultVariable.VariableType.Equals(pointerType)) 
															{
																IObjectCreateExpression create = new ObjectCreateExpression();
																create.Type = pointerType.ElementType;
																IAssignExpression assign = new AssignExpression();
																assign.Target = TranslateHelper.CreateVarRefExp(resultVariable);
																assign.Expression = create;
																assign.IlOffset = -2;
																// Success leaves the cursor after the delete call,
																// so every matched instruction is consumed.
																return TranslateHelper.CreateExpStatement(assign);
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			this._Insts.Offset = savedOffset;
			return null;
		}

		# endregion
		
		# region Expression Helper

		private IExpression CreateIntLiteral(int value)
		{
			return TranslateHelper.CreateLitExp(value);
		}

		/// <summary>
		/// Clones only argument, field, variable, address-of and dereference references, with a new
		/// MemoryModelCloner per call. Any other expression gives null, which callers must handle.
		/// </summary>
		private IExpression CopyReferenceExpression(IExpression expression)
		{
			IArgumentReferenceExpression argumentReference = expression as IArgumentReferenceExpression;
			if (argumentReference != null) 
			{
				return new MemoryModelCloner().VisitArgumentReferenceExpression(argumentReference);
			}
			IFieldReferenceExpression fieldReference = expression as IFieldReferenceExpression;
			if (fieldReference != null) 
			{
				return new MemoryModelCloner().VisitFieldReferenceExpression(fieldReference);
			}
			IVariableReferenceExpression variableReference = expression as IVariableReferenceExpression;
			if (variableReference != null) 
			{
				return new MemoryModelCloner().VisitVariableReferenceExpression(variableReference);
			}
			IAddressOfExpression addressOf = expression as IAddressOfExpression;
			if (addressOf != null) 
			{
				return new MemoryModelCloner().VisitAddressOfExpression(addressOf);
			}
			IAddressDereferenceExpression addressDereference = expression as IAddressDereferenceExpression;
			if (addressDereference != null) 
			{
				return new MemoryModelCloner().VisitAddressDereferenceExpression(addressDereference);
			}
			return null;
		}

		# endregion
		
		/// <summary>
		/// Both Peek and Pop throw on an empty stack and report the cursor offset as four hex
		/// digits. Offset 26 appears as "001A".
		/// </summary>
		private IExpression PeekExpression()
		{
			if (this._ExpStack.Count == 0) 
			{
				throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "Expression stack is empty at offset {0}.", this._Insts.Offset.ToString("X4", CultureInfo.InvariantCulture)));
			}
			return this._ExpStack.Peek();
		}

		private IExpression PopExpression()
		{
			if (this._ExpStack.Count == 0) 
			{
				throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "Expression stack is empty at offset {0}.", this._Insts.Offset.ToString("X4", CultureInfo.InvariantCulture)));
			}
			return this._ExpStack.Pop();
		}

		private void PushExpression(IExpression expression)
		{
			this._ExpStack.Push(expression);
		}

		/// <summary>
		/// First translates the instructions in their stored order. Any exception triggers a second
		/// attempt with the instructions reordered by RemoveNoneUsedGoto. The first exception is
		/// discarded. If the retry fails too, the body becomes a single comment carrying the
		/// retry's message.
		/// </summary>
		public void TranslateMethodDeclaration(IMethodDeclaration method, IMethodBody body)
		{
			try
			{
				this.TranslateMethodDeclaration(method, body, false);
			}
			catch
			{
				try
				{
					this.TranslateMethodDeclaration(method, body, true);
				}
				catch (Exception exception)
				{
					IBlockStatement errorBody = new BlockStatement();
					// A fresh block replaces whatever partial body the failed attempt left on the
					// method.
					method.Body = errorBody;
					ICommentStatement comment = new CommentStatement();
					comment.Comment = new Comment();
					comment.Comment.Text = "Translated Error! " + exception.Message;
					errorBody.Statements.Insert(0, comment);
				}
			}
		}

		/// <summary>
		/// hashTable is cleared and _Method is set before the early return. A method with no body,
		/// abstract or native/runtime/internal-call/DllImport is left with its Body unchanged.
		/// </summary>
		private void TranslateMethodDeclaration(IMethodDeclaration method, IMethodBody body, bool optFlow)
		{
			this.hashTable.Clear();
			this._Method = method;
			if (body == null || method.Abstract || IsNativeCode() || IsRuntimeCode() || IsInternalCall() || IsDllImport()) 
			{
				return;
			}
			IExceptionHandlerCollection handlerCollection = body.ExceptionHandlers;
			IExceptionHandler[] handlers = new IExceptionHandler[handlerCollection.Count];
			handlerCollection.CopyTo(handlers, 0);
			IBlockStatement methodBody = new BlockStatement();
			method.Body = methodBody;
			IInstructionCollection instructionCollection = body.Instructions;
			IInstruction[] instructions = new IInstruction[instructionCollection.Count];
			instructionCollection.CopyTo(instructions, 0);
			// Labels below are built from this same, possibly reordered array, so label and
			// instruction offsets agree.
			if (optFlow) 
			{
				instructions = this.RemoveNoneUsedGoto(instructions);
			}
			this.exceptionHandlers = handlers;
			this._Insts = new InstructionProcessor(instructions);
			// EndOffset -1 means the size of the last instruction could not be found. The body
			// then gets only an "Invalid method body." comment.
			if (this._Insts.EndOffset == -1) 
			{
				ICommentStatement comment = new CommentStatement();
				comment.Comment = new Comment();
				comment.Comment.Text = "Invalid method body.";
				methodBody.Statements.Insert(0, comment);
				return;
			}
			this._Lables = new LabelCollection(instructions, handlers);
			IParameterDeclarationCollection parameters = method.Parameters;
			// Parameter names go into _Names before local names.
			for (int i = 0; i < parameters.Count; i++) 
			{
				this._Names.Add(parameters[i].Name);
			}
			IVariableDeclarationCollection localVariables = body.LocalVariables;
			this.localVariableCount = localVariables.Count;
			this.varDeclars = new IVariableDeclaration[localVariables.Count];
			// Every local gets a declaration statement at the top of the body. This happens even
			// when there are no instructions to parse.
			for (int i = 0; i < localVariables.Count; i++) 
			{
				this.varDeclars[i] = localVariables[i];
				this._Names.Add(this.varDeclars[i].Name);
				methodBody.Statements.Add(TranslateHelper.CreateExpStatement(TranslateHelper.CreateVarDecExp(this.varDeclars[i])));
			}
			// EndOffset 0 covers an empty body or a lone ret. Only the declarations remain.
			if (this._Insts.EndOffset == 0) 
			{
				return;
			}
			IBlockStatement parsedBlock = this.ParseBlockStatement(0, this._Insts.EndOffset);
			methodBody.Statements.AddRange(parsedBlock.Statements);
			TranslateHelper.HasMatchedGotos(method);
		}

		/// <summary>
		/// Reorders instructions so code follows the unconditional branch that reaches it. Each
		/// pass walks the array, adding instructions not yet taken. On a br or br.s it continues
		/// from the branch target. Passes repeat until all are taken. Example: [A, br→D, C, D, E]
		/// becomes [A, br, D, E, C]. Offsets are kept. Duplicate offsets throw in Dictionary.Add,
		/// and a branch to a missing offset throws KeyNotFoundException.
		/// </summary>
		private IInstruction[] RemoveNoneUsedGoto(IInstruction[] insts)
		{
			if (insts == null || insts.Length < 1) 
			{
				return insts;
			}
			List<IInstruction> ordered = new List<IInstruction>();
			Dictionary<int, IInstruction> byOffset = new Dictionary<int, IInstruction>();
			foreach (IInstruction inst in insts) 
			{
				byOffset.Add(inst.Offset, inst);
			}
			while (ordered.Count < byOffset.Count) 
			{
				for (int i = 0; i < insts.Length; i++) 
				{
					if (!ordered.Contains(insts[i])) 
					{
						ordered.Add(insts[i]);
						if ((insts[i].Code == Code.Br_S || insts[i].Code == Code.Br)) 
						{
							int targetOffset = (int)insts[i].Value;
							IInstruction targetInst = byOffset[targetOffset];
							// Minus one because the loop's increment then lands exactly on the
							// target. A target already taken is just skipped.
							i = Array.IndexOf(insts, targetInst) - 1;
						}
					}
				}
			}
			insts = ordered.ToArray();
			return insts;
		}

		private sealed partial class InstructionProcessor
		{
		    private IInstruction[] _insts;
			private int _Offset;
			private Comparer _comparer = new Comparer();
			private int _instIndex;
			/// <summary>
			/// One past the last instruction's bytes. It is 0 when there is nothing to parse and -1
			/// when the last instruction's size is unknown.
			/// </summary>
			private int _EndOffset;
			/// <summary>
			/// EndOffset is the highest instruction offset plus that instruction's size. A last
			/// instruction at offset 16 with size 1 gives 17. An empty array, or a body that is a
			/// single ret, keeps 0.
			/// </summary>
			public InstructionProcessor(IInstruction[] instructions)
			{
				this._insts = instructions;
				this._EndOffset = 0;
				if (this._insts.Length != 0) 
				{
					if (_insts.Length != 1 || (_insts[0].Code != Code.Ret)) 
					{
						IInstruction last = null;
						int maxOffset = 0;
						foreach (IInstruction inst in this._insts) 
						{
							if (inst.Offset > maxOffset) 
							{
								last = inst;
								maxOffset = inst.Offset;
							}
						}
						int size = TranslateHelper.SizeOfInstruction(last);
						this._EndOffset = size != -1 ? last.Offset + size : -1;
					}
				}
			}
			public IInstruction MoveNext()
			{
				return this.Find(this._Offset, true);
			}
		}
	}
}
