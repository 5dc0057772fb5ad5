namespace Reflector.Translation {
	using Reflector.Cloning;
	using Reflector.CodeModel;
	using System;
	using System.Collections;
	internal partial class OptimizerPipeline : CodeModelRewriter {
		private partial class LambdaExpressionOptimizer : OptimizerPipeline.CodeRewriterBase {
			/// <summary>
			/// Maps variable references to their replacement references while a lambda is being
			/// rebuilt; a key may be registered only once at a time, which RegisterLambdaVariables
			/// enforces.
			/// </summary>
			private System.Collections.IDictionary lambdaVariables = new Hashtable();
			private int nextVariableId = -1;
			/// <summary>
			/// Accepts only a one-dimensional array creation whose element type
			/// TranslateHelper.IsExpressionType matches, and returns its rebuilt elements; for
			/// example new Expression[0] gives an empty array, while new Expression[2] with no
			/// initializer, or an initializer with any element that cannot be rebuilt, gives null.
			/// </summary>
			private IExpression[] ToExpressionArray(IExpression value) {
				IExpression[] result = null;
				IArrayCreateExpression arrayCreate = value as IArrayCreateExpression;
				if ((arrayCreate != null) && TranslateHelper.IsExpressionType(arrayCreate.Type, "Expression", 0) && (arrayCreate.Dimensions.Count == 1)) {
					IBlockExpression initializer = arrayCreate.Initializer;
					if (initializer != null) {
						result = new IExpression[initializer.Expressions.Count];
						for (int index = 0; index < initializer.Expressions.Count; index++) {
							// One element that cannot be rebuilt makes the whole array unusable,
							// so the method returns null rather than a partly filled array.
							result[index] = this.RebuildExpression(initializer.Expressions[index]);
							if (result[index] == null) {
								return null;
							}
						}
						return result;
					}
					// Without an initializer the elements are unknown, so only a length given as
					// the literal zero can still be turned into an array.
					if (TranslateHelper.IsLiteralEqualTo(arrayCreate.Dimensions[0], 0)) {
						result = new IExpression[0];
					}
				}
				return result;
			}
			/// <summary>
			/// Accepts either one variable reference, giving a one-element array, or a
			/// one-dimensional ParameterExpression array whose elements are all references or
			/// inline assignments of a newly created ParameterExpression to a reference; any other
			/// element makes the result null.
			/// </summary>
			private static IVariableReferenceExpression[] ToVariableReferences(IExpression value) {
				IVariableReferenceExpression[] result = null;
				IVariableReferenceExpression variableReference = value as IVariableReferenceExpression;
				if (variableReference != null) {
					IVariableReferenceExpression[] single = new IVariableReferenceExpression[1];
					single[0] = variableReference;
					result = single;
				}
				IArrayCreateExpression arrayCreate = value as IArrayCreateExpression;
				if ((arrayCreate != null) && TranslateHelper.IsExpressionType(arrayCreate.Type, "ParameterExpression", 0) && (arrayCreate.Dimensions.Count == 1)) {
					IBlockExpression initializer = arrayCreate.Initializer;
					// With no initializer the elements cannot be checked, so the method returns
					// whatever the single-reference check above produced.
					if (initializer == null) {
						return result;
					}
					result = new IVariableReferenceExpression[initializer.Expressions.Count];
					for (int index = 0; index < initializer.Expressions.Count; index++) {
						variableReference = initializer.Expressions[index] as IVariableReferenceExpression;
						if (variableReference == null) {
							IAssignExpression assign = initializer.Expressions[index] as IAssignExpression;
							// In the inline form p = Expression.Parameter(...) inside the array,
							// the assignment target is the variable that the element stands for.
							if ((assign != null) && TranslateHelper.IsParameterExpressionCreation(assign.Expression)) {
								variableReference = assign.Target as IVariableReferenceExpression;
							}
						}
						if (variableReference == null) {
							return null;
						}
						result[index] = variableReference;
					}
				}
				return result;
			}
			/// <summary>
			/// All keys are checked before any is added, so a clash throws NotSupportedException
			/// and leaves lambdaVariables unchanged instead of half registered; on success it
			/// returns true.
			/// </summary>
			private bool RegisterLambdaVariables(System.Collections.IDictionary variables) {
				foreach (DictionaryEntry entry in variables) {
					if (this.lambdaVariables.Contains(entry.Key)) {
						throw new System.NotSupportedException("Unable to register lambda expression variable.");
					}
				}
				foreach (DictionaryEntry entry in variables) {
					this.lambdaVariables.Add(entry.Key, entry.Value);
				}
				return true;
			}
			/// <summary>
			/// Removing a key that is not present is a no-op for Hashtable, so unregistering the
			/// same dictionary twice does not throw.
			/// </summary>
			private void UnregisterLambdaVariables(System.Collections.IDictionary variables) {
				foreach (DictionaryEntry entry in variables) {
					this.lambdaVariables.Remove(entry.Key);
				}
			}
			/// <summary>
			/// Returns a fresh clone of the mapped replacement, so the same node object is not
			/// placed at several points in the tree; null means the reference has no mapping.
			/// </summary>
			private static IExpression ResolveCapturedVariable(IVariableReferenceExpression value, System.Collections.IDictionary variables) {
				if (variables.Contains(value)) {
					IVariableReferenceExpression replacement = (IVariableReferenceExpression) variables[value];
					return new MemoryModelCloner().VisitVariableReferenceExpression(replacement);
				}
				return null;
			}
			/// <summary>
			/// An assignment that stores a newly created ParameterExpression into a mapped variable
			/// is replaced as a whole by a clone of that variable's replacement reference.
			/// </summary>
			private static IExpression ResolveAssignedVariable(IAssignExpression value, System.Collections.IDictionary variables) {
				if (TranslateHelper.IsParameterExpressionCreation(value.Expression) && variables.Contains(value.Target)) {
					IVariableReferenceExpression replacement = (IVariableReferenceExpression) variables[value.Target];
					return new MemoryModelCloner().VisitVariableReferenceExpression(replacement);
				}
				return null;
			}
			/// <summary>
			/// With two arguments the rebuilt operands form a BinaryExpression using the given
			/// operator; with three, where the third is a cast to MethodInfo of a methodof a static
			/// two-parameter method, they become a call to that method instead, e.g. Op(left,
			/// right). Any other case, or an operand that cannot be rebuilt, gives null.
			/// </summary>
			private IExpression TranslateBinaryOperation(BinaryOperator binaryOperator, IExpressionCollection arguments) {
				IExpression left = this.RebuildExpression(arguments[0]);
				IExpression right = this.RebuildExpression(arguments[1]);
				if (((arguments.Count == 2) && (left != null)) && (right != null)) {
					IBinaryExpression binary = new Reflector.CodeModel.Memory.BinaryExpression();
					binary.Operator = binaryOperator;
					binary.Left = left;
					binary.Right = right;
					binary.IlOffset = -2;
					return binary;
				}
				if (((arguments.Count == 3) && (left != null)) && (right != null)) {
					ICastExpression cast = arguments[2] as ICastExpression;
					if ((cast != null) && TranslateHelper.IsType(cast.TargetType, "System.Reflection", "MethodInfo")) {
						IMethodOfExpression methodOf = cast.Expression as IMethodOfExpression;
						// The method must be static with exactly two parameters, so that left and
						// right fill its argument list in order.
						if (((methodOf != null) && (methodOf.Method.Parameters.Count == 2)) && !methodOf.Method.HasThis) {
							ITypeReferenceExpression typeReference = new Reflector.CodeModel.Memory.TypeReferenceExpression();
							// A static call is written against the declaring type, so the target
							// is a type reference rather than an instance.
							typeReference.Type = (ITypeReference) methodOf.Method.DeclaringType;
							IMethodReferenceExpression methodReference = new Reflector.CodeModel.Memory.MethodReferenceExpression();
							methodReference.Method = methodOf.Method;
							methodReference.Target = typeReference;
							methodReference.IlOffset = cast.IlOffset;
							IMethodInvokeExpression invoke = new Reflector.CodeModel.Memory.MethodInvokeExpression();
							invoke.Method = methodReference;
							invoke.IlOffset = -2;
							invoke.Arguments.Add(left);
							invoke.Arguments.Add(right);
							return invoke;
						}
					}
				}
				return null;
			}
			/// <summary>
			/// A typeof first argument becomes new T() with no arguments; a ConstructorInfo cast of
			/// a methodof becomes a call to that constructor, with arguments taken from the second
			/// argument's Expression array. Returns null when neither shape matches or the argument
			/// array cannot be converted.
			/// </summary>
			private IObjectCreateExpression TranslateConstructorCall(IMethodInvokeExpression value) {
				ITypeOfExpression typeOf = value.Arguments[0] as ITypeOfExpression;
				if (typeOf != null) {
					IObjectCreateExpression objectCreate = new Reflector.CodeModel.Memory.ObjectCreateExpression();
					objectCreate.Type = typeOf.Type;
					objectCreate.IlOffset = value.IlOffset;
					return objectCreate;
				}
				ICastExpression cast = value.Arguments[0] as ICastExpression;
				if ((cast != null) && TranslateHelper.IsType(cast.TargetType, "System.Reflection", "ConstructorInfo")) {
					IMethodOfExpression methodOf = cast.Expression as IMethodOfExpression;
					if (methodOf != null) {
						IObjectCreateExpression constructorCall = new Reflector.CodeModel.Memory.ObjectCreateExpression();
						constructorCall.Type = methodOf.Method.DeclaringType;
						constructorCall.Constructor = methodOf.Method;
						constructorCall.IlOffset = value.IlOffset;
						// A parameterless constructor does not read the second argument at all, so
						// its shape does not matter in that case.
						if (methodOf.Method.Parameters.Count > 0) {
							IExpression[] constructorArguments = this.ToExpressionArray(value.Arguments[1]);
							// Failing argument conversion rejects the whole constructor call, so
							// no object creation is built with too few arguments.
							if (constructorArguments == null) {
								return null;
							}
							constructorCall.Arguments.AddRange(constructorArguments);
						}
						return constructorCall;
					}
				}
				return null;
			}
			/// <summary>
			/// A literal null operand is turned into a reference to the given type, so the member
			/// is written against the type rather than against null; any other operand is rebuilt
			/// normally.
			/// </summary>
			private IExpression ResolveOperandOrType(IExpression value, IType type) {
				if (TranslateHelper.IsLiteralEqualTo(value, null)) {
					return TranslateHelper.CreateTypeRefExp((ITypeReference) type);
				}
				return this.RebuildExpression(value);
			}
			/// <summary>
			/// Replaces anonymous methods that come down to a single return statement with lambda
			/// expressions whose parameters are new variables, when the containing type allows
			/// lambda types.
			/// </summary>
			private class LambdaExpander : OptimizerPipeline.CodeRewriterBase {
				/// <summary>
				/// Identifier handed to the next lambda parameter; reset for each method
				/// declaration and incremented once per parameter created.
				/// </summary>
				private int nextParameterId;
				public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration value) {
					// This must be set before the base visit, because anonymous methods in this
					// method are only reached during that visit.
					this.nextParameterId = TranslateHelper.GetNextVariableIdentifier(value);
					value = base.VisitMethodDeclaration(value);
					return value;
				}
				public override IExpression VisitAnonymousMethodExpression(IAnonymousMethodExpression value) {
					IMethodDeclaration currentMethod = (IMethodDeclaration) base.GetCurrentMember();
					if (TranslateHelper.CanCreateLambdaType(this.GetContainingType())) {
						// For a body of the form declare-and-assign then return, the return
						// expression is rewritten with the variable and its assigned value and the
						// declaration is removed, but only when the variable is referenced exactly
						// once in the return; with zero or several uses the body stays at two
						// statements and no lambda is made.
						if (value.Body.Statements.Count == 2) {
							IAssignExpression assign = TranslateHelper.GetAssignExp(value.Body.Statements[0]);
							IMethodReturnStatement returnStatement = value.Body.Statements[1] as IMethodReturnStatement;
							if (((assign != null) && (returnStatement != null)) && (returnStatement.Expression != null)) {
								IVariableDeclarationExpression declaration = assign.Target as IVariableDeclarationExpression;
								if (declaration != null) {
									OptimizerPipeline.VariableUsageCounter counter = new OptimizerPipeline.VariableUsageCounter();
									counter.VisitStatement(returnStatement);
									if (counter.GetReferenceCount(declaration.Variable) == 1) {
										returnStatement.Expression = new OptimizerPipeline.AssignmentCollector(TranslateHelper.CreateVarRefExp(declaration.Variable), assign.Expression).VisitExpression(returnStatement.Expression);
										value.Body.Statements.RemoveAt(0);
									}
								}
							}
						}
						// Only a body that is now a lone return statement becomes a lambda; every
						// other shape goes to the base visit unchanged.
						if (value.Body.Statements.Count == 1) {
							IMethodReturnStatement returnStatement = value.Body.Statements[0] as IMethodReturnStatement;
							if (returnStatement != null) {
								ILambdaExpression lambda = new Reflector.CodeModel.Memory.LambdaExpression();
								lambda.IlOffset = -2;
								lambda.CapturedMethodDeclaration = value.CapturedMethodDeclaration;
								// Each parameter becomes a new symbol variable with the same name
								// and type and a fresh identifier, and argument references in the
								// return are replaced by references to it; with two parameters and
								// nextParameterId at 5, they get 5 and 6.
								for (int index = 0; index < value.Parameters.Count; index++) {
									IVariableDeclaration variable = new Reflector.CodeModel.Memory.VariableDeclaration();
									variable.VariableType = value.Parameters[index].ParameterType;
									variable.Name = value.Parameters[index].Name;
									variable.Identifier = this.nextParameterId++;
									variable.Symbol = true;
									new OptimizerPipeline.VariableReplacer(TranslateHelper.CreateArgRefExp(value.Parameters[index]), TranslateHelper.CreateVarRefExp(variable)).VisitStatement(returnStatement);
									lambda.Parameters.Add(variable);
								}
								// The returned expression alone becomes the lambda body, and the
								// return statement is dropped.
								lambda.Body = returnStatement.Expression;
								return lambda;
							}
						}
					}
					return base.VisitAnonymousMethodExpression(value);
				}
			}
			/// <summary>
			/// Walks code for the variables that hold a lambda's ParameterExpression objects and,
			/// from the first assignment of a new ParameterExpression to each, builds a variable
			/// declaration whose name comes from the literal argument and whose type comes from the
			/// typeof argument. Tracking is given up, with both tables cleared, when a variable is
			/// listed twice, assigned a new ParameterExpression twice, or read before that
			/// assignment.
			/// </summary>
			private class LambdaScope : CodeModelRewriter {
				private Reflector.CodeModel.IVariableReferenceExpression[] trackedVariables;
				private int declarationCounter;
				private bool isTrackable = true;
				/// <summary>
				/// Keys are the tracked references; a null value means no creation assignment has
				/// been seen yet. variableReplacements holds, under the same keys, a reference to
				/// each new declaration.
				/// </summary>
				private System.Collections.Hashtable candidateDeclarations = new Hashtable();
				private System.Collections.Hashtable variableReplacements = new Hashtable();
				public LambdaScope(Reflector.CodeModel.IVariableReferenceExpression[] variables) {
					this.trackedVariables = variables;
					foreach (Reflector.CodeModel.IVariableReferenceExpression variable in variables) {
						if (!this.candidateDeclarations.Contains(variable)) {
							this.candidateDeclarations.Add(variable, null);
							this.variableReplacements.Add(variable, null);
						} else {
							// After a duplicate nothing is ever filled in, so
							// GetVariableDeclarations returns null for any non-empty list.
							this.isTrackable = false;
						}
					}
				}
				public override IExpression VisitAssignExpression(IAssignExpression value) {
					if (this.isTrackable) {
						IVariableReferenceExpression target = value.Target as IVariableReferenceExpression;
						if (((target != null) && this.candidateDeclarations.Contains(target)) && TranslateHelper.IsParameterExpressionCreation(value.Expression)) {
							if (this.candidateDeclarations[target] == null) {
								// The casts expect a typeof first argument and a literal string
								// second argument; any other argument shape throws an invalid cast
								// here.
								IMethodInvokeExpression invoke = (IMethodInvokeExpression) value.Expression;
								ITypeOfExpression typeOf = (ITypeOfExpression) invoke.Arguments[0];
								ILiteralExpression name = (ILiteralExpression) invoke.Arguments[1];
								IVariableDeclaration declaration = new Reflector.CodeModel.Memory.VariableDeclaration();
								declaration.Name = (string) name.Value;
								declaration.VariableType = typeOf.Type;
								declaration.Pinned = false;
								// Declarations are numbered from declarationCounter, which
								// GetDeclarationCounter and SetDeclarationCounter let a caller
								// carry from one scope to the next.
								declaration.Identifier = this.declarationCounter++;
								declaration.Symbol = true;
								this.candidateDeclarations[target] = declaration;
								this.variableReplacements[target] = TranslateHelper.CreateVarRefExp(declaration);
							} else {
								this.isTrackable = false;
								this.candidateDeclarations.Clear();
								this.variableReplacements.Clear();
							}
						}
					}
					// The tables are filled before the base visit, so if that visit reaches the
					// target reference it already has a declaration and does not count as a read
					// before assignment.
					return base.VisitAssignExpression(value);
				}
				public override IExpression VisitVariableReferenceExpression(IVariableReferenceExpression value) {
					// A tracked variable read while its declaration is still null is used before
					// it is created, so no consistent mapping exists and tracking stops.
					if ((this.isTrackable && this.candidateDeclarations.Contains(value)) && (this.candidateDeclarations[value] == null)) {
						this.isTrackable = false;
						this.candidateDeclarations.Clear();
						this.variableReplacements.Clear();
					}
					return base.VisitVariableReferenceExpression(value);
				}
				/// <summary>
				/// Returns the declarations in the order of the tracked list, or null if any
				/// tracked variable has no declaration, which includes every case where tracking
				/// was given up.
				/// </summary>
				public IVariableDeclarationCollection GetVariableDeclarations() {
					IVariableDeclarationCollection declarations = new Reflector.CodeModel.Memory.VariableDeclarationCollection();
					foreach (Reflector.CodeModel.IVariableReferenceExpression variable in this.trackedVariables) {
						if (!this.candidateDeclarations.Contains(variable)) {
							return null;
						}
						IVariableDeclaration declaration = (IVariableDeclaration) this.candidateDeclarations[variable];
						if (declaration == null) {
							return null;
						}
						declarations.Add(declaration);
					}
					return declarations;
				}
				public int GetDeclarationCounter() {
					return this.declarationCounter;
				}
				public void SetDeclarationCounter(int value) {
					this.declarationCounter = value;
				}
				/// <summary>
				/// Returns the live table, not a copy, so later changes to the scope show through;
				/// it is empty after tracking was given up.
				/// </summary>
				public System.Collections.IDictionary GetVariableReplacements() {
					return this.variableReplacements;
				}
			}
		}
		private partial class QueryExpressionOptimizer : OptimizerPipeline.CodeRewriterBase {
			/// <summary>
			/// The counter is reset for each method before its body is visited, so the into and let
			/// variables created below follow that method's existing identifiers.
			/// </summary>
			public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration value) {
				this.variableIdCounter = TranslateHelper.GetNextVariableIdentifier(value);
				return base.VisitMethodDeclaration(value);
			}
			/// <summary>
			/// Children are visited first, so inner method calls are already query expressions; the
			/// rewrites below then run in a fixed order, each reading the latest result, so an
			/// earlier rewrite can set up a later one.
			/// </summary>
			public override IExpression VisitQueryExpression(IQueryExpression value) {
				IMethodDeclaration currentMethod = (IMethodDeclaration) base.GetCurrentMember();
				IExpression result = base.VisitQueryExpression(value);
				IQueryExpression query = null;
				query = result as IQueryExpression;
				if (query != null) {
					// A query whose source is another query becomes that inner query with a
					// continuation; for example from x in (from y in s select f(y)) select g(x)
					// becomes from y in s select f(y) into x select g(x).
					IQueryExpression innerQuery = query.From.Expression as IQueryExpression;
					if (((innerQuery != null) && (query.Body.Continuation == null)) && (innerQuery.Body.Continuation == null)) {
						IQueryContinuation continuation = new Reflector.CodeModel.Memory.QueryContinuation();
						continuation.Variable = query.From.Variable;
						continuation.Body = query.Body;
						innerQuery.Body.Continuation = continuation;
						result = innerQuery;
					}
				}
				query = result as IQueryExpression;
				if (query != null) {
					ISelectOperation selectOperation = query.Body.Operation as ISelectOperation;
					if ((selectOperation != null) && (query.Body.Continuation != null)) {
						int joinCount = 0;
						for (int clauseIndex = 0; clauseIndex < query.Body.Clauses.Count; clauseIndex++) {
							if (query.Body.Clauses[clauseIndex] is IJoinClause) {
								joinCount++;
							}
						}
						// This rewrite needs at least one clause, and every clause must be a join,
						// before the select into a compiler-generated initializer object.
						if ((joinCount > 0) && (joinCount == query.Body.Clauses.Count)) {
							IObjectCreateExpression objectCreate = selectOperation.Expression as IObjectCreateExpression;
							// The selected object must be a compiler-generated type created with
							// no constructor arguments and more than one member initializer.
							if ((((objectCreate != null) && TranslateHelper.ContainsCompilerGeneratedType(objectCreate.Type)) && (objectCreate.Arguments.Count == 0)) && ((objectCreate.Initializer != null) && (objectCreate.Initializer.Expressions.Count > 1))) {
								IMemberInitializerExpression[] initializers = new IMemberInitializerExpression[objectCreate.Initializer.Expressions.Count];
								for (int initializerIndex = 0; initializerIndex < initializers.Length; initializerIndex++) {
									IMemberInitializerExpression initializer = objectCreate.Initializer.Expressions[initializerIndex] as IMemberInitializerExpression;
									// Every initializer value must be a plain variable reference,
									// or the rewrite is abandoned.
									if ((initializer != null) && (initializer.Value is IVariableReferenceExpression)) {
										initializers[initializerIndex] = initializer;
									} else {
										initializers = null;
										break;
									}
								}
								if (initializers != null) {
									IPropertyReference[] properties = new IPropertyReference[initializers.Length];
									for (int propertyIndex = 0; propertyIndex < properties.Length; propertyIndex++) {
										IPropertyReference property = initializers[propertyIndex].Member as IPropertyReference;
										// Every initialized member must be a property without
										// parameters, so that it can be read back as
										// continuation.Property.
										if ((property != null) && (property.Parameters.Count == 0)) {
											properties[propertyIndex] = property;
										} else {
											properties = null;
											break;
										}
									}
									if (properties != null) {
										IJoinClause lastJoin = (IJoinClause) query.Body.Clauses[query.Body.Clauses.Count - 1];
										// The last join must not already have an into variable,
										// because this rewrite supplies one.
										if (lastJoin.Into == null) {
											IVariableReferenceExpression valueReference = null;
											int joinIndex = -1;
											// The initializer that stores the last join's variable
											// gives the into variable its name and type.
											for (int searchIndex = 0; searchIndex < initializers.Length; searchIndex++) {
												valueReference = initializers[searchIndex].Value as IVariableReferenceExpression;
												if ((valueReference != null) && valueReference.Variable.Resolve().Equals(lastJoin.Variable)) {
													joinIndex = searchIndex;
													break;
												}
											}
											if (joinIndex != -1) {
												IPropertyReferenceExpression[] propertyReferences = new IPropertyReferenceExpression[properties.Length];
												for (int referenceIndex = 0; referenceIndex < propertyReferences.Length; referenceIndex++) {
													propertyReferences[referenceIndex] = new Reflector.CodeModel.Memory.PropertyReferenceExpression();
													propertyReferences[referenceIndex].Target = TranslateHelper.CreateVarRefExp(query.Body.Continuation.Variable);
													propertyReferences[referenceIndex].Property = properties[referenceIndex];
													propertyReferences[referenceIndex].IlOffset = -2;
													// References in the continuation to the other
													// properties become the original variables, e.g. t.a
													// becomes a. Together with the into step, from a in
													// A join b in B on ... select new { a, b } into t
													// select t.a becomes from a in A join b in B on ...
													// into b select a.
													if (referenceIndex != joinIndex) {
														IVariableReferenceExpression variableReference = (IVariableReferenceExpression) initializers[referenceIndex].Value;
														query.Body.Continuation = new OptimizerPipeline.VariableReplacer(propertyReferences[referenceIndex], TranslateHelper.CreateVarRefExp(variableReference.Variable.Resolve())).VisitQueryContinuation(query.Body.Continuation);
													}
												}
												// The into variable takes the property's name and
												// type, and an identifier from variableIdCounter.
												IVariableDeclaration intoVariable = new Reflector.CodeModel.Memory.VariableDeclaration();
												intoVariable.Name = properties[joinIndex].Name;
												intoVariable.VariableType = properties[joinIndex].PropertyType;
												intoVariable.Identifier = this.variableIdCounter++;
												lastJoin.Into = intoVariable;
												query.Body.Continuation = new OptimizerPipeline.VariableReplacer(propertyReferences[joinIndex], TranslateHelper.CreateVarRefExp(intoVariable)).VisitQueryContinuation(query.Body.Continuation);
												// The operation and clauses must be copied out
												// before Continuation is replaced by its own, because
												// both are read through it.
												query.Body.Operation = query.Body.Continuation.Body.Operation;
												query.Body.Clauses.AddRange(query.Body.Continuation.Body.Clauses);
												query.Body.Continuation = query.Body.Continuation.Body.Continuation;
												// The continuation's own continuation was lifted
												// above, so further chained continuations are kept.
												result = query;
											}
										}
									}
								}
							}
						}
					}
				}
				query = result as IQueryExpression;
				if (query != null) {
					ISelectOperation selectOperation = query.Body.Operation as ISelectOperation;
					if ((selectOperation != null) && (query.Body.Continuation != null)) {
						IObjectCreateExpression objectCreate = selectOperation.Expression as IObjectCreateExpression;
						// This rewrite handles a continuation after a select of a
						// compiler-generated object with exactly two member initializers, one of
						// which stores the from variable.
						if ((((((objectCreate != null) && TranslateHelper.ContainsCompilerGeneratedType(objectCreate.Type)) && (objectCreate.Arguments.Count == 0)) && (objectCreate.Initializer != null)) && (objectCreate.Initializer.Expressions.Count == 2)) && TranslateHelper.AllAreMemberInitializers(objectCreate.Initializer)) {
							IMemberInitializerExpression otherInitializer = null;
							IMemberInitializerExpression sourceInitializer = null;
							IMemberInitializerExpression firstInitializer = (IMemberInitializerExpression) objectCreate.Initializer.Expressions[0];
							IMemberInitializerExpression secondInitializer = (IMemberInitializerExpression) objectCreate.Initializer.Expressions[1];
							IVariableReferenceExpression firstReference = firstInitializer.Value as IVariableReferenceExpression;
							IVariableReferenceExpression secondReference = secondInitializer.Value as IVariableReferenceExpression;
							// The first initializer is checked before the second, so if both store
							// the from variable, the first is treated as the source.
							if ((firstReference != null) && firstReference.Variable.Resolve().Equals(query.From.Variable)) {
								otherInitializer = secondInitializer;
								sourceInitializer = firstInitializer;
							} else if ((secondReference != null) && secondReference.Variable.Resolve().Equals(query.From.Variable)) {
								otherInitializer = firstInitializer;
								sourceInitializer = secondInitializer;
							}
							if (((otherInitializer != null) && (otherInitializer.Member is IPropertyReference)) && ((sourceInitializer != null) && (sourceInitializer.Member is IPropertyReference))) {
								IPropertyReference otherProperty = (IPropertyReference) otherInitializer.Member;
								IPropertyReference sourceProperty = (IPropertyReference) sourceInitializer.Member;
								// Both members must be properties without parameters, so each can
								// be matched as continuation.Property.
								if ((otherProperty.Parameters.Count == 0) && (sourceProperty.Parameters.Count == 0)) {
									IVariableReferenceExpression sourceReference = sourceInitializer.Value as IVariableReferenceExpression;
									if ((sourceReference != null) && sourceReference.Variable.Resolve().Equals(query.From.Variable)) {
										IPropertyReferenceExpression otherPropertyReference = new Reflector.CodeModel.Memory.PropertyReferenceExpression();
										otherPropertyReference.Target = TranslateHelper.CreateVarRefExp(query.Body.Continuation.Variable);
										otherPropertyReference.Property = otherProperty;
										otherPropertyReference.IlOffset = -2;
										IPropertyReferenceExpression sourcePropertyReference = new Reflector.CodeModel.Memory.PropertyReferenceExpression();
										sourcePropertyReference.Target = TranslateHelper.CreateVarRefExp(query.Body.Continuation.Variable);
										sourcePropertyReference.Property = sourceProperty;
										sourcePropertyReference.IlOffset = -2;
										IVariableReferenceExpression otherVariableReference = otherInitializer.Value as IVariableReferenceExpression;
										// When the other value is already a variable it is
										// substituted directly; otherwise a let clause holds it.
										// For example from x in s select new { x, y = x * 2 } into
										// t where t.y > 3 select t.x becomes from x in s let y = x
										// * 2 where y > 3 select x.
										if (otherVariableReference != null) {
											query.Body.Continuation = new OptimizerPipeline.VariableReplacer(otherPropertyReference, otherVariableReference).VisitQueryContinuation(query.Body.Continuation);
											query.Body.Continuation = new OptimizerPipeline.VariableReplacer(sourcePropertyReference, TranslateHelper.CreateVarRefExp(query.From.Variable)).VisitQueryContinuation(query.Body.Continuation);
										} else {
											IVariableDeclaration letVariable = new Reflector.CodeModel.Memory.VariableDeclaration();
											letVariable.Name = otherProperty.Name;
											letVariable.VariableType = otherProperty.PropertyType;
											letVariable.Identifier = this.variableIdCounter++;
											ILetClause letClause = new Reflector.CodeModel.Memory.LetClause();
											letClause.Variable = letVariable;
											letClause.Expression = otherInitializer.Value;
											query.Body.Continuation = new OptimizerPipeline.VariableReplacer(otherPropertyReference, TranslateHelper.CreateVarRefExp(letVariable)).VisitQueryContinuation(query.Body.Continuation);
											query.Body.Continuation = new OptimizerPipeline.VariableReplacer(sourcePropertyReference, TranslateHelper.CreateVarRefExp(query.From.Variable)).VisitQueryContinuation(query.Body.Continuation);
											// The let clause is added before the continuation's
											// clauses are appended, so it comes before any clause
											// that uses its variable.
											query.Body.Clauses.Add(letClause);
										}
										// The continuation's clauses and operation are read before
										// Continuation is overwritten; the continuation's own
										// continuation then takes its place.
										query.Body.Clauses.AddRange(query.Body.Continuation.Body.Clauses);
										query.Body.Operation = query.Body.Continuation.Body.Operation;
										query.Body.Continuation = query.Body.Continuation.Body.Continuation;
										result = query;
									}
								}
							}
						}
					}
				}
				query = result as IQueryExpression;
				// A query with no continuation and at least one clause that selects a nested query
				// with no clauses of its own gets the nested from as an extra clause and the
				// nested operation as its own; for example from a in A where p select (from b in B
				// select f) becomes from a in A where p from b in B select f.
				if (((query != null) && (query.Body.Continuation == null)) && (query.Body.Clauses.Count > 0)) {
					ISelectOperation selectOperation = query.Body.Operation as ISelectOperation;
					if (selectOperation != null) {
						IQueryExpression nestedQuery = selectOperation.Expression as IQueryExpression;
						if ((nestedQuery != null) && (nestedQuery.Body.Clauses.Count == 0)) {
							query.Body.Clauses.Add(nestedQuery.From);
							query.Body.Operation = nestedQuery.Body.Operation;
						}
					}
				}
				query = result as IQueryExpression;
				// A continuation with no clauses or further continuation, after a select of a
				// plain variable, is collapsed; for example ... select x into y select f(y)
				// becomes ... select f(x).
				if (((query != null) && (query.Body.Continuation != null)) && (((query.Body.Continuation.Body.Clauses.Count == 0) && (query.Body.Continuation.Body.Continuation == null)) && ((query.Body.Operation is ISelectOperation) && (query.Body.Continuation.Body.Operation is ISelectOperation)))) {
					ISelectOperation outerSelect = query.Body.Operation as ISelectOperation;
					ISelectOperation innerSelect = query.Body.Continuation.Body.Operation as ISelectOperation;
					IVariableReferenceExpression selectedVariable = outerSelect.Expression as IVariableReferenceExpression;
					if (selectedVariable != null) {
						// Continuation references to its variable become the selected variable,
						// and the inner select operation then replaces the outer one.
						query.Body.Continuation = new OptimizerPipeline.VariableReplacer(TranslateHelper.CreateVarRefExp(query.Body.Continuation.Variable), selectedVariable).VisitQueryContinuation(query.Body.Continuation);
						query.Body.Operation = query.Body.Continuation.Body.Operation;
						query.Body.Continuation = null;
					}
				}
				return result;
			}
			/// <summary>
			/// The translators are tried in a fixed order and the first non-null query wins; if
			/// none matches, the call is visited normally.
			/// </summary>
			public override IExpression VisitMethodInvokeExpression(IMethodInvokeExpression value) {
				IQueryExpression query = null;
				query = this.TranslateSelect(value);
				if (query != null) {
					return query;
				}
				query = this.TranslateGroupBy(value);
				if (query != null) {
					return query;
				}
				query = this.TranslateJoin(value);
				if (query != null) {
					return query;
				}
				query = this.TranslateWhere(value);
				if (query != null) {
					return query;
				}
				query = this.TranslateOrderBy(value);
				if (query != null) {
					return query;
				}
				return base.VisitMethodInvokeExpression(value);
			}
			/// <summary>
			/// Select, or SelectMany with two arguments, whose selector is a one-parameter lambda
			/// becomes from p in source select body, and MergeSourceClauses is given the from
			/// clause and the body. Returns null for any other call, including when the selector is
			/// not a lambda.
			/// </summary>
			private IQueryExpression TranslateSelect(IExpression value) {
				IMethodDeclaration currentMethod = (IMethodDeclaration) this.GetCurrentMember();
				IMethodInvokeExpression invoke = value as IMethodInvokeExpression;
				if (invoke != null) {
					if (TranslateHelper.IsQueryMethodCall(invoke, "Select", 2, 2) || TranslateHelper.IsQueryMethodCall(invoke, "SelectMany", 2, 2)) {
						ILambdaExpression selector = this.GetLambdaExpression(invoke.Arguments[1]);
						if ((selector != null) && (selector.Parameters.Count == 1)) {
							IFromClause fromClause = new Reflector.CodeModel.Memory.FromClause();
							fromClause.Expression = invoke.Arguments[0];
							fromClause.Variable = selector.Parameters[0];
							ISelectOperation selectOperation = new Reflector.CodeModel.Memory.SelectOperation();
							selectOperation.Expression = selector.Body;
							IQueryBody body = new Reflector.CodeModel.Memory.QueryBody();
							body.Operation = selectOperation;
							this.MergeSourceClauses(fromClause, body);
							IQueryExpression query = new Reflector.CodeModel.Memory.QueryExpression();
							query.From = fromClause;
							query.Body = body;
							query.IlOffset = invoke.IlOffset;
							return query;
						}
					}
					// SelectMany with a one-parameter collection selector and a two-parameter
					// result selector becomes two from clauses; for example s.SelectMany(a =>
					// a.Items, (a, i) => i.Name) becomes from a in s from i in a.Items select
					// i.Name.
					if (TranslateHelper.IsQueryMethodCall(invoke, "SelectMany", 3, 3)) {
						IExpression source = invoke.Arguments[0];
						ILambdaExpression collectionSelector = this.GetLambdaExpression(invoke.Arguments[1]);
						ILambdaExpression resultSelector = this.GetLambdaExpression(invoke.Arguments[2]);
						if (((source != null) && (collectionSelector != null)) && (collectionSelector.Parameters.Count == 1) && ((resultSelector != null) && (resultSelector.Parameters.Count == 2))) {
							IFromClause outerFrom = new Reflector.CodeModel.Memory.FromClause();
							outerFrom.Variable = resultSelector.Parameters[0];
							outerFrom.Expression = source;
							IFromClause innerFrom = new Reflector.CodeModel.Memory.FromClause();
							innerFrom.Variable = resultSelector.Parameters[1];
							// The collection selector's own parameter is replaced by the result
							// selector's first parameter, so both from clauses use the same range
							// variable.
							innerFrom.Expression = new OptimizerPipeline.VariableReplacer(TranslateHelper.CreateVarRefExp(collectionSelector.Parameters[0]), TranslateHelper.CreateVarRefExp(outerFrom.Variable)).VisitExpression(collectionSelector.Body);
							ISelectOperation resultOperation = new Reflector.CodeModel.Memory.SelectOperation();
							resultOperation.Expression = resultSelector.Body;
							IQueryBody resultBody = new Reflector.CodeModel.Memory.QueryBody();
							resultBody.Operation = resultOperation;
							this.MergeSourceClauses(outerFrom, resultBody);
							// The inner from is added after MergeSourceClauses runs, so any
							// clauses it adds come before it.
							resultBody.Clauses.Add(innerFrom);
							IQueryExpression resultQuery = new Reflector.CodeModel.Memory.QueryExpression();
							resultQuery.From = outerFrom;
							resultQuery.Body = resultBody;
							resultQuery.IlOffset = invoke.IlOffset;
							return resultQuery;
						}
					}
				}
				return null;
			}
		}
	}
}
