namespace Reflector.Translation {
	using Reflector;
	using Reflector.CodeModel;
	using Reflector.CodeModel.Memory;
	using Reflector.Cloning;
	using System;
	using System.Collections.Generic;
	
	internal partial class OptimizerPipeline : CodeModelRewriter {
		
		private partial class QueryExpressionOptimizer : CodeRewriterBase {
			
			public QueryExpressionOptimizer() :
					base() {
			}
			
			/// <summary>
			/// Returns a query expression for a GroupBy call with two or three arguments, or null
			/// when the call does not match. In the two-argument form the group item is the from
			/// variable itself. For example, src.GroupBy(x =&gt; x.Key) becomes "from x in src
			/// group x by x.Key".
			/// </summary>
			private Reflector.CodeModel.IQueryExpression TranslateGroupBy(Reflector.CodeModel.IExpression expression) {
				Reflector.CodeModel.IMethodDeclaration method = ((Reflector.CodeModel.IMethodDeclaration)(this.GetCurrentMember()));
				Reflector.CodeModel.IMethodInvokeExpression invoke = (expression as Reflector.CodeModel.IMethodInvokeExpression);
				if ((invoke != null)) {
					// Arguments[0] is the source and Arguments[1] the key selector; the
					// key-selector lambda's single parameter becomes the range variable.
					if (Reflector.Translation.TranslateHelper.IsQueryMethodCall(invoke, "GroupBy", 2, 2)) {
						// GetLambdaExpression first removes any cast wrappers, so a cast lambda
						// still matches here.
						Reflector.CodeModel.ILambdaExpression keySelector = this.GetLambdaExpression(invoke.Arguments[1]);
						if (((keySelector != null)
									&& (keySelector.Parameters.Count == 1))) {
							Reflector.CodeModel.IFromClause fromClause = new Reflector.CodeModel.Memory.FromClause();
							fromClause.Expression = invoke.Arguments[0];
							fromClause.Variable = keySelector.Parameters[0];
							Reflector.CodeModel.IGroupOperation groupOperation = new Reflector.CodeModel.Memory.GroupOperation();
							// The group item refers to the from variable, which is the key
							// selector's own parameter, so the key body can be used without any
							// rewriting.
							groupOperation.Item = Reflector.Translation.TranslateHelper.CreateVarRefExp(fromClause.Variable);
							groupOperation.Key = keySelector.Body;
							Reflector.CodeModel.IQueryBody queryBody = new Reflector.CodeModel.Memory.QueryBody();
							queryBody.Operation = groupOperation;
							// Folds any Where or OrderBy calls in the source into clauses before
							// the group operation. This must run after the from clause holds both
							// its expression and variable, because predicates are rewritten to use
							// that variable.
							this.MergeSourceClauses(fromClause, queryBody);
							Reflector.CodeModel.IQueryExpression queryExpression = new Reflector.CodeModel.Memory.QueryExpression();
							queryExpression.From = fromClause;
							queryExpression.Body = queryBody;
							queryExpression.IlOffset = invoke.IlOffset;
							return queryExpression;
						}
					}
					// Three-argument form: the element selector's parameter is renamed to the from
					// variable, so src.GroupBy(x => x.K, y => y.V) becomes "from x in src group
					// x.V by x.K". Unlike the two-argument form, the source expression is used
					// unchanged.
					if (Reflector.Translation.TranslateHelper.IsQueryMethodCall(invoke, "GroupBy", 3, 3)) {
						Reflector.CodeModel.IExpression source = invoke.Arguments[0];
						Reflector.CodeModel.ILambdaExpression keySelector = this.GetLambdaExpression(invoke.Arguments[1]);
						Reflector.CodeModel.ILambdaExpression elementSelector = this.GetLambdaExpression(invoke.Arguments[2]);
						// All three pieces must be present, and both lambdas must take exactly one
						// parameter; otherwise the method falls through and returns null.
						if ((((source != null)
									&& (keySelector != null))
									&& ((keySelector.Parameters.Count == 1)
									&& ((elementSelector != null)
									&& (elementSelector.Parameters.Count == 1))))) {
							Reflector.CodeModel.IFromClause fromClause = new Reflector.CodeModel.Memory.FromClause();
							fromClause.Variable = keySelector.Parameters[0];
							fromClause.Expression = source;
							Reflector.CodeModel.IGroupOperation groupOperation = new Reflector.CodeModel.Memory.GroupOperation();
							groupOperation.Key = keySelector.Body;
							// Replaces references to the element selector's parameter with
							// references to the from variable, so the item expression reads in
							// terms of the range variable.
							groupOperation.Item = new Reflector.Translation.OptimizerPipeline.VariableReplacer(Reflector.Translation.TranslateHelper.CreateVarRefExp(elementSelector.Parameters[0]), Reflector.Translation.TranslateHelper.CreateVarRefExp(fromClause.Variable)).VisitExpression(elementSelector.Body);
							Reflector.CodeModel.IQueryBody queryBody = new Reflector.CodeModel.Memory.QueryBody();
							queryBody.Operation = groupOperation;
							Reflector.CodeModel.IQueryExpression queryExpression = new Reflector.CodeModel.Memory.QueryExpression();
							queryExpression.From = fromClause;
							queryExpression.Body = queryBody;
							queryExpression.IlOffset = invoke.IlOffset;
							return queryExpression;
						}
					}
				}
				return null;
			}
			
			/// <summary>
			/// Builds "from o in outer join i in inner on outerKey equals innerKey select result"
			/// from a Join or GroupJoin call, or returns null. Arguments are read positionally: 0
			/// outer source, 1 inner source, 2 outer key, 3 inner key, 4 result selector.
			/// </summary>
			private Reflector.CodeModel.IQueryExpression TranslateJoin(Reflector.CodeModel.IExpression expression) {
				Reflector.CodeModel.IMethodDeclaration method = ((Reflector.CodeModel.IMethodDeclaration)(this.GetCurrentMember()));
				Reflector.CodeModel.IMethodInvokeExpression invoke = (expression as Reflector.CodeModel.IMethodInvokeExpression);
				if ((invoke != null)) {
					// Join and GroupJoin share one path here. Both produce a plain join clause
					// with a select operation.
					if ((Reflector.Translation.TranslateHelper.IsQueryMethodCall(invoke, "Join", 4, 5) || Reflector.Translation.TranslateHelper.IsQueryMethodCall(invoke, "GroupJoin", 4, 5))) {
						Reflector.CodeModel.ILambdaExpression outerKeySelector = (invoke.Arguments[2] as Reflector.CodeModel.ILambdaExpression);
						Reflector.CodeModel.ILambdaExpression innerKeySelector = (invoke.Arguments[3] as Reflector.CodeModel.ILambdaExpression);
						Reflector.CodeModel.ILambdaExpression resultSelector = (invoke.Arguments[4] as Reflector.CodeModel.ILambdaExpression);
						if ((((outerKeySelector != null)
									&& (outerKeySelector.Parameters.Count == 1))
									&& ((innerKeySelector != null)
									&& ((innerKeySelector.Parameters.Count == 1)
									&& ((resultSelector != null)
									&& (resultSelector.Parameters.Count == 2)))))) {
							Reflector.CodeModel.IFromClause fromClause = new Reflector.CodeModel.Memory.FromClause();
							fromClause.Expression = invoke.Arguments[0];
							fromClause.Variable = outerKeySelector.Parameters[0];
							Reflector.CodeModel.IJoinClause joinClause = new Reflector.CodeModel.Memory.JoinClause();
							joinClause.Variable = innerKeySelector.Parameters[0];
							joinClause.In = invoke.Arguments[1];
							joinClause.On = outerKeySelector.Body;
							joinClause.Equality = innerKeySelector.Body;
							// Both key types are worked out in the containing type's context, so
							// they can be compared before the equality is emitted.
							Reflector.CodeModel.IType onType = Reflector.Translation.TranslateHelper.GetExpressionType(joinClause.On, this.GetContainingType());
							Reflector.CodeModel.IType equalityType = Reflector.Translation.TranslateHelper.GetExpressionType(joinClause.Equality, this.GetContainingType());
							// When the keys' types differ and IsAssignableTo(onType, equalityType)
							// holds, the inner key is wrapped in a cast to the outer key's type.
							// The two sides of "equals" then show the same type.
							if ((!onType.Equals(equalityType) && Reflector.Translation.TranslateHelper.IsAssignableTo(onType, equalityType))) {
								joinClause.Equality = Reflector.Translation.TranslateHelper.CreateCastExp(onType, joinClause.Equality);
							}
							// The result selector's first parameter is renamed to the outer key
							// selector's parameter, which is the from variable. The lambda's body
							// is overwritten in place.
							resultSelector.Body = new Reflector.Translation.OptimizerPipeline.VariableReplacer(Reflector.Translation.TranslateHelper.CreateVarRefExp(resultSelector.Parameters[0]), Reflector.Translation.TranslateHelper.CreateVarRefExp(outerKeySelector.Parameters[0])).VisitExpression(resultSelector.Body);
							// The second parameter is renamed to the inner key selector's
							// parameter, which is the join variable. After both renames, the
							// select expression refers only to query variables.
							resultSelector.Body = new Reflector.Translation.OptimizerPipeline.VariableReplacer(Reflector.Translation.TranslateHelper.CreateVarRefExp(resultSelector.Parameters[1]), Reflector.Translation.TranslateHelper.CreateVarRefExp(innerKeySelector.Parameters[0])).VisitExpression(resultSelector.Body);
							Reflector.CodeModel.ISelectOperation selectOperation = new Reflector.CodeModel.Memory.SelectOperation();
							selectOperation.Expression = resultSelector.Body;
							Reflector.CodeModel.IQueryBody queryBody = new Reflector.CodeModel.Memory.QueryBody();
							queryBody.Operation = selectOperation;
							// The join is the only body clause. The outer source is not passed
							// through MergeSourceClauses.
							queryBody.Clauses.Add(joinClause);
							Reflector.CodeModel.IQueryExpression queryExpression = new Reflector.CodeModel.Memory.QueryExpression();
							queryExpression.From = fromClause;
							queryExpression.Body = queryBody;
							queryExpression.IlOffset = invoke.IlOffset;
							return queryExpression;
						}
					}
				}
				return null;
			}
			
			/// <summary>
			/// Translates a Where call into "from v in src where cond select v". It handles either
			/// an anonymous method whose body is a single "return expr;" or a lambda with one
			/// parameter. Returns null otherwise.
			/// </summary>
			private Reflector.CodeModel.IQueryExpression TranslateWhere(Reflector.CodeModel.IExpression expression) {
				Reflector.CodeModel.IMethodDeclaration method = ((Reflector.CodeModel.IMethodDeclaration)(this.GetCurrentMember()));
				Reflector.CodeModel.IMethodInvokeExpression invoke = (expression as Reflector.CodeModel.IMethodInvokeExpression);
				if (((invoke != null)
							&& Reflector.Translation.TranslateHelper.IsQueryMethodCall(invoke, "Where", 1, 2))) {
					// Anonymous-method form: it needs exactly one parameter and one statement, and
					// that statement must be a return with a value.
					Reflector.CodeModel.IAnonymousMethodExpression anonymousMethod = (invoke.Arguments[1] as Reflector.CodeModel.IAnonymousMethodExpression);
					if (((anonymousMethod != null)
								&& ((anonymousMethod.Parameters.Count == 1)
								&& (anonymousMethod.Body.Statements.Count == 1)))) {
						Reflector.CodeModel.IMethodReturnStatement returnStatement = (anonymousMethod.Body.Statements[0] as Reflector.CodeModel.IMethodReturnStatement);
						if (((returnStatement != null)
										&& (returnStatement.Expression != null))) {
							Reflector.CodeModel.IParameterDeclaration parameter = anonymousMethod.Parameters[0];
							// A fresh local variable takes over the parameter's type and name,
							// because a query range variable is a variable declaration and not a
							// parameter.
							Reflector.CodeModel.IVariableDeclaration variable = new Reflector.CodeModel.Memory.VariableDeclaration();
							variable.VariableType = parameter.ParameterType;
							variable.Name = parameter.Name;
							// Post-increment: the first variable created gets identifier -1 and
							// the next gets 0, since the counter starts at -1.
							variable.Identifier = this.variableIdCounter++;
							// Rewrites argument references to the parameter inside the return
							// statement into references to the new variable. The condition is read
							// from returnStatement.Expression only after this.
							new Reflector.Translation.OptimizerPipeline.VariableReplacer(Reflector.Translation.TranslateHelper.CreateArgRefExp(parameter), Reflector.Translation.TranslateHelper.CreateVarRefExp(variable)).VisitStatement(returnStatement);
							Reflector.CodeModel.IFromClause fromClause = new Reflector.CodeModel.Memory.FromClause();
							fromClause.Expression = invoke.Arguments[0];
							fromClause.Variable = variable;
							Reflector.CodeModel.IWhereClause whereClause = new Reflector.CodeModel.Memory.WhereClause();
							whereClause.Expression = returnStatement.Expression;
							Reflector.CodeModel.ISelectOperation selectOperation = new Reflector.CodeModel.Memory.SelectOperation();
							selectOperation.Expression = Reflector.Translation.TranslateHelper.CreateVarRefExp(fromClause.Variable);
							Reflector.CodeModel.IQueryBody queryBody = new Reflector.CodeModel.Memory.QueryBody();
							queryBody.Operation = selectOperation;
							Reflector.CodeModel.IQueryExpression queryExpression = new Reflector.CodeModel.Memory.QueryExpression();
							queryExpression.Body = queryBody;
							queryExpression.From = fromClause;
							queryExpression.IlOffset = invoke.IlOffset;
							// Source clauses are merged before the where clause is added, so
							// folded clauses from earlier in the chain come first. For example,
							// src.Where(a).Where(b) yields "where a where b".
							this.MergeSourceClauses(fromClause, queryBody);
							// Appended last so this call's own predicate follows any clauses
							// folded from the source.
							queryBody.Clauses.Add(whereClause);
							return queryExpression;
						}
					}
					// Lambda form: the lambda's parameter is already a variable declaration, so it
					// serves directly as the range variable and its body is used unchanged as the
					// condition.
					Reflector.CodeModel.ILambdaExpression lambda = this.GetLambdaExpression(invoke.Arguments[1]);
					if (((lambda != null)
								&& (lambda.Parameters.Count == 1))) {
						Reflector.CodeModel.IFromClause lambdaFromClause = new Reflector.CodeModel.Memory.FromClause();
						lambdaFromClause.Expression = invoke.Arguments[0];
						lambdaFromClause.Variable = lambda.Parameters[0];
						Reflector.CodeModel.ISelectOperation lambdaSelectOperation = new Reflector.CodeModel.Memory.SelectOperation();
						lambdaSelectOperation.Expression = Reflector.Translation.TranslateHelper.CreateVarRefExp(lambdaFromClause.Variable);
						Reflector.CodeModel.IWhereClause lambdaWhereClause = new Reflector.CodeModel.Memory.WhereClause();
						// No renaming is needed here, because the from variable is the lambda's
						// own parameter.
						lambdaWhereClause.Expression = lambda.Body;
						Reflector.CodeModel.IQueryBody lambdaQueryBody = new Reflector.CodeModel.Memory.QueryBody();
						lambdaQueryBody.Operation = lambdaSelectOperation;
						// The same order as the anonymous-method form: merged source clauses
						// first, then this Where's clause.
						this.MergeSourceClauses(lambdaFromClause, lambdaQueryBody);
						lambdaQueryBody.Clauses.Add(lambdaWhereClause);
						Reflector.CodeModel.IQueryExpression lambdaQueryExpression = new Reflector.CodeModel.Memory.QueryExpression();
						lambdaQueryExpression.From = lambdaFromClause;
						lambdaQueryExpression.Body = lambdaQueryBody;
						lambdaQueryExpression.IlOffset = invoke.IlOffset;
						return lambdaQueryExpression;
					}
				}
				return null;
			}
			
			/// <summary>
			/// Turns an OrderBy, ThenBy or OrderByDescending call into "from v in src orderby key
			/// select v", or returns null. For example, src.Where(p).OrderBy(k) becomes "from v in
			/// src where p orderby k select v".
			/// </summary>
			private Reflector.CodeModel.IQueryExpression TranslateOrderBy(Reflector.CodeModel.IExpression expression) {
				Reflector.CodeModel.IMethodInvokeExpression invoke = (expression as Reflector.CodeModel.IMethodInvokeExpression);
				if ((invoke != null)) {
					// OrderBy and ThenBy both produce an orderby clause left at its default
					// direction. ThenBy is not linked to a preceding ordering here.
					if ((Reflector.Translation.TranslateHelper.IsQueryMethodCall(invoke, "OrderBy", 2, 2) || Reflector.Translation.TranslateHelper.IsQueryMethodCall(invoke, "ThenBy", 2, 2))) {
						Reflector.CodeModel.ILambdaExpression keySelector = this.GetLambdaExpression(invoke.Arguments[1]);
						if (((keySelector != null)
									&& (keySelector.Parameters.Count == 1))) {
							Reflector.CodeModel.IFromClause fromClause = new Reflector.CodeModel.Memory.FromClause();
							fromClause.Expression = invoke.Arguments[0];
							fromClause.Variable = keySelector.Parameters[0];
							Reflector.CodeModel.ISelectOperation selectOperation = new Reflector.CodeModel.Memory.SelectOperation();
							selectOperation.Expression = Reflector.Translation.TranslateHelper.CreateVarRefExp(fromClause.Variable);
							Reflector.CodeModel.IQueryBody queryBody = new Reflector.CodeModel.Memory.QueryBody();
							queryBody.Operation = selectOperation;
							Reflector.CodeModel.IOrderClause orderClause = new Reflector.CodeModel.Memory.OrderClause();
							orderClause.Expression = keySelector.Body;
							this.MergeSourceClauses(fromClause, queryBody);
							queryBody.Clauses.Add(orderClause);
							Reflector.CodeModel.IQueryExpression queryExpression = new Reflector.CodeModel.Memory.QueryExpression();
							queryExpression.From = fromClause;
							queryExpression.Body = queryBody;
							queryExpression.IlOffset = invoke.IlOffset;
							return queryExpression;
						}
					}
					// This branch matches the first one except that the clause direction is set to
					// Descending.
					if (Reflector.Translation.TranslateHelper.IsQueryMethodCall(invoke, "OrderByDescending", 2, 2)) {
						Reflector.CodeModel.ILambdaExpression keySelector = this.GetLambdaExpression(invoke.Arguments[1]);
						if (((keySelector != null)
									&& (keySelector.Parameters.Count == 1))) {
							Reflector.CodeModel.IFromClause fromClause = new Reflector.CodeModel.Memory.FromClause();
							fromClause.Expression = invoke.Arguments[0];
							fromClause.Variable = keySelector.Parameters[0];
							Reflector.CodeModel.ISelectOperation selectOperation = new Reflector.CodeModel.Memory.SelectOperation();
							selectOperation.Expression = Reflector.Translation.TranslateHelper.CreateVarRefExp(fromClause.Variable);
							Reflector.CodeModel.IQueryBody queryBody = new Reflector.CodeModel.Memory.QueryBody();
							queryBody.Operation = selectOperation;
							Reflector.CodeModel.IOrderClause orderClause = new Reflector.CodeModel.Memory.OrderClause();
							orderClause.Expression = keySelector.Body;
							// Only this branch sets a direction explicitly. The ascending branches
							// rely on OrderClause's default.
							orderClause.Direction = Reflector.CodeModel.OrderDirection.Descending;
							this.MergeSourceClauses(fromClause, queryBody);
							queryBody.Clauses.Add(orderClause);
							Reflector.CodeModel.IQueryExpression queryExpression = new Reflector.CodeModel.Memory.QueryExpression();
							queryExpression.From = fromClause;
							queryExpression.Body = queryBody;
							queryExpression.IlOffset = invoke.IlOffset;
							return queryExpression;
						}
					}
				}
				return null;
			}
			
			/// <summary>
			/// Peels query calls off fromClause.Expression and adds matching clauses to queryBody.
			/// Where is tried before OrderBy/ThenBy; each successful peel recurses through this
			/// method, so chains of any mix and length are folded.
			/// </summary>
			private void MergeSourceClauses(Reflector.CodeModel.IFromClause fromClause, Reflector.CodeModel.IQueryBody queryBody) {
				this.PushWhereIntoFrom(fromClause, queryBody);
				this.PushOrderByIntoFrom(fromClause, queryBody);
			}
			
			/// <summary>
			/// When the from expression is a Where with a one-parameter lambda, it replaces the
			/// from expression with the Where's source and appends a where clause. Anything else is
			/// left unchanged.
			/// </summary>
			private void PushWhereIntoFrom(Reflector.CodeModel.IFromClause fromClause, Reflector.CodeModel.IQueryBody queryBody) {
				Reflector.CodeModel.IMethodInvokeExpression invoke = (fromClause.Expression as Reflector.CodeModel.IMethodInvokeExpression);
				if (((invoke != null)
							&& Reflector.Translation.TranslateHelper.IsQueryMethodCall(invoke, "Where", 1, 2))) {
					Reflector.CodeModel.ILambdaExpression predicate = this.GetLambdaExpression(invoke.Arguments[1]);
					if (((predicate != null)
								&& (predicate.Parameters.Count == 1))) {
						Reflector.CodeModel.IVariableReferenceExpression variableReference = Reflector.Translation.TranslateHelper.CreateVarRefExp(fromClause.Variable);
						Reflector.CodeModel.IVariableDeclaration parameter = predicate.Parameters[0];
						// Renames the predicate's parameter to the from variable, so "x => x.A >
						// 0" over range variable v becomes "v.A > 0".
						Reflector.CodeModel.IExpression condition = new Reflector.Translation.OptimizerPipeline.VariableReplacer(Reflector.Translation.TranslateHelper.CreateVarRefExp(parameter), variableReference).VisitExpression(predicate.Body);
						Reflector.CodeModel.IWhereClause whereClause = new Reflector.CodeModel.Memory.WhereClause();
						whereClause.Expression = condition;
						// The from clause now points past the Where, at its source. The recursive
						// merge then inspects that inner source.
						fromClause.Expression = invoke.Arguments[0];
						// Recursing before appending keeps the clauses in call order. In
						// src.Where(a).Where(b), the inner "a" is added before "b".
						this.MergeSourceClauses(fromClause, queryBody);
						queryBody.Clauses.Add(whereClause);
					}
				}
			}
			
			/// <summary>
			/// Mirrors PushWhereIntoFrom for OrderBy and ThenBy. It strips the call from the from
			/// expression and appends an ascending orderby clause after any clauses folded from
			/// deeper in the source. OrderByDescending is not folded here.
			/// </summary>
			private void PushOrderByIntoFrom(Reflector.CodeModel.IFromClause fromClause, Reflector.CodeModel.IQueryBody queryBody) {
				Reflector.CodeModel.IMethodInvokeExpression invoke = (fromClause.Expression as Reflector.CodeModel.IMethodInvokeExpression);
				if ((invoke != null)) {
					if ((Reflector.Translation.TranslateHelper.IsQueryMethodCall(invoke, "OrderBy", 2, 2) || Reflector.Translation.TranslateHelper.IsQueryMethodCall(invoke, "ThenBy", 2, 2))) {
						Reflector.CodeModel.ILambdaExpression keySelector = this.GetLambdaExpression(invoke.Arguments[1]);
						if (((keySelector != null)
									&& (keySelector.Parameters.Count == 1))) {
							// The key selector's parameter is renamed to the from variable, just
							// as predicates are in PushWhereIntoFrom.
							Reflector.CodeModel.IExpression key = new Reflector.Translation.OptimizerPipeline.VariableReplacer(Reflector.Translation.TranslateHelper.CreateVarRefExp(keySelector.Parameters[0]), Reflector.Translation.TranslateHelper.CreateVarRefExp(fromClause.Variable)).VisitExpression(keySelector.Body);
							Reflector.CodeModel.IOrderClause orderClause = new Reflector.CodeModel.Memory.OrderClause();
							orderClause.Direction = Reflector.CodeModel.OrderDirection.Ascending;
							orderClause.Expression = key;
							fromClause.Expression = invoke.Arguments[0];
							// Same recurse-then-append order as for where clauses, so
							// src.OrderBy(a).ThenBy(b) yields "orderby a orderby b" in call order.
							this.MergeSourceClauses(fromClause, queryBody);
							queryBody.Clauses.Add(orderClause);
						}
					}
				}
			}
			
			/// <summary>
			/// Unwraps any number of nested casts, then returns the expression as a lambda, or null
			/// if it is not one. For example, (Func&lt;int,bool&gt;)(x =&gt; x &gt; 0) yields the
			/// inner lambda.
			/// </summary>
			private Reflector.CodeModel.ILambdaExpression GetLambdaExpression(Reflector.CodeModel.IExpression expression) {
				Reflector.CodeModel.ICastExpression castExpression = (expression as Reflector.CodeModel.ICastExpression);
				if ((castExpression != null)) {
					return this.GetLambdaExpression(castExpression.Expression);
				}
				return (expression as Reflector.CodeModel.ILambdaExpression);
			}
			
			/// <summary>
			/// Shared across every TranslateWhere call on this instance, so each synthesized range
			/// variable gets a distinct identifier.
			/// </summary>
			private int variableIdCounter = -1;
		}
		
		/// <summary>
		/// Converts "new T&lt;A,B&gt;(a, b)" into an object creation with a member-initializer
		/// block when each constructor parameter lines up, by index, with a generic parameter named
		/// "&lt;Prop&gt;j__TPar" and a property named Prop. If any position fails to line up, the
		/// expression is left unchanged. Either way, the base visit runs afterwards.
		/// </summary>
		private class ObjectInitializerOptimizer : CodeRewriterBase {
			
			public ObjectInitializerOptimizer() :
					base() {
			}
			
			/// <summary>
			/// Requirements before any rewriting: no existing initializer, a known constructor, at
			/// least one argument, and one constructor parameter per argument.
			/// </summary>
			public override Reflector.CodeModel.IExpression VisitObjectCreateExpression(Reflector.CodeModel.IObjectCreateExpression expression) {
				// Only types for which ContainsCompilerGeneratedType returns true are considered.
				if (Reflector.Translation.TranslateHelper.ContainsCompilerGeneratedType(expression.Type)) {
					if ((((expression.Initializer == null)
								&& (expression.Constructor != null))
								&& ((expression.Arguments.Count > 0)
								&& (expression.Constructor.Parameters.Count == expression.Arguments.Count)))) {
						// The type must be a generic reference with one generic argument per
						// constructor argument, which lets the loop below index all three lists
						// with the same index.
						Reflector.CodeModel.ITypeReference typeReference = (expression.Type as Reflector.CodeModel.ITypeReference);
						if (((typeReference != null)
									&& ((typeReference.GenericArguments.Count == expression.Arguments.Count)
									&& (typeReference.GenericType != null)))) {
							Reflector.CodeModel.ITypeDeclaration typeDeclaration = typeReference.Resolve();
							if ((typeDeclaration != null)) {
								// The generic parameter names are read from the declaration
								// reached through the resolved type's GenericType. Every step must
								// resolve, or nothing is changed.
								Reflector.CodeModel.ITypeDeclaration genericTypeDeclaration = typeDeclaration.GenericType.Resolve();
								if ((genericTypeDeclaration != null)) {
									Reflector.CodeModel.IBlockExpression initializer = new Reflector.CodeModel.Memory.BlockExpression();
									initializer.IlOffset = -2;
									for (int index = 0; (index < expression.Constructor.Parameters.Count); index = (index + 1)) {
										// A position qualifies only when its generic argument
										// equals the constructor parameter's type at the same
										// index.
										if (typeReference.GenericArguments[index].Equals(expression.Constructor.Parameters[index].ParameterType)) {
											Reflector.CodeModel.IGenericParameter genericParameter = (genericTypeDeclaration.GenericArguments[index] as Reflector.CodeModel.IGenericParameter);
											if ((genericParameter != null)) {
												string parameterName = genericParameter.Name;
												// Worked example: "<Price>j__TPar" is 14 characters
												// long, and Substring(1, 14 - 9) gives "Price". The
												// 9 covers the leading "<" and the 8-character
												// ">j__TPar" suffix.
												if ((parameterName.StartsWith("<") && parameterName.EndsWith(">j__TPar"))) {
													string propertyName = parameterName.Substring(1, (parameterName.Length - 9));
													// Properties are matched by position. The property
													// at the same index as the generic parameter must
													// carry the extracted name.
													Reflector.CodeModel.IPropertyDeclaration property = typeDeclaration.Properties[index];
													if ((propertyName == property.Name)) {
														Reflector.CodeModel.IMemberInitializerExpression memberInitializer = new Reflector.CodeModel.Memory.MemberInitializerExpression();
														memberInitializer.Member = property;
														memberInitializer.Value = expression.Arguments[index];
														memberInitializer.IlOffset = -2;
														initializer.Expressions.Add(memberInitializer);
														// A successful match skips the reset below and moves
														// on to the next argument.
														continue;
													}
												}
											}
										}
										// Any mismatch discards the partially built block and
										// stops the loop, which leaves the original constructor
										// call intact.
										initializer = null;
										break;
									}
									// The arguments are cleared only after every position has
									// matched, so the expression is never left half-converted.
									if ((initializer != null)) {
										expression.Arguments.Clear();
										expression.Initializer = initializer;
									}
								}
							}
						}
					}
				}
				// The base visit always runs, whether or not an initializer was built.
				return base.VisitObjectCreateExpression(expression);
			}
		}
		
		private partial class TryCatchFinallyStatementOptimizer : CodeModelRewriter {
			
			/// <summary>
			/// Remembers the method so that block passes can count variable uses across its whole
			/// body. After the visit, it strips the separate declarations of variables that were
			/// turned into catch variables. The removal waits until the visit has finished, so the
			/// body's statement list is not changed while it is being walked.
			/// </summary>
			public override Reflector.CodeModel.IMethodDeclaration VisitMethodDeclaration(Reflector.CodeModel.IMethodDeclaration value) {
				this.currentMethod = value;
				value = base.VisitMethodDeclaration(value);
				// Each recorded variable is now declared by a catch clause, so its earlier
				// declaration statement in the method body is removed.
				foreach (Reflector.CodeModel.IVariableDeclaration variable in this.cachedTargets) {
					this.RemoveVariableAssignments(variable);
				}
				this.currentMethod = null;
				return value;
			}
			
			/// <summary>
			/// Builds a new counter and walks the whole method on every call. Each use therefore
			/// costs one full traversal.
			/// </summary>
			private int CountVariableUses(Reflector.CodeModel.IVariableDeclaration variable, Reflector.CodeModel.IMethodDeclaration method) {
				Reflector.Translation.OptimizerPipeline.VariableUsageCounter counter = new Reflector.Translation.OptimizerPipeline.VariableUsageCounter();
				counter.VisitMethodDeclaration(method);
				return counter.GetReferenceCount(variable);
			}
			
			/// <summary>
			/// Runs six passes over this block's statements, in order: dropping trailing gotos that
			/// jump to a label right after a try; hoisting a shared trailing goto out of a try;
			/// hoisting a shared trailing "return;"; adopting an assigned variable as the catch
			/// variable; clearing a final self-jump label; and merging a try-finally that wraps a
			/// single try-catch. The passes run before the base visit.
			/// </summary>
			public override Reflector.CodeModel.IStatement VisitBlockStatement(Reflector.CodeModel.IBlockStatement block) {
				int index;
				for (index = 0; (index < block.Statements.Count); index = (index + 1)) {
					// GetLabeledTrueStatement lets a try that is wrapped in a label still match.
					// Pass 1 requires the very next statement to be a labeled statement.
					Reflector.CodeModel.ITryCatchFinallyStatement tryStatement = (Reflector.Translation.TranslateHelper.GetLabeledTrueStatement(block, index) as Reflector.CodeModel.ITryCatchFinallyStatement);
					if (((tryStatement != null)
								&& ((index + 1) < block.Statements.Count))) {
						Reflector.CodeModel.ILabeledStatement label = (block.Statements[(index + 1)] as Reflector.CodeModel.ILabeledStatement);
						if ((label != null)) {
							// The try body's trailing goto to the next label is removed first. The
							// later IsGotoCompatibleTry checks then see the body without it.
							if ((tryStatement.Try.Statements.Count > 0)) {
								int tryIndex = (tryStatement.Try.Statements.Count - 1);
								Reflector.CodeModel.IGotoStatement tryGoto = (tryStatement.Try.Statements[tryIndex] as Reflector.CodeModel.IGotoStatement);
								if ((((tryGoto != null)
											&& ((tryGoto.Name == label.Name)
											&& (this.CatchClausesTargetLabel(tryStatement, label) && this.FinallyTargetsLabel(tryStatement, label)))) && this.FaultTargetsLabel(tryStatement, label))) {
									tryStatement.Try.Statements.RemoveAt(tryIndex);
								}
							}
							// Each catch loses its trailing goto to the label when the try body is
							// compatible and the label helpers all agree.
							foreach (Reflector.CodeModel.ICatchClause catchClause in tryStatement.CatchClauses) {
								if ((catchClause.Body.Statements.Count > 0)) {
									int catchIndex = (catchClause.Body.Statements.Count - 1);
									Reflector.CodeModel.IGotoStatement catchGoto = (catchClause.Body.Statements[catchIndex] as Reflector.CodeModel.IGotoStatement);
									if (((catchGoto != null)
												&& ((catchGoto.Name == label.Name)
												&& ((this.IsGotoCompatibleTry(tryStatement, label) && this.CatchClausesTargetLabel(tryStatement, label))
												&& (this.FinallyTargetsLabel(tryStatement, label) && this.FaultTargetsLabel(tryStatement, label)))))) {
										catchClause.Body.Statements.RemoveAt(catchIndex);
									}
								}
							}
							// The finally block is handled last, under the same conditions as the
							// catch clauses.
							if ((tryStatement.Finally.Statements.Count > 0)) {
								int finallyIndex = (tryStatement.Finally.Statements.Count - 1);
								Reflector.CodeModel.IGotoStatement finallyGoto = (tryStatement.Finally.Statements[finallyIndex] as Reflector.CodeModel.IGotoStatement);
								if (((finallyGoto != null)
											&& ((finallyGoto.Name == label.Name)
											&& ((this.IsGotoCompatibleTry(tryStatement, label) && this.CatchClausesTargetLabel(tryStatement, label))
											&& (this.FinallyTargetsLabel(tryStatement, label) && this.FaultTargetsLabel(tryStatement, label)))))) {
									tryStatement.Finally.Statements.RemoveAt(finallyIndex);
								}
							}
						}
					}
				}
				// Pass 2: the trailing goto is moved out of the try. The loop stops before the
				// last statement, so a try at the end of the block is never considered here.
				for (index = 0; (index < (block.Statements.Count - 1)); index = (index + 1)) {
					Reflector.CodeModel.ITryCatchFinallyStatement tryStatement = (Reflector.Translation.TranslateHelper.GetLabeledTrueStatement(block, index) as Reflector.CodeModel.ITryCatchFinallyStatement);
					if (((tryStatement != null)
								&& (tryStatement.Try.Statements.Count != 0))) {
						Reflector.CodeModel.IGotoStatement gotoStatement = (Reflector.Translation.TranslateHelper.GetLastStatement(tryStatement.Try) as Reflector.CodeModel.IGotoStatement);
						// Any try that fails a check uses break, which ends the whole pass rather
						// than skipping to the next statement.
						if ((gotoStatement == null)) {
							break;
						}
						bool allCatchesGoto = true;
						foreach (Reflector.CodeModel.ICatchClause catchClause in tryStatement.CatchClauses) {
							if ((catchClause.Body.Statements.Count > 0)) {
								Reflector.CodeModel.IGotoStatement catchGoto = (Reflector.Translation.TranslateHelper.GetLastStatement(catchClause.Body) as Reflector.CodeModel.IGotoStatement);
								if (((catchGoto == null)
											|| (catchGoto.Name != gotoStatement.Name))) {
									allCatchesGoto = false;
								}
							}
						}
						// An empty catch does not count against the match. A non-empty catch must
						// end with a goto to the same label.
						if (!allCatchesGoto) {
							break;
						}
						if ((tryStatement.Finally.Statements.Count > 0)) {
							Reflector.CodeModel.IGotoStatement finallyGoto = (Reflector.Translation.TranslateHelper.GetLastStatement(tryStatement.Finally) as Reflector.CodeModel.IGotoStatement);
							if (((finallyGoto == null)
										|| (finallyGoto.Name != gotoStatement.Name))) {
								break;
							}
						}
						if ((tryStatement.Fault.Statements.Count > 0)) {
							Reflector.CodeModel.IGotoStatement faultGoto = (tryStatement.Fault.Statements[(tryStatement.Fault.Statements.Count - 1)] as Reflector.CodeModel.IGotoStatement);
							if (((faultGoto == null)
										|| (faultGoto.Name != gotoStatement.Name))) {
								break;
							}
						}
						if ((tryStatement.Try.Statements.Count > 0)) {
							tryStatement.Try.Statements.RemoveAt((tryStatement.Try.Statements.Count - 1));
						}
						foreach (Reflector.CodeModel.ICatchClause clause in tryStatement.CatchClauses) {
							if ((clause.Body.Statements.Count > 0)) {
								clause.Body.Statements.RemoveAt((clause.Body.Statements.Count - 1));
							}
						}
						if ((tryStatement.Finally.Statements.Count > 0)) {
							tryStatement.Finally.Statements.RemoveAt((tryStatement.Finally.Statements.Count - 1));
						}
						if ((tryStatement.Fault.Statements.Count > 0)) {
							tryStatement.Fault.Statements.RemoveAt((tryStatement.Fault.Statements.Count - 1));
						}
						// Each part has lost its trailing goto, and one copy is placed right after
						// the try. For example, "try { A; goto L; } catch { B; goto L; }" becomes
						// "try { A; } catch { B; } goto L;".
						block.Statements.Insert((index + 1), gotoStatement);
					}
				}
				// Pass 3 is the same hoisting as pass 2, but for a value-less "return;" ending the
				// try, each non-empty catch, the finally and the fault. A return with an
				// expression stops the pass.
				for (index = 0; (index < (block.Statements.Count - 1)); index = (index + 1)) {
					Reflector.CodeModel.ITryCatchFinallyStatement tryStatement = (Reflector.Translation.TranslateHelper.GetLabeledTrueStatement(block, index) as Reflector.CodeModel.ITryCatchFinallyStatement);
					if (((tryStatement != null)
								&& (tryStatement.Try.Statements.Count != 0))) {
						// The statement kept here is the one inserted after the try. The copies in
						// the catch, finally and fault blocks are simply removed.
						Reflector.CodeModel.IMethodReturnStatement returnStatement = null;
						if ((tryStatement.Try.Statements.Count > 0)) {
							returnStatement = (tryStatement.Try.Statements[(tryStatement.Try.Statements.Count - 1)] as Reflector.CodeModel.IMethodReturnStatement);
							if (((returnStatement == null)
										|| (returnStatement.Expression != null))) {
								break;
							}
						}
						bool allCatchesReturn = true;
						foreach (Reflector.CodeModel.ICatchClause catchClause in tryStatement.CatchClauses) {
							if ((catchClause.Body.Statements.Count > 0)) {
								Reflector.CodeModel.IMethodReturnStatement catchReturn = (catchClause.Body.Statements[(catchClause.Body.Statements.Count - 1)] as Reflector.CodeModel.IMethodReturnStatement);
								if (((catchReturn == null)
											|| (catchReturn.Expression != null))) {
									allCatchesReturn = false;
								}
							}
						}
						if (!allCatchesReturn) {
							break;
						}
						if ((tryStatement.Finally.Statements.Count > 0)) {
							Reflector.CodeModel.IMethodReturnStatement finallyReturn = (tryStatement.Finally.Statements[(tryStatement.Finally.Statements.Count - 1)] as Reflector.CodeModel.IMethodReturnStatement);
							if (((finallyReturn == null)
										|| (finallyReturn.Expression != null))) {
								break;
							}
						}
						if ((tryStatement.Fault.Statements.Count > 0)) {
							Reflector.CodeModel.IMethodReturnStatement faultReturn = (tryStatement.Fault.Statements[(tryStatement.Fault.Statements.Count - 1)] as Reflector.CodeModel.IMethodReturnStatement);
							if (((faultReturn == null)
										|| (faultReturn.Expression != null))) {
								break;
							}
						}
						if ((tryStatement.Try.Statements.Count > 0)) {
							tryStatement.Try.Statements.RemoveAt((tryStatement.Try.Statements.Count - 1));
						}
						foreach (Reflector.CodeModel.ICatchClause clause in tryStatement.CatchClauses) {
							if ((clause.Body.Statements.Count > 0)) {
								clause.Body.Statements.RemoveAt((clause.Body.Statements.Count - 1));
							}
						}
						if ((tryStatement.Finally.Statements.Count > 0)) {
							tryStatement.Finally.Statements.RemoveAt((tryStatement.Finally.Statements.Count - 1));
						}
						if ((tryStatement.Fault.Statements.Count > 0)) {
							tryStatement.Fault.Statements.RemoveAt((tryStatement.Fault.Statements.Count - 1));
						}
						// For example, "try { A; return; } catch { B; return; }" becomes "try { A;
						// } catch { B; } return;".
						block.Statements.Insert((index + 1), returnStatement);
					}
				}
				// Pass 4: for each catch without a filter condition whose first statement is
				// "target = catchVar", the catch is rewritten to declare target directly. For
				// example, "catch (Exception e) { ex = e; Use(ex); }" becomes "catch (Exception
				// ex) { Use(ex); }".
				for (index = 0; (index < block.Statements.Count); index = (index + 1)) {
					Reflector.CodeModel.ITryCatchFinallyStatement tryStatement = (Reflector.Translation.TranslateHelper.GetLabeledTrueStatement(block, index) as Reflector.CodeModel.ITryCatchFinallyStatement);
					if ((tryStatement != null)) {
						foreach (Reflector.CodeModel.ICatchClause catchClause in tryStatement.CatchClauses) {
							if (((catchClause.Body.Statements.Count > 0)
										&& (catchClause.Condition == null))) {
								// Only the first statement of the catch body is examined.
								Reflector.CodeModel.IAssignExpression assign = Reflector.Translation.TranslateHelper.GetAssignExp(catchClause.Body.Statements[0]);
								if ((assign != null)) {
									Reflector.CodeModel.IVariableReferenceExpression source = (assign.Expression as Reflector.CodeModel.IVariableReferenceExpression);
									Reflector.CodeModel.IVariableReferenceExpression target = (assign.Target as Reflector.CodeModel.IVariableReferenceExpression);
									// The catch variable must be used exactly once in the whole
									// method, namely this assignment, so dropping the assignment
									// loses no other read.
									if (((source != null)
												&& ((target != null)
												&& ((catchClause.Variable == source.Variable.Resolve())
												&& (this.CountVariableUses(catchClause.Variable, this.currentMethod) == 1))))) {
										Reflector.CodeModel.IVariableDeclaration targetVariable = target.Variable.Resolve();
										Reflector.Translation.OptimizerPipeline.VariableUsageCounter counter = new Reflector.Translation.OptimizerPipeline.VariableUsageCounter();
										counter.VisitCatchClause(catchClause);
										// Every use of the target in the method must lie inside
										// this catch clause. This makes it safe to move the
										// target's scope into the catch.
										if ((this.CountVariableUses(targetVariable, this.currentMethod) == counter.GetReferenceCount(targetVariable))) {
											catchClause.Variable = targetVariable;
											this.cachedTargets.Add(targetVariable);
											catchClause.Body.Statements.RemoveAt(0);
										}
									}
								}
							}
						}
					}
				}
				// Pass 5 looks only at the last two statements. The pattern is a try that has no
				// catches and no fault, whose finally consists of a single throw, followed by a
				// label whose statement is a goto to that same label.
				if ((block.Statements.Count >= 2)) {
					Reflector.CodeModel.ITryCatchFinallyStatement tryStatement = (block.Statements[(block.Statements.Count - 2)] as Reflector.CodeModel.ITryCatchFinallyStatement);
					Reflector.CodeModel.ILabeledStatement label = (block.Statements[(block.Statements.Count - 1)] as Reflector.CodeModel.ILabeledStatement);
					if ((((label != null)
								&& ((tryStatement != null)
								&& ((tryStatement.CatchClauses.Count == 0)
								&& ((tryStatement.Fault.Statements.Count == 0)
								&& ((tryStatement.Finally.Statements.Count == 1)
								&& (tryStatement.Finally.Statements[0] is Reflector.CodeModel.IThrowExceptionStatement)))))))) {
						// The self-jump "L: goto L;" is emptied by nulling the label's statement,
						// while the label itself stays in the block.
						Reflector.CodeModel.IGotoStatement gotoStatement = (label.Statement as Reflector.CodeModel.IGotoStatement);
						if ((((gotoStatement != null)
									&& (gotoStatement.Name == label.Name)))) {
							label.Statement = null;
						}
					}
				}
				// Pass 6 merges "try { try { A } catch { C } } finally { F }" into "try { A }
				// catch { C } finally { F }". The outer try must have no catches and exactly one
				// statement, and the inner try must have no finally and no fault.
				for (index = 0; (index < block.Statements.Count); index = (index + 1)) {
					Reflector.CodeModel.ITryCatchFinallyStatement tryStatement = (Reflector.Translation.TranslateHelper.GetLabeledTrueStatement(block, index) as Reflector.CodeModel.ITryCatchFinallyStatement);
					if ((((tryStatement != null)
								&& ((tryStatement.Finally.Statements.Count > 0)
								&& ((tryStatement.CatchClauses.Count == 0)
								&& (tryStatement.Try.Statements.Count == 1))))) && (tryStatement.Try.Statements[0] is Reflector.CodeModel.ITryCatchFinallyStatement)) {
						Reflector.CodeModel.ITryCatchFinallyStatement innerTry = ((Reflector.CodeModel.ITryCatchFinallyStatement)(tryStatement.Try.Statements[0]));
						// The inner try may have no finally or fault, because those blocks are
						// dropped when its body and catches move into the outer try.
						if ((((innerTry.Finally.Statements.Count == 0) && (innerTry.Fault.Statements.Count == 0)))) {
							tryStatement.Try = innerTry.Try;
							tryStatement.CatchClauses.AddRange(innerTry.CatchClauses);
						}
					}
				}
				// The base visit happens after this block's own passes.
				return base.VisitBlockStatement(block);
			}
			
			/// <summary>
			/// Walks the method's top-level statements from the end and removes the first match it
			/// finds, then stops. A match is either a bare declaration of the variable or an
			/// assignment whose target declares it. Nested blocks are not searched, so at most one
			/// statement is removed.
			/// </summary>
			private void RemoveVariableAssignments(Reflector.CodeModel.IVariableDeclaration variable) {
				Reflector.CodeModel.IBlockStatement body = ((Reflector.CodeModel.IBlockStatement)(this.currentMethod.Body));
				// Iterating backwards means RemoveAt does not shift the indexes that are still to
				// be checked, although the loop breaks after the first removal anyway.
				for (int index = (body.Statements.Count - 1); (index >= 0); index = (index - 1)) {
					Reflector.CodeModel.IExpressionStatement expressionStatement = (body.Statements[index] as Reflector.CodeModel.IExpressionStatement);
					if ((expressionStatement != null)) {
						Reflector.CodeModel.IVariableDeclarationExpression declaration = (expressionStatement.Expression as Reflector.CodeModel.IVariableDeclarationExpression);
						// Matching is by reference to the same declaration object, not by name.
						if (((declaration != null)
									&& (variable == declaration.Variable))) {
							body.Statements.RemoveAt(index);
							break;
						}
					}
					// This covers a declaration with an initializer, such as "Exception ex =
					// null;", which is an assignment whose target is the declaration.
					Reflector.CodeModel.IAssignExpression assign = Reflector.Translation.TranslateHelper.GetAssignExp(body.Statements[index]);
					if ((assign != null)) {
						Reflector.CodeModel.IVariableDeclarationExpression targetDeclaration = (assign.Target as Reflector.CodeModel.IVariableDeclarationExpression);
						if (((targetDeclaration != null)
									&& (variable == targetDeclaration.Variable))) {
							body.Statements.RemoveAt(index);
							break;
						}
					}
				}
			}
			
			/// <summary>
			/// Returns false only when the try body ends in a goto to a label other than the given
			/// one. An empty body, or one that ends in anything else, counts as compatible.
			/// </summary>
			private bool IsGotoCompatibleTry(Reflector.CodeModel.ITryCatchFinallyStatement tryStatement, Reflector.CodeModel.ILabeledStatement label) {
				if ((tryStatement.Try.Statements.Count > 0)) {
					Reflector.CodeModel.IGotoStatement gotoStatement = (tryStatement.Try.Statements[(tryStatement.Try.Statements.Count - 1)] as Reflector.CodeModel.IGotoStatement);
					if (((gotoStatement != null)
								&& (gotoStatement.Name != label.Name))) {
						return false;
					}
				}
				return true;
			}
			
			/// <summary>
			/// Set only while VisitMethodDeclaration runs, and null otherwise. Pass 4 and
			/// RemoveVariableAssignments read it, so they depend on a method visit being in
			/// progress.
			/// </summary>
			private Reflector.CodeModel.IMethodDeclaration currentMethod;
		}
	}
}
