namespace Reflector.Translation
{
    using Reflector.CodeModel;
    using Reflector.Cloning;
    using System;
    using System.Collections;

    internal partial class OptimizerPipeline : CodeModelRewriter
    {
        private partial class AutomaticPropertyDeclarationOptimizer : CodeModelRewriter
        {
            /// <summary>
            /// Reduces a property whose getter and setter each carry only
            /// CompilerGeneratedAttribute to attribute-free accessors, so the property can be shown
            /// as automatic. When both accessors have block bodies, the bodies must match the
            /// backing-field pattern exactly.
            /// </summary>
            public override IPropertyDeclaration VisitPropertyDeclaration(IPropertyDeclaration value)
            {
                IMethodDeclaration get = value.GetMethod as IMethodDeclaration;
                IMethodDeclaration set = value.SetMethod as IMethodDeclaration;

                // Both accessors are required; a get-only or set-only property skips the rewrite
                // and goes straight to the base visit.
                if ((get != null) && (set != null) && HasCompilerGeneratedAttribute(get) && HasCompilerGeneratedAttribute(set))
                {
                    // Starts true, so accessors whose bodies are not block statements are cleaned
                    // without any shape check; only when both bodies are blocks is the flag reset
                    // and earned back.
                    bool flag = true;
                    IBlockStatement body = get.Body as IBlockStatement;
                    IBlockStatement statement2 = set.Body as IBlockStatement;

                    if ((body != null) && (statement2 != null))
                    {
                        flag = false;
                        // The getter must be exactly "return this.F;" and the setter exactly
                        // "this.F = <first parameter>;", with one statement each.
                        if ((body.Statements.Count == 1) && (statement2.Statements.Count == 1))
                        {
                            IMethodReturnStatement statement3 = body.Statements[0] as IMethodReturnStatement;

                            if (statement3 != null)
                            {
                                IFieldReferenceExpression expression = statement3.Expression as IFieldReferenceExpression;

                                if ((expression != null) && (expression.Target is IThisReferenceExpression))
                                {
                                    IExpressionStatement statement4 = statement2.Statements[0] as IExpressionStatement;

                                    if (statement4 != null)
                                    {
                                        IAssignExpression expression2 = statement4.Expression as IAssignExpression;

                                        if (expression2 != null)
                                        {
                                            IArgumentReferenceExpression expression3 = expression2.Expression as IArgumentReferenceExpression;

                                            // The assigned value must resolve to the setter's
                                            // first parameter, so a setter that stores some other
                                            // argument or expression does not match.
                                            if ((expression3 != null) && (expression3.Parameter.Resolve() == set.Parameters[0]))
                                            {
                                                IFieldReferenceExpression expression4 = expression2.Target as IFieldReferenceExpression;

                                                // Getter and setter must touch the same field, and
                                                // that field must have a backing-field name and be
                                                // declared on the property's own type.
                                                if (((expression4 != null) && (expression4.Target is IThisReferenceExpression)) && (expression.Field.Equals(expression4.Field) && IsCompilerBackingField(expression.Field, value.DeclaringType)))
                                                {
                                                    flag = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (flag)
                    {
                        // The cloner's result replaces each accessor only after its attribute list
                        // has been emptied, which removes the CompilerGenerated marker the check
                        // above relied on.
                        get = new MemoryModelCloner(false, false, false, false, false).VisitMethodDeclaration(get);
                        get.Attributes.Clear();
                        value.GetMethod = get;
                        set = new MemoryModelCloner(false, false, false, false, false).VisitMethodDeclaration(set);
                        set.Attributes.Clear();
                        value.SetMethod = set;
                    }
                }

                // The base visit runs in both cases, so nested members are still rewritten when
                // the pattern does not match.
                return base.VisitPropertyDeclaration(value);
            }

            /// <summary>
            /// A field counts as a backing field only when it is declared on the given type and its
            /// name either starts with "&lt;&gt;k__AutomaticallyGeneratedPropertyField" or both
            /// starts with "&lt;" and ends with "&gt;k__BackingField".
            /// </summary>
            private static bool IsCompilerBackingField(IFieldReference field, IType declaringType)
            {
                if (field.DeclaringType.Equals(declaringType))
                {
                    string name = field.Name;

                    if (name.StartsWith("<>k__AutomaticallyGeneratedPropertyField"))
                    {
                        return true;
                    }

                    if (name.StartsWith("<") && field.Name.EndsWith(">k__BackingField"))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Combines four tests: exactly one CompilerGenerated attribute, a backing-field name
            /// on the given type, private visibility, and no initializer.
            /// </summary>
            private static bool IsPrivateBackingField(IFieldDeclaration field, IType declaringType)
            {
                return (HasCompilerGeneratedAttribute(field) && IsCompilerBackingField(field, declaringType)) && ((field.Visibility == FieldVisibility.Private) && (field.Initializer == null));
            }

            /// <summary>
            /// True only when the provider has exactly one attribute, that attribute has no
            /// arguments, and its constructor belongs to
            /// System.Runtime.CompilerServices.CompilerGeneratedAttribute; an accessor with a
            /// second attribute returns false.
            /// </summary>
            private static bool HasCompilerGeneratedAttribute(ICustomAttributeProvider provider)
            {
                if (provider.Attributes.Count == 1)
                {
                    ICustomAttribute attribute = provider.Attributes[0];

                    if ((attribute.Arguments.Count == 0) && TranslateHelper.IsType(attribute.Constructor.DeclaringType, "System.Runtime.CompilerServices", "CompilerGeneratedAttribute"))
                    {
                        return true;
                    }
                }

                return false;
            }

            public AutomaticPropertyDeclarationOptimizer() : base()
            {

            }
        }

        /// <summary>
        /// Adds casts so that a call or attribute still binds to the same overload once it is
        /// printed as source, and casts numeric or Char call targets to the method's declaring
        /// type.
        /// </summary>
        private class OverloadExpressionOptimizer : CodeRewriterBase
        {
            public override ICustomAttribute VisitCustomAttribute(ICustomAttribute value)
            {
                // CastArgumentsForOverload indexes the arguments by parameter position, so it
                // needs at least as many arguments as constructor parameters.
                if (value.Arguments.Count >= value.Constructor.Parameters.Count)
                {
                    this.CastArgumentsForOverload(value.Arguments, value.Constructor);
                }

                return base.VisitCustomAttribute(value);
            }

            public override IExpression VisitMethodInvokeExpression(IMethodInvokeExpression value)
            {
                IMethodReferenceExpression method = value.Method as IMethodReferenceExpression;

                if (method != null)
                {
                    IMethodReference reference = method.Method;
                    // Argument casts are considered only when the argument and parameter counts
                    // match; the target cast below runs in either case.
                    if (value.Arguments.Count == reference.Parameters.Count)
                    {
                        this.CastArgumentsForOverload(value.Arguments, reference);
                    }

                    // Example: a method declared on Int32 and invoked on a target whose static
                    // type is Byte gets its target wrapped as ((int)target). Non-numeric declaring
                    // types other than Char are never cast here.
                    IType type = TranslateHelper.GetExpressionType(method.Target, GetContainingType());
                    IType declaringType = reference.DeclaringType;

                    if ((type != null) && !type.Equals(declaringType) && (TranslateHelper.IsNumericType(declaringType) || TranslateHelper.IsType(declaringType, "System", "Char")))
                    {
                        method.Target = TranslateHelper.CreateCastExp(declaringType, method.Target);
                    }
                }

                return base.VisitMethodInvokeExpression(value);
            }

            /// <summary>
            /// Works in stages. It first checks that some argument could need a cast and collects
            /// overloads of the same shape. It then confirms that every parameter position has an
            /// overload that shares its type or could accept the argument, and filters the
            /// overloads to those that could take some argument. Finally it casts each argument
            /// that stays ambiguous among the filtered overloads.
            /// </summary>
            private void CastArgumentsForOverload(IExpressionCollection arguments, IMethodReference method)
            {
                if (this.HasArgumentNeedingCast(arguments, method))
                {
                    // An empty result means the method has no same-named rival, so the arguments
                    // are left unchanged.
                    IMethodDeclaration[] declarationArray = FindOverloads(method);
                    if (declarationArray.Length > 0)
                    {
                        // If any position has no overload that either declares the same type or
                        // could accept the argument, the method returns without casting anything.
                        for (int i = 0; i < method.Parameters.Count; i++)
                        {
                            bool flag = false;

                            for (int j = 0; j < declarationArray.Length; j++)
                            {
                                IMethodDeclaration declaration = declarationArray[j];
                                IType left = method.Parameters[i].ParameterType;
                                IType type3 = declaration.Parameters[i].ParameterType;

                                if ((left != null) && ((type3 != null) && type3.Equals(left)))
                                {
                                    flag = true;
                                    break;
                                }
                                else if (this.IsCompatibleArgument(arguments[i], method.Parameters[i].ParameterType, new IType[] { declaration.Parameters[i].ParameterType }))
                                {
                                    flag = true;
                                    break;
                                }
                            }

                            // One position without a matching overload ends the whole method, so
                            // no argument gets a cast, including arguments already checked.
                            if (!flag)
                            {
                                return;
                            }
                        }

                        // Keeps each overload for which at least one argument position is
                        // compatible; an overload is added at most once because the inner loop
                        // breaks on its first match.
                        ArrayList list = new ArrayList();

                        for (int k = 0; k < declarationArray.Length; k++)
                        {
                            IMethodDeclaration declaration2 = declarationArray[k];
                            for (int m = 0; m < method.Parameters.Count; m++)
                            {
                                if (this.IsCompatibleArgument(arguments[m], method.Parameters[m].ParameterType, new IType[] { declaration2.Parameters[m].ParameterType }))
                                {
                                    list.Add(declaration2);
                                    break;
                                }
                            }
                        }

                        declarationArray = new IMethodDeclaration[list.Count];
                        list.CopyTo(declarationArray, 0);
                        if (declarationArray.Length > 0)
                        {
                            // A cast is added only when the argument is compatible with the
                            // surviving overloads' types at that position. It is skipped when the
                            // parameter type is Object or when every survivor declares the same
                            // type, since there is nothing to separate then.
                            for (int n = 0; n < method.Parameters.Count; n++)
                            {
                                IType type4 = method.Parameters[n].ParameterType;
                                IType[] candidateTypes = GetParameterTypes(declarationArray, n);

                                if (this.IsCompatibleArgument(arguments[n], type4, candidateTypes) && (!TranslateHelper.IsType(type4, "System", "Object") && !AllTypesEqual(type4, candidateTypes)))
                                {
                                    arguments[n] = TranslateHelper.CreateCastExp(method.Parameters[n].ParameterType, arguments[n]);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns true for an empty array because no element differs.
            /// </summary>
            private static bool AllTypesEqual(IType type, IType[] types)
            {
                for (int i = 0; i < types.Length; i++)
                {
                    if (!types[i].Equals(type))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Decides whether an argument could also bind to one of the candidate types. Literals
            /// are settled right away: a null literal is always ambiguous, and a non-null literal
            /// is ambiguous only for a numeric parameter type other than Int32. A binary expression
            /// is ambiguous for any numeric parameter.
            /// </summary>
            private bool IsCompatibleArgument(IExpression expression, IType parameterType, IType[] candidateTypes)
            {
                ILiteralExpression exp = expression as ILiteralExpression;
                if (exp != null)
                {
                    return ((exp.Value == null) || (!TranslateHelper.IsType(parameterType, "System", "Int32") && TranslateHelper.IsNumericType(parameterType)));
                }

                if ((expression is IBinaryExpression) && TranslateHelper.IsNumericType(parameterType))
                {
                    return true;
                }

                // Without a containing type the argument's static type cannot be worked out, so
                // only the literal and binary rules above can return true.
                if (this.GetContainingType() != null)
                {
                    IType target = TranslateHelper.GetExpressionType(expression, this.GetContainingType());
                    // Only an argument whose known static type differs from the parameter type is
                    // tested; the result is true once IsAssignableTo holds for some candidate type
                    // and that argument type.
                    if (((parameterType != null) && (target != null) && !target.Equals(parameterType)))
                    {
                        for (int i = 0; i < candidateTypes.Length; i++)
                        {
                            if (TranslateHelper.IsAssignableTo(candidateTypes[i], target))
                            {
                                return true;
                            }
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// A looser test than IsCompatibleArgument that ignores the other overloads. Unlike
            /// there, a non-null literal for an Int32 parameter is not settled immediately; it
            /// falls through to the later checks.
            /// </summary>
            private bool NeedsArgumentCast(IExpression expression, IType parameterType)
            {
                ILiteralExpression exp = expression as ILiteralExpression;
                if (exp != null)
                {
                    if (exp.Value == null)
                    {
                        return true;
                    }

                    // Example: the literal 5 passed to an Int64 parameter needs a cast, while 5
                    // passed to an Int32 parameter does not on this rule.
                    if (!TranslateHelper.IsType(parameterType, "System", "Int32") && TranslateHelper.IsNumericType(parameterType))
                    {
                        return true;
                    }
                }

                if ((expression is IBinaryExpression) && TranslateHelper.IsNumericType(parameterType))
                {
                    return true;
                }

                // Any known static type that differs from the parameter type also counts, whatever
                // the candidates are.
                if (this.GetContainingType() != null)
                {
                    IType type = TranslateHelper.GetExpressionType(expression, this.GetContainingType());

                    if ((type != null) && !type.Equals(parameterType))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Indexes the arguments up to the method's parameter count, so callers must supply at
            /// least that many arguments.
            /// </summary>
            private bool HasArgumentNeedingCast(IExpressionCollection arguments, IMethodReference method)
            {
                for (int i = 0; i < method.Parameters.Count; i++)
                {
                    if (this.NeedsArgumentCast(arguments[i], method.Parameters[i].ParameterType))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Collects the parameter type at one position from every given overload, in the
            /// array's order.
            /// </summary>
            private static IType[] GetParameterTypes(IMethodDeclaration[] methods, int index)
            {
                IType[] typeArray = new IType[methods.Length];

                for (int i = 0; i < methods.Length; i++)
                {
                    typeArray[i] = methods[i].Parameters[index].ParameterType;
                }

                return typeArray;
            }

            /// <summary>
            /// Only methods declared on the resolved declaring type itself are searched. A generic
            /// instance is first replaced by its generic method.
            /// </summary>
            private static IMethodDeclaration[] FindOverloads(IMethodReference method)
            {
                if (method.GenericMethod != null)
                {
                    method = method.GenericMethod;
                }

                ITypeReference declaringType = method.DeclaringType as ITypeReference;
                if (declaringType != null)
                {
                    ITypeDeclaration declaration = declaringType.Resolve();
                    if (declaration != null)
                    {
                        ArrayList list = new ArrayList();
                        for (int i = 0; i < declaration.Methods.Count; i++)
                        {
                            IMethodDeclaration declaration2 = declaration.Methods[i];
                            // Rivals must share the name, the parameter count and the generic
                            // argument count.
                            if ((declaration2.Name == method.Name) && ((declaration2.Parameters.Count == method.Parameters.Count) && (declaration2.GenericArguments.Count == method.GenericArguments.Count)))
                            {
                                for (int j = 0; j < method.Parameters.Count; j++)
                                {
                                    // An overload whose parameter types all equal the reference's
                                    // own is left out, so the method being called does not count
                                    // as its own rival.
                                    if (!declaration2.Parameters[j].ParameterType.Equals(method.Parameters[j].ParameterType))
                                    {
                                        list.Add(declaration2);
                                        break;
                                    }
                                }
                            }
                        }

                        if (list.Count > 0)
                        {
                            IMethodDeclaration[] array = new IMethodDeclaration[list.Count];

                            list.CopyTo(array, 0);
                            return array;
                        }
                    }
                }

                // An unresolvable declaring type, or one with no rivals, yields an empty array
                // rather than null.
                return new IMethodDeclaration[0];
            }

            public OverloadExpressionOptimizer() : base()
            {
            }
        }

        /// <summary>
        /// Rewrites unsafe pointer code in which offsets were emitted in bytes and pointers were
        /// routed through IntPtr casts, turning it back into element-based pointer arithmetic.
        /// </summary>
        private class UnsafeExpressionOptimizer : CodeRewriterBase
        {
            /// <summary>
            /// Drops a pointer cast under a dereference when both element sizes are known and
            /// equal. Example: *(uint*)p with p an int* becomes *p. If only the operand is a pointer
            /// type, the cast is dropped with no size check.
            /// </summary>
            public override IExpression VisitAddressDereferenceExpression(IAddressDereferenceExpression value)
            {
                ICastExpression expression = value.Expression as ICastExpression;
                if (expression != null)
                {
                    IType element = GetPointerElementType(expression.Expression);
                    IType type3 = GetPointerElementType(expression);

                    if ((element != null) && (type3 != null))
                    {
                        int num = GetTypeSize(element);
                        int num2 = GetTypeSize(type3);

                        // GetTypeSize returns 0 for types it does not list, such as structs, so a
                        // cast between such pointers is kept.
                        if (((num != 0) && (num2 != 0)) && (num == num2))
                        {
                            value.Expression = expression.Expression;
                        }
                    }
                    else if (element != null)
                    {
                        value.Expression = expression.Expression;
                    }
                }

                // The base visit then runs on the operand, which may now be shorter.
                return base.VisitAddressDereferenceExpression(value);
            }

            /// <summary>
            /// Only addition and subtraction whose left side is a pointer, after any IntPtr cast is
            /// removed, are simplified.
            /// </summary>
            public override IExpression VisitBinaryExpression(IBinaryExpression value)
            {
                if ((value.Operator == BinaryOperator.Add) || (value.Operator == BinaryOperator.Subtract))
                {
                    IType type = GetPointerElementType(StripIntPtrCast(value.Left));

                    if (type != null)
                    {
                        IBinaryExpression expression = this.SimplifyPointerOffset(value, type);
                        if (expression != null)
                        {
                            value = expression;
                        }
                    }
                }

                return base.VisitBinaryExpression(value);
            }

            /// <summary>
            /// Both sides lose their IntPtr casts first. The right side is then either scaled down
            /// from bytes to elements or, if it equals one element's size, replaced with 1. The
            /// same expression object is returned either way.
            /// </summary>
            private IBinaryExpression SimplifyPointerOffset(IBinaryExpression expression, IType elementType)
            {
                expression.Left = StripIntPtrCast(expression.Left);
                expression.Right = StripIntPtrCast(expression.Right);

                // Example: p + 8 with p an int* becomes p + 2; p + i * 4 or p + sizeof(int) * i
                // becomes p + i.
                IExpression exp = ScalePointerOffset(expression.Right, elementType);
                if (exp != null)
                {
                    expression.Right = exp;
                    return expression;
                }
                
                // Example: p + sizeof(int) with p an int* becomes p + 1.
                if (this.IsElementSizeValue(expression.Right, elementType))
                {
                    expression.Right = TranslateHelper.CreateLitExp(1);
                    return expression;
                }
                
                return expression;
            }

            /// <summary>
            /// Returns the element-count form of a byte offset, or null when the offset is neither
            /// a divisible int literal nor a product with the element size.
            /// </summary>
            private IExpression ScalePointerOffset(IExpression offset, IType elementType)
            {
                ILiteralExpression expression = offset as ILiteralExpression;

                int num;
                int num2;
                
                // The size test comes first so that an unknown size of 0 never reaches the modulo.
                // Example: literal 8 with Int32 elements gives 8 % 4 == 0, and the literal itself
                // is changed to 2. A literal 6 fails, as does any literal that is not a boxed int.
                if (((expression != null) && (expression.Value is int)) && ((num = GetTypeSize(elementType)) != 0) && ((num2 = (int)expression.Value) % num == 0))
                {
                    num2 /= num;
                    expression.Value = num2;
                    return expression;
                }

                IBinaryExpression expression2 = offset as IBinaryExpression;
                if ((expression2 != null) && (expression2.Operator == BinaryOperator.Multiply))
                {
                    expression2.Left = StripIntPtrCast(expression2.Left);
                    expression2.Right = StripIntPtrCast(expression2.Right);
                    // Either factor may be the element size; when it is the right factor, the left
                    // one is returned as the element count.
                    if (this.IsElementSizeValue(expression2.Right, elementType))
                    {
                        return expression2.Left;
                    }
                    
                    if (this.IsElementSizeValue(expression2.Left, elementType))
                    {
                        return expression2.Right;
                    }
                }

                return null;
            }

            /// <summary>
            /// Removes one outer cast to IntPtr, if present; nested casts below it are kept.
            /// </summary>
            private IExpression StripIntPtrCast(IExpression value)
            {
                ICastExpression expression = value as ICastExpression;
                if ((expression != null) && TranslateHelper.IsType(expression.TargetType, "System", "IntPtr"))
                {
                    return expression.Expression;
                }

                return value;
            }

            /// <summary>
            /// Returns null when the expression's type cannot be worked out or is not a pointer.
            /// </summary>
            private IType GetPointerElementType(IExpression expression)
            {
                IPointerType type = TranslateHelper.GetExpressionType(expression, this.GetContainingType()) as IPointerType;
                if (type != null)
                {
                    return type.ElementType;
                }

                return null;
            }

            /// <summary>
            /// Matches either sizeof of exactly the element type or a literal equal to its byte
            /// size.
            /// </summary>
            private bool IsElementSizeValue(IExpression value, IType elementType)
            {
                ISizeOfExpression expression = value as ISizeOfExpression;
                if ((expression != null) && expression.Type.Equals(elementType))
                {
                    return true;
                }

                ILiteralExpression expression2 = value as ILiteralExpression;
                if (expression2 != null)
                {
                    // Int32.Equals(object) is true only for a boxed int with the same value, so a
                    // long literal 4 does not match a 4-byte element.
                    return this.GetTypeSize(elementType).Equals(expression2.Value);
                }

                return false;
            }

            /// <summary>
            /// The checks run in order and later matches overwrite earlier ones. SByte and Byte
            /// give 1; UInt16 matches both the first and second checks and ends at 2; Int16 and
            /// Char give 2; Int32 and UInt32 give 4; Int64 and UInt64 give 8; anything else gives
            /// 0.
            /// </summary>
            private int GetTypeSize(IType type)
            {
                int num = 0;
                if (((TranslateHelper.IsType(type, "System", "SByte") || TranslateHelper.IsType(type, "System", "UInt16")) || TranslateHelper.IsType(type, "System", "Byte")))
                {
                    num = 1;
                }
                
                if ((TranslateHelper.IsType(type, "System", "Int16") || TranslateHelper.IsType(type, "System", "UInt16")) || TranslateHelper.IsType(type, "System", "Char"))
                {
                    num = 2;
                }
                
                if (TranslateHelper.IsType(type, "System", "Int32") || TranslateHelper.IsType(type, "System", "UInt32"))
                {
                    num = 4;
                }
                
                if (!TranslateHelper.IsType(type, "System", "Int64") && !TranslateHelper.IsType(type, "System", "UInt64"))
                {
                    return num;
                }
                
                return 8;
            }

            public UnsafeExpressionOptimizer() : base()
            {

            }
        }

        private partial class LiteralExpressionOptimizer : CodeModelRewriter
        {
            /// <summary>
            /// Context stack for the walk. Each visitor that sets one of these fields saves the old
            /// value and restores it after visiting children, so nested types, members and
            /// anonymous methods see their own context.
            /// </summary>
            private ITypeDeclaration currentType;
            private IMemberDeclaration currentMember;
            private ITypeDeclaration arrayElementDeclaration;
            /// <summary>
            /// Expected type for the expression being visited. RewriteExpressionAs sets it, and it
            /// may be null when no type is imposed.
            /// </summary>
            private IType expectedType;
            /// <summary>
            /// Declared return type of the innermost method or anonymous method, which
            /// VisitMethodReturnStatement uses.
            /// </summary>
            private IType returnType;

            /// <summary>
            /// Prefers the type being visited, then resolves the current member's declaring type,
            /// and otherwise returns null, for example for a member whose declaring type is not an
            /// ITypeReference.
            /// </summary>
            protected ITypeDeclaration GetCurrentTypeDeclaration()
            {
                if (this.currentType != null)
                {
                    return this.currentType;
                }

                if (this.currentMember != null)
                {
                    ITypeReference declaringType = this.currentMember.DeclaringType as ITypeReference;
                    if (declaringType != null)
                    {
                        return declaringType.Resolve();
                    }
                }

                return null;
            }

            /// <summary>
            /// Looks through a by-reference type to its element type before comparing the namespace
            /// and name.
            /// </summary>
            private static bool IsNamedReferenceType(IType type, string typeNamespace, string typeName)
            {
                IReferenceType referenceType = type as IReferenceType;
                if (referenceType != null)
                {
                    return TranslateHelper.IsType(referenceType.ElementType, typeNamespace, typeName);
                }

                return TranslateHelper.IsType(type, typeNamespace, typeName);
            }

            public override ITypeDeclaration VisitTypeDeclaration(ITypeDeclaration value)
            {
                ITypeDeclaration previous = this.currentType;

                this.currentType = value;
                value = base.VisitTypeDeclaration(value);
                this.currentType = previous;
                return value;
            }

            public override IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration value)
            {
                IMemberDeclaration declaration = this.currentMember;
                IType declaration2 = this.returnType;

                this.currentMember = value;
                this.returnType = value.ReturnType.Type;
                value = base.VisitMethodDeclaration(value);
                this.currentMember = declaration;
                this.returnType = declaration2;
                return value;
            }

            /// <summary>
            /// The initializer is rewritten against the field's type before the base visit, but
            /// only when that type is not the declaring type itself.
            /// </summary>
            public override IFieldDeclaration VisitFieldDeclaration(IFieldDeclaration value)
            {
                IMemberDeclaration declaration = this.currentMember;

                this.currentMember = value;
                if (!value.FieldType.Equals(value.DeclaringType))
                {
                    value.Initializer = RewriteExpressionAs(value.Initializer, value.FieldType);
                }

                value = base.VisitFieldDeclaration(value);
                this.currentMember = declaration;
                return value;
            }

            public override IPropertyDeclaration VisitPropertyDeclaration(IPropertyDeclaration value)
            {
                IMemberDeclaration declaration = this.currentMember;

                this.currentMember = value;
                value = base.VisitPropertyDeclaration(value);
                this.currentMember = declaration;
                return value;
            }

            public override IEventDeclaration VisitEventDeclaration(IEventDeclaration value)
            {
                IMemberDeclaration declaration = this.currentMember;

                this.currentMember = value;
                value = base.VisitEventDeclaration(value);
                this.currentMember = declaration;
                return value;
            }

            /// <summary>
            /// Does not call the base visit, so the arguments are visited only through
            /// RewriteExpressionAs. Arguments past the constructor's parameter count get a null
            /// expected type.
            /// </summary>
            public override ICustomAttribute VisitCustomAttribute(ICustomAttribute value)
            {
                IMethodReference constructor = value.Constructor;
                
                for (int i = 0; i < value.Arguments.Count; i++)
                {
                    IType parameterType = (i < constructor.Parameters.Count) ? constructor.Parameters[i].ParameterType : null;
                    
                    value.Arguments[i] = RewriteExpressionAs(value.Arguments[i], parameterType);
                }

                return value;
            }

            public override IStatement VisitMethodReturnStatement(IMethodReturnStatement value)
            {
                // Without a known return type the returned expression is left as it is; the base
                // visit is not called.
                if (this.returnType != null)
                {
                    value.Expression = RewriteExpressionAs(value.Expression, this.returnType);
                }

                return value;
            }

            public override IExpression VisitAssignExpression(IAssignExpression value)
            {
                // The target's type is read before the target is rewritten, so the value is
                // checked against the original target.
                IType targetType = TranslateHelper.GetExpressionType(value.Target, GetCurrentTypeDeclaration());

                value.Target = RewriteExpressionAs(value.Target, null);
                value.Expression = RewriteExpressionAs(value.Expression, targetType);
                return value;
            }

            public override IStatement VisitSwitchStatement(ISwitchStatement value)
            {
                // The switch expression's type is taken before the expression is rewritten, and
                // each condition case is then cast against it through ApplyCastToOrOperands.
                IType switchType = TranslateHelper.GetExpressionType(value.Expression, GetCurrentTypeDeclaration());

                value.Expression = RewriteExpressionAs(value.Expression, null);
                for (int i = 0; i < value.Cases.Count; i++)
                {
                    IConditionCase case2 = value.Cases[i] as IConditionCase;
                    
                    if (case2 != null)
                    {
                        case2.Condition = ApplyCastToOrOperands(case2.Condition, switchType);
                    }
                    
                    // Case bodies are visited directly, default cases included, because the base
                    // switch visit is not called.
                    value.Cases[i].Body = (IBlockStatement)this.VisitBlockStatement(value.Cases[i].Body);
                }

                return value;
            }

            /// <summary>
            /// Installs the expected type for one VisitExpression call and restores the previous
            /// value afterwards, so nested rewrites do not leak their expectation to siblings.
            /// </summary>
            protected IExpression RewriteExpressionAs(IExpression expression, IType targetType)
            {
                IType previous = this.expectedType;
                
                this.expectedType = targetType;
                expression = this.VisitExpression(expression);
                this.expectedType = previous;
                return expression;
            }

            /// <summary>
            /// A field or property initializer value is checked against the member's declared type
            /// before the base visit.
            /// </summary>
            public override IExpression VisitMemberInitializerExpression(IMemberInitializerExpression value)
            {
                IFieldReference member = value.Member as IFieldReference;
                if (member != null)
                {
                    IType fieldType = member.FieldType;
                    value.Value = RewriteExpressionAs(value.Value, fieldType);
                }
                
                IPropertyReference property = value.Member as IPropertyReference;
                if (property != null)
                {
                    IType propertyType = property.PropertyType;
                    value.Value = RewriteExpressionAs(value.Value, propertyType);
                }

                return base.VisitMemberInitializerExpression(value);
            }

            public override IExpression VisitArrayCreateExpression(IArrayCreateExpression value)
            {
                IType arrayType = value.Type;
                if (this.GetCurrentTypeDeclaration() == null)
                {
                    ITypeReference reference = arrayType as ITypeReference;
                    if (reference != null)
                    {
                        this.arrayElementDeclaration = reference.Resolve();
                    }
                }

                for (int i = 0; i < value.Dimensions.Count; i++)
                {
                    // Array dimensions are always expected to be Int32, and the initializer block
                    // is expected to have the array's own type.
                    value.Dimensions[i] = this.RewriteExpressionAs(value.Dimensions[i], this.GetTypeReference("System", "Int32"));
                }
                
                if (value.Initializer != null)
                {
                    value.Initializer = (IBlockExpression)this.RewriteExpressionAs(value.Initializer, arrayType);
                }
                
                return value;
            }

            public override IExpression VisitCanCastExpression(ICanCastExpression value)
            {
                value.Expression = this.RewriteExpressionAs(value.Expression, value.TargetType);
                return value;
            }

            /// <summary>
            /// Cleans casts in light of the expected TargetType. An IntPtr cast that only bridges
            /// pointer values is removed, an integer literal cast to an enum may become an enum
            /// field reference, and a ushort cast that is expected to be a char is turned into or
            /// wrapped by a char cast.
            /// </summary>
            public override IExpression VisitCastExpression(ICastExpression value)
            {
                // Example: when TargetType is int* and the expression is (IntPtr)q with q a
                // pointer or a literal, the cast is dropped and q is rewritten against int*.
                if (TranslateHelper.IsType(value.TargetType, "System", "IntPtr"))
                {
                    IPointerType targetType = this.TargetType as IPointerType;
                    if (targetType != null)
                    {
                        if (value.Expression is ILiteralExpression)
                        {
                            return RewriteExpressionAs(value.Expression, targetType);
                        }

                        IType left = TranslateHelper.GetExpressionType(value.Expression, GetCurrentTypeDeclaration());
                        if (targetType.Equals(left))
                        {
                            return RewriteExpressionAs(value.Expression, targetType);
                        }

                        if (left is IPointerType)
                        {
                            return RewriteExpressionAs(value.Expression, targetType);
                        }
                    }
                }
                
                // When visiting the literal under the enum TargetType yields a field reference,
                // that reference replaces the whole cast.
                ILiteralExpression expression = value.Expression as ILiteralExpression;
                if (((expression != null) && TranslateHelper.IsEnumType(this.TargetType as ITypeReference)) && IsIntegerValue(expression.Value))
                {
                    IFieldReferenceExpression fieldReference = this.VisitExpression(expression) as IFieldReferenceExpression;
                    if (fieldReference != null)
                    {
                        return fieldReference;
                    }
                }

                // The operand is rewritten against the cast's own target type. If that produces
                // another cast, the original operand is kept so casts do not stack.
                IExpression expression2 = RewriteExpressionAs(value.Expression, value.TargetType);
                if (!(expression2 is ICastExpression))
                {
                    value.Expression = expression2;
                }

                // Example: with TargetType Char and a cast to UInt16, the cast becomes (char)x
                // when x's type passes IsAssignableTo with Char, and (char)(ushort)x otherwise.
                if (((this.TargetType != null) && TranslateHelper.IsType(this.TargetType, "System", "Char")) && TranslateHelper.IsType(value.TargetType, "System", "UInt16"))
                {
                    if (TranslateHelper.IsAssignableTo(TranslateHelper.GetExpressionType(value.Expression, this.GetCurrentTypeDeclaration()), this.TargetType))
                    {
                        value.TargetType = this.TargetType;
                    }
                    else
                    {
                        value = TranslateHelper.CreateCastExp(this.TargetType, value);
                    }
                }
                
                return value;
            }

            public override IExpression VisitConditionExpression(IConditionExpression value)
            {
                value.Condition = RewriteExpressionAs(value.Condition, GetTypeReference("System", "Boolean"));

                IType type = TranslateHelper.GetExpressionType(value.Else, this.GetCurrentTypeDeclaration());
                // Order matters: Then is rewritten against Else's original type, and Else against
                // Then's rewritten type, so each branch is matched to the other.
                value.Then = RewriteExpressionAs(value.Then, type);

                IType type2 = TranslateHelper.GetExpressionType(value.Then, this.GetCurrentTypeDeclaration());
                value.Else = RewriteExpressionAs(value.Else, type2);
                
                type = TranslateHelper.GetExpressionType(value.Else, this.GetCurrentTypeDeclaration());
                type2 = TranslateHelper.GetExpressionType(value.Then, this.GetCurrentTypeDeclaration());
        
                // When both branches end up as Char but TargetType is UInt16, the whole
                // conditional is wrapped in a cast to TargetType.
                if (TranslateHelper.IsType(type, "System", "Char") && (TranslateHelper.IsType(type2, "System", "Char") && TranslateHelper.IsType(this.TargetType, "System", "UInt16")))
                {
                    return TranslateHelper.CreateCastExp(this.TargetType, value);
                }
                
                return value;
            }

            public override IExpression VisitNullCoalescingExpression(INullCoalescingExpression value)
            {
                value.Condition = RewriteExpressionAs(value.Condition, GetTypeReference("System", "Boolean"));
                // The fallback expression is visited under the current expected type, which is
                // left unchanged.
                value.Expression = VisitExpression(value.Expression);
                return value;
            }

            /// <summary>
            /// An anonymous method supplies its own return type for return statements inside it,
            /// and the outer value is restored afterwards.
            /// </summary>
            public override IExpression VisitAnonymousMethodExpression(IAnonymousMethodExpression value)
            {
                IType previous = this.returnType;
                this.returnType = value.ReturnType.Type;
                IExpression expression = base.VisitAnonymousMethodExpression(value);
                this.returnType = previous;
                return expression;
            }

            /// <summary>
            /// Indices are matched to the property's parameters by position; the indexer target
            /// itself is not visited.
            /// </summary>
            public override IExpression VisitPropertyIndexerExpression(IPropertyIndexerExpression value)
            {
                for (int i = 0; i < value.Indices.Count; i++)
                {
                    IType parameterType = value.Target.Property.Parameters[i].ParameterType;
                    value.Indices[i] = RewriteExpressionAs(value.Indices[i], parameterType);
                }

                return value;
            }

            /// <summary>
            /// Array indices are expected to be Int32, and the target is visited with no expected
            /// type.
            /// </summary>
            public override IExpression VisitArrayIndexerExpression(IArrayIndexerExpression value)
            {
                for (int i = 0; i < value.Indices.Count; i++)
                {
                    value.Indices[i] = RewriteExpressionAs(value.Indices[i], GetTypeReference("System", "Int32"));
                }

                value.Target = RewriteExpressionAs(value.Target, null);
                return value;
            }

            /// <summary>
            /// Arguments are typed only when their count equals the parameter count. When the
            /// callee is not a method reference, only the callee expression is visited and the
            /// arguments are not.
            /// </summary>
            public override IExpression VisitMethodInvokeExpression(IMethodInvokeExpression value)
            {
                IMethodReferenceExpression method = value.Method as IMethodReferenceExpression;
                if (method != null)
                {
                    IMethodReference reference = method.Method;
                    if (value.Arguments.Count == reference.Parameters.Count)
                    {
                        for (int i = 0; i < value.Arguments.Count; i++)
                        {
                            IType parameterType = reference.Parameters[i].ParameterType;
                            value.Arguments[i] = RewriteExpressionAs(value.Arguments[i], parameterType);
                        }
                    }
                    
                    method.Target = RewriteExpressionAs(method.Target, null);
                    return value;
                }

                value.Method = RewriteExpressionAs(value.Method, null);
                return value;
            }

            public override IExpression VisitObjectCreateExpression(IObjectCreateExpression value)
            {
                if (value.Arguments.Count > 0)
                {
                    IMethodReference constructor = value.Constructor;
                    if (value.Arguments.Count == constructor.Parameters.Count)
                    {
                        for (int i = 0; i < value.Arguments.Count; i++)
                        {
                            IType parameterType = constructor.Parameters[i].ParameterType;
                            value.Arguments[i] = RewriteExpressionAs(value.Arguments[i], parameterType);
                        }
                    }
                }

                if (value.Initializer != null && value.Initializer.Expressions.Count > 0)
                {
                    // Member initializers are visited with a null expected type because
                    // VisitMemberInitializerExpression supplies the member's own type.
                    if (TranslateHelper.AllAreMemberInitializers(value.Initializer))
                    {
                        for (int i = 0; i < value.Initializer.Expressions.Count; i++)
                        {
                            value.Initializer.Expressions[i] = RewriteExpressionAs(value.Initializer.Expressions[i], null);
                        }
                    }
                    
                    TranslateHelper.HasNoMemberInitializers(value.Initializer);
                }

                return value;
            }

            /// <summary>
            /// A dereference expected to yield TargetType has its operand expected to be a pointer
            /// to TargetType. Example: an expected int makes *e expect e to be int*.
            /// </summary>
            public override IExpression VisitAddressDereferenceExpression(IAddressDereferenceExpression value)
            {
                if (this.TargetType != null)
                {
                    IPointerType type = new Reflector.CodeModel.Memory.PointerType();
                    type.ElementType = this.TargetType;
                    value.Expression = RewriteExpressionAs(value.Expression, type);
                }

                return value;
            }

            /// <summary>
            /// The operand of a logical not is expected to be Boolean; every other unary operator
            /// passes no expected type.
            /// </summary>
            public override IExpression VisitUnaryExpression(IUnaryExpression value)
            {
                if (value.Operator == UnaryOperator.BooleanNot)
                {
                    value.Expression = RewriteExpressionAs(value.Expression, GetTypeReference("System", "Boolean"));
                    return value;
                }

                value.Expression = RewriteExpressionAs(value.Expression, null);
                return value;
            }
        }
    }
}
