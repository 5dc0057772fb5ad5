/*
 * Turns call-site patterns in a method body back into readable dynamic expressions, and inlines
 * closure objects so their captured fields become plain locals. DynamicOptimizer first records
 * facts about each site in tables keyed by the site's field expression: the member name, the
 * operator or conversion type, the IL offsets of the setup statement and the compile-time argument
 * positions. Its Build methods later read those tables to make the matching dynamic node, so a
 * site must be recorded before it is built. IlOffsetCollector supplies the offsets.
 * AnonymousMethodOptimizer rewrites blocks in place, keeping its lookup tables per method.
 */
using System;
using System.Collections;
using Reflector.Cloning;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
namespace Reflector.Translation
{
	internal partial class OptimizerPipeline : CodeModelRewriter
	{
		private partial class DynamicOptimizer : CodeRewriterBase
		{
			/// <summary>
			/// Each table below is keyed by the site's field-reference expression. This one maps a
			/// method-call site to its literal method name.
			/// </summary>
			private readonly Hashtable invokeSites = new Hashtable();
			/// <summary>
			/// Maps property-get sites, and the next table property-set sites, to the literal
			/// property name.
			/// </summary>
			private readonly Hashtable getPropertyNames = new Hashtable();
			private readonly Hashtable setPropertyNames = new Hashtable();
			/// <summary>
			/// Indexer get and set sites are only flagged with true, since an indexer's name is
			/// always "Item".
			/// </summary>
			private readonly Hashtable getIndexerSites = new Hashtable();
			private readonly Hashtable indexerSetSites = new Hashtable();
			/// <summary>
			/// Maps a conversion site to the type taken from its typeof argument.
			/// </summary>
			private readonly Hashtable convertSites = new Hashtable();
			private readonly Hashtable unaryOperators = new Hashtable();
			private readonly Hashtable binaryOperators = new Hashtable();
			/// <summary>
			/// Maps a site to the ArrayList of IL offsets found in its setup statement. The Build
			/// methods copy these offsets onto the new node.
			/// </summary>
			private readonly Hashtable elidedOffsets = new Hashtable();
			/// <summary>
			/// Maps a site to the int[] from ReadCompileTimeTypePositions. The value is null when
			/// no argument-info array was recognised.
			/// </summary>
			private readonly Hashtable compileTimePositions = new Hashtable();
			/// <summary>
			/// Records an operator site when argument 1 is a field of a type named ExpressionType
			/// whose name is in the switch. Any other name returns false and leaves every table
			/// untouched. A unary name fills unaryOperators and a binary name fills
			/// binaryOperators, and BuildDynamicUnary and BuildDynamicBinary later read those
			/// tables.
			/// </summary>
			private bool TryRecordOperatorSite(IConditionStatement statement, IFieldReferenceExpression siteField, IMethodInvokeExpression invoke)
			{
				IFieldReferenceExpression operatorField = invoke.Arguments[1] as IFieldReferenceExpression;
				if (operatorField == null)
				{
					return false;
				}
				ITypeReferenceExpression operatorType = operatorField.Target as ITypeReferenceExpression;
				if (operatorType == null || operatorType.Type.Name != "ExpressionType")
				{
					return false;
				}
				// These start values are the results for "Negate" and "Add", so those cases only
				// need to set isUnary.
				UnaryOperator unaryOperator = UnaryOperator.Negate;
				BinaryOperator binaryOperator = BinaryOperator.Add;
				bool isUnary;
				switch (operatorField.Field.Name)
				{
				case "Negate":
					isUnary = true;
					break;
				case "Not":
					unaryOperator = UnaryOperator.BooleanNot;
					isUnary = true;
					break;
				// A checked and an unchecked form map to the same operator, so the rebuilt
				// expression does not tell them apart. The same holds for Multiply.
				case "Add":
				case "AddChecked":
					isUnary = false;
					break;
				case "And":
					binaryOperator = BinaryOperator.BitwiseAnd;
					isUnary = false;
					break;
				case "AndAlso":
					binaryOperator = BinaryOperator.BooleanAnd;
					isUnary = false;
					break;
				case "Divide":
					binaryOperator = BinaryOperator.Divide;
					isUnary = false;
					break;
				// "Equal" becomes IdentityEquality, the same operator that
				// AnonymousMethodOptimizer matches in its null-check tests.
				case "Equal":
					binaryOperator = BinaryOperator.IdentityEquality;
					isUnary = false;
					break;
				case "GreaterThan":
					binaryOperator = BinaryOperator.GreaterThan;
					isUnary = false;
					break;
				case "GreaterThanOrEqual":
					binaryOperator = BinaryOperator.GreaterThanOrEqual;
					isUnary = false;
					break;
				case "Multiply":
				case "MultiplyChecked":
					binaryOperator = BinaryOperator.Multiply;
					isUnary = false;
					break;
				case "LessThan":
					binaryOperator = BinaryOperator.LessThan;
					isUnary = false;
					break;
				case "LessThanOrEqual":
					binaryOperator = BinaryOperator.LessThanOrEqual;
					isUnary = false;
					break;
				default:
					return false;
				}
				if (isUnary)
				{
					this.unaryOperators[siteField] = unaryOperator;
				}
				else
				{
					this.binaryOperators[siteField] = binaryOperator;
				}
				// The offsets come from the whole condition statement, so they cover the site
				// setup that the rebuilt expression replaces.
				this.elidedOffsets[siteField] = IlOffsetCollector.CollectOffsets(statement);
				// Operator sites keep their argument-info array at index 3.
				this.compileTimePositions[siteField] = ReadCompileTimeTypePositions(invoke.Arguments[3] as IArrayCreateExpression);
				return true;
			}
			/// <summary>
			/// Records only the target type of a conversion site. No compile-time positions are
			/// stored for it.
			/// </summary>
			private bool TryRecordTypeOfSite(IConditionStatement statement, IFieldReferenceExpression siteField, IMethodInvokeExpression invoke)
			{
				ITypeOfExpression typeOf = invoke.Arguments[1] as ITypeOfExpression;
				if (typeOf != null)
				{
					this.convertSites[siteField] = typeOf.Type;
					this.elidedOffsets[siteField] = IlOffsetCollector.CollectOffsets(statement);
					return true;
				}
				return false;
			}
			/// <summary>
			/// Builds "target[indices] = value" for an indexer-set site. If argument 1 is a typeof,
			/// the target becomes a static type reference; otherwise it is the expression itself,
			/// and its variable may be marked dynamic.
			/// </summary>
			private AssignExpression BuildIndexerAssign(IMethodInvokeExpression invoke, IFieldReferenceExpression siteField)
			{
				DynamicPropertyIndexerExpression indexer = new DynamicPropertyIndexerExpression();
				DynamicPropertyReferenceExpression reference = new DynamicPropertyReferenceExpression();
				reference.PropertyName = "Item";
				reference.CompileTimeTypePositions = (int[])this.compileTimePositions[siteField];
				ITypeOfExpression typeOf = invoke.Arguments[1] as ITypeOfExpression;
				TypeReferenceExpression typeReference;
				if (typeOf != null)
				{
					typeReference = new TypeReferenceExpression();
					typeReference.Type = typeOf.Type as ITypeReference;
					reference.Target = typeReference;
				}
				else
				{
					reference.Target = invoke.Arguments[1];
					MarkVariableAsDynamic(reference.Target);
				}
				indexer.Target = reference;
				int index;
				// Indices run from argument 2 up to the second-to-last argument, and the last
				// argument is the value assigned. With 5 arguments, indices are 2 and 3 and the
				// value is 4.
				for (index = 2; index < invoke.Arguments.Count - 1; index++)
				{
					indexer.Indices.Add(invoke.Arguments[index]);
				}
				AssignExpression assign = new AssignExpression();
				assign.Target = indexer;
				assign.Expression = invoke.Arguments[invoke.Arguments.Count - 1];
				// Offsets are attached to the indexer node, not to the assignment, and only when
				// the site was recorded.
				if (this.elidedOffsets.Contains(siteField))
				{
					IElidedOffsetInfo offsetInfo = indexer;
					if (offsetInfo == null)
					{
						return assign;
					}

					foreach (int offset in (ArrayList)this.elidedOffsets[siteField])
					{
						offsetInfo.AddElidedOffset(offset);
					}
				}
				return assign;
			}
			/// <summary>
			/// Indexer set sites keep their argument-info array at index 2, unlike property and
			/// operator sites, which use index 3.
			/// </summary>
			private void RecordIndexerSetSite(IConditionStatement statement, IFieldReferenceExpression siteField, IMethodInvokeExpression invoke)
			{
				this.elidedOffsets[siteField] = IlOffsetCollector.CollectOffsets(statement);
				this.compileTimePositions[siteField] = ReadCompileTimeTypePositions(invoke.Arguments[2] as IArrayCreateExpression);
				this.indexerSetSites[siteField] = true;
			}
			/// <summary>
			/// Builds the read form of an indexer. Because there is no assigned value, every
			/// argument from index 2 to the end is an index.
			/// </summary>
			private DynamicPropertyIndexerExpression BuildIndexerGet(IMethodInvokeExpression invoke, IFieldReferenceExpression siteField)
			{
				DynamicPropertyIndexerExpression indexer = new DynamicPropertyIndexerExpression();
				DynamicPropertyReferenceExpression reference = new DynamicPropertyReferenceExpression();
				reference.PropertyName = "Item";
				reference.CompileTimeTypePositions = (int[])this.compileTimePositions[siteField];
				ITypeOfExpression typeOf = invoke.Arguments[1] as ITypeOfExpression;
				if (typeOf != null)
				{
					TypeReferenceExpression typeReference = new TypeReferenceExpression();
					typeReference.Type = typeOf.Type as ITypeReference;
					reference.Target = typeReference;
				}
				else
				{
					reference.Target = invoke.Arguments[1];
					MarkVariableAsDynamic(reference.Target);
				}
				indexer.Target = reference;
				for (int index = 2; index < invoke.Arguments.Count; index++)
				{
					indexer.Indices.Add(invoke.Arguments[index]);
				}
				if (this.elidedOffsets.Contains(siteField))
				{
					IElidedOffsetInfo offsetInfo = indexer;
					if (offsetInfo == null)
					{
						return indexer;
					}

					foreach (int offset in (ArrayList)this.elidedOffsets[siteField])
					{
						offsetInfo.AddElidedOffset(offset);
					}
				}
				return indexer;
			}
			private void RecordIndexerGetSite(IConditionStatement statement, IFieldReferenceExpression siteField, IMethodInvokeExpression invoke)
			{
				this.elidedOffsets[siteField] = IlOffsetCollector.CollectOffsets(statement);
				this.compileTimePositions[siteField] = ReadCompileTimeTypePositions(invoke.Arguments[2] as IArrayCreateExpression);
				this.getIndexerSites[siteField] = true;
			}
			/// <summary>
			/// Builds "target.Name = value" using the name recorded by TryRecordPropertySetSite. If
			/// the site was never recorded, the name read here is null.
			/// </summary>
			private AssignExpression BuildPropertySet(IMethodInvokeExpression invoke, IFieldReferenceExpression siteField)
			{
				string propertyName = (string)this.setPropertyNames[siteField];
				DynamicPropertyReferenceExpression reference = new DynamicPropertyReferenceExpression();
				reference.PropertyName = propertyName;
				reference.CompileTimeTypePositions = (int[])this.compileTimePositions[siteField];
				ITypeOfExpression typeOf = invoke.Arguments[1] as ITypeOfExpression;
				TypeReferenceExpression typeReference;
				if (typeOf != null)
				{
					typeReference = new TypeReferenceExpression();
					typeReference.Type = typeOf.Type as ITypeReference;
					reference.Target = typeReference;
				}
				else
				{
					reference.Target = invoke.Arguments[1];
					MarkVariableAsDynamic(reference.Target);
				}
				AssignExpression assign = new AssignExpression();
				assign.Target = reference;
				// For a property set, argument 2 is always the value, because a property set has
				// no index arguments.
				assign.Expression = invoke.Arguments[2];
				if (this.elidedOffsets.Contains(siteField))
				{
					IElidedOffsetInfo offsetInfo = reference;
					if (offsetInfo == null)
					{
						return assign;
					}

					foreach (int offset in (ArrayList)this.elidedOffsets[siteField])
					{
						offsetInfo.AddElidedOffset(offset);
					}
				}
				return assign;
			}
			/// <summary>
			/// Succeeds only when argument 1 is a string literal. Otherwise nothing is recorded,
			/// and the site stays untranslated.
			/// </summary>
			private bool TryRecordPropertySetSite(IConditionStatement statement, IFieldReferenceExpression siteField, IMethodInvokeExpression invoke)
			{
				if (TryStoreLiteralName(invoke.Arguments[1], this.setPropertyNames, siteField))
				{
					this.elidedOffsets[siteField] = IlOffsetCollector.CollectOffsets(statement);
					this.compileTimePositions[siteField] = ReadCompileTimeTypePositions(invoke.Arguments[3] as IArrayCreateExpression);
					return true;
				}
				return false;
			}
			/// <summary>
			/// Builds "target.Name" for a property get, with offsets attached directly to the
			/// reference node.
			/// </summary>
			private DynamicPropertyReferenceExpression BuildPropertyGet(IMethodInvokeExpression invoke, IFieldReferenceExpression siteField)
			{
				string propertyName = (string)this.getPropertyNames[siteField];
				DynamicPropertyReferenceExpression reference = new DynamicPropertyReferenceExpression();
				reference.PropertyName = propertyName;
				reference.CompileTimeTypePositions = (int[])this.compileTimePositions[siteField];
				ITypeOfExpression typeOf = invoke.Arguments[1] as ITypeOfExpression;
				if (typeOf != null)
				{
					TypeReferenceExpression typeReference = new TypeReferenceExpression();
					typeReference.Type = typeOf.Type as ITypeReference;
					reference.Target = typeReference;
				}
				else
				{
					reference.Target = invoke.Arguments[1];
					MarkVariableAsDynamic(reference.Target);
				}
				if (this.elidedOffsets.Contains(siteField))
				{
					IElidedOffsetInfo offsetInfo = reference;
					if (offsetInfo == null)
					{
						return reference;
					}

					foreach (int offset in (ArrayList)this.elidedOffsets[siteField])
					{
						offsetInfo.AddElidedOffset(offset);
					}
				}
				return reference;
			}
			private bool TryRecordPropertyGetSite(IConditionStatement statement, IFieldReferenceExpression siteField, IMethodInvokeExpression invoke)
			{
				if (TryStoreLiteralName(invoke.Arguments[1], this.getPropertyNames, siteField))
				{
					this.elidedOffsets[siteField] = IlOffsetCollector.CollectOffsets(statement);
					this.compileTimePositions[siteField] = ReadCompileTimeTypePositions(invoke.Arguments[3] as IArrayCreateExpression);
					return true;
				}
				return false;
			}
			/// <summary>
			/// Method sites keep the method name in argument 1, the same as property sites.
			/// </summary>
			private bool TryRecordMethodSite(IConditionStatement statement, IFieldReferenceExpression siteField, IMethodInvokeExpression invoke)
			{
				if (TryStoreLiteralName(invoke.Arguments[1], this.invokeSites, siteField))
				{
					this.elidedOffsets[siteField] = IlOffsetCollector.CollectOffsets(statement);
					// The argument-info array sits one slot later for method sites, at index 4.
					this.compileTimePositions[siteField] = ReadCompileTimeTypePositions(invoke.Arguments[4] as IArrayCreateExpression);
					return true;
				}
				return false;
			}
			/// <summary>
			/// Returns the zero-based positions of the argument-info entries whose flags include
			/// UseCompileTimeType. It returns null when the array is missing, its element type is
			/// not named CSharpArgumentInfo, or it has no initializer. It returns an empty array
			/// when no entry matches.
			/// </summary>
			private static int[] ReadCompileTimeTypePositions(IArrayCreateExpression arrayCreate)
			{
				if (arrayCreate == null)
				{
					return null;
				}
				ITypeReference elementType = arrayCreate.Type as ITypeReference;
				if (elementType == null || elementType.Name != "CSharpArgumentInfo")
				{
					return null;
				}
				IBlockExpression initializer = arrayCreate.Initializer;
				if (initializer == null)
				{
					return null;
				}
				ArrayList positions = new ArrayList();
				// Position counts every initializer element, including elements that are not
				// Create calls, so the indices stay aligned with the argument list.
				int position = 0;
				IMethodInvokeExpression createInvoke;
				IMethodReferenceExpression methodReferenceExpression;
				IMethodReference methodReference;
				ArrayList flags;
				int index;
				IBinaryExpression binary;
				IFieldReferenceExpression flagField;
				foreach (IExpression expression in initializer.Expressions)
				{
					createInvoke = expression as IMethodInvokeExpression;
					if (createInvoke != null && createInvoke.Arguments.Count == 2)
					{
						methodReferenceExpression = createInvoke.Method as IMethodReferenceExpression;
						if (methodReferenceExpression != null)
						{
							methodReference = methodReferenceExpression.Method;
							if (methodReference != null && methodReference.Name == "Create")
							{
								flags = new ArrayList();
								flags.Add(createInvoke.Arguments[0]);
								// Flags combined with a binary operator are flattened
								// breadth-first, because the loop appends both operands to the
								// same list while walking it. For example, given the elements
								// Create(None, x) and Create(UseCompileTimeType | Constant, y),
								// the second element is expanded to its two fields, the first one
								// matches, and the result is [1].
								for (index = 0; index < flags.Count; index++)
								{
									binary = flags[index] as IBinaryExpression;
									if (binary != null)
									{
										flags.Add(binary.Left);
										flags.Add(binary.Right);
									}
									flagField = flags[index] as IFieldReferenceExpression;
									if (flagField != null && flagField.Field.Name == "UseCompileTimeType")
									{
										positions.Add(position);
										break;
									}
								}
							}
						}
					}
					// The position is increased after every element, whether it matched or not.
					position++;
				}
				return (int[])positions.ToArray(typeof(int));
			}
			/// <summary>
			/// Stores the literal only when it is a string. Non-string or non-literal expressions
			/// return false and leave the table unchanged.
			/// </summary>
			private static bool TryStoreLiteralName(IExpression expression, Hashtable names, IFieldReferenceExpression siteField)
			{
				ILiteralExpression literal = expression as ILiteralExpression;
				if (literal != null)
				{
					string name = literal.Value as string;
					if (name != null)
					{
						names[siteField] = name;
						return true;
					}
				}
				return false;
			}
			/// <summary>
			/// Switches a variable's declaration to dynamic only when it is a dynamic-capable
			/// declaration that is not yet dynamic and whose type is named Object. Any other
			/// expression, or a variable typed otherwise, is left as it is.
			/// </summary>
			private static void MarkVariableAsDynamic(IExpression expression)
			{
				IVariableReferenceExpression variableReference = expression as IVariableReferenceExpression;
				if (variableReference != null && variableReference.Variable != null)
				{
					IVariableDeclaration declaration = variableReference.Variable.Resolve();
					IDynamicVariableDeclaration dynamicDeclaration = declaration as IDynamicVariableDeclaration;
					if (declaration != null && dynamicDeclaration != null && !dynamicDeclaration.Dynamic)
					{
						ITypeReference variableType = declaration.VariableType as ITypeReference;
						if (variableType != null && variableType.Name == "Object")
						{
							dynamicDeclaration.Dynamic = true;
						}
					}
				}
			}
			/// <summary>
			/// Argument 1 is the left operand and argument 2 the right one. Unboxing the operator
			/// throws if TryRecordOperatorSite did not record a binary operator for this site.
			/// </summary>
			private DynamicBinaryExpression BuildDynamicBinary(IMethodInvokeExpression invoke, IFieldReferenceExpression siteField)
			{
				DynamicBinaryExpression binary = new DynamicBinaryExpression();
				binary.Left = invoke.Arguments[1];
				binary.Right = invoke.Arguments[2];
				// The cast unboxes the operator stored by TryRecordOperatorSite. A missing entry
				// unboxes null and throws NullReferenceException.
				binary.Operator = (BinaryOperator)this.binaryOperators[siteField];
				binary.CompileTimeTypePositions = (int[])this.compileTimePositions[siteField];
				MarkVariableAsDynamic(binary.Left);
				MarkVariableAsDynamic(binary.Right);
				if (this.elidedOffsets.Contains(siteField))
				{
					IElidedOffsetInfo offsetInfo = binary;
					if (offsetInfo == null)
					{
						return binary;
					}

					foreach (int offset in (ArrayList)this.elidedOffsets[siteField])
					{
						offsetInfo.AddElidedOffset(offset);
					}
				}
				return binary;
			}
			/// <summary>
			/// Builds the unary form from argument 1 and the recorded operator. Like the binary
			/// form, it needs a prior successful operator record for the site.
			/// </summary>
			private DynamicUnaryExpression BuildDynamicUnary(IMethodInvokeExpression invoke, IFieldReferenceExpression siteField)
			{
				DynamicUnaryExpression unary = new DynamicUnaryExpression();
				unary.Expression = invoke.Arguments[1];
				unary.Operator = (UnaryOperator)this.unaryOperators[siteField];
				unary.CompileTimeTypePositions = (int[])this.compileTimePositions[siteField];
				if (this.elidedOffsets.Contains(siteField))
				{
					IElidedOffsetInfo offsetInfo = unary;
					if (offsetInfo == null)
					{
						return unary;
					}

					foreach (int offset in (ArrayList)this.elidedOffsets[siteField])
					{
						offsetInfo.AddElidedOffset(offset);
					}
				}
				return unary;
			}
			/// <summary>
			/// Builds a call to a dynamic method reference. Arguments from index 2 onward become
			/// call arguments, and argument 1 decides between a static type target and an instance
			/// target.
			/// </summary>
			private MethodInvokeExpression BuildDynamicMethodCall(IMethodInvokeExpression invoke, IFieldReferenceExpression siteField)
			{
				string methodName = (string)this.invokeSites[siteField];
				DynamicMethodReferenceExpression method = new DynamicMethodReferenceExpression();
				method.MethodName = methodName;
				method.CompileTimeTypePositions = (int[])this.compileTimePositions[siteField];
				ITypeOfExpression typeOf = invoke.Arguments[1] as ITypeOfExpression;
				TypeReferenceExpression typeReference;
				if (typeOf != null)
				{
					typeReference = new TypeReferenceExpression();
					typeReference.Type = typeOf.Type as ITypeReference;
					method.Target = typeReference;
				}
				else
				{
					method.Target = invoke.Arguments[1];
					MarkVariableAsDynamic(method.Target);
				}
				MethodInvokeExpression call = new MethodInvokeExpression();
				call.Method = method;
				for (int index = 2; index < invoke.Arguments.Count; index++)
				{
					call.Arguments.Add(invoke.Arguments[index]);
				}
				// Offsets go on the method reference rather than on the call expression that is
				// returned.
				if (this.elidedOffsets.Contains(siteField))
				{
					IElidedOffsetInfo offsetInfo = method;
					if (offsetInfo == null)
					{
						return call;
					}

					foreach (int offset in (ArrayList)this.elidedOffsets[siteField])
					{
						offsetInfo.AddElidedOffset(offset);
					}
				}
				return call;
			}
		}
		/// <summary>
		/// Gathers the non-negative IL offsets of every expression inside a statement, in visit
		/// order. Negative offsets, such as the -2 given to nodes built by
		/// AnonymousMethodOptimizer, are skipped.
		/// </summary>
		private class IlOffsetCollector : CodeModelVisitor
		{
			public override void VisitExpression(IExpression value)
			{
				IHasIlOffset offsetHolder = value;
				// The offset is recorded before the children are visited, so the list is in
				// pre-order.
				if (offsetHolder != null && offsetHolder.IlOffset >= 0)
				{
					this.offsets.Add(offsetHolder.IlOffset);
				}
				base.VisitExpression(value);
			}
			private readonly ArrayList offsets = new ArrayList();
			/// <summary>
			/// A new collector is used for each call, so every statement gets its own list, which
			/// the caller then owns.
			/// </summary>
			public static ArrayList CollectOffsets(IConditionStatement statement)
			{
				IlOffsetCollector collector = new IlOffsetCollector();
				collector.VisitConditionStatement(statement);
				return collector.offsets;
			}
		}
		private partial class AnonymousMethodOptimizer : CodeRewriterBase
		{
			/// <summary>
			/// Clears the per-method replacement tables before and after the visit, so mappings
			/// from one method never reach another.
			/// </summary>
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration value)
			{
				// Seeds new variable identifiers from the method, so inlined locals do not collide
				// with existing ones.
				this.nextIdentifier = TranslateHelper.GetNextVariableIdentifier(value);
				this.redirectedFields.Clear();
				this.fieldReplacements.Clear();
				IMethodDeclaration result = base.VisitMethodDeclaration(value);
				this.redirectedFields.Clear();
				this.fieldReplacements.Clear();
				return result;
			}
			/// <summary>
			/// Makes two passes over the block. The first replaces a parameterless closure-object
			/// creation with one local per field and drops aliases of that object. The second
			/// removes null-checked delegate caches whose cache is used only once, and then the
			/// base visit runs on the result.
			/// </summary>
			public override IStatement VisitBlockStatement(IBlockStatement value)
			{
				for (int index = 0; index < value.Statements.Count; index++)
				{
					IAssignExpression assign = TranslateHelper.GetAssignExp(value.Statements[index]);
					if (assign == null)
					{
						continue;
					}
					IVariableReferenceExpression closureVariable = assign.Target as IVariableReferenceExpression;
					IObjectCreateExpression creation = assign.Expression as IObjectCreateExpression;
					// The match requires no constructor arguments and an initializer made only of
					// member initializers, so the creation can be split into plain assignments.
					if (closureVariable != null && creation != null && creation.Arguments.Count == 0 && TranslateHelper.AllAreMemberInitializers(creation.Initializer))
					{
						ITypeDeclaration displayClass = ResolveDisplayClass(creation.Type as ITypeReference);
						if (displayClass != null)
						{
							// Each member initializer becomes its own statement placed just after
							// the creation, keeping its order. The initializer is then cleared.
							if (creation.Initializer != null && creation.Initializer.Expressions.Count > 0)
							{
								for (int memberIndex = 0; memberIndex < creation.Initializer.Expressions.Count; memberIndex++)
								{
									IMemberInitializerExpression initializer = (IMemberInitializerExpression)creation.Initializer.Expressions[memberIndex];
									IAssignExpression memberAssign = new AssignExpression();
									memberAssign.Expression = initializer.Value;
									// The value -2 marks a synthesized node, so IlOffsetCollector
									// ignores it.
									memberAssign.IlOffset = -2;
									if (initializer.Member is IPropertyReference)
									{
										IPropertyReferenceExpression propertyTarget = new PropertyReferenceExpression();
										propertyTarget.Property = (IPropertyReference)initializer.Member;
										propertyTarget.Target = assign.Target;
										propertyTarget.IlOffset = initializer.IlOffset;
										memberAssign.Target = propertyTarget;
									}
									if (initializer.Member is IFieldReference)
									{
										IFieldReferenceExpression fieldTarget = new FieldReferenceExpression();
										fieldTarget.Field = (IFieldReference)initializer.Member;
										fieldTarget.Target = assign.Target;
										fieldTarget.IlOffset = -2;
										memberAssign.Target = fieldTarget;
									}
									IExpressionStatement memberStatement = new ExpressionStatement();
									memberStatement.Expression = memberAssign;
									value.Statements.Insert(index + memberIndex + 1, memberStatement);
								}
								creation.Initializer = null;
							}
							// The creation statement is removed, so the member assignments now
							// start at index.
							value.Statements.RemoveAt(index);
							// Fields are inserted at index in reverse order, so the declarations
							// end up in field order, before the member assignments. For fields a
							// and b, the block becomes: declare a, declare b, then the
							// assignments.
							for (int fieldIndex = displayClass.Fields.Count - 1; fieldIndex >= 0; fieldIndex--)
							{
								IFieldDeclaration field = displayClass.Fields[fieldIndex];
								this.capturedFields.Add(field.Name);
								IVariableDeclaration variable = new VariableDeclaration();
								variable.Name = field.Name;
								variable.VariableType = field.FieldType;
								variable.Identifier = this.nextIdentifier++;
								variable.Symbol = true;
								variable.IntroducedViaAnonymousMethod = true;
								IVariableDeclarationExpression declaration = new VariableDeclarationExpression();
								declaration.Variable = variable;
								declaration.IlOffset = -2;
								IExpressionStatement declarationStatement = new ExpressionStatement();
								declarationStatement.Expression = declaration;
								value.Statements.Insert(index, declarationStatement);
								IVariableReferenceExpression variableReference = TranslateHelper.CreateVarRefExp(variable);
								IFieldReferenceExpression closureField = new FieldReferenceExpression();
								closureField.Target = closureVariable;
								closureField.Field = field;
								closureField.IlOffset = -2;
								// Maps "closure.field" to the new local. Reads through this table
								// are replaced with the local.
								this.fieldReplacements.Add(closureField, variableReference);
								IFieldReferenceExpression thisField = new FieldReferenceExpression();
								thisField.Target = new ThisReferenceExpression();
								thisField.Field = field;
								thisField.IlOffset = -2;
								// Maps "this.field" to the same local, so code that reached the
								// field through this is redirected as well.
								this.redirectedFields.Add(thisField, variableReference);
								this.displayClassVariables.Add(closureVariable);
							}
						}
					}
					// Handles "alias = closure" where the closure is already inlined. Every field
					// mapping of the closure is duplicated with alias as the target, and the alias
					// statement is removed.
					IVariableReferenceExpression source = assign.Expression as IVariableReferenceExpression;
					if (source != null && this.displayClassVariables.Contains(source))
					{
						IVariableDeclarationExpression aliasDeclaration = assign.Target as IVariableDeclarationExpression;
						if (aliasDeclaration != null)
						{
							VariableReferenceExpression aliasReference = new VariableReferenceExpression();
							aliasReference.Variable = new VariableReference(aliasDeclaration.Variable);
							aliasReference.IlOffset = aliasDeclaration.IlOffset;
							// A new table is filled instead of adding to fieldReplacements,
							// because that table's keys are being enumerated.
							Hashtable replacements = new Hashtable();
							foreach (IFieldReferenceExpression fieldReference in this.fieldReplacements.Keys)
							{
								replacements.Add(fieldReference, this.fieldReplacements[fieldReference]);
								if (fieldReference.Target.Equals(source))
								{
									IFieldReferenceExpression aliasField = (IFieldReferenceExpression)new MemoryModelCloner().VisitFieldReferenceExpression(fieldReference);
									aliasField.Target = aliasReference;
									replacements.Add(aliasField, this.fieldReplacements[fieldReference]);
								}
							}
							// The new table holds every old entry plus the alias entries.
							this.fieldReplacements = replacements;
							value.Statements.RemoveAt(index);
							// Steps back so the statement that moved into the removed slot is
							// examined.
							index--;
						}
					}
				}
				// Matches "if (cache == null) cache = delegate" with no else, where the cache is a
				// closure reference and is referenced exactly once in the statements after it.
				for (int index = 0; index < value.Statements.Count; index++)
				{
					IConditionStatement condition = value.Statements[index] as IConditionStatement;
					if (condition != null && condition.Then.Statements.Count == 1 && condition.Else.Statements.Count == 0)
					{
						IBinaryExpression test = condition.Condition as IBinaryExpression;
						if (test != null && test.Operator == BinaryOperator.IdentityEquality)
						{
							ILiteralExpression literal = test.Right as ILiteralExpression;
							if (literal != null && literal.Value == null && IsClosureReference(test.Left))
							{
								IAssignExpression cacheAssign = TranslateHelper.GetAssignExp(condition.Then.Statements[0]);
								if (cacheAssign != null && test.Left.Equals(cacheAssign.Target))
								{
									IDelegateCreateExpression delegateCreate = cacheAssign.Expression as IDelegateCreateExpression;
									if (delegateCreate != null && CountReferences(value, index + 1, value.Statements.Count, test.Left) == 1)
									{
										IAnonymousMethodExpression anonymousMethod = GetAnonymousMethod(delegateCreate);
										if (anonymousMethod != null)
										{
											// The caching if is removed before CollectAssignments
											// scans the rest of the block from the same index.
											value.Statements.RemoveAt(index);
											CollectAssignments(value, index, value.Statements.Count, test.Left, anonymousMethod);
											// Steps back so the statement that moved into this
											// slot is also tested.
											index--;
										}
									}
								}
							}
						}
					}
				}
				return base.VisitBlockStatement(value);
			}
		}
	}
}
