/*
 * Walks a code model tree (assemblies, modules, namespaces, type declarations, members, method
 * bodies, statements, expressions, query clauses and type signatures) so that a subclass can
 * replace any node by overriding its Visit method. Each Visit method visits the node's children,
 * assigns each result back into the same property or collection slot, and returns the node itself,
 * so the tree is edited in place and a replacement from an override lands where the old node was.
 * VisitStatement, VisitExpression, VisitType and the other dispatchers choose the specific handler
 * with a chain of type tests and throw NotSupportedException for kinds they do not list. The
 * private Rewrite helpers overwrite a collection slot by slot, while the public Visit…Collection
 * methods leave the input collection as it is and return a new one. A statement whose visit
 * returns null is dropped from its enclosing block's statement list, which is how an override
 * deletes code.
 */
namespace Reflector.Cloning;

using System;
using System.Globalization;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

/// <summary>
/// Every member is virtual and by default returns its argument after visiting the children, so a
/// subclass overrides only the node kinds it wants to change and inherits the traversal for
/// everything else. The class declares no fields, so one instance can be reused across trees; any
/// state used during a rewrite belongs to the subclass.
/// </summary>
internal class CodeModelRewriter
{
    /// <summary>
    /// Attributes are rewritten before modules, so attribute overrides run first. VisitModule only
    /// touches module attributes, so type declarations are reached through VisitNamespace rather
    /// than from here.
    /// </summary>
    public virtual IAssembly VisitAssembly(IAssembly @this)
    {
        RewriteCustomAttributeCollection(@this.Attributes);
        RewriteModuleCollection(@this.Modules);
        
        return @this;
    }
    
    /// <summary>
    /// No children are walked for a reference node. The method exists so an override can return a
    /// different reference; the caller that stores the result, such as
    /// VisitAssemblyReferenceCollection, then holds the substitute.
    /// </summary>
    public virtual IAssemblyReference VisitAssemblyReference(IAssemblyReference @this)
    {
        return @this;
    }
    
    /// <summary>
    /// Only the module's attributes are rewritten; each attribute slot receives whatever
    /// VisitCustomAttribute returns.
    /// </summary>
    public virtual IModule VisitModule(IModule @this)
    {
        RewriteCustomAttributeCollection(@this.Attributes);
        
        return @this;
    }
    
    public virtual IModuleReference VisitModuleReference(IModuleReference @this)
    {
        return @this;
    }
    
    /// <summary>
    /// Each type declaration in Types is overwritten in its slot with the result of
    /// VisitTypeDeclaration, which recurses into members and nested types.
    /// </summary>
    public virtual INamespace VisitNamespace(INamespace @this)
    {
        RewriteTypeDeclarationCollection(@this.Types);
        
        return @this;
    }
    
    /// <summary>
    /// Members are rewritten in a fixed order: attributes, methods, fields, properties, events,
    /// then nested types, which recurse back into this method. Overrides that keep state across
    /// visits therefore see every method of this type before any method of a nested type.
    /// </summary>
    public virtual ITypeDeclaration VisitTypeDeclaration(ITypeDeclaration @this)
    {
        RewriteCustomAttributeCollection(@this.Attributes);
        RewriteMethodDeclarationCollection(@this.Methods);
        RewriteFieldDeclarationCollection(@this.Fields);
        RewritePropertyDeclarationCollection(@this.Properties);
        RewriteEventDeclarationCollection(@this.Events);
        RewriteTypeDeclarationCollection(@this.NestedTypes);
        
        return @this;
    }
    
    public virtual ITypeReference VisitTypeReference(ITypeReference @this)
    {
        RewriteTypeCollection(@this.GenericArguments);
        
        return @this;
    }
    
    /// <summary>
    /// Attributes, parameters, overridden-method references and the return type are all rewritten
    /// before the body. Body rewrites that look up the declaration's parameters therefore see the
    /// already visited versions.
    /// </summary>
    public virtual IMethodDeclaration VisitMethodDeclaration(IMethodDeclaration @this)
    {
        RewriteCustomAttributeCollection(@this.Attributes);
        RewriteParameterDeclarationCollection(@this.Parameters);
        RewriteMethodReferenceCollection(@this.Overrides);
        // VisitMethodReturnType returns its argument by default, so ReturnType usually keeps the
        // same object; an override can return a new one, which is stored here. The ! only quiets
        // the nullable checker and does not stop a null from being stored.
        @this.ReturnType = this.VisitMethodReturnType(@this.ReturnType)!;
        // The body is cast to IBlockStatement before dispatch and the result is cast back. A body
        // that is not a block throws InvalidCastException at the first cast, and an override of
        // VisitStatement or VisitBlockStatement must return a block here. A null body dispatches
        // to VisitStatement, which returns null, and null passes through both casts.
        IBlockStatement body = (IBlockStatement)this.VisitStatement((IBlockStatement)@this.Body)!;
        @this.Body = body;
        
        return @this;
    }
    
    /// <summary>
    /// Method references are leaf nodes here. The result replaces the entry in a declaration's
    /// Overrides list through RewriteMethodReferenceCollection.
    /// </summary>
    public virtual IMethodReference VisitMethodReference(IMethodReference @this)
    {
        return @this;
    }
    
    public virtual IFieldDeclaration VisitFieldDeclaration(IFieldDeclaration @this)
    {
        RewriteCustomAttributeCollection(@this.Attributes);
        
        return @this;
    }
    
    public virtual IFieldReference VisitFieldReference(IFieldReference @this)
    {
        return @this;
    }
    
    public virtual IPropertyDeclaration VisitPropertyDeclaration(IPropertyDeclaration @this)
    {
        RewriteCustomAttributeCollection(@this.Attributes);
        
        return @this;
    }
    
    public virtual IPropertyReference VisitPropertyReference(IPropertyReference @this)
    {
        return @this;
    }
    
    public virtual IEventDeclaration VisitEventDeclaration(IEventDeclaration @this)
    {
        RewriteCustomAttributeCollection(@this.Attributes);
        
        return @this;
    }
    
    public virtual IEventReference VisitEventReference(IEventReference @this)
    {
        return @this;
    }
    
    /// <summary>
    /// Only the return type's attributes are walked. The attribute collection is read without a
    /// null check, so callers must pass a non-null return type.
    /// </summary>
    public virtual IMethodReturnType VisitMethodReturnType(IMethodReturnType @this)
    {
        RewriteCustomAttributeCollection(@this.Attributes);
        
        return @this;
    }
    
    public virtual IParameterDeclaration VisitParameterDeclaration(IParameterDeclaration @this)
    {
        RewriteCustomAttributeCollection(@this.Attributes);
        
        return @this;
    }
    
    /// <summary>
    /// Works on the instruction-level body rather than the statement tree: local variables,
    /// instructions and exception handlers are each rewritten slot by slot. VisitMethodDeclaration
    /// walks its body as a statement, so this method runs only when a caller passes a method body
    /// to it directly.
    /// </summary>
    public virtual IMethodBody VisitMethodBody(IMethodBody @this)
    {
        RewriteLocalVariableCollection(@this.LocalVariables);
        RewriteInstructionCollection(@this.Instructions);
        RewriteExceptionHandlerCollection(@this.ExceptionHandlers);
        
        return @this;
    }
    
    /// <summary>
    /// Instructions and exception handlers come back unchanged by default. Overrides can substitute
    /// entries, and RewriteInstructionCollection and RewriteExceptionHandlerCollection store them
    /// in place.
    /// </summary>
    public virtual IInstruction VisitInstruction(IInstruction @this)
    {
        return @this;
    }
    
    public virtual IExceptionHandler VisitExceptionHandler(IExceptionHandler @this)
    {
        return @this;
    }
    
    /// <summary>
    /// Dispatches on the runtime type: an embedded resource is tested first, then a file resource.
    /// Any other non-null resource raises NotSupportedException carrying the concrete class name.
    /// </summary>
    public virtual IResource? VisitResource(IResource? @this)
    {
        if (@this is IEmbeddedResource)
        {
            return this.VisitEmbeddedResource(@this as IEmbeddedResource);
        }
        else if (@this is IFileResource)
        {
            return this.VisitFileResource(@this as IFileResource);
        }
        else
        {
            throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid resource type '{0}'.", @this.GetType().Name));
        }
    }
    
    /// <summary>
    /// Embedded and file resources are returned as they are. The return type is the general
    /// IResource, so an override may turn one kind of resource into another.
    /// </summary>
    public virtual IResource? VisitEmbeddedResource(IEmbeddedResource? @this)
    {
        return @this;
    }
    
    public virtual IResource? VisitFileResource(IFileResource? @this)
    {
        return @this;
    }
    
    /// <summary>
    /// Unmanaged resources have no dispatcher of their own. They reach this method through
    /// VisitUnmanagedResourceCollection.
    /// </summary>
    public virtual IUnmanagedResource? VisitUnmanagedResource(IUnmanagedResource? @this)
    {
        return @this;
    }
    
    /// <summary>
    /// A null type returns null before any test, so optional type slots such as an anonymous
    /// method's DelegateType pass through. Otherwise the first interface in the chain below that
    /// the node implements picks the handler. If a node implements two of these interfaces, the
    /// earlier branch handles it, so reordering the tests changes which override runs.
    /// </summary>
    public virtual IType? VisitType(IType? @this)
    {
        if (@this == null)
        {
            return null;
        }
        
        ITypeReference reference = @this as ITypeReference;
        if (reference != null)
        {
            return this.VisitTypeReference(reference);
        }
        
        IArrayType array = @this as IArrayType;
        if (array != null)
        {
            return this.VisitArrayType(array);
        }
        
        IPointerType pointer = @this as IPointerType;
        if (pointer != null)
        {
            return this.VisitPointerType(pointer);
        }
        
        IReferenceType reference_1 = @this as IReferenceType;
        if (reference_1 != null)
        {
            return this.VisitReferenceType(reference_1);
        }
        
        IOptionalModifier modifierOpt = @this as IOptionalModifier;
        if (modifierOpt != null)
        {
            return this.VisitOptionalModifier(modifierOpt);
        }
        
        IRequiredModifier modifierReq = @this as IRequiredModifier;
        if (modifierReq != null)
        {
            return this.VisitRequiredModifier(modifierReq);
        }
        
        IFunctionPointer pointerFunction = @this as IFunctionPointer;
        if (pointerFunction != null)
        {
            return this.VisitFunctionPointer(pointerFunction);
        }
        
        IGenericParameter parameter = @this as IGenericParameter;
        if (parameter != null)
        {
            return this.VisitGenericParameter(parameter);
        }
        
        IGenericArgument argument = @this as IGenericArgument;
        if (argument != null)
        {
            return this.VisitGenericArgument(argument);
        }
        
        // Reached for any non-null IType that matched none of the tests above. The message is
        // built with the invariant culture and names the node's runtime class.
        throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid type '{0}'.", @this.GetType().Name));
    }
    
    /// <summary>
    /// Only the argument expressions are rewritten, each through VisitExpression, so expression
    /// overrides also apply inside attribute arguments of assemblies, modules, types, members,
    /// parameters and return types.
    /// </summary>
    public virtual ICustomAttribute VisitCustomAttribute(ICustomAttribute @this)
    {
        RewriteExpressionCollection(@this.Arguments);
        
        return @this;
    }
    
    /// <summary>
    /// Returns whatever the chosen handler returns, which may be a different statement or null.
    /// RewriteStatementCollection treats null as a request to remove the statement. Callers that
    /// cast the result to IBlockStatement need a block back. Null input returns null, so the
    /// optional Else, Finally, Fault, Initializer and Increment slots pass through unchanged.
    /// </summary>
    public virtual IStatement? VisitStatement(IStatement? @this)
    {
        if (@this == null)
        {
            return null;
        }
        
        if (@this is IExpressionStatement)
        {
            // The first matching test wins. If a statement class implements more than one of these
            // interfaces, the branch listed earlier decides which handler runs, so a new case has
            // to be placed with that in mind.
            return this.VisitExpressionStatement(@this as IExpressionStatement);
        }
        else if (@this is IBlockStatement)
        {
            return this.VisitBlockStatement(@this as IBlockStatement);
        }
        else if (@this is IConditionStatement)
        {
            return this.VisitConditionStatement(@this as IConditionStatement);
        }
        else if (@this is IMethodReturnStatement)
        {
            return this.VisitMethodReturnStatement(@this as IMethodReturnStatement);
        }
        else if (@this is IMethodYieldBreakStatement)
        {
            return this.VisitYieldBreakStatement(@this as IMethodYieldBreakStatement);
        }
        else if (@this is IMethodYieldReturnStatement)
        {
            return this.VisitYieldReturnStatement(@this as IMethodYieldReturnStatement);
        }
        else if (@this is ILabeledStatement)
        {
            return this.VisitLabeledStatement(@this as ILabeledStatement);
        }
        else if (@this is IGotoStatement)
        {
            return this.VisitGotoStatement(@this as IGotoStatement);
        }
        else if (@this is IForStatement)
        {
            return this.VisitForStatement(@this as IForStatement);
        }
        else if (@this is IForEachStatement)
        {
            return this.VisitForEachStatement(@this as IForEachStatement);
        }
        else if (@this is IWhileStatement)
        {
            return this.VisitWhileStatement(@this as IWhileStatement);
        }
        else if (@this is IDoStatement)
        {
            return this.VisitDoStatement(@this as IDoStatement);
        }
        else if (@this is ITryCatchFinallyStatement)
        {
            return this.VisitTryCatchFinallyStatement(@this as ITryCatchFinallyStatement);
        }
        else if (@this is IThrowExceptionStatement)
        {
            return this.VisitThrowExceptionStatement(@this as IThrowExceptionStatement);
        }
        else if (@this is IAttachEventStatement)
        {
            return this.VisitAttachEventStatement(@this as IAttachEventStatement);
        }
        else if (@this is IRemoveEventStatement)
        {
            return this.VisitRemoveEventStatement(@this as IRemoveEventStatement);
        }
        else if (@this is ISwitchStatement)
        {
            return this.VisitSwitchStatement(@this as ISwitchStatement);
        }
        else if (@this is IBreakStatement)
        {
            return this.VisitBreakStatement(@this as IBreakStatement);
        }
        else if (@this is IContinueStatement)
        {
            return this.VisitContinueStatement(@this as IContinueStatement);
        }
        else if (@this is ICommentStatement)
        {
            return this.VisitCommentStatement(@this as ICommentStatement);
        }
        else if (@this is IUsingStatement)
        {
            return this.VisitUsingStatement(@this as IUsingStatement);
        }
        else if (@this is IFixedStatement)
        {
            return this.VisitFixedStatement(@this as IFixedStatement);
        }
        else if (@this is ILockStatement)
        {
            return this.VisitLockStatement(@this as ILockStatement);
        }
        else if (@this is IMemoryCopyStatement)
        {
            return this.VisitMemoryCopyStatement(@this as IMemoryCopyStatement);
        }
        else if (@this is IMemoryInitializeStatement)
        {
            return this.VisitMemoryInitializeStatement(@this as IMemoryInitializeStatement);
        }
        else if (@this is IDebugBreakStatement)
        {
            return this.VisitDebugBreakStatement(@this as IDebugBreakStatement);
        }
        
        // Any non-null statement kind missing from the chain above ends here, with a message
        // naming its runtime class.
        throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid statement type '{0}'.", @this.GetType().Name));
    }
    
    /// <summary>
    /// The block itself is returned; its Statements list is edited in place. Children that visit to
    /// null are removed from the list instead of being left as null entries.
    /// </summary>
    public virtual IStatement? VisitBlockStatement(IBlockStatement @this)
    {
        RewriteStatementCollection(@this.Statements);
        
        return @this;
    }
    
    /// <summary>
    /// Comments have no children. Returning null from an override removes the comment from its
    /// enclosing block.
    /// </summary>
    public virtual IStatement? VisitCommentStatement(ICommentStatement? @this)
    {
        return @this;
    }
    
    /// <summary>
    /// Expression may be null, as for a return with no value. VisitExpression maps null to null, so
    /// no guard is needed, and the slot is assigned without ! because null is accepted.
    /// </summary>
    public virtual IStatement? VisitMethodReturnStatement(IMethodReturnStatement @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression);
        
        return @this;
    }
    
    /// <summary>
    /// The yielded expression is rewritten in place. A null result is still stored despite the !.
    /// </summary>
    public virtual IStatement? VisitYieldReturnStatement(IMethodYieldReturnStatement @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    /// <summary>
    /// Condition is visited first, then Then, then Else. Then is cast to a non-null block. Else may
    /// be null and stays null because VisitStatement returns null for null. An override that
    /// returns a non-block statement for either branch makes the cast throw.
    /// </summary>
    public virtual IStatement? VisitConditionStatement(IConditionStatement @this)
    {
        @this.Condition = this.VisitExpression(@this.Condition)!;
        @this.Then = (IBlockStatement)this.VisitStatement(@this.Then)!;
        @this.Else = (IBlockStatement?)this.VisitStatement(@this.Else);
        
        return @this;
    }
    
    public virtual IStatement? VisitTryCatchFinallyStatement(ITryCatchFinallyStatement @this)
    {
        // The parts are visited in order: try block, catch clauses in place, then the optional
        // finally and fault blocks. Finally and Fault may be null and stay null.
        @this.Try = (IBlockStatement)this.VisitStatement(@this.Try)!;
        RewriteCatchClauseCollection(@this.CatchClauses);
        @this.Finally = (IBlockStatement?)this.VisitStatement(@this.Finally);
        @this.Fault = (IBlockStatement?)this.VisitStatement(@this.Fault);
        
        return @this;
    }
    
    public virtual IExpression? VisitAssignExpression(IAssignExpression @this)
    {
        // Target is rewritten before the assigned value. An override that replaces Target must
        // return an expression that can still be assigned to, because nothing here checks it.
        @this.Target = this.VisitExpression(@this.Target)!;
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    /// <summary>
    /// This is the one place where a null from an expression visit changes the tree's structure.
    /// When the rewritten expression is null, the statement returns null, and
    /// RewriteStatementCollection then drops it from its block. For example, an override of
    /// VisitMethodInvokeExpression that returns null for a call deletes the whole call statement.
    /// The null is assigned to Expression before the test.
    /// </summary>
    public virtual IStatement? VisitExpressionStatement(IExpressionStatement @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression)!;
        if (@this.Expression == null)
        {
            return null;
        }
        
        return @this;
    }
    
    /// <summary>
    /// Initializer and Increment are statements that may be null, and each goes through
    /// VisitStatement. If an override returns null for one of them, only that slot becomes empty;
    /// the loop itself stays. Condition is visited between them, and the body last, as a block.
    /// </summary>
    public virtual IStatement? VisitForStatement(IForStatement @this)
    {
        @this.Initializer = this.VisitStatement(@this.Initializer);
        @this.Condition = this.VisitExpression(@this.Condition)!;
        @this.Increment = this.VisitStatement(@this.Increment);
        @this.Body = (IBlockStatement)this.VisitStatement(@this.Body)!;
        
        return @this;
    }
    
    public virtual IStatement? VisitForEachStatement(IForEachStatement @this)
    {
        // The loop variable goes through VisitVariableDeclaration, which returns it unchanged
        // unless overridden. The collection expression is visited next, then the body block.
        @this.Variable = this.VisitVariableDeclaration(@this.Variable)!;
        @this.Expression = this.VisitExpression(@this.Expression)!;
        @this.Body = (IBlockStatement)this.VisitStatement(@this.Body)!;
        
        return @this;
    }
    
    public virtual IStatement? VisitUsingStatement(IUsingStatement @this)
    {
        // The resource expression is visited before the body. The body must come back as a block,
        // or the cast throws.
        @this.Expression = this.VisitExpression(@this.Expression)!;
        @this.Body = (IBlockStatement)this.VisitStatement(@this.Body)!;
        
        return @this;
    }
    
    public virtual IStatement? VisitFixedStatement(IFixedStatement @this)
    {
        // Visited in the same order as foreach: pinned variable, initializing expression, then
        // body block.
        @this.Variable = this.VisitVariableDeclaration(@this.Variable)!;
        @this.Expression = this.VisitExpression(@this.Expression)!;
        @this.Body = (IBlockStatement)this.VisitStatement(@this.Body)!;
        
        return @this;
    }
    
    public virtual IStatement? VisitLockStatement(ILockStatement @this)
    {
        // The lock expression is visited before the guarded body.
        @this.Expression = this.VisitExpression(@this.Expression)!;
        @this.Body = (IBlockStatement)this.VisitStatement(@this.Body)!;
        
        return @this;
    }
    
    public virtual IStatement? VisitWhileStatement(IWhileStatement @this)
    {
        // Condition is visited before the body block.
        @this.Condition = this.VisitExpression(@this.Condition)!;
        @this.Body = (IBlockStatement)this.VisitStatement(@this.Body)!;
        
        return @this;
    }
    
    public virtual IStatement? VisitDoStatement(IDoStatement @this)
    {
        // Condition is visited before Body, which is the reverse of the order a do loop runs. The
        // traversal order matters only to overrides that carry state from one visit to the next.
        @this.Condition = this.VisitExpression(@this.Condition)!;
        @this.Body = (IBlockStatement)this.VisitStatement(@this.Body)!;
        
        return @this;
    }
    
    /// <summary>
    /// Break, continue, yield break, goto and debug break statements have no children and are
    /// returned unchanged. An override returning null removes such a statement from its block.
    /// </summary>
    public virtual IStatement? VisitBreakStatement(IBreakStatement @this)
    {
        return @this;
    }
    
    public virtual IStatement? VisitYieldBreakStatement(IMethodYieldBreakStatement @this)
    {
        return @this;
    }
    
    public virtual IStatement? VisitContinueStatement(IContinueStatement @this)
    {
        return @this;
    }
    
    public virtual IStatement? VisitThrowExceptionStatement(IThrowExceptionStatement @this)
    {
        // Expression may be null here and is stored without !, so a null result leaves the throw
        // with no expression.
        @this.Expression = this.VisitExpression(@this.Expression);
        return @this;
    }
    
    /// <summary>
    /// Only the declared variable is visited. By default VisitVariableDeclaration returns the same
    /// declaration object.
    /// </summary>
    public virtual IExpression? VisitVariableDeclarationExpression(IVariableDeclarationExpression @this)
    {
        @this.Variable = this.VisitVariableDeclaration(@this.Variable)!;
        
        return @this;
    }
    
    public virtual IStatement? VisitAttachEventStatement(IAttachEventStatement @this)
    {
        // The Event slot needs an event reference expression: the visited result is cast back to
        // IEventReferenceExpression, so an override that returns any other expression kind here
        // throws. The event is visited before the listener.
        @this.Event = (IEventReferenceExpression)this.VisitExpression(@this.Event)!;
        @this.Listener = this.VisitExpression(@this.Listener)!;
        
        return @this;
    }
    
    public virtual IStatement? VisitRemoveEventStatement(IRemoveEventStatement @this)
    {
        // Same order and cast rule as attaching an event: the event reference first, then the
        // listener expression.
        @this.Event = (IEventReferenceExpression)this.VisitExpression(@this.Event)!;
        @this.Listener = this.VisitExpression(@this.Listener)!;
        
        return @this;
    }
    
    public virtual IStatement? VisitSwitchStatement(ISwitchStatement @this)
    {
        // The switch value is visited first. The cases are then overwritten one by one, each
        // through the VisitSwitchCase dispatcher.
        @this.Expression = this.VisitExpression(@this.Expression)!;
        RewriteSwitchCaseCollection(@this.Cases);
        
        return @this;
    }
    
    /// <summary>
    /// The goto is returned unchanged; its target label is not rewritten here. An override that
    /// renames labels must update the matching ILabeledStatement itself.
    /// </summary>
    public virtual IStatement? VisitGotoStatement(IGotoStatement @this)
    {
        return @this;
    }
    
    public virtual IStatement? VisitLabeledStatement(ILabeledStatement @this)
    {
        // The wrapped statement is replaced with its visit result. If that result is null, the
        // label stays in place and holds null; only entries of a statement collection are removed.
        @this.Statement = this.VisitStatement(@this.Statement);
        
        return @this;
    }
    
    public virtual IStatement? VisitMemoryCopyStatement(IMemoryCopyStatement @this)
    {
        // Source, Destination and Length are visited in that order.
        @this.Source = this.VisitExpression(@this.Source)!;
        @this.Destination = this.VisitExpression(@this.Destination)!;
        @this.Length = this.VisitExpression(@this.Length)!;
        
        return @this;
    }
    
    public virtual IStatement? VisitMemoryInitializeStatement(IMemoryInitializeStatement @this)
    {
        // Offset, Value and Length are visited in that order.
        @this.Offset = this.VisitExpression(@this.Offset)!;
        @this.Value = this.VisitExpression(@this.Value)!;
        @this.Length = this.VisitExpression(@this.Length)!;
        
        return @this;
    }
    
    public virtual IStatement? VisitDebugBreakStatement(IDebugBreakStatement @this)
    {
        return @this;
    }
    
    /// <summary>
    /// Null input gives null output. Otherwise the first interface match in the chain below picks
    /// the handler, and kinds not listed throw NotSupportedException. The returned value replaces
    /// the original wherever the caller stores it, so a handler can return a different expression
    /// kind, for example turning a binary expression into a literal, provided any cast the caller
    /// applies still accepts it.
    /// </summary>
    public virtual IExpression? VisitExpression(IExpression? @this)
    {
        if (@this == null)
        {
            return null;
        }
        
        if (@this is IVariableReferenceExpression)
        {
            return this.VisitVariableReferenceExpression(@this as IVariableReferenceExpression);
        }
        else if (@this is ILiteralExpression)
        {
            return this.VisitLiteralExpression(@this as ILiteralExpression);
        }
        else if (@this is IFieldReferenceExpression)
        {
            return this.VisitFieldReferenceExpression(@this as IFieldReferenceExpression);
        }
        else if (@this is IPropertyReferenceExpression)
        {
            return this.VisitPropertyReferenceExpression(@this as IPropertyReferenceExpression);
        }
        else if (@this is IAssignExpression)
        {
            // Assignment is tested before binary expressions. If an assignment node also
            // implements IBinaryExpression, it still reaches VisitAssignExpression and never
            // VisitBinaryExpression.
            return this.VisitAssignExpression(@this as IAssignExpression);
        }
        else if (@this is IBinaryExpression)
        {
            return this.VisitBinaryExpression(@this as IBinaryExpression);
        }
        else if (@this is IThisReferenceExpression)
        {
            return this.VisitThisReferenceExpression(@this as IThisReferenceExpression);
        }
        else if (@this is IMethodInvokeExpression)
        {
            return this.VisitMethodInvokeExpression(@this as IMethodInvokeExpression);
        }
        else if (@this is IMethodReferenceExpression)
        {
            return this.VisitMethodReferenceExpression(@this as IMethodReferenceExpression);
        }
        else if (@this is IArgumentReferenceExpression)
        {
            return this.VisitArgumentReferenceExpression(@this as IArgumentReferenceExpression);
        }
        else if (@this is IVariableDeclarationExpression)
        {
            return this.VisitVariableDeclarationExpression(@this as IVariableDeclarationExpression);
        }
        else if (@this is ITypeReferenceExpression)
        {
            return this.VisitTypeReferenceExpression(@this as ITypeReferenceExpression);
        }
        else if (@this is IBaseReferenceExpression)
        {
            return this.VisitBaseReferenceExpression(@this as IBaseReferenceExpression);
        }
        else if (@this is IUnaryExpression)
        {
            return this.VisitUnaryExpression(@this as IUnaryExpression);
        }
        else if (@this is ITryCastExpression)
        {
            // The try-cast and can-cast branches come before the plain cast branch. If those
            // interfaces also implement ICastExpression, moving the ICastExpression test higher
            // would send them to VisitCastExpression instead of their own handlers.
            return this.VisitTryCastExpression(@this as ITryCastExpression);
        }
        else if (@this is ICanCastExpression)
        {
            return this.VisitCanCastExpression(@this as ICanCastExpression);
        }
        else if (@this is ICastExpression)
        {
            return this.VisitCastExpression(@this as ICastExpression);
        }
        else if (@this is ITypeOfExpression)
        {
            return this.VisitTypeOfExpression(@this as ITypeOfExpression);
        }
        else if (@this is IFieldOfExpression)
        {
            return this.VisitFieldOfExpression(@this as IFieldOfExpression);
        }
        else if (@this is IMethodOfExpression)
        {
            return this.VisitMethodOfExpression(@this as IMethodOfExpression);
        }
        else if (@this is IMemberInitializerExpression)
        {
            return this.VisitMemberInitializerExpression(@this as IMemberInitializerExpression);
        }
        else if (@this is IEventReferenceExpression)
        {
            return this.VisitEventReferenceExpression(@this as IEventReferenceExpression);
        }
        else if (@this is IArgumentListExpression)
        {
            return this.VisitArgumentListExpression(@this as IArgumentListExpression);
        }
        else if (@this is IArrayCreateExpression)
        {
            return this.VisitArrayCreateExpression(@this as IArrayCreateExpression);
        }
        else if (@this is IBlockExpression)
        {
            return this.VisitBlockExpression(@this as IBlockExpression);
        }
        else if (@this is IConditionExpression)
        {
            return this.VisitConditionExpression(@this as IConditionExpression);
        }
        else if (@this is INullCoalescingExpression)
        {
            return this.VisitNullCoalescingExpression(@this as INullCoalescingExpression);
        }
        else if (@this is IDelegateCreateExpression)
        {
            return this.VisitDelegateCreateExpression(@this as IDelegateCreateExpression);
        }
        else if (@this is IAnonymousMethodExpression)
        {
            return this.VisitAnonymousMethodExpression(@this as IAnonymousMethodExpression);
        }
        else if (@this is IPropertyIndexerExpression)
        {
            return this.VisitPropertyIndexerExpression(@this as IPropertyIndexerExpression);
        }
        else if (@this is IArrayIndexerExpression)
        {
            return this.VisitArrayIndexerExpression(@this as IArrayIndexerExpression);
        }
        else if (@this is IDelegateInvokeExpression)
        {
            return this.VisitDelegateInvokeExpression(@this as IDelegateInvokeExpression);
        }
        else if (@this is IObjectCreateExpression)
        {
            return this.VisitObjectCreateExpression(@this as IObjectCreateExpression);
        }
        else if (@this is IAddressOfExpression)
        {
            return this.VisitAddressOfExpression(@this as IAddressOfExpression);
        }
        else if (@this is IAddressReferenceExpression)
        {
            return this.VisitAddressReferenceExpression(@this as IAddressReferenceExpression);
        }
        else if (@this is IAddressOutExpression)
        {
            return this.VisitAddressOutExpression(@this as IAddressOutExpression);
        }
        else if (@this is IAddressDereferenceExpression)
        {
            return this.VisitAddressDereferenceExpression(@this as IAddressDereferenceExpression);
        }
        else if (@this is ISizeOfExpression)
        {
            return this.VisitSizeOfExpression(@this as ISizeOfExpression);
        }
        else if (@this is ITypedReferenceCreateExpression)
        {
            return this.VisitTypedReferenceCreateExpression(@this as ITypedReferenceCreateExpression);
        }
        else if (@this is ITypeOfTypedReferenceExpression)
        {
            return this.VisitTypeOfTypedReferenceExpression(@this as ITypeOfTypedReferenceExpression);
        }
        else if (@this is IValueOfTypedReferenceExpression)
        {
            return this.VisitValueOfTypedReferenceExpression(@this as IValueOfTypedReferenceExpression);
        }
        else if (@this is IStackAllocateExpression)
        {
            return this.VisitStackAllocateExpression(@this as IStackAllocateExpression);
        }
        else if (@this is IGenericDefaultExpression)
        {
            return this.VisitGenericDefaultExpression(@this as IGenericDefaultExpression);
        }
        else if (@this is IQueryExpression)
        {
            return this.VisitQueryExpression(@this as IQueryExpression);
        }
        else if (@this is ILambdaExpression)
        {
            return this.VisitLambdaExpression(@this as ILambdaExpression);
        }
        else if (@this is ISnippetExpression)
        {
            return this.VisitSnippetExpression(@this as ISnippetExpression);
        }
        else if (@this is IDynamicMethodReferenceExpression)
        {
            return this.VisitDynamicMethodReferenceExpression(@this as IDynamicMethodReferenceExpression);
        }
        else if (@this is IDynamicPropertyReferenceExpression)
        {
            return this.VisitDynamicPropertyReferenceExpression(@this as IDynamicPropertyReferenceExpression);
        }
        else if (@this is IDynamicPropertyIndexerExpression)
        {
            return this.VisitDynamicPropertyIndexerExpression(@this as IDynamicPropertyIndexerExpression);
        }
        else if (@this is IDynamicUnaryExpression)
        {
            return this.VisitDynamicUnaryExpression(@this as IDynamicUnaryExpression);
        }
        else if (@this is IDynamicBinaryExpression)
        {
            return this.VisitDynamicBinaryExpression(@this as IDynamicBinaryExpression);
        }
        
        // Reached for any non-null expression kind the chain does not name; the message carries
        // its runtime class name.
        throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid expression type '{0}'.", @this.GetType().Name));
    }
    
    public virtual IExpression? VisitMemberInitializerExpression(IMemberInitializerExpression @this)
    {
        // Only the assigned value is rewritten; the member being initialized is left as it is.
        @this.Value = this.VisitExpression(@this.Value)!;
        
        return @this;
    }
    
    /// <summary>
    /// Returned unchanged; the referenced type is not passed through VisitType here.
    /// </summary>
    public virtual IExpression? VisitTypeOfExpression(ITypeOfExpression @this)
    {
        return @this;
    }
    
    public virtual IExpression? VisitFieldOfExpression(IFieldOfExpression @this)
    {
        // The guard is needed because VisitTypeReference reads GenericArguments without a null
        // check. With no type, the property simply stays null.
        if (@this.Type != null)
        {
            @this.Type = this.VisitTypeReference(@this.Type);
        }
        
        return @this;
    }
    
    public virtual IExpression? VisitMethodOfExpression(IMethodOfExpression @this)
    {
        // Guarded for the same reason as fieldof: VisitTypeReference dereferences its argument.
        if (@this.Type != null)
        {
            @this.Type = this.VisitTypeReference(@this.Type);
        }
        
        return @this;
    }
    
    public virtual IExpression? VisitArrayCreateExpression(IArrayCreateExpression @this)
    {
        // Dimension expressions are rewritten in place first, then the optional initializer, then
        // the array's type. The initializer result is cast back to IBlockExpression, so an
        // override must keep returning a block expression there. A null initializer stays null.
        RewriteExpressionCollection(@this.Dimensions);
        @this.Initializer = (IBlockExpression?)this.VisitExpression(@this.Initializer);
        @this.Type = this.VisitType(@this.Type)!;
        
        return @this;
    }
    
    /// <summary>
    /// The block expression's items are overwritten in place. Unlike statements, a null result is
    /// stored in the slot rather than removed.
    /// </summary>
    public virtual IExpression? VisitBlockExpression(IBlockExpression @this)
    {
        RewriteExpressionCollection(@this.Expressions);
        
        return @this;
    }
    
    public virtual IExpression? VisitBaseReferenceExpression(IBaseReferenceExpression @this)
    {
        return @this;
    }
    
    /// <summary>
    /// Try-cast, can-cast and plain cast handlers rewrite only the operand; the target type is left
    /// as it is.
    /// </summary>
    public virtual IExpression? VisitTryCastExpression(ITryCastExpression @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitCanCastExpression(ICanCastExpression @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitCastExpression(ICastExpression @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitConditionExpression(IConditionExpression @this)
    {
        // The three parts are visited in order: Condition, Then, Else. All three are stored even
        // if a visit returns null.
        @this.Condition = this.VisitExpression(@this.Condition)!;
        @this.Then = this.VisitExpression(@this.Then)!;
        @this.Else = this.VisitExpression(@this.Else)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitNullCoalescingExpression(INullCoalescingExpression @this)
    {
        // Condition is the left operand here and is visited before the fallback Expression.
        @this.Condition = this.VisitExpression(@this.Condition)!;
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitDelegateCreateExpression(IDelegateCreateExpression @this)
    {
        // Only the target object is visited; the method the delegate binds to is kept as it is.
        @this.Target = this.VisitExpression(@this.Target)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitAnonymousMethodExpression(IAnonymousMethodExpression @this)
    {
        // DelegateType and Body may be null here, and VisitType and VisitStatement return null for
        // null. ReturnType goes through VisitMethodReturnType, which reads Attributes without a
        // null check, so it must be non-null. Parameters are rewritten last, in place.
        @this.DelegateType = this.VisitType(@this.DelegateType);
        @this.Body = (IBlockStatement?)this.VisitStatement(@this.Body);
        @this.ReturnType = this.VisitMethodReturnType(@this.ReturnType);
        RewriteParameterDeclarationCollection(@this.Parameters);
        
        return @this;
    }
    
    public virtual IExpression? VisitQueryExpression(IQueryExpression @this)
    {
        // The leading from clause goes through VisitFromClause directly, not through the
        // VisitQueryClause dispatcher, and is visited before the body.
        @this.From = this.VisitFromClause(@this.From)!;
        @this.Body = this.VisitQueryBody(@this.Body)!;
        
        return @this;
    }
    
    public virtual IQueryBody VisitQueryBody(IQueryBody @this)
    {
        // A non-null operation that is neither a select nor a group raises NotSupportedException.
        // The clauses are then rewritten in place, and an optional continuation, which recurses
        // into VisitQueryBody for the next query segment, is visited last.
        @this.Operation = this.VisitQueryOperation(@this.Operation)!;
        RewriteQueryClauseCollection(@this.Clauses);
        if (@this.Continuation != null)
        {
            // Guarded because VisitQueryContinuation reads Variable and Body from its argument
            // without a null check.
            @this.Continuation = this.VisitQueryContinuation(@this.Continuation);
        }
        
        return @this;
    }
    
    /// <summary>
    /// Each of the five clause kinds has its own handler. A from clause inside the clause list goes
    /// to the same VisitFromClause that handles the query's leading From, so one override covers
    /// both.
    /// </summary>
    public virtual IQueryClause VisitQueryClause(IQueryClause @this)
    {
        if (@this is IWhereClause)
        {
            return this.VisitWhereClause(@this as IWhereClause);
        }
        else if (@this is ILetClause)
        {
            return this.VisitLetClause(@this as ILetClause);
        }
        else if (@this is IFromClause)
        {
            return this.VisitFromClause(@this as IFromClause);
        }
        else if (@this is IJoinClause)
        {
            return this.VisitJoinClause(@this as IJoinClause);
        }
        else if (@this is IOrderClause)
        {
            return this.VisitOrderClause(@this as IOrderClause);
        }
        
        throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid query clause type '{0}'.", @this.GetType().Name));
    }
    
    /// <summary>
    /// Select is tested before group, and the chosen handler's result becomes the body's Operation.
    /// </summary>
    public virtual IQueryOperation? VisitQueryOperation(IQueryOperation? @this)
    {
        if (@this is ISelectOperation)
        {
            return this.VisitSelectOperation(@this as ISelectOperation);
        }
        else if (@this is IGroupOperation)
        {
            return this.VisitGroupOperation(@this as IGroupOperation);
        }
        
        throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid query operation type '{0}'.", @this.GetType().Name));
    }
    
    public virtual IQueryContinuation VisitQueryContinuation(IQueryContinuation @this)
    {
        // The continuation variable is visited first, then the continuation's own body, which can
        // chain further continuations.
        @this.Variable = this.VisitVariableDeclaration(@this.Variable)!;
        @this.Body = this.VisitQueryBody(@this.Body)!;
        
        return @this;
    }
    
    public virtual ISelectOperation? VisitSelectOperation(ISelectOperation @this)
    {
        // Only the projected expression is rewritten.
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IGroupOperation VisitGroupOperation(IGroupOperation @this)
    {
        // Item, the grouped element, is visited before Key.
        @this.Item = this.VisitExpression(@this.Item)!;
        @this.Key = this.VisitExpression(@this.Key)!;
        
        return @this;
    }
    
    public virtual IWhereClause VisitWhereClause(IWhereClause @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual ILetClause VisitLetClause(ILetClause @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IFromClause VisitFromClause(IFromClause @this)
    {
        // The range variable is visited before the source expression.
        @this.Variable = this.VisitVariableDeclaration(@this.Variable)!;
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IJoinClause VisitJoinClause(IJoinClause @this)
    {
        // The join variable, In, On and Equality are visited in that order. Into is optional and
        // visited only when present; when absent it stays null.
        @this.Variable = this.VisitVariableDeclaration(@this.Variable)!;
        @this.In = this.VisitExpression(@this.In)!;
        @this.On = this.VisitExpression(@this.On)!;
        @this.Equality = this.VisitExpression(@this.Equality)!;
        if (@this.Into != null)
        {
            @this.Into = this.VisitVariableDeclaration(@this.Into);
        }
        
        return @this;
    }
    
    public virtual IOrderClause VisitOrderClause(IOrderClause @this)
    {
        // Only the ordering key expression is rewritten; the direction is kept as it is.
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitLambdaExpression(ILambdaExpression @this)
    {
        // The parameters are variable declarations and are overwritten in place through
        // VisitVariableDeclaration. The body is a single expression, not a block statement.
        RewriteVariableDeclarationCollection(@this.Parameters);
        @this.Body = this.VisitExpression(@this.Body)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitTypeReferenceExpression(ITypeReferenceExpression @this)
    {
        return @this;
    }
    
    public virtual IExpression? VisitFieldReferenceExpression(IFieldReferenceExpression @this)
    {
        // Only the target object is visited; the field reference itself is kept. A null target, as
        // for a static field, stays null.
        @this.Target = this.VisitExpression(@this.Target)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitArgumentReferenceExpression(IArgumentReferenceExpression @this)
    {
        return @this;
    }
    
    public virtual IExpression VisitArgumentListExpression(IArgumentListExpression @this)
    {
        return @this;
    }
    
    public virtual IExpression? VisitVariableReferenceExpression(IVariableReferenceExpression @this)
    {
        // The variable reference goes through VisitVariableReference, which returns it unchanged
        // unless overridden.
        @this.Variable = this.VisitVariableReference(@this.Variable)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitPropertyIndexerExpression(IPropertyIndexerExpression @this)
    {
        // Indices are visited first, then the target. The target must come back as a property
        // reference expression, or the cast throws.
        RewriteExpressionCollection(@this.Indices);
        @this.Target = (IPropertyReferenceExpression)this.VisitExpression(@this.Target)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitDynamicPropertyIndexerExpression(IDynamicPropertyIndexerExpression @this)
    {
        // Same rule as the non-dynamic indexer, with the target cast back to a dynamic property
        // reference.
        RewriteExpressionCollection(@this.Indices);
        @this.Target = (IDynamicPropertyReferenceExpression)this.VisitExpression(@this.Target)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitArrayIndexerExpression(IArrayIndexerExpression @this)
    {
        // Indices are visited before the array expression. The target is not cast, so any
        // expression may replace it.
        RewriteExpressionCollection(@this.Indices);
        @this.Target = this.VisitExpression(@this.Target)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitMethodInvokeExpression(IMethodInvokeExpression @this)
    {
        // Arguments are visited before the callee expression, so overrides that record visit order
        // see the arguments first.
        RewriteExpressionCollection(@this.Arguments);
        @this.Method = this.VisitExpression(@this.Method)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitMethodReferenceExpression(IMethodReferenceExpression @this)
    {
        // The target object is rewritten; the referenced method is kept as it is.
        @this.Target = this.VisitExpression(@this.Target)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitDynamicMethodReferenceExpression(IDynamicMethodReferenceExpression @this)
    {
        @this.Target = this.VisitExpression(@this.Target)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitEventReferenceExpression(IEventReferenceExpression @this)
    {
        // Only the target object is visited; the event itself is kept. This is also the path taken
        // by the Event slot of attach and remove statements.
        @this.Target = this.VisitExpression(@this.Target)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitDelegateInvokeExpression(IDelegateInvokeExpression @this)
    {
        // Arguments are visited before the delegate expression, as for method invocation.
        RewriteExpressionCollection(@this.Arguments);
        @this.Target = this.VisitExpression(@this.Target)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitObjectCreateExpression(IObjectCreateExpression @this)
    {
        // Only the arguments and the optional initializer are walked. The initializer goes
        // straight to VisitBlockExpression instead of through VisitExpression, so an override of
        // VisitExpression never sees the initializer block itself. It does see each expression
        // inside the block, because VisitBlockExpression rewrites them through VisitExpression.
        RewriteExpressionCollection(@this.Arguments);
        if (@this.Initializer != null)
        {
            @this.Initializer = (IBlockExpression)this.VisitBlockExpression(@this.Initializer);
        }
        
        return @this;
    }
    
    public virtual IExpression? VisitPropertyReferenceExpression(IPropertyReferenceExpression @this)
    {
        // Only the target object is visited, as for field and method references.
        @this.Target = this.VisitExpression(@this.Target)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitDynamicPropertyReferenceExpression(IDynamicPropertyReferenceExpression @this)
    {
        @this.Target = this.VisitExpression(@this.Target)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitThisReferenceExpression(IThisReferenceExpression @this)
    {
        return @this;
    }
    
    public virtual IExpression? VisitAddressOfExpression(IAddressOfExpression @this)
    {
        // The four address expressions rewrite only their operand and return the same node, so an
        // override of VisitExpression that replaces operands applies through all of them.
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitAddressReferenceExpression(IAddressReferenceExpression @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitAddressOutExpression(IAddressOutExpression @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitAddressDereferenceExpression(IAddressDereferenceExpression @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    /// <summary>
    /// Returned unchanged; the measured type is not passed through VisitType.
    /// </summary>
    public virtual IExpression VisitSizeOfExpression(ISizeOfExpression @this)
    {
        return @this;
    }
    
    public virtual IExpression? VisitStackAllocateExpression(IStackAllocateExpression @this)
    {
        // The element count expression is the only child rewritten.
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitUnaryExpression(IUnaryExpression @this)
    {
        // The operand is rewritten and the operator kept. The same holds for the dynamic unary
        // form below.
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitDynamicUnaryExpression(IDynamicUnaryExpression @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitBinaryExpression(IBinaryExpression @this)
    {
        // Left is visited before Right. Both results are stored even if null.
        @this.Left = this.VisitExpression(@this.Left)!;
        @this.Right = this.VisitExpression(@this.Right)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitDynamicBinaryExpression(IDynamicBinaryExpression @this)
    {
        // Same left-then-right order as the static binary expression.
        @this.Left = this.VisitExpression(@this.Left)!;
        @this.Right = this.VisitExpression(@this.Right)!;
        
        return @this;
    }
    
    /// <summary>
    /// Literal, generic default and snippet expressions have no children and are returned
    /// unchanged.
    /// </summary>
    public virtual IExpression? VisitLiteralExpression(ILiteralExpression @this)
    {
        return @this;
    }
    
    public virtual IExpression? VisitGenericDefaultExpression(IGenericDefaultExpression @this)
    {
        return @this;
    }
    
    public virtual IExpression? VisitTypeOfTypedReferenceExpression(ITypeOfTypedReferenceExpression @this)
    {
        // Only the operand is visited. The value-of form below also rewrites its TargetType
        // through VisitType.
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitValueOfTypedReferenceExpression(IValueOfTypedReferenceExpression @this)
    {
        // TargetType may be null, and VisitType returns null for null; the ! does not change what
        // is stored.
        @this.TargetType = this.VisitType(@this.TargetType)!;
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitTypedReferenceCreateExpression(ITypedReferenceCreateExpression @this)
    {
        @this.Expression = this.VisitExpression(@this.Expression)!;
        
        return @this;
    }
    
    public virtual IExpression? VisitSnippetExpression(ISnippetExpression @this)
    {
        return @this;
    }
    
    public virtual ISwitchCase? VisitSwitchCase(ISwitchCase? @this)
    {
        // Null returns null, as in the statement and expression dispatchers. Default cases are
        // tested before condition cases, and any other kind throws NotSupportedException naming
        // its class.
        if (@this == null)
        {
            return null;
        }
        
        if (@this is IDefaultCase)
        {
            return this.VisitDefaultCase(@this as IDefaultCase);
        }
        else if (@this is IConditionCase)
        {
            return this.VisitConditionCase(@this as IConditionCase);
        }
        
        throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Invalid switch case type '{0}'.", @this.GetType().Name));
    }
    
    public virtual IConditionCase VisitConditionCase(IConditionCase @this)
    {
        // The case's label condition is visited before its body block. The body must come back as
        // a block, or the cast throws.
        @this.Condition = this.VisitExpression(@this.Condition)!;
        @this.Body = (IBlockStatement)this.VisitStatement(@this.Body)!;
        
        return @this;
    }
    
    public virtual IDefaultCase VisitDefaultCase(IDefaultCase @this)
    {
        // A default case has only a body block to rewrite.
        @this.Body = (IBlockStatement)this.VisitStatement(@this.Body)!;
        
        return @this;
    }
    
    public virtual ICatchClause VisitCatchClause(ICatchClause @this)
    {
        // Variable and Condition may be null, for example a catch with no filter. Both are stored
        // without !, so null stays null. The body must remain a block.
        @this.Variable = this.VisitVariableDeclaration(@this.Variable);
        @this.Condition = this.VisitExpression(@this.Condition);
        @this.Body = (IBlockStatement)this.VisitStatement(@this.Body)!;
        
        return @this;
    }
    
    /// <summary>
    /// Returned unchanged. This single hook serves every variable declaration visited by the class:
    /// foreach and fixed variables, declaration expressions, from, join and continuation variables,
    /// catch variables, lambda parameters and method-body locals. Null is accepted and returned.
    /// </summary>
    public virtual IVariableDeclaration? VisitVariableDeclaration(IVariableDeclaration? @this)
    {
        return @this;
    }
    
    /// <summary>
    /// Variable references are returned unchanged. An override can redirect a reference to another
    /// variable declaration.
    /// </summary>
    public virtual IVariableReference VisitVariableReference(IVariableReference @this)
    {
        return @this;
    }
    
    public virtual IType VisitOptionalModifier(IOptionalModifier @this)
    {
        // ElementType may hold any IType and goes through the VisitType dispatcher. Modifier goes
        // straight to VisitTypeReference, which dereferences it, so it must be non-null.
        @this.ElementType = this.VisitType(@this.ElementType)!;
        @this.Modifier = this.VisitTypeReference(@this.Modifier)!;
        
        return @this;
    }
    
    public virtual IType VisitRequiredModifier(IRequiredModifier @this)
    {
        // Same shape as the optional modifier: the element type is dispatched, and the modifier
        // reference must be non-null.
        @this.ElementType = this.VisitType(@this.ElementType)!;
        @this.Modifier = this.VisitTypeReference(@this.Modifier)!;
        
        return @this;
    }
    
    public virtual IType VisitPointerType(IPointerType @this)
    {
        // Pointer and by-reference types wrap one element type, which is dispatched through
        // VisitType and may itself be another pointer, array or reference.
        @this.ElementType = this.VisitType(@this.ElementType)!;
        
        return @this;
    }
    
    public virtual IType VisitReferenceType(IReferenceType @this)
    {
        @this.ElementType = this.VisitType(@this.ElementType)!;
        
        return @this;
    }
    
    public virtual IType VisitArrayType(IArrayType @this)
    {
        // The element type is visited before the dimensions, which are overwritten in place
        // through VisitArrayDimension.
        @this.ElementType = this.VisitType(@this.ElementType)!;
        RewriteArrayDimensionCollection(@this.Dimensions);
        
        return @this;
    }
    
    /// <summary>
    /// Function pointers, generic parameters and generic arguments are returned unchanged; none of
    /// their parts is walked.
    /// </summary>
    public virtual IType VisitFunctionPointer(IFunctionPointer @this)
    {
        return @this;
    }
    
    public virtual IType? VisitGenericParameter(IGenericParameter @this)
    {
        return @this;
    }
    
    public virtual IType VisitGenericArgument(IGenericArgument @this)
    {
        return @this;
    }
    
    /// <summary>
    /// Array dimensions have no children here and are returned as they are.
    /// </summary>
    public virtual IArrayDimension VisitArrayDimension(IArrayDimension @this)
    {
        return @this;
    }
    
    public virtual IModuleCollection VisitModuleCollection(IModuleCollection @this)
    {
        // Unlike the private Rewrite helpers, this leaves the input collection itself unmodified.
        // It visits each item into an array of the same length and returns a new collection filled
        // by AddRange, in the same order. The items may still be changed, because VisitModule
        // edits nodes in place. For input [m0, m1] the result holds [VisitModule(m0),
        // VisitModule(m1)], and an empty input gives an empty new collection.
        IModule[] values = new IModule[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitModule(@this[i])!;
        }
        
        IModuleCollection result = new ModuleCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IAssemblyReferenceCollection VisitAssemblyReferenceCollection(IAssemblyReferenceCollection @this)
    {
        // The same copy pattern as the module collection: one visit per entry, and a new
        // collection of the results with the input left as it is.
        IAssemblyReference[] values = new IAssemblyReference[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitAssemblyReference(@this[i])!;
        }
        
        IAssemblyReferenceCollection result = new AssemblyReferenceCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IModuleReferenceCollection VisitModuleReferenceCollection(IModuleReferenceCollection @this)
    {
        IModuleReference[] values = new IModuleReference[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitModuleReference(@this[i])!;
        }
        
        IModuleReferenceCollection result = new ModuleReferenceCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IResourceCollection VisitResourceCollection(IResourceCollection @this)
    {
        // The array is typed IResource? because VisitResource is declared nullable. The ! on each
        // store does not filter out nulls; they are passed to AddRange as they are.
        IResource?[] values = new IResource[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitResource(@this[i])!;
        }
        
        IResourceCollection result = new ResourceCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual ITypeDeclarationCollection VisitTypeDeclarationCollection(ITypeDeclarationCollection @this)
    {
        // Each type declaration is fully rewritten through VisitTypeDeclaration, which still edits
        // the declaration objects in place, before being copied into the new collection.
        ITypeDeclaration[] values = new ITypeDeclaration[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitTypeDeclaration(@this[i])!;
        }
        
        ITypeDeclarationCollection result = new TypeDeclarationCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual ITypeCollection VisitTypeCollection(ITypeCollection @this)
    {
        // Stored without !, since VisitType may return null. Null entries go into the new
        // collection as they are.
        IType?[] values = new IType[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitType(@this[i]);
        }
        
        ITypeCollection result = new TypeCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual ITypeReferenceCollection VisitTypeReferenceCollection(ITypeReferenceCollection @this)
    {
        ITypeReference[] values = new ITypeReference[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitTypeReference(@this[i])!;
        }
        
        ITypeReferenceCollection result = new TypeReferenceCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IFieldDeclarationCollection VisitFieldDeclarationCollection(IFieldDeclarationCollection @this)
    {
        IFieldDeclaration[] values = new IFieldDeclaration[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitFieldDeclaration(@this[i])!;
        }
        
        IFieldDeclarationCollection result = new FieldDeclarationCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IMethodDeclarationCollection VisitMethodDeclarationCollection(IMethodDeclarationCollection @this)
    {
        IMethodDeclaration[] values = new IMethodDeclaration[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitMethodDeclaration(@this[i])!;
        }
        
        IMethodDeclarationCollection result = new MethodDeclarationCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IPropertyDeclarationCollection VisitPropertyDeclarationCollection(IPropertyDeclarationCollection @this)
    {
        IPropertyDeclaration[] values = new IPropertyDeclaration[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitPropertyDeclaration(@this[i])!;
        }
        
        IPropertyDeclarationCollection result = new PropertyDeclarationCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IEventDeclarationCollection VisitEventDeclarationCollection(IEventDeclarationCollection @this)
    {
        IEventDeclaration[] values = new IEventDeclaration[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitEventDeclaration(@this[i])!;
        }
        
        IEventDeclarationCollection result = new EventDeclarationCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual ICustomAttributeCollection VisitCustomAttributeCollection(ICustomAttributeCollection @this)
    {
        // Attribute items are visited through VisitCustomAttribute, whose argument collections are
        // edited in place even though the outer collection is copied.
        ICustomAttribute[] values = new ICustomAttribute[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitCustomAttribute(@this[i])!;
        }
        
        ICustomAttributeCollection result = new CustomAttributeCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IParameterDeclarationCollection VisitParameterDeclarationCollection(IParameterDeclarationCollection @this)
    {
        IParameterDeclaration[] values = new IParameterDeclaration[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitParameterDeclaration(@this[i])!;
        }
        
        IParameterDeclarationCollection result = new ParameterDeclarationCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IMethodReferenceCollection VisitMethodReferenceCollection(IMethodReferenceCollection @this)
    {
        IMethodReference[] values = new IMethodReference[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitMethodReference(@this[i])!;
        }
        
        IMethodReferenceCollection result = new MethodReferenceCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IStatementCollection VisitStatementCollection(IStatementCollection @this)
    {
        // Count is read once into a local, and both the array and the loop use that length. A
        // statement whose visit returns null is stored as null and passed to AddRange; only
        // RewriteStatementCollection drops such entries.
        int count = @this.Count;
        IStatement[] values = new IStatement[count];
        for (int i = 0; i < count; i++)
        {
            values[i] = this.VisitStatement(@this[i])!;
        }
        
        IStatementCollection result = new StatementCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IExpressionCollection VisitExpressionCollection(IExpressionCollection @this)
    {
        // Items are copied one to one, including any nulls returned by VisitExpression.
        IExpression[] values = new IExpression[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitExpression(@this[i])!;
        }
        
        IExpressionCollection result = new ExpressionCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual ICatchClauseCollection VisitCatchClauseCollection(ICatchClauseCollection @this)
    {
        ICatchClause[] values = new ICatchClause[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitCatchClause(@this[i])!;
        }
        
        ICatchClauseCollection result = new CatchClauseCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual ISwitchCaseCollection VisitSwitchCaseCollection(ISwitchCaseCollection @this)
    {
        // Each case goes through the VisitSwitchCase dispatcher, so unknown case kinds throw here
        // as well.
        ISwitchCase[] values = new ISwitchCase[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitSwitchCase(@this[i])!;
        }
        
        ISwitchCaseCollection result = new SwitchCaseCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IQueryClauseCollection VisitQueryClauseCollection(IQueryClauseCollection @this)
    {
        // Clauses are dispatched through VisitQueryClause, so an unknown clause kind raises
        // NotSupportedException before the new collection is built.
        IQueryClause[] values = new IQueryClause[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitQueryClause(@this[i])!;
        }
        
        IQueryClauseCollection result = new QueryClauseCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IArrayDimensionCollection VisitArrayDimensionCollection(IArrayDimensionCollection @this)
    {
        IArrayDimension[] values = new IArrayDimension[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitArrayDimension(@this[i])!;
        }
        
        IArrayDimensionCollection result = new ArrayDimensionCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IUnmanagedResourceCollection VisitUnmanagedResourceCollection(IUnmanagedResourceCollection @this)
    {
        IUnmanagedResource[] values = new IUnmanagedResource[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitUnmanagedResource(@this[i])!;
        }
        
        IUnmanagedResourceCollection result = new UnmanagedResourceCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IInstructionCollection VisitInstructionCollection(IInstructionCollection @this)
    {
        IInstruction[] values = new IInstruction[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitInstruction(@this[i])!;
        }
        
        IInstructionCollection result = new InstructionCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IExceptionHandlerCollection VisitExceptionHandlerCollection(IExceptionHandlerCollection @this)
    {
        IExceptionHandler[] values = new IExceptionHandler[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitExceptionHandler(@this[i])!;
        }
        
        IExceptionHandlerCollection result = new ExceptionHandlerCollection();
        result.AddRange(values);
        return result;
    }
    
    public virtual IVariableDeclarationCollection VisitVariableDeclarationCollection(IVariableDeclarationCollection @this)
    {
        // The array is nullable-typed because VisitVariableDeclaration may return null; those
        // nulls are kept in the result.
        IVariableDeclaration?[] values = new IVariableDeclaration[@this.Count];
        for (int i = 0; i < @this.Count; i++)
        {
            values[i] = this.VisitVariableDeclaration(@this[i]);
        }
        
        IVariableDeclarationCollection result = new VariableDeclarationCollection();
        result.AddRange(values);
        return result;
    }
    
    private void RewriteModuleCollection(IModuleCollection @this)
    {
        // The private Rewrite helpers change the collection passed in: slot i is overwritten with
        // the visit result, so the owning node keeps the same collection object and sees the
        // replacements at once. Apart from RewriteStatementCollection, the count never changes,
        // and a null result is written into its slot.
        for (int i = 0; i < @this.Count; i++)
        {
            @this[i] = this.VisitModule(@this[i])!;
        }
    }
    
    private void RewriteTypeDeclarationCollection(ITypeDeclarationCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            // Used for both namespace types and nested types, so nested declarations are replaced
            // in their parent's list as the recursion unwinds.
            @this[i] = this.VisitTypeDeclaration(@this[i])!;
        }
    }
    
    private void RewriteFieldDeclarationCollection(IFieldDeclarationCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            @this[i] = this.VisitFieldDeclaration(@this[i])!;
        }
    }
    
    private void RewriteMethodDeclarationCollection(IMethodDeclarationCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            @this[i] = this.VisitMethodDeclaration(@this[i])!;
        }
    }
    
    private void RewritePropertyDeclarationCollection(IPropertyDeclarationCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            @this[i] = this.VisitPropertyDeclaration(@this[i])!;
        }
    }
    
    private void RewriteEventDeclarationCollection(IEventDeclarationCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            @this[i] = this.VisitEventDeclaration(@this[i])!;
        }
    }
    
    private void RewriteCustomAttributeCollection(ICustomAttributeCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            // Shared by every attribute-bearing node visited in this class: assembly, module,
            // type, method, field, property, event, parameter and return type.
            @this[i] = this.VisitCustomAttribute(@this[i])!;
        }
    }
    
    private void RewriteParameterDeclarationCollection(IParameterDeclarationCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            // Parameters are replaced in place. VisitParameterDeclaration walks only their
            // attributes.
            @this[i] = this.VisitParameterDeclaration(@this[i])!;
        }
    }
    
    private void RewriteMethodReferenceCollection(IMethodReferenceCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            @this[i] = this.VisitMethodReference(@this[i])!;
        }
    }
    
    private void RewriteStatementCollection(IStatementCollection @this)
    {
        // This is the only helper that removes entries. i advances only when a statement is kept;
        // after RemoveAt, the next statement slides into slot i and is visited on the next pass.
        // For [a, b, c] where b visits to null: a is kept and i becomes 1, b is removed leaving
        // [a, c] with i still 1, then c is kept and i becomes 2, which ends the loop with two
        // statements.
        int i = 0;
        // Count is read again on every pass because each removal shrinks the list; a cached count
        // would run past the end after the first removal.
        while (i < @this.Count)
        {
            // Each statement is visited exactly once even when earlier ones are removed, because
            // one pass either advances i or removes an entry, never both.
            IStatement? value = this.VisitStatement(@this[i]);
            if (value != null)
            {
                @this[i++] = value;
            }
            else
            {
                @this.RemoveAt(i);
            }
        }
    }
    
    private void RewriteExpressionCollection(IExpressionCollection @this)
    {
        // Expression slots are overwritten in place. A null result stays in the list as a null
        // entry rather than being removed.
        for (int i = 0; i < @this.Count; i++)
        {
            @this[i] = this.VisitExpression(@this[i])!;
        }
    }
    
    private void RewriteVariableDeclarationCollection(IVariableDeclarationCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            // Used for lambda parameters. The method-body locals go through the separate
            // RewriteLocalVariableCollection, which applies the same per-slot replacement.
            @this[i] = this.VisitVariableDeclaration(@this[i])!;
        }
    }
    
    private void RewriteCatchClauseCollection(ICatchClauseCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            // Catch clauses are replaced in order, so the handler order seen by the try statement
            // is preserved.
            @this[i] = this.VisitCatchClause(@this[i])!;
        }
    }
    
    private void RewriteSwitchCaseCollection(ISwitchCaseCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            // Cases are overwritten in place through the dispatcher; a null case stays null in its
            // slot.
            @this[i] = this.VisitSwitchCase(@this[i])!;
        }
    }
    
    private void RewriteQueryClauseCollection(IQueryClauseCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            // Query clauses keep their positions; an override can swap a clause for one of another
            // kind, because the slot is typed by the general IQueryClause.
            @this[i] = this.VisitQueryClause(@this[i])!;
        }
    }
    
    private void RewriteTypeCollection(ITypeCollection @this)
    {
    }
    
    private void RewriteArrayDimensionCollection(IArrayDimensionCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            // Array dimensions are replaced in place on the array type's own collection.
            @this[i] = this.VisitArrayDimension(@this[i])!;
        }
    }
    
    private void RewriteLocalVariableCollection(IVariableDeclarationCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            // Called only from VisitMethodBody. Each local declaration goes through
            // VisitVariableDeclaration like every other variable slot.
            @this[i] = this.VisitVariableDeclaration(@this[i])!;
        }
    }
    
    private void RewriteInstructionCollection(IInstructionCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            // Instructions keep their positions, so any offsets kept in other structures still
            // line up unless an override changes instruction counts elsewhere.
            @this[i] = this.VisitInstruction(@this[i])!;
        }
    }
    
    private void RewriteExceptionHandlerCollection(IExceptionHandlerCollection @this)
    {
        for (int i = 0; i < @this.Count; i++)
        {
            // Exception handlers are replaced one for one, keeping the list length and order that
            // the instructions were laid out against.
            @this[i] = this.VisitExceptionHandler(@this[i])!;
        }
    }
}
