/*
 * Walks a Reflector code model depth-first, from namespaces and type declarations down through
 * members, statements, expressions, types and query clauses, and by default only reads the nodes
 * it passes. Each node kind has a virtual Visit method whose base body calls the Visit methods of
 * its children in a fixed order, so a subclass overrides the kinds it cares about and calls the
 * base method when it wants the walk to go on below them. Values typed as IType, IStatement,
 * IExpression, IQueryClause, IQueryOperation or ISwitchCase go through dispatcher methods that try
 * each known interface with 'as' and forward to the first match, throwing NotSupportedException
 * for any other kind. Leaf kinds have empty bodies, and every plural method loops over its
 * collection by index and calls the matching single-item method. The class has no fields, so the
 * only traversal state is the call stack plus whatever an override keeps.
 */
using System;
using System.Globalization;
using Reflector.CodeModel;
namespace Reflector.Cloning
{
    /// <summary>
    /// Has no declared constructor or fields, so an instance is built with the default constructor
    /// and carries nothing between walks. Recursion depth grows with the nesting of the tree: each
    /// nested block, for example, adds one VisitStatement and one VisitBlockStatement frame.
    /// </summary>
    internal class CodeModelVisitor
    {
        /// <summary>
        /// Only the namespace's Types collection is walked; each type then recurses into its
        /// members and nested types through VisitTypeDeclarations. The collection must not be null,
        /// since VisitTypeDeclarations reads its Count directly.
        /// </summary>
        public virtual void VisitNamespace(INamespace value)
        {
            this.VisitTypeDeclarations(value.Types);
            return;
        }

        /// <summary>
        /// Children are visited in this order: attributes, methods, fields, properties, events,
        /// then nested types. Nested types come last and loop back into this method, so for a class
        /// A that contains a class B, all of A's own members are visited before any of B's. Every
        /// collection read here must be non-null, because the plural methods read Count without a
        /// null test.
        /// </summary>
        public virtual void VisitTypeDeclaration(ITypeDeclaration value)
        {
            this.VisitCustomAttributes(value.Attributes);
            this.VisitMethodDeclarations(value.Methods);
            this.VisitFieldDeclarations(value.Fields);
            this.VisitPropertyDeclarations(value.Properties);
            this.VisitEventDeclarations(value.Events);
            this.VisitTypeDeclarations(value.NestedTypes);
            return;
        }

        /// <summary>
        /// Only the generic arguments are walked, each through VisitType, so nested arguments
        /// recurse. A reference to Dictionary&lt;string, List&lt;int&gt;&gt; visits string, then
        /// List&lt;int&gt;, whose own VisitTypeReference then visits int. A non-generic reference
        /// has an empty collection and the loop does nothing. Callers must not pass null; VisitType
        /// filters nulls before it calls here.
        /// </summary>
        public virtual void VisitTypeReference(ITypeReference value)
        {
            this.VisitTypes(value.GenericArguments);
            return;
        }

        /// <summary>
        /// Walks attributes, parameters, the methods listed in Overrides and the return type before
        /// the body, so an override sees the whole signature before any statement. ReturnType
        /// reaches VisitMethodReturnType, which reads its Attributes without a null test, so it
        /// must be non-null.
        /// </summary>
        public virtual void VisitMethodDeclaration(IMethodDeclaration value)
        {
            this.VisitCustomAttributes(value.Attributes);
            this.VisitParameterDeclarations(value.Parameters);
            this.VisitMethodReferences(value.Overrides);
            this.VisitMethodReturnType(value.ReturnType);
            // The body is handled only when it is an IBlockStatement. A null body, or one of any
            // other kind, gives null from the 'as' cast and is skipped. A block body goes through
            // VisitStatement, which dispatches back to VisitBlockStatement, so an override of
            // either method sees it.
            IBlockStatement body = value.Body as IBlockStatement;
            if (body != null)
            {
                this.VisitStatement(body);
            }
        }

        /// <summary>
        /// A field contributes its attributes and its declared type; VisitType returns at once if
        /// FieldType is null.
        /// </summary>
        public virtual void VisitFieldDeclaration(IFieldDeclaration value)
        {
            this.VisitCustomAttributes(value.Attributes);
            this.VisitType(value.FieldType);
            return;
        }

        /// <summary>
        /// Same pattern as fields: attributes first, then PropertyType through the null-tolerant
        /// VisitType.
        /// </summary>
        public virtual void VisitPropertyDeclaration(IPropertyDeclaration value)
        {
            this.VisitCustomAttributes(value.Attributes);
            this.VisitType(value.PropertyType);
            return;
        }

        /// <summary>
        /// Same pattern again for events: attributes, then EventType.
        /// </summary>
        public virtual void VisitEventDeclaration(IEventDeclaration value)
        {
            this.VisitCustomAttributes(value.Attributes);
            this.VisitType(value.EventType);
            return;
        }

        /// <summary>
        /// Reached from method declarations, method references and anonymous methods. The value
        /// itself must be non-null because Attributes is read directly, while a null Type is
        /// absorbed by VisitType.
        /// </summary>
        public virtual void VisitMethodReturnType(IMethodReturnType value)
        {
            this.VisitCustomAttributes(value.Attributes);
            this.VisitType(value.Type);
            return;
        }

        /// <summary>
        /// Attributes first, then the parameter's type through the null-tolerant VisitType.
        /// </summary>
        public virtual void VisitParameterDeclaration(IParameterDeclaration value)
        {
            this.VisitCustomAttributes(value.Attributes);
            this.VisitType(value.ParameterType);
            return;
        }

        /// <summary>
        /// Routes an abstract IType to the method for its concrete kind. Type-valued children
        /// elsewhere in this class reach here, except the Type of fieldof and methodof expressions,
        /// which go straight to VisitTypeReference. So an override of a kind-specific method such
        /// as VisitArrayType also sees arrays nested inside other types.
        /// </summary>
        public virtual void VisitType(IType value)
        {
            // Null is treated as nothing to visit, so callers such as VisitFieldDeclaration or
            // VisitCastExpression can pass optional types without checking them first.
            if (value == null)
            {
                return;
            }

            // The tests run in a fixed order and the first interface that matches wins, so an
            // object implementing two of these interfaces is visited only as the earlier one. A
            // new type kind needs a test here or it falls through to the exception below.
            ITypeReference typeReference = value as ITypeReference;
            if (typeReference != null)
            {
                this.VisitTypeReference(typeReference);
                return;
            }

            IArrayType arrayType = value as IArrayType;
            if (arrayType != null)
            {
                this.VisitArrayType(arrayType);
                return;
            }

            IPointerType pointerType = value as IPointerType;
            if (pointerType != null)
            {
                this.VisitPointerType(pointerType);
                return;
            }

            IReferenceType referenceType = value as IReferenceType;
            if (referenceType != null)
            {
                this.VisitReferenceType(referenceType);
                return;
            }

            IOptionalModifier optionalModifier = value as IOptionalModifier;
            if (optionalModifier != null)
            {
                this.VisitOptionalModifier(optionalModifier);
                return;
            }

            IRequiredModifier requiredModifier = value as IRequiredModifier;
            if (requiredModifier != null)
            {
                this.VisitRequiredModifier(requiredModifier);
                return;
            }

            IFunctionPointer functionPointer = value as IFunctionPointer;
            if (functionPointer != null)
            {
                this.VisitFunctionPointer(functionPointer);
                return;
            }

            IGenericParameter genericParameter = value as IGenericParameter;
            if (genericParameter != null)
            {
                this.VisitGenericParameter(genericParameter);
                return;
            }

            IGenericArgument genericArgument = value as IGenericArgument;
            if (genericArgument != null)
            {
                this.VisitGenericArgument(genericArgument);
                return;
            }

            // Any non-null IType that matches none of the nine tests ends here. The message
            // carries the runtime class name and is formatted with the invariant culture, so it
            // does not change with the current locale.
            throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "Invalid type '{0}'.", value.GetType().Name));
        }

        /// <summary>
        /// Visits the element type before the dimensions, so for an array of arrays the inner array
        /// and its element type are walked completely before the outer array's own dimensions.
        /// Dimensions are leaves by default through VisitArrayDimension.
        /// </summary>
        public virtual void VisitArrayType(IArrayType value)
        {
            this.VisitType(value.ElementType);
            this.VisitArrayDimensions(value.Dimensions);
            return;
        }

        /// <summary>
        /// Pointer types unwrap one level per call: a pointer to a pointer to int takes two calls
        /// here before VisitType reaches int.
        /// </summary>
        public virtual void VisitPointerType(IPointerType value)
        {
            this.VisitType(value.ElementType);
            return;
        }

        /// <summary>
        /// Same single unwrap as pointers, for by-reference types.
        /// </summary>
        public virtual void VisitReferenceType(IReferenceType value)
        {
            this.VisitType(value.ElementType);
            return;
        }

        /// <summary>
        /// The modifier type is visited before the element type it wraps, and both go through the
        /// null-tolerant VisitType.
        /// </summary>
        public virtual void VisitOptionalModifier(IOptionalModifier value)
        {
            this.VisitType(value.Modifier);
            this.VisitType(value.ElementType);
            return;
        }

        /// <summary>
        /// Same order as VisitOptionalModifier: modifier type, then element type.
        /// </summary>
        public virtual void VisitRequiredModifier(IRequiredModifier value)
        {
            this.VisitType(value.Modifier);
            this.VisitType(value.ElementType);
            return;
        }

        /// <summary>
        /// A leaf by default; an override must walk any part of the function pointer it needs.
        /// </summary>
        public virtual void VisitFunctionPointer(IFunctionPointer value)
        {
            return;
        }

        /// <summary>
        /// Generic parameters and arguments end the descent by default. They are reached when they
        /// appear as field, parameter, variable or generic-argument types.
        /// </summary>
        public virtual void VisitGenericParameter(IGenericParameter value)
        {
            return;
        }

        public virtual void VisitGenericArgument(IGenericArgument value)
        {
            return;
        }

        /// <summary>
        /// Only the attribute's Arguments are walked, each through VisitExpression, so a literal
        /// argument ends at VisitLiteralExpression and a typeof argument reaches VisitType.
        /// </summary>
        public virtual void VisitCustomAttribute(ICustomAttribute value)
        {
            this.VisitExpressions(value.Arguments);
            return;
        }

        /// <summary>
        /// Routes an abstract IStatement to the method for its concrete kind, testing 26 interfaces
        /// in order and using the first match.
        /// </summary>
        public virtual void VisitStatement(IStatement value)
        {
            // Null statements are skipped, so optional parts such as an else branch, a finally
            // block or a for-loop increment can be passed straight in.
            if (value == null)
            {
                return;
            }

            // Expression statements are tested first. The order matters only for an object that
            // implements several statement interfaces; it is then handled as the first one listed.
            IExpressionStatement expressionStatement = value as IExpressionStatement;
            if (expressionStatement != null)
            {
                this.VisitExpressionStatement(expressionStatement);
                return;
            }

            IBlockStatement blockStatement = value as IBlockStatement;
            if (blockStatement != null)
            {
                this.VisitBlockStatement(blockStatement);
                return;
            }

            IConditionStatement conditionStatement = value as IConditionStatement;
            if (conditionStatement != null)
            {
                this.VisitConditionStatement(conditionStatement);
                return;
            }

            IMethodReturnStatement methodReturnStatement = value as IMethodReturnStatement;
            if (methodReturnStatement != null)
            {
                this.VisitMethodReturnStatement(methodReturnStatement);
                return;
            }

            IMethodYieldReturnStatement yieldReturnStatement = value as IMethodYieldReturnStatement;
            if (yieldReturnStatement != null)
            {
                this.VisitMethodYieldReturnStatement(yieldReturnStatement);
                return;
            }

            IMethodYieldBreakStatement yieldBreakStatement = value as IMethodYieldBreakStatement;
            if (yieldBreakStatement != null)
            {
                this.VisitMethodYieldBreakStatement(yieldBreakStatement);
                return;
            }

            ILabeledStatement labeledStatement = value as ILabeledStatement;
            if (labeledStatement != null)
            {
                this.VisitLabeledStatement(labeledStatement);
                return;
            }

            IGotoStatement gotoStatement = value as IGotoStatement;
            if (gotoStatement != null)
            {
                this.VisitGotoStatement(gotoStatement);
                return;
            }

            IForStatement forStatement = value as IForStatement;
            if (forStatement != null)
            {
                this.VisitForStatement(forStatement);
                return;
            }

            IForEachStatement forEachStatement = value as IForEachStatement;
            if (forEachStatement != null)
            {
                this.VisitForEachStatement(forEachStatement);
                return;
            }

            IWhileStatement whileStatement = value as IWhileStatement;
            if (whileStatement != null)
            {
                this.VisitWhileStatement(whileStatement);
                return;
            }

            IDoStatement doStatement = value as IDoStatement;
            if (doStatement != null)
            {
                this.VisitDoStatement(doStatement);
                return;
            }

            ITryCatchFinallyStatement tryCatchFinallyStatement = value as ITryCatchFinallyStatement;
            if (tryCatchFinallyStatement != null)
            {
                this.VisitTryCatchFinallyStatement(tryCatchFinallyStatement);
                return;
            }

            IThrowExceptionStatement throwExceptionStatement = value as IThrowExceptionStatement;
            if (throwExceptionStatement != null)
            {
                this.VisitThrowExceptionStatement(throwExceptionStatement);
                return;
            }

            IAttachEventStatement attachEventStatement = value as IAttachEventStatement;
            if (attachEventStatement != null)
            {
                this.VisitAttachEventStatement(attachEventStatement);
                return;
            }

            IRemoveEventStatement removeEventStatement = value as IRemoveEventStatement;
            if (removeEventStatement != null)
            {
                this.VisitRemoveEventStatement(removeEventStatement);
                return;
            }

            ISwitchStatement switchStatement = value as ISwitchStatement;
            if (switchStatement != null)
            {
                this.VisitSwitchStatement(switchStatement);
                return;
            }

            IBreakStatement breakStatement = value as IBreakStatement;
            if (breakStatement != null)
            {
                this.VisitBreakStatement(breakStatement);
                return;
            }

            IContinueStatement continueStatement = value as IContinueStatement;
            if (continueStatement != null)
            {
                this.VisitContinueStatement(continueStatement);
                return;
            }

            ICommentStatement commentStatement = value as ICommentStatement;
            if (commentStatement != null)
            {
                this.VisitCommentStatement(commentStatement);
                return;
            }

            IUsingStatement usingStatement = value as IUsingStatement;
            if (usingStatement != null)
            {
                this.VisitUsingStatement(usingStatement);
                return;
            }

            IFixedStatement fixedStatement = value as IFixedStatement;
            if (fixedStatement != null)
            {
                this.VisitFixedStatement(fixedStatement);
                return;
            }

            ILockStatement lockStatement = value as ILockStatement;
            if (lockStatement != null)
            {
                this.VisitLockStatement(lockStatement);
                return;
            }

            IMemoryCopyStatement memoryCopyStatement = value as IMemoryCopyStatement;
            if (memoryCopyStatement != null)
            {
                this.VisitMemoryCopyStatement(memoryCopyStatement);
                return;
            }

            IMemoryInitializeStatement memoryInitializeStatement = value as IMemoryInitializeStatement;
            if (memoryInitializeStatement != null)
            {
                this.VisitMemoryInitializeStatement(memoryInitializeStatement);
                return;
            }

            IDebugBreakStatement debugBreakStatement = value as IDebugBreakStatement;
            if (debugBreakStatement != null)
            {
                this.VisitDebugBreakStatement(debugBreakStatement);
                return;
            }

            // Reached only for a non-null statement that matches none of the 26 tests; the runtime
            // class name goes into the message.
            throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "Invalid statement type '{0}'.", value.GetType().Name));
        }

        /// <summary>
        /// A block walks its statements in collection order, and each goes back through
        /// VisitStatement, so nested blocks recurse one level per block. The Statements collection
        /// must be non-null.
        /// </summary>
        public virtual void VisitBlockStatement(IBlockStatement value)
        {
            this.VisitStatements(value.Statements);
            return;
        }

        /// <summary>
        /// Comments have no child nodes, so the walk stops here.
        /// </summary>
        public virtual void VisitCommentStatement(ICommentStatement value)
        {
            return;
        }

        /// <summary>
        /// If Expression is null, VisitExpression returns at once, so a return without a value
        /// needs no special case here.
        /// </summary>
        public virtual void VisitMethodReturnStatement(IMethodReturnStatement value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// Same as a return statement: only the yielded expression is walked.
        /// </summary>
        public virtual void VisitMethodYieldReturnStatement(IMethodYieldReturnStatement value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        public virtual void VisitMethodYieldBreakStatement(IMethodYieldBreakStatement value)
        {
            return;
        }

        /// <summary>
        /// Source, destination and length are visited in that order, each through the null-tolerant
        /// VisitExpression.
        /// </summary>
        public virtual void VisitMemoryCopyStatement(IMemoryCopyStatement value)
        {
            this.VisitExpression(value.Source);
            this.VisitExpression(value.Destination);
            this.VisitExpression(value.Length);
            return;
        }

        /// <summary>
        /// Offset, Value and Length are visited in that order.
        /// </summary>
        public virtual void VisitMemoryInitializeStatement(IMemoryInitializeStatement value)
        {
            this.VisitExpression(value.Offset);
            this.VisitExpression(value.Value);
            this.VisitExpression(value.Length);
            return;
        }

        public virtual void VisitDebugBreakStatement(IDebugBreakStatement value)
        {
            return;
        }

        /// <summary>
        /// Condition, then the Then branch, then Else. A missing Else arrives as null and
        /// VisitStatement skips it.
        /// </summary>
        public virtual void VisitConditionStatement(IConditionStatement value)
        {
            this.VisitExpression(value.Condition);
            this.VisitStatement(value.Then);
            this.VisitStatement(value.Else);
            return;
        }

        /// <summary>
        /// Try block, catch clauses, finally block and fault block, in that order. Finally and
        /// Fault may be null, since VisitStatement skips nulls, but CatchClauses must be a
        /// collection, possibly empty, because its Count is read directly.
        /// </summary>
        public virtual void VisitTryCatchFinallyStatement(ITryCatchFinallyStatement value)
        {
            this.VisitStatement(value.Try);
            this.VisitCatchClauses(value.CatchClauses);
            this.VisitStatement(value.Finally);
            this.VisitStatement(value.Fault);
            return;
        }

        /// <summary>
        /// Target is visited before the assigned Expression, so for x = f() the walk reaches x,
        /// then the call f().
        /// </summary>
        public virtual void VisitAssignExpression(IAssignExpression value)
        {
            this.VisitExpression(value.Target);
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// Unwraps the statement to its single expression; a bare call statement arrives here and
        /// continues through VisitExpression into VisitMethodInvokeExpression.
        /// </summary>
        public virtual void VisitExpressionStatement(IExpressionStatement value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// Initializer and Increment are statements, so they go through VisitStatement. The visit
        /// order is initializer, condition, increment, body, which is not the run order, where the
        /// body runs before the increment. Any of the four parts may be null.
        /// </summary>
        public virtual void VisitForStatement(IForStatement value)
        {
            this.VisitStatement(value.Initializer);
            this.VisitExpression(value.Condition);
            this.VisitStatement(value.Increment);
            this.VisitStatement(value.Body);
            return;
        }

        /// <summary>
        /// The loop variable's declaration is visited first and must be non-null, since
        /// VisitVariableDeclaration reads VariableType directly; then the collection expression and
        /// the body.
        /// </summary>
        public virtual void VisitForEachStatement(IForEachStatement value)
        {
            this.VisitVariableDeclaration(value.Variable);
            this.VisitExpression(value.Expression);
            this.VisitStatement(value.Body);
            return;
        }

        /// <summary>
        /// The resource expression, then the body.
        /// </summary>
        public virtual void VisitUsingStatement(IUsingStatement value)
        {
            this.VisitExpression(value.Expression);
            this.VisitStatement(value.Body);
            return;
        }

        /// <summary>
        /// Same shape as foreach: a non-null variable declaration, the pinned expression, then the
        /// body.
        /// </summary>
        public virtual void VisitFixedStatement(IFixedStatement value)
        {
            this.VisitVariableDeclaration(value.Variable);
            this.VisitExpression(value.Expression);
            this.VisitStatement(value.Body);
            return;
        }

        /// <summary>
        /// The locked expression, then the body.
        /// </summary>
        public virtual void VisitLockStatement(ILockStatement value)
        {
            this.VisitExpression(value.Expression);
            this.VisitStatement(value.Body);
            return;
        }

        /// <summary>
        /// Condition before body, which matches the run order of a while loop.
        /// </summary>
        public virtual void VisitWhileStatement(IWhileStatement value)
        {
            this.VisitExpression(value.Condition);
            this.VisitStatement(value.Body);
            return;
        }

        /// <summary>
        /// Condition is visited before Body here, even though a do loop runs its body first; an
        /// override that depends on visit order sees the condition first.
        /// </summary>
        public virtual void VisitDoStatement(IDoStatement value)
        {
            this.VisitExpression(value.Condition);
            this.VisitStatement(value.Body);
            return;
        }

        /// <summary>
        /// Break and continue have no children.
        /// </summary>
        public virtual void VisitBreakStatement(IBreakStatement value)
        {
            return;
        }

        public virtual void VisitContinueStatement(IContinueStatement value)
        {
            return;
        }

        /// <summary>
        /// If Expression is null, VisitExpression skips it, so a throw with no operand needs no
        /// check.
        /// </summary>
        public virtual void VisitThrowExceptionStatement(IThrowExceptionStatement value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// Event expression first, then the listener being attached.
        /// </summary>
        public virtual void VisitAttachEventStatement(IAttachEventStatement value)
        {
            this.VisitExpression(value.Event);
            this.VisitExpression(value.Listener);
            return;
        }

        /// <summary>
        /// Event expression first, then the listener being removed.
        /// </summary>
        public virtual void VisitRemoveEventStatement(IRemoveEventStatement value)
        {
            this.VisitExpression(value.Event);
            this.VisitExpression(value.Listener);
            return;
        }

        /// <summary>
        /// The switch value first, then the cases in order; each case goes through VisitSwitchCase,
        /// which skips null entries.
        /// </summary>
        public virtual void VisitSwitchStatement(ISwitchStatement value)
        {
            this.VisitExpression(value.Expression);
            this.VisitSwitchCases(value.Cases);
            return;
        }

        /// <summary>
        /// A goto is a leaf by default; its label is not walked.
        /// </summary>
        public virtual void VisitGotoStatement(IGotoStatement value)
        {
            return;
        }

        /// <summary>
        /// Walks the statement carried by the label; a null one is skipped by VisitStatement.
        /// </summary>
        public virtual void VisitLabeledStatement(ILabeledStatement value)
        {
            this.VisitStatement(value.Statement);
            return;
        }

        /// <summary>
        /// Routes an abstract IExpression to the method for its concrete kind, testing 51
        /// interfaces in order and using the first match.
        /// </summary>
        public virtual void VisitExpression(IExpression value)
        {
            // Null is skipped, so optional operands such as a missing array initializer or a null
            // Target can be passed in directly.
            if (value == null)
            {
                return;
            }

            IVariableReferenceExpression variableReferenceExpression = value as IVariableReferenceExpression;
            if (variableReferenceExpression != null)
            {
                this.VisitVariableReferenceExpression(variableReferenceExpression);
                return;
            }

            ILiteralExpression literalExpression = value as ILiteralExpression;
            if (literalExpression != null)
            {
                this.VisitLiteralExpression(literalExpression);
                return;
            }

            IFieldReferenceExpression fieldReferenceExpression = value as IFieldReferenceExpression;
            if (fieldReferenceExpression != null)
            {
                this.VisitFieldReferenceExpression(fieldReferenceExpression);
                return;
            }

            IPropertyReferenceExpression propertyReferenceExpression = value as IPropertyReferenceExpression;
            if (propertyReferenceExpression != null)
            {
                this.VisitPropertyReferenceExpression(propertyReferenceExpression);
                return;
            }

            // Assignments are tested before general binary expressions, and try-casts and
            // can-casts before plain casts. With first-match dispatch, an object implementing more
            // than one of these is handled by the earlier test.
            IAssignExpression assignExpression = value as IAssignExpression;
            if (assignExpression != null)
            {
                this.VisitAssignExpression(assignExpression);
                return;
            }

            IBinaryExpression binaryExpression = value as IBinaryExpression;
            if (binaryExpression != null)
            {
                this.VisitBinaryExpression(binaryExpression);
                return;
            }

            IThisReferenceExpression thisReferenceExpression = value as IThisReferenceExpression;
            if (thisReferenceExpression != null)
            {
                this.VisitThisReferenceExpression(thisReferenceExpression);
                return;
            }

            IMethodInvokeExpression methodInvokeExpression = value as IMethodInvokeExpression;
            if (methodInvokeExpression != null)
            {
                this.VisitMethodInvokeExpression(methodInvokeExpression);
                return;
            }

            IMethodReferenceExpression methodReferenceExpression = value as IMethodReferenceExpression;
            if (methodReferenceExpression != null)
            {
                this.VisitMethodReferenceExpression(methodReferenceExpression);
                return;
            }

            IArgumentReferenceExpression argumentReferenceExpression = value as IArgumentReferenceExpression;
            if (argumentReferenceExpression != null)
            {
                this.VisitArgumentReferenceExpression(argumentReferenceExpression);
                return;
            }

            IVariableDeclarationExpression variableDeclarationExpression = value as IVariableDeclarationExpression;
            if (variableDeclarationExpression != null)
            {
                this.VisitVariableDeclarationExpression(variableDeclarationExpression);
                return;
            }

            ITypeReferenceExpression typeReferenceExpression = value as ITypeReferenceExpression;
            if (typeReferenceExpression != null)
            {
                this.VisitTypeReferenceExpression(typeReferenceExpression);
                return;
            }

            IBaseReferenceExpression baseReferenceExpression = value as IBaseReferenceExpression;
            if (baseReferenceExpression != null)
            {
                this.VisitBaseReferenceExpression(baseReferenceExpression);
                return;
            }

            IUnaryExpression unaryExpression = value as IUnaryExpression;
            if (unaryExpression != null)
            {
                this.VisitUnaryExpression(unaryExpression);
                return;
            }

            ITryCastExpression tryCastExpression = value as ITryCastExpression;
            if (tryCastExpression != null)
            {
                this.VisitTryCastExpression(tryCastExpression);
                return;
            }

            ICanCastExpression canCastExpression = value as ICanCastExpression;
            if (canCastExpression != null)
            {
                this.VisitCanCastExpression(canCastExpression);
                return;
            }

            ICastExpression castExpression = value as ICastExpression;
            if (castExpression != null)
            {
                this.VisitCastExpression(castExpression);
                return;
            }

            ITypeOfExpression typeOfExpression = value as ITypeOfExpression;
            if (typeOfExpression != null)
            {
                this.VisitTypeOfExpression(typeOfExpression);
                return;
            }

            IFieldOfExpression fieldOfExpression = value as IFieldOfExpression;
            if (fieldOfExpression != null)
            {
                this.VisitFieldOfExpression(fieldOfExpression);
                return;
            }

            IMethodOfExpression methodOfExpression = value as IMethodOfExpression;
            if (methodOfExpression != null)
            {
                this.VisitMethodOfExpression(methodOfExpression);
                return;
            }

            IMemberInitializerExpression memberInitializerExpression = value as IMemberInitializerExpression;
            if (memberInitializerExpression != null)
            {
                this.VisitMemberInitializerExpression(memberInitializerExpression);
                return;
            }

            IEventReferenceExpression eventReferenceExpression = value as IEventReferenceExpression;
            if (eventReferenceExpression != null)
            {
                this.VisitEventReferenceExpression(eventReferenceExpression);
                return;
            }

            IArgumentListExpression argumentListExpression = value as IArgumentListExpression;
            if (argumentListExpression != null)
            {
                this.VisitArgumentListExpression(argumentListExpression);
                return;
            }

            IArrayCreateExpression arrayCreateExpression = value as IArrayCreateExpression;
            if (arrayCreateExpression != null)
            {
                this.VisitArrayCreateExpression(arrayCreateExpression);
                return;
            }

            IBlockExpression blockExpression = value as IBlockExpression;
            if (blockExpression != null)
            {
                this.VisitBlockExpression(blockExpression);
                return;
            }

            IConditionExpression conditionExpression = value as IConditionExpression;
            if (conditionExpression != null)
            {
                this.VisitConditionExpression(conditionExpression);
                return;
            }

            INullCoalescingExpression nullCoalescingExpression = value as INullCoalescingExpression;
            if (nullCoalescingExpression != null)
            {
                this.VisitNullCoalescingExpression(nullCoalescingExpression);
                return;
            }

            IDelegateCreateExpression delegateCreateExpression = value as IDelegateCreateExpression;
            if (delegateCreateExpression != null)
            {
                this.VisitDelegateCreateExpression(delegateCreateExpression);
                return;
            }

            IAnonymousMethodExpression anonymousMethodExpression = value as IAnonymousMethodExpression;
            if (anonymousMethodExpression != null)
            {
                this.VisitAnonymousMethodExpression(anonymousMethodExpression);
                return;
            }

            IPropertyIndexerExpression propertyIndexerExpression = value as IPropertyIndexerExpression;
            if (propertyIndexerExpression != null)
            {
                this.VisitPropertyIndexerExpression(propertyIndexerExpression);
                return;
            }

            IArrayIndexerExpression arrayIndexerExpression = value as IArrayIndexerExpression;
            if (arrayIndexerExpression != null)
            {
                this.VisitArrayIndexerExpression(arrayIndexerExpression);
                return;
            }

            IDelegateInvokeExpression delegateInvokeExpression = value as IDelegateInvokeExpression;
            if (delegateInvokeExpression != null)
            {
                this.VisitDelegateInvokeExpression(delegateInvokeExpression);
                return;
            }

            IObjectCreateExpression objectCreateExpression = value as IObjectCreateExpression;
            if (objectCreateExpression != null)
            {
                this.VisitObjectCreateExpression(objectCreateExpression);
                return;
            }

            IAddressOfExpression addressOfExpression = value as IAddressOfExpression;
            if (addressOfExpression != null)
            {
                this.VisitAddressOfExpression(addressOfExpression);
                return;
            }

            IAddressReferenceExpression addressReferenceExpression = value as IAddressReferenceExpression;
            if (addressReferenceExpression != null)
            {
                this.VisitAddressReferenceExpression(addressReferenceExpression);
                return;
            }

            IAddressOutExpression addressOutExpression = value as IAddressOutExpression;
            if (addressOutExpression != null)
            {
                this.VisitAddressOutExpression(addressOutExpression);
                return;
            }

            IAddressDereferenceExpression addressDereferenceExpression = value as IAddressDereferenceExpression;
            if (addressDereferenceExpression != null)
            {
                this.VisitAddressDereferenceExpression(addressDereferenceExpression);
                return;
            }

            ISizeOfExpression sizeOfExpression = value as ISizeOfExpression;
            if (sizeOfExpression != null)
            {
                this.VisitSizeOfExpression(sizeOfExpression);
                return;
            }

            ITypedReferenceCreateExpression typedReferenceCreateExpression = value as ITypedReferenceCreateExpression;
            if (typedReferenceCreateExpression != null)
            {
                this.VisitTypedReferenceCreateExpression(typedReferenceCreateExpression);
                return;
            }

            ITypeOfTypedReferenceExpression typeOfTypedReferenceExpression = value as ITypeOfTypedReferenceExpression;
            if (typeOfTypedReferenceExpression != null)
            {
                this.VisitTypeOfTypedReferenceExpression(typeOfTypedReferenceExpression);
                return;
            }

            IValueOfTypedReferenceExpression valueOfTypedReferenceExpression = value as IValueOfTypedReferenceExpression;
            if (valueOfTypedReferenceExpression != null)
            {
                this.VisitValueOfTypedReferenceExpression(valueOfTypedReferenceExpression);
                return;
            }

            IStackAllocateExpression stackAllocateExpression = value as IStackAllocateExpression;
            if (stackAllocateExpression != null)
            {
                this.VisitStackAllocateExpression(stackAllocateExpression);
                return;
            }

            IGenericDefaultExpression genericDefaultExpression = value as IGenericDefaultExpression;
            if (genericDefaultExpression != null)
            {
                this.VisitGenericDefaultExpression(genericDefaultExpression);
                return;
            }

            IQueryExpression queryExpression = value as IQueryExpression;
            if (queryExpression != null)
            {
                this.VisitQueryExpression(queryExpression);
                return;
            }

            ILambdaExpression lambdaExpression = value as ILambdaExpression;
            if (lambdaExpression != null)
            {
                this.VisitLambdaExpression(lambdaExpression);
                return;
            }

            ISnippetExpression snippetExpression = value as ISnippetExpression;
            if (snippetExpression != null)
            {
                this.VisitSnippetExpression(snippetExpression);
                return;
            }

            IDynamicMethodReferenceExpression dynamicMethodReferenceExpression = value as IDynamicMethodReferenceExpression;
            if (dynamicMethodReferenceExpression != null)
            {
                this.VisitDynamicMethodReferenceExpression(dynamicMethodReferenceExpression);
                return;
            }

            IDynamicPropertyReferenceExpression dynamicPropertyReferenceExpression = value as IDynamicPropertyReferenceExpression;
            if (dynamicPropertyReferenceExpression != null)
            {
                this.VisitDynamicPropertyReferenceExpression(dynamicPropertyReferenceExpression);
                return;
            }

            IDynamicPropertyIndexerExpression dynamicPropertyIndexerExpression = value as IDynamicPropertyIndexerExpression;
            if (dynamicPropertyIndexerExpression != null)
            {
                this.VisitDynamicPropertyIndexerExpression(dynamicPropertyIndexerExpression);
                return;
            }

            IDynamicBinaryExpression dynamicBinaryExpression = value as IDynamicBinaryExpression;
            if (dynamicBinaryExpression != null)
            {
                this.VisitDynamicBinaryExpression(dynamicBinaryExpression);
                return;
            }

            IDynamicUnaryExpression dynamicUnaryExpression = value as IDynamicUnaryExpression;
            if (dynamicUnaryExpression != null)
            {
                this.VisitDynamicUnaryExpression(dynamicUnaryExpression);
                return;
            }

            // Reached only for a non-null expression that matches none of the 51 tests.
            throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "Invalid expression type '{0}'.", value.GetType().Name));
        }

        /// <summary>
        /// Unwraps to the declared variable, whose type is then visited; Variable must be non-null.
        /// </summary>
        public virtual void VisitVariableDeclarationExpression(IVariableDeclarationExpression value)
        {
            this.VisitVariableDeclaration(value.Variable);
            return;
        }

        /// <summary>
        /// Only the initializer's Value is walked.
        /// </summary>
        public virtual void VisitMemberInitializerExpression(IMemberInitializerExpression value)
        {
            this.VisitExpression(value.Value);
            return;
        }

        /// <summary>
        /// typeof reaches its type through VisitType, so typeof of an int array visits the array
        /// type and then int.
        /// </summary>
        public virtual void VisitTypeOfExpression(ITypeOfExpression value)
        {
            this.VisitType(value.Type);
            return;
        }

        /// <summary>
        /// Type is optional here and is checked because VisitTypeReference, unlike VisitType, reads
        /// GenericArguments without a null test. Field is passed on unchecked and must be non-null,
        /// since VisitFieldReference reads FieldType.
        /// </summary>
        public virtual void VisitFieldOfExpression(IFieldOfExpression value)
        {
            this.VisitFieldReference(value.Field);
            if (value.Type != null)
            {
                this.VisitTypeReference(value.Type);
            }
        }

        /// <summary>
        /// Same pattern as fieldof: Method is required because VisitMethodReference reads
        /// ReturnType, while Type is visited only when present.
        /// </summary>
        public virtual void VisitMethodOfExpression(IMethodOfExpression value)
        {
            this.VisitMethodReference(value.Method);
            if (value.Type != null)
            {
                this.VisitTypeReference(value.Type);
            }
        }

        /// <summary>
        /// Element type, then the optional Initializer, which VisitExpression skips when null, then
        /// each dimension expression. Dimensions must be a collection, possibly empty.
        /// </summary>
        public virtual void VisitArrayCreateExpression(IArrayCreateExpression value)
        {
            this.VisitType(value.Type);
            this.VisitExpression(value.Initializer);
            this.VisitExpressions(value.Dimensions);
            return;
        }

        /// <summary>
        /// Each expression in the block, in order; also reached directly from
        /// VisitObjectCreateExpression for its Initializer.
        /// </summary>
        public virtual void VisitBlockExpression(IBlockExpression value)
        {
            this.VisitExpressions(value.Expressions);
            return;
        }

        public virtual void VisitBaseReferenceExpression(IBaseReferenceExpression value)
        {
            return;
        }

        /// <summary>
        /// Target type first, then the operand; the can-cast and cast methods below use the same
        /// order.
        /// </summary>
        public virtual void VisitTryCastExpression(ITryCastExpression value)
        {
            this.VisitType(value.TargetType);
            this.VisitExpression(value.Expression);
            return;
        }

        public virtual void VisitCanCastExpression(ICanCastExpression value)
        {
            this.VisitType(value.TargetType);
            this.VisitExpression(value.Expression);
            return;
        }

        public virtual void VisitCastExpression(ICastExpression value)
        {
            this.VisitType(value.TargetType);
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// Condition, then the value chosen when true, then the value chosen when false.
        /// </summary>
        public virtual void VisitConditionExpression(IConditionExpression value)
        {
            this.VisitExpression(value.Condition);
            this.VisitExpression(value.Then);
            this.VisitExpression(value.Else);
            return;
        }

        /// <summary>
        /// Condition is visited before Expression.
        /// </summary>
        public virtual void VisitNullCoalescingExpression(INullCoalescingExpression value)
        {
            this.VisitExpression(value.Condition);
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// Delegate type, then the Target expression.
        /// </summary>
        public virtual void VisitDelegateCreateExpression(IDelegateCreateExpression value)
        {
            this.VisitType(value.DelegateType);
            this.VisitExpression(value.Target);
            return;
        }

        /// <summary>
        /// Walks the delegate type, the parameters, the return type and then the body, so the
        /// signature is seen before any statement. ReturnType must be non-null because
        /// VisitMethodReturnType reads its Attributes; a null Body is skipped.
        /// </summary>
        public virtual void VisitAnonymousMethodExpression(IAnonymousMethodExpression value)
        {
            this.VisitType(value.DelegateType);
            this.VisitParameterDeclarations(value.Parameters);
            this.VisitMethodReturnType(value.ReturnType);
            this.VisitStatement(value.Body);
            return;
        }

        /// <summary>
        /// From clause first, then the body. From must be non-null since VisitFromClause reads its
        /// Variable.
        /// </summary>
        public virtual void VisitQueryExpression(IQueryExpression value)
        {
            this.VisitFromClause(value.From);
            this.VisitQueryBody(value.Body);
            return;
        }

        /// <summary>
        /// The final operation is visited before the clauses, which is not the order a C# query is
        /// written in, where select or group comes last. Operation must be a select or a group, or
        /// VisitQueryOperation throws.
        /// </summary>
        public virtual void VisitQueryBody(IQueryBody value)
        {
            this.VisitQueryOperation(value.Operation);
            this.VisitQueryClauses(value.Clauses);
            // A continuation holds another body, so a query chained with several 'into' parts
            // recurses once per part until Continuation is null.
            if (value.Continuation != null)
            {
                this.VisitQueryContinuation(value.Continuation);
            }
        }

        /// <summary>
        /// Dispatches among five clause kinds in first-match order; any other kind throws
        /// NotSupportedException. This method has no null test, so each clause passed in must be
        /// non-null.
        /// </summary>
        public virtual void VisitQueryClause(IQueryClause value)
        {
            IFromClause fromClause = value as IFromClause;
            if (fromClause != null)
            {
                this.VisitFromClause(fromClause);
                return;
            }

            IWhereClause whereClause = value as IWhereClause;
            if (whereClause != null)
            {
                this.VisitWhereClause(whereClause);
                return;
            }

            ILetClause letClause = value as ILetClause;
            if (letClause != null)
            {
                this.VisitLetClause(letClause);
                return;
            }

            IJoinClause joinClause = value as IJoinClause;
            if (joinClause != null)
            {
                this.VisitJoinClause(joinClause);
                return;
            }

            IOrderClause orderClause = value as IOrderClause;
            if (orderClause != null)
            {
                this.VisitOrderClause(orderClause);
                return;
            }

            throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "Invalid query clause type '{0}'.", value.GetType().Name));
        }

        /// <summary>
        /// Dispatches to select or group in that order; any other operation kind throws
        /// NotSupportedException.
        /// </summary>
        public virtual void VisitQueryOperation(IQueryOperation value)
        {
            ISelectOperation selectOperation = value as ISelectOperation;
            if (selectOperation != null)
            {
                this.VisitSelectOperation(selectOperation);
                return;
            }

            IGroupOperation groupOperation = value as IGroupOperation;
            if (groupOperation != null)
            {
                this.VisitGroupOperation(groupOperation);
                return;
            }

            throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "Invalid query operation type '{0}'.", value.GetType().Name));
        }

        /// <summary>
        /// The continuation variable is declared first, then its body, which may carry a further
        /// continuation.
        /// </summary>
        public virtual void VisitQueryContinuation(IQueryContinuation value)
        {
            this.VisitVariableDeclaration(value.Variable);
            this.VisitQueryBody(value.Body);
            return;
        }

        public virtual void VisitSelectOperation(ISelectOperation value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// Item is visited before Key.
        /// </summary>
        public virtual void VisitGroupOperation(IGroupOperation value)
        {
            this.VisitExpression(value.Item);
            this.VisitExpression(value.Key);
            return;
        }

        /// <summary>
        /// The range variable's declaration, then the source expression; Variable must be non-null.
        /// </summary>
        public virtual void VisitFromClause(IFromClause value)
        {
            this.VisitVariableDeclaration(value.Variable);
            this.VisitExpression(value.Expression);
            return;
        }

        public virtual void VisitWhereClause(IWhereClause value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// Only the Expression of a let clause is walked.
        /// </summary>
        public virtual void VisitLetClause(ILetClause value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// Walks the joined variable, then In, On and Equality in that order. Into is visited only
        /// when present, because VisitVariableDeclaration reads VariableType without a null test.
        /// </summary>
        public virtual void VisitJoinClause(IJoinClause value)
        {
            this.VisitVariableDeclaration(value.Variable);
            this.VisitExpression(value.In);
            this.VisitExpression(value.On);
            this.VisitExpression(value.Equality);
            if (value.Into != null)
            {
                this.VisitVariableDeclaration(value.Into);
            }
        }

        /// <summary>
        /// Only the ordering Expression is walked.
        /// </summary>
        public virtual void VisitOrderClause(IOrderClause value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// Lambda parameters are variable declarations, so they go through
        /// VisitVariableDeclarations, and the body is an expression rather than a statement.
        /// </summary>
        public virtual void VisitLambdaExpression(ILambdaExpression value)
        {
            this.VisitVariableDeclarations(value.Parameters);
            this.VisitExpression(value.Body);
            return;
        }

        /// <summary>
        /// Walks the referenced type through VisitType.
        /// </summary>
        public virtual void VisitTypeReferenceExpression(ITypeReferenceExpression value)
        {
            this.VisitType(value.Type);
            return;
        }

        /// <summary>
        /// The field reference first, then the Target instance expression; a null Target is skipped
        /// by VisitExpression. Field must be non-null because VisitFieldReference reads FieldType.
        /// </summary>
        public virtual void VisitFieldReferenceExpression(IFieldReferenceExpression value)
        {
            this.VisitFieldReference(value.Field);
            this.VisitExpression(value.Target);
            return;
        }

        /// <summary>
        /// Argument references and argument lists are leaves by default.
        /// </summary>
        public virtual void VisitArgumentReferenceExpression(IArgumentReferenceExpression value)
        {
            return;
        }

        public virtual void VisitArgumentListExpression(IArgumentListExpression value)
        {
            return;
        }

        /// <summary>
        /// Passes the variable reference on; VisitVariableReference is empty by default, so this is
        /// a hook for overrides.
        /// </summary>
        public virtual void VisitVariableReferenceExpression(IVariableReferenceExpression value)
        {
            this.VisitVariableReference(value.Variable);
            return;
        }

        /// <summary>
        /// Indices are visited before the Target, so for a[i] the walk reaches i before a.
        /// </summary>
        public virtual void VisitPropertyIndexerExpression(IPropertyIndexerExpression value)
        {
            this.VisitExpressions(value.Indices);
            this.VisitExpression(value.Target);
            return;
        }

        /// <summary>
        /// Same order as the property indexer: indices, then the array Target.
        /// </summary>
        public virtual void VisitArrayIndexerExpression(IArrayIndexerExpression value)
        {
            this.VisitExpressions(value.Indices);
            this.VisitExpression(value.Target);
            return;
        }

        /// <summary>
        /// Arguments are visited before the Method expression, so for obj.M(x) the walk reaches x,
        /// then the method reference, then obj through VisitMethodReferenceExpression.
        /// </summary>
        public virtual void VisitMethodInvokeExpression(IMethodInvokeExpression value)
        {
            this.VisitExpressions(value.Arguments);
            this.VisitExpression(value.Method);
            return;
        }

        /// <summary>
        /// Only Target is walked; for this.M the Target is a this reference, which is a leaf.
        /// </summary>
        public virtual void VisitMethodReferenceExpression(IMethodReferenceExpression value)
        {
            this.VisitExpression(value.Target);
            return;
        }

        /// <summary>
        /// Only Target is walked for a dynamic method reference.
        /// </summary>
        public virtual void VisitDynamicMethodReferenceExpression(IDynamicMethodReferenceExpression value)
        {
            this.VisitExpression(value.Target);
            return;
        }

        /// <summary>
        /// Event reference first, then Target; the reference must be non-null since
        /// VisitEventReference reads EventType.
        /// </summary>
        public virtual void VisitEventReferenceExpression(IEventReferenceExpression value)
        {
            this.VisitEventReference(value.Event);
            this.VisitExpression(value.Target);
            return;
        }

        /// <summary>
        /// Arguments before the delegate Target, the same order as method invocation.
        /// </summary>
        public virtual void VisitDelegateInvokeExpression(IDelegateInvokeExpression value)
        {
            this.VisitExpressions(value.Arguments);
            this.VisitExpression(value.Target);
            return;
        }

        /// <summary>
        /// Type goes through the null-tolerant VisitType, while Constructor and Initializer are
        /// checked because the methods they go to read members of their argument directly.
        /// Arguments must be a collection, possibly empty.
        /// </summary>
        public virtual void VisitObjectCreateExpression(IObjectCreateExpression value)
        {
            this.VisitType(value.Type);
            if (value.Constructor != null)
            {
                this.VisitMethodReference(value.Constructor);
            }

            this.VisitExpressions(value.Arguments);
            if (value.Initializer != null)
            {
                this.VisitBlockExpression(value.Initializer);
            }
        }

        /// <summary>
        /// Property reference, then Target; the reference must be non-null since
        /// VisitPropertyReference reads PropertyType.
        /// </summary>
        public virtual void VisitPropertyReferenceExpression(IPropertyReferenceExpression value)
        {
            this.VisitPropertyReference(value.Property);
            this.VisitExpression(value.Target);
            return;
        }

        /// <summary>
        /// Only Target is walked for dynamic property access and dynamic indexing.
        /// </summary>
        public virtual void VisitDynamicPropertyReferenceExpression(IDynamicPropertyReferenceExpression value)
        {
            this.VisitExpression(value.Target);
            return;
        }

        public virtual void VisitDynamicPropertyIndexerExpression(IDynamicPropertyIndexerExpression value)
        {
            this.VisitExpression(value.Target);
            return;
        }

        /// <summary>
        /// this and base references are leaves.
        /// </summary>
        public virtual void VisitThisReferenceExpression(IThisReferenceExpression value)
        {
            return;
        }

        /// <summary>
        /// Each of the four address expression methods just walks its single operand.
        /// </summary>
        public virtual void VisitAddressOfExpression(IAddressOfExpression value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        public virtual void VisitAddressReferenceExpression(IAddressReferenceExpression value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        public virtual void VisitAddressOutExpression(IAddressOutExpression value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        public virtual void VisitAddressDereferenceExpression(IAddressDereferenceExpression value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// sizeof walks only its type.
        /// </summary>
        public virtual void VisitSizeOfExpression(ISizeOfExpression value)
        {
            this.VisitType(value.Type);
            return;
        }

        /// <summary>
        /// Element type, then the count expression.
        /// </summary>
        public virtual void VisitStackAllocateExpression(IStackAllocateExpression value)
        {
            this.VisitType(value.Type);
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// Snippets are leaves.
        /// </summary>
        public virtual void VisitSnippetExpression(ISnippetExpression value)
        {
            return;
        }

        /// <summary>
        /// Unary and dynamic unary expressions walk their single operand.
        /// </summary>
        public virtual void VisitUnaryExpression(IUnaryExpression value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        public virtual void VisitDynamicUnaryExpression(IDynamicUnaryExpression value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        /// <summary>
        /// Left before right, so for a + b * c the walk reaches a, then the multiplication, then b
        /// and c.
        /// </summary>
        public virtual void VisitBinaryExpression(IBinaryExpression value)
        {
            this.VisitExpression(value.Left);
            this.VisitExpression(value.Right);
            return;
        }

        public virtual void VisitDynamicBinaryExpression(IDynamicBinaryExpression value)
        {
            this.VisitExpression(value.Left);
            this.VisitExpression(value.Right);
            return;
        }

        /// <summary>
        /// Literals, generic defaults and array dimensions are leaves by default.
        /// </summary>
        public virtual void VisitLiteralExpression(ILiteralExpression value)
        {
            return;
        }

        public virtual void VisitGenericDefaultExpression(IGenericDefaultExpression value)
        {
            return;
        }

        /// <summary>
        /// Each typed-reference method walks its Expression; the value-of form walks its TargetType
        /// first.
        /// </summary>
        public virtual void VisitTypeOfTypedReferenceExpression(ITypeOfTypedReferenceExpression value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        public virtual void VisitValueOfTypedReferenceExpression(IValueOfTypedReferenceExpression value)
        {
            this.VisitType(value.TargetType);
            this.VisitExpression(value.Expression);
            return;
        }

        public virtual void VisitTypedReferenceCreateExpression(ITypedReferenceCreateExpression value)
        {
            this.VisitExpression(value.Expression);
            return;
        }

        public virtual void VisitArrayDimension(IArrayDimension value)
        {
            return;
        }

        /// <summary>
        /// Null entries are skipped; a case is either a condition case or a default case, and
        /// anything else throws NotSupportedException.
        /// </summary>
        public virtual void VisitSwitchCase(ISwitchCase value)
        {
            if (value == null)
            {
                return;
            }

            IConditionCase conditionCase = value as IConditionCase;
            if (conditionCase != null)
            {
                this.VisitConditionCase(conditionCase);
                return;
            }

            IDefaultCase defaultCase = value as IDefaultCase;
            if (defaultCase != null)
            {
                this.VisitDefaultCase(defaultCase);
                return;
            }

            throw new NotSupportedException(String.Format(CultureInfo.InvariantCulture, "Invalid switch case type '{0}'.", value.GetType().Name));
        }

        /// <summary>
        /// A default case has only a body.
        /// </summary>
        public virtual void VisitDefaultCase(IDefaultCase value)
        {
            this.VisitStatement(value.Body);
            return;
        }

        /// <summary>
        /// The case condition, then the case body.
        /// </summary>
        public virtual void VisitConditionCase(IConditionCase value)
        {
            this.VisitExpression(value.Condition);
            this.VisitStatement(value.Body);
            return;
        }

        /// <summary>
        /// Catch variable, Condition, then body. Variable must be non-null since
        /// VisitVariableDeclaration reads VariableType; a null Condition or Body is skipped.
        /// </summary>
        public virtual void VisitCatchClause(ICatchClause value)
        {
            this.VisitVariableDeclaration(value.Variable);
            this.VisitExpression(value.Condition);
            this.VisitStatement(value.Body);
            return;
        }

        /// <summary>
        /// Shared by locals, foreach and fixed variables, catch variables, query variables and
        /// lambda parameters. Only VariableType is walked, and VisitType accepts null.
        /// </summary>
        public virtual void VisitVariableDeclaration(IVariableDeclaration value)
        {
            this.VisitType(value.VariableType);
            return;
        }

        /// <summary>
        /// A leaf by default, reached from VisitVariableReferenceExpression.
        /// </summary>
        public virtual void VisitVariableReference(IVariableReference value)
        {
            return;
        }

        /// <summary>
        /// A method reference contributes only its return type, including that return type's
        /// attributes.
        /// </summary>
        public virtual void VisitMethodReference(IMethodReference value)
        {
            this.VisitMethodReturnType(value.ReturnType);
            return;
        }

        /// <summary>
        /// Field, property and event references each contribute only their type.
        /// </summary>
        public virtual void VisitFieldReference(IFieldReference value)
        {
            this.VisitType(value.FieldType);
            return;
        }

        public virtual void VisitPropertyReference(IPropertyReference value)
        {
            this.VisitType(value.PropertyType);
            return;
        }

        public virtual void VisitEventReference(IEventReference value)
        {
            this.VisitType(value.EventType);
            return;
        }

        /// <summary>
        /// The plural methods below share this shape: read Count and index from 0 upward, calling
        /// the single-item method. None tests for null, so each collection must exist; an empty one
        /// makes the loop body never run. Items are visited in collection order, and null entries
        /// are skipped here because VisitType accepts null.
        /// </summary>
        public virtual void VisitTypes(ITypeCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitType(value[i]);
            }
        }

        public virtual void VisitTypeDeclarations(ITypeDeclarationCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitTypeDeclaration(value[i]);
            }
        }

        public virtual void VisitFieldDeclarations(IFieldDeclarationCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitFieldDeclaration(value[i]);
            }
        }

        public virtual void VisitMethodDeclarations(IMethodDeclarationCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitMethodDeclaration(value[i]);
            }
        }

        public virtual void VisitPropertyDeclarations(IPropertyDeclarationCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitPropertyDeclaration(value[i]);
            }
        }

        public virtual void VisitEventDeclarations(IEventDeclarationCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitEventDeclaration(value[i]);
            }
        }

        public virtual void VisitCustomAttributes(ICustomAttributeCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitCustomAttribute(value[i]);
            }
        }

        public virtual void VisitParameterDeclarations(IParameterDeclarationCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitParameterDeclaration(value[i]);
            }
        }

        public virtual void VisitVariableDeclarations(IVariableDeclarationCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitVariableDeclaration(value[i]);
            }
        }

        public virtual void VisitMethodReferences(IMethodReferenceCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitMethodReference(value[i]);
            }
        }

        /// <summary>
        /// Items go through VisitStatement, so null entries in the collection are skipped.
        /// </summary>
        public virtual void VisitStatements(IStatementCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitStatement(value[i]);
            }
        }

        /// <summary>
        /// Items go through VisitExpression, so null entries in the collection are skipped.
        /// </summary>
        public virtual void VisitExpressions(IExpressionCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitExpression(value[i]);
            }
        }

        public virtual void VisitQueryClauses(IQueryClauseCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitQueryClause(value[i]);
            }
        }

        public virtual void VisitCatchClauses(ICatchClauseCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitCatchClause(value[i]);
            }
        }

        /// <summary>
        /// Items go through VisitSwitchCase, so null entries are skipped rather than dispatched.
        /// </summary>
        public virtual void VisitSwitchCases(ISwitchCaseCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitSwitchCase(value[i]);
            }
        }

        public virtual void VisitArrayDimensions(IArrayDimensionCollection value)
        {
            for (int i = 0; i < value.Count; i++)
            {
                this.VisitArrayDimension(value[i]);
            }
        }
    }
}
