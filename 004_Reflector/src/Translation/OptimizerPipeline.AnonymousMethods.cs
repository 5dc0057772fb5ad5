/*
 * Rebuilds source-level anonymous methods and lambdas from the compiler-generated code that
 * carries them, then strips that generated code from the type. AnonymousMethodOptimizer spots
 * delegate creations and cached-delegate conditionals that point at a compiler-generated method.
 * It translates and optimizes that method on its own, and returns it as an anonymous method
 * expression. While walking a method it records display-class field assignments in shared tables,
 * so later field reads are replaced by the assigned value. CompilerGeneratedCodeOptimizer removes
 * the generated methods, cache fields and nested types from the type declaration.
 * LambdaExpressionOptimizer expands a method and turns Expression.Lambda factory calls back into
 * lambda expressions.
 */
namespace Reflector.Translation
{
    using Reflector;
    using Reflector.CodeModel;
    using Reflector.CodeModel.Memory;
    using Reflector.Cloning;
    using System;
    using System.Collections;

    internal partial class OptimizerPipeline : CodeModelRewriter
    {
        private partial class AnonymousMethodOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// Seed for the identifiers of variables hoisted out of rebuilt anonymous methods. It
            /// is shared across every method built by this instance, so identifiers keep counting
            /// up from one build to the next.
            /// </summary>
            private int nextIdentifier = -1;
            /// <summary>
            /// Maps a field reference expression to the expression that replaces it wherever it is
            /// read. An entry only takes effect for a field reference that already has a key here;
            /// VisitExpressionStatement then fills in the value.
            /// </summary>
            private Hashtable fieldReplacements = new Hashtable();
            /// <summary>
            /// Maps a newly built this.field reference to the same replacement value, so reads of
            /// that field through this are also replaced, without cloning.
            /// </summary>
            private Hashtable redirectedFields = new Hashtable();
            private Hashtable pendingFields = new Hashtable();
            /// <summary>
            /// Variables checked by VisitExpressionStatement and GetAnonymousMethod; assigning one
            /// of them to a tracked field, or creating a delegate on one, is treated as closure
            /// plumbing.
            /// </summary>
            private ArrayList displayClassVariables = new ArrayList();
            /// <summary>
            /// List handed to CapturedFieldRedirector for each anonymous method built by
            /// BuildAnonymousMethod.
            /// </summary>
            private ArrayList capturedFields = new ArrayList();

            /// <summary>
            /// Removes assignments that only fill a tracked closure field and records the assigned
            /// value so later reads of the field can be replaced; any other statement is visited
            /// normally.
            /// </summary>
            public override IStatement VisitExpressionStatement(IExpressionStatement p0)
            {
                IAssignExpression expression = p0.Expression as IAssignExpression;
                if (expression != null)
                {
                    IFieldReferenceExpression target = expression.Target as IFieldReferenceExpression;
                    if (target != null)
                    {
                        // The first test matches fields whose names start with "<>" and contain
                        // "__"; the second matches a parameter copied into a field of the same
                        // name; the third matches a tracked display-class variable being stored.
                        bool flag = target.Field.Name.StartsWith("<>") && (target.Field.Name.IndexOf("__") != -1);
                        IArgumentReferenceExpression expression3 = expression.Expression as IArgumentReferenceExpression;
                        bool flag2 = (expression3 != null) && (target.Field.Name == expression3.Parameter.Name);
                        IVariableReferenceExpression expression4 = expression.Expression as IVariableReferenceExpression;
                        bool flag3 = (expression4 != null) && this.displayClassVariables.Contains(expression4);
                        if ((flag || flag2) || flag3)
                        {
                            // The statement is dropped (null is returned) only if the target
                            // already has a key in fieldReplacements; a matching assignment to an
                            // untracked field is kept and visited.
                            if (this.fieldReplacements.Contains(target))
                            {
                                this.fieldReplacements[target] = expression.Expression;
                                // A second key is built as this.field so reads of the same field
                                // through this are redirected to the value too.
                                IFieldReferenceExpression key = new Reflector.CodeModel.Memory.FieldReferenceExpression();
                                key.Target = new Reflector.CodeModel.Memory.ThisReferenceExpression();
                                key.Field = target.Field;
                                key.IlOffset = -2;
                                this.redirectedFields[key] = expression.Expression;
                                return null;
                            }
                        }
                        // An assignment of a cast of this to a tracked field is handled the same
                        // way, but the replacement is the uncast this reference.
                        ICastExpression expression5 = expression.Expression as ICastExpression;
                        if (((expression5 != null) && (expression5.Expression is IThisReferenceExpression)) && this.fieldReplacements.Contains(target))
                        {
                            this.fieldReplacements[target] = expression5.Expression;
                            IFieldReferenceExpression expression6 = new Reflector.CodeModel.Memory.FieldReferenceExpression();
                            expression6.Target = new Reflector.CodeModel.Memory.ThisReferenceExpression();
                            expression6.Field = target.Field;
                            expression6.IlOffset = -2;
                            this.redirectedFields[expression6] = expression5.Expression;
                            return null;
                        }
                    }
                }
                return base.VisitExpressionStatement(p0);
            }

            /// <summary>
            /// Collapses the cached-delegate pattern cache != null ? cache : (cache = new
            /// D(method)) into the anonymous method built from method.
            /// </summary>
            public override IExpression VisitConditionExpression(IConditionExpression p0)
            {
                IBinaryExpression condition = p0.Condition as IBinaryExpression;
                // The left side must be a field or variable with a cached-delegate name and must
                // be compared by identity against a null literal.
                if (((condition != null) && (condition.Operator == BinaryOperator.IdentityInequality)) && (TranslateHelper.IsLiteralEqualTo(condition.Right, null) && this.IsClosureReference(condition.Left)))
                {
                    IAssignExpression eLse = p0.Else as IAssignExpression;
                    if (((eLse != null) && condition.Left.Equals(eLse.Target)) && condition.Left.Equals(p0.Then))
                    {
                        IDelegateCreateExpression expression3 = eLse.Expression as IDelegateCreateExpression;
                        // Exactly three references means the cache is used only in the condition,
                        // the then branch and the assignment, so dropping the whole conditional
                        // loses no other use of it.
                        if ((expression3 != null) && (this.CountReferences(condition.Left) == 3))
                        {
                            IAnonymousMethodExpression expression4 = this.GetAnonymousMethod(expression3);
                            if (expression4 != null)
                            {
                                return this.VisitAnonymousMethodExpression(expression4);
                            }
                        }
                    }
                }
                return base.VisitConditionExpression(p0);
            }

            /// <summary>
            /// Replaces a delegate creation with an anonymous method when its target method can be
            /// rebuilt; otherwise the expression is visited normally.
            /// </summary>
            public override IExpression VisitDelegateCreateExpression(IDelegateCreateExpression p0)
            {
                IAnonymousMethodExpression p1 = this.GetAnonymousMethod(p0);
                if (p1 != null)
                {
                    return this.VisitAnonymousMethodExpression(p1);
                }
                return base.VisitDelegateCreateExpression(p0);
            }

            /// <summary>
            /// The target is rewritten first so that a replaced target (for example a display-class
            /// variable) is in place before the lookup by expression key.
            /// </summary>
            public override IExpression VisitFieldReferenceExpression(IFieldReferenceExpression p0)
            {
                p0.Target = this.VisitExpression(p0.Target);
                IExpression expression = (IExpression) this.fieldReplacements[p0];
                if (expression != null)
                {
                    // The stored replacement is cloned so each read gets its own tree, then
                    // re-stamped with this reference's start offset and visited so nested
                    // replacements apply as well.
                    expression = new MemoryModelCloner().VisitExpression(expression);
                    expression.IlOffset = p0.StartIlOffset;
                    return this.VisitExpression(expression);
                }
                // Redirected this.field values are visited without cloning.
                expression = (IExpression) this.redirectedFields[p0];
                if (expression != null)
                {
                    return this.VisitExpression(expression);
                }
                return base.VisitFieldReferenceExpression(p0);
            }

            /// <summary>
            /// Turns Expression.Field(Expression.Constant(v), fieldof(f)) into the Constant call
            /// whose argument is the visited reference v.f, so a captured value in an expression
            /// tree is replaced like any other closure field read.
            /// </summary>
            public override IExpression VisitMethodInvokeExpression(IMethodInvokeExpression p0)
            {
                if (TranslateHelper.IsExpressionFactoryCall(p0, "Expression", 0, "Field", 0, 2))
                {
                    IMethodInvokeExpression expression = p0.Arguments[0] as IMethodInvokeExpression;
                    IFieldOfExpression expression2 = p0.Arguments[1] as IFieldOfExpression;
                    if (((expression != null) && (expression2 != null)) && TranslateHelper.IsExpressionFactoryCall(expression, "Expression", 0, "Constant", 0, 1))
                    {
                        IVariableReferenceExpression expression3 = expression.Arguments[0] as IVariableReferenceExpression;
                        if (expression3 != null)
                        {
                            IFieldReferenceExpression expression4 = new Reflector.CodeModel.Memory.FieldReferenceExpression();
                            expression4.Target = expression3;
                            expression4.Field = expression2.Field;
                            expression4.IlOffset = -2;
                            // The built v.f reference goes through the same replacement lookup as
                            // ordinary field reads; when this returns null, the original Field
                            // call is kept.
                            IExpression expression5 = this.VisitFieldReferenceExpression(expression4);
                            if (expression5 != null)
                            {
                                expression.Arguments[0] = expression5;
                                p0 = expression;
                            }
                        }
                    }
                }
                return base.VisitMethodInvokeExpression(p0);
            }

            /// <summary>
            /// Tries three delegate targets in turn: this, a tracked display-class variable, or a
            /// static reference to the containing type. It returns null when none of them yields a
            /// rebuilt method.
            /// </summary>
            private IAnonymousMethodExpression GetAnonymousMethod(IDelegateCreateExpression p0)
            {
                if (p0.Target is IThisReferenceExpression)
                {
                    IAnonymousMethodExpression expression = this.BuildAnonymousMethod(p0.DelegateType, p0.Method, p0.IlOffset);
                    if (expression != null)
                    {
                        return expression;
                    }
                }
                if ((p0.Target is IVariableReferenceExpression) && this.displayClassVariables.Contains(p0.Target))
                {
                    // For a display-class target, the generic method definition is used when there
                    // is one, so the compiler-generated name can be matched.
                    IMethodReference method = p0.Method.GenericMethod;
                    if (method == null)
                    {
                        method = p0.Method;
                    }
                    IAnonymousMethodExpression expression2 = this.BuildAnonymousMethod(p0.DelegateType, method, p0.IlOffset);
                    if (expression2 != null)
                    {
                        return expression2;
                    }
                }
                if (p0.Target is ITypeReferenceExpression)
                {
                    ITypeReferenceExpression expression3 = (ITypeReferenceExpression) p0.Target;
                    ITypeReference type = expression3.Type;
                    // A generic instance of the target type is reduced to its generic type before
                    // it is compared with the containing type.
                    if ((type != null) && (type.GenericType != null))
                    {
                        type = type.GenericType;
                    }
                    if (this.GetContainingType().Equals(type))
                    {
                        IAnonymousMethodExpression expression4 = this.BuildAnonymousMethod(p0.DelegateType, p0.Method, p0.IlOffset);
                        if (expression4 != null)
                        {
                            return expression4;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Builds an anonymous method expression of delegate type p0 from method p1, but only
            /// if p1's name matches the compiler-generated naming for the current member and it
            /// resolves to a declaration; otherwise it returns null.
            /// </summary>
            private IAnonymousMethodExpression BuildAnonymousMethod(ITypeReference p0, IMethodReference p1, int p2)
            {
                if (TranslateHelper.MatchesCompilerGeneratedName(p1, (IMethodDeclaration) this.GetCurrentMember()))
                {
                    IMethodDeclaration method = p1.Resolve();
                    if (method != null)
                    {
                        TranslateConfig config = new TranslateConfig();
                        config.P11 = false;
                        // The resolved method is cloned, and the clone is translated from the
                        // original body and run through a new optimizer pipeline, so nested
                        // anonymous methods are rebuilt too.
                        IMethodDeclaration node = new MemoryModelCloner().VisitMethodDeclaration(method);
                        new Translater(config).TranslateMethodDeclaration(node, method.Body as IMethodBody);
                        node = new OptimizerPipeline(config).VisitMethodDeclaration(node);
                        new CapturedFieldRedirector(this.capturedFields).VisitMethodDeclaration(node);
                        // Local variables get fresh identifiers that continue from nextIdentifier.
                        // Starting from -1, two variables get -1 and 0, and nextIdentifier becomes
                        // 1 for the next build.
                        VariableHoister hoister = new VariableHoister(this.nextIdentifier);
                        node = hoister.VisitMethodDeclaration(node);
                        this.nextIdentifier = hoister.Identifier;
                        IAnonymousMethodExpression expression = new Reflector.CodeModel.Memory.AnonymousMethodExpression();
                        expression.DelegateType = p0;
                        expression.Body = (IBlockStatement) node.Body;
                        expression.ReturnType = node.ReturnType;
                        expression.CapturedMethodDeclaration = node;
                        expression.IlOffset = p2;
                        // Parameters are copied one by one from the rebuilt declaration, in order,
                        // into the expression's parameter list.
                        for (int i = 0; i < node.Parameters.Count; i++)
                        {
                            expression.Parameters.Add(node.Parameters[i]);
                        }
                        return expression;
                    }
                }
                return null;
            }

            /// <summary>
            /// Counts occurrences of p0 across the whole current method declaration.
            /// </summary>
            private int CountReferences(IExpression p0)
            {
                IMethodDeclaration declaration = (IMethodDeclaration) this.GetCurrentMember();
                ExpressionCounter counter = new ExpressionCounter(p0);
                counter.VisitMethodDeclaration(declaration);
                return counter.Count;
            }

            /// <summary>
            /// Counts occurrences of p3 in statements p1 up to but not including p2 of block p0;
            /// with p1 = 2 and p2 = 5, statements 2, 3 and 4 are visited.
            /// </summary>
            private int CountReferences(IBlockStatement p0, int p1, int p2, IExpression p3)
            {
                ExpressionCounter counter = new ExpressionCounter(p3);
                for (int i = p1; i < p2; i++)
                {
                    counter.VisitStatement(p0.Statements[i]);
                }
                return counter.Count;
            }

            /// <summary>
            /// Runs an AssignmentCollector built from p3 and p4 over the same half-open range of
            /// statements p1 to p2 of block p0.
            /// </summary>
            private void CollectAssignments(IBlockStatement p0, int p1, int p2, IExpression p3, IExpression p4)
            {
                AssignmentCollector collector = new AssignmentCollector(p3, p4);
                for (int i = p1; i < p2; i++)
                {
                    collector.VisitStatement(p0.Statements[i]);
                }
            }

            /// <summary>
            /// True for a field or variable whose name is a cached anonymous delegate name; any
            /// other kind of expression gives false.
            /// </summary>
            private bool IsClosureReference(IExpression p0)
            {
                IFieldReferenceExpression expression = p0 as IFieldReferenceExpression;
                if (expression != null)
                {
                    return TranslateHelper.IsCachedAnonymousDelegateName(expression.Field.Name);
                }
                IVariableReferenceExpression expression2 = p0 as IVariableReferenceExpression;
                return ((expression2 != null) && TranslateHelper.IsCachedAnonymousDelegateName(expression2.Variable.Resolve().Name));
            }

            /// <summary>
            /// Returns the resolved declaration only when the type name starts with "&lt;&gt;" and
            /// contains "__DisplayClass"; null input or any other name gives null.
            /// </summary>
            private ITypeDeclaration ResolveDisplayClass(ITypeReference p0)
            {
                if (p0 != null)
                {
                    string name = p0.Name;
                    if (name.StartsWith("<>") && (name.IndexOf("__DisplayClass") >= 0))
                    {
                        return p0.Resolve();
                    }
                }
                return null;
            }

            /// <summary>
            /// Gives every variable declared in a rebuilt method a new declaration with a fresh
            /// identifier, so its locals get identifiers that continue from nextIdentifier.
            /// </summary>
            private class VariableHoister : CodeRewriterBase
            {
                private int nextLocalId;

                public VariableHoister(int p0)
                {
                    this.nextLocalId = p0;
                }

                /// <summary>
                /// Copies the declaration with the next identifier, then rewrites every reference
                /// to the old variable in the current method to point at the copy.
                /// </summary>
                public override IVariableDeclaration VisitVariableDeclaration(IVariableDeclaration p0)
                {
                    IMethodDeclaration node = (IMethodDeclaration) this.GetCurrentMember();
                    Reflector.CodeModel.Memory.VariableDeclaration declaration = new Reflector.CodeModel.Memory.VariableDeclaration();
                    declaration.Name = p0.Name;
                    declaration.VariableType = p0.VariableType;
                    declaration.Pinned = p0.Pinned;
                    declaration.Identifier = this.nextLocalId++;
                    declaration.Symbol = p0.Symbol;
                    declaration.Token = p0.Token;
                    new VariableReplacer(TranslateHelper.CreateVarRefExp(p0), TranslateHelper.CreateVarRefExp(declaration)).VisitMethodDeclaration(node);
                    return declaration;
                }

                /// <summary>
                /// The next unused identifier after all hoisted variables; BuildAnonymousMethod
                /// stores it back to keep numbering going across methods.
                /// </summary>
                public int Identifier
                {
                    get
                    {
                        return this.nextLocalId;
                    }
                }
            }
        }

        private class CompilerGeneratedCodeOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// Each loop walks backwards so that RemoveAt does not shift the items still to be
            /// checked.
            /// </summary>
            public override ITypeDeclaration VisitTypeDeclaration(ITypeDeclaration p0)
            {
                for (int i = p0.Methods.Count - 1; i >= 0; i--)
                {
                    IMethodDeclaration item = p0.Methods[i];
                    bool flag = false;
                    if (TranslateHelper.GetCustomAttribute(item, "System.Runtime.CompilerServices", "CompilerGeneratedAttribute") != null)
                    {
                        string name = item.Name;
                        // A compiler-generated method is removed when the text between its leading
                        // "<" and the first ">" names a method in the same type; for "<Main>b__0",
                        // index is 5 and Substring(1, 4) gives "Main".
                        if (name.StartsWith("<"))
                        {
                            int index = name.IndexOf(">");
                            string str2 = name.Substring(1, index - 1);
                            for (int j = 0; j < p0.Methods.Count; j++)
                            {
                                IMethodDeclaration declaration2 = p0.Methods[j];
                                if (str2 == declaration2.Name)
                                {
                                    flag = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (flag)
                    {
                        p0.Methods.RemoveAt(i);
                    }
                }
                // Compiler-generated fields are removed only when their names are cached anonymous
                // delegate names.
                for (int k = p0.Fields.Count - 1; k >= 0; k--)
                {
                    IFieldDeclaration declaration3 = p0.Fields[k];
                    if ((TranslateHelper.GetCustomAttribute(declaration3, "System.Runtime.CompilerServices", "CompilerGeneratedAttribute") != null) && TranslateHelper.IsCachedAnonymousDelegateName(declaration3.Name))
                    {
                        p0.Fields.RemoveAt(k);
                    }
                }
                // Compiler-generated nested types are removed when their names mark a display
                // class, a site container or a projection type.
                for (int m = p0.NestedTypes.Count - 1; m >= 0; m--)
                {
                    ITypeDeclaration declaration4 = p0.NestedTypes[m];
                    if (TranslateHelper.GetCustomAttribute(declaration4, "System.Runtime.CompilerServices", "CompilerGeneratedAttribute") != null)
                    {
                        string str3 = declaration4.Name;
                        if (str3.StartsWith("<>") && (str3.IndexOf("__DisplayClass") >= 0))
                        {
                            p0.NestedTypes.RemoveAt(m);
                        }
                        if (str3.StartsWith("<") && (str3.IndexOf("__SiteContainer") >= 0))
                        {
                            p0.NestedTypes.RemoveAt(m);
                        }
                        else if (str3.StartsWith("<Projection>") && (str3.IndexOf("__") >= 0))
                        {
                            p0.NestedTypes.RemoveAt(m);
                        }
                    }
                }
                return base.VisitTypeDeclaration(p0);
            }
        }

        private partial class LambdaExpressionOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// LambdaExpander runs over the whole method before the base traversal, so the lambda
            /// rewriting below sees the expanded code.
            /// </summary>
            public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration p0)
            {
                p0 = new OptimizerPipeline.LambdaExpressionOptimizer.LambdaExpander().VisitMethodDeclaration(p0);
                p0 = base.VisitMethodDeclaration(p0);
                return p0;
            }

            public override IExpression VisitMethodInvokeExpression(IMethodInvokeExpression p0)
            {
                this.GetCurrentMember();
                // Expression.Lambda factory calls are rebuilt into lambda expressions; if the
                // rebuilt result is not a lambda, the call is visited normally.
                if (TranslateHelper.IsExpressionFactoryCall(p0, "Expression", 0, "Lambda", 1, 2))
                {
                    ILambdaExpression expression = this.RebuildExpression(p0) as ILambdaExpression;
                    if (expression != null)
                    {
                        return expression;
                    }
                }
                return base.VisitMethodInvokeExpression(p0);
            }
        }
    }
}
