/*
 * Recognizes an iterator method whose body only builds and returns a nested state-machine object,
 * and rebuilds that object's MoveNext body as yield return and yield break statements.
 * BuildIteratorInfo checks the method and its nested type and collects the state field, the
 * current-value field, the MoveNext method, the finally helpers with the fields they dispose, and
 * a map from fields to the expressions or new locals that stand for them. RewriteMoveNext then
 * turns the state dispatch at the top of MoveNext into labels and per-state continuations.
 * BuildMoveNextBody feeds both results to StateMachineRewriter, which rewrites field stores,
 * returns and dispose calls. Any pattern that does not match makes the step return null.
 */
using System;
using System.Collections.Generic;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Reflector.Comparison;
using Reflector.Cloning;
using Reflector.NS013;

namespace Reflector.Translation
{
    /// <summary>
    /// Stateless entry points. The two info objects they return carry everything that is shared
    /// between steps, so call BuildIteratorInfo, then RewriteMoveNext, then BuildMoveNextBody.
    /// </summary>
    internal static class IteratorRewriter
    {
        /// <summary>
        /// Returns null unless every check passes. translateMethod turns each finally helper into a
        /// statement tree so that its Dispose calls can be found. The state field is the first
        /// field the nested type's constructor stores. The current field is the first field its
        /// explicit IEnumerator.Current getter loads.
        /// </summary>
        public static IteratorInfo BuildIteratorInfo(IMethodDeclaration method, Func<IMethodDeclaration, IMethodDeclaration> translateMethod)
        {
            IFieldReference fieldKey;
            ITypeReference returnType = method.ReturnType.Type as ITypeReference;
            if (returnType == null)
                return null;
            // Both namespaces are accepted, so the generic and the non-generic IEnumerable or
            // IEnumerator pass the same test.
            bool isEnumerableType = (returnType.Name == "IEnumerable" || returnType.Name == "IEnumerator")
                && (returnType.Namespace == "System.Collections.Generic" || returnType.Namespace == "System.Collections");
            // When the return type resolves, its declaration must also yield an mscorlib reference
            // from TranslateHelper.FindAssemblyReference. A type that does not resolve skips this
            // check.
            ITypeDeclaration returnTypeDeclaration = returnType.Resolve();
            if (returnTypeDeclaration != null && (TranslateHelper.FindAssemblyReference(returnTypeDeclaration, "mscorlib") == null))
                return null;
            if (!isEnumerableType)
                return null;
            // The method must already have a statement tree; a body in any other form is rejected.
            IBlockStatement body = method.Body as IBlockStatement;
            if (body == null)
                return null;
            IObjectCreateExpression creation = null;
            IExpression enumeratorTarget = null;
            int statementIndex;
            // Leading local declarations are skipped. The first other statement decides the
            // pattern: either "return new T(...)", or an assignment "x = new T(...)" whose target
            // is kept so that later stores into x's fields can be matched. Any other statement
            // kind leaves creation null.
            for (statementIndex = 0; statementIndex < body.Statements.Count; statementIndex++)
            {
                IExpressionStatement expressionStatement = body.Statements[statementIndex] as IExpressionStatement;
                if (expressionStatement == null)
                {
                    IMethodReturnStatement returnStatement = body.Statements[statementIndex] as IMethodReturnStatement;
                    if (returnStatement == null)
                        break;
                    creation = returnStatement.Expression as IObjectCreateExpression;
                    break;
                }
                else if (!(expressionStatement.Expression is IVariableDeclarationExpression))
                {
                    IAssignExpression assign = expressionStatement.Expression as IAssignExpression;
                    if (assign == null)
                        return null;
                    creation = assign.Expression as IObjectCreateExpression;
                    enumeratorTarget = assign.Target;
                    break;
                }
            }
            // If the loop ran past the end (only declarations, or an empty body), there is no
            // creation statement, so the method is rejected.
            if (creation == null || statementIndex >= body.Statements.Count)
                return null;
            if (creation.Constructor == null)
                return null;
            // The created object's constructor must resolve, because its declaring type is the
            // state machine that is inspected below.
            IMethodDeclaration constructor = creation.Constructor.Resolve();
            if (constructor == null)
                return null;
            ITypeDeclaration enumeratorType = constructor.DeclaringType as ITypeDeclaration;
            if (enumeratorType == null)
                return null;
            ITypeReference compilerGeneratedAttribute = null;
            // Only an argument-less CompilerGeneratedAttribute counts. Without one, the created
            // type is treated as an ordinary class and the method is left alone.
            foreach (ICustomAttribute attribute in enumeratorType.Attributes)
            {
                if (attribute.Arguments.Count <= 0)
                {
                    ITypeReference attributeType = attribute.Constructor.DeclaringType as ITypeReference;
                    if (((attributeType != null) && (attributeType.Name == "CompilerGeneratedAttribute")) && (attributeType.Namespace == "System.Runtime.CompilerServices"))
                    {
                        compilerGeneratedAttribute = attributeType;
                        break;
                    }
                }
            }
            if (compilerGeneratedAttribute == null)
                return null;
            // The constructor is read as raw IL instructions, not as statements. An empty body
            // gives no state field, so it is rejected.
            IMethodBody constructorBody = constructor.Body as IMethodBody;
            if (constructorBody == null || constructorBody.Instructions.Count == 0)
                return null;
            IFieldDeclaration stateField = null;
            // Only the first Stfld whose field resolves is taken. The shape this code expects has
            // the constructor storing the state argument first.
            foreach (IInstruction instruction in constructorBody.Instructions)
                if (instruction.Code == Code.Stfld)
                {
                    stateField = ((IFieldReference)instruction.Value).Resolve();
                    if (stateField != null)
                        break;
                }
            if (stateField == null)
                return null;
            IFieldDeclaration currentField = null;
            // Only the explicit IEnumerator.Current implementation is searched. Its getter's first
            // resolvable Ldfld names the field that holds the current value.
            foreach (IPropertyDeclaration property in enumeratorType.Properties)
            {
                if (property.Name == "System.Collections.IEnumerator.Current")
                {
                    IMethodDeclaration getter = property.GetMethod.Resolve();
                    if (getter != null)
                    {
                        IMethodBody getterBody = getter.Body as IMethodBody;
                        if (getterBody != null)
                            foreach (IInstruction getterInstruction in getterBody.Instructions)
                                if (getterInstruction.Code == Code.Ldfld)
                                {
                                    currentField = ((IFieldReference)getterInstruction.Value).Resolve();
                                    if (currentField != null)
                                        break;
                                }
                    }
                    if (currentField != null)
                        break;
                }
            }
            if (currentField == null)
                return null;
            IMethodDeclaration moveNextMethod = null;
            Dictionary<IMethodReference, List<IFieldReferenceExpression>> disposeFieldsByMethod = new Dictionary<IMethodReference, List<IFieldReferenceExpression>>();
            // If the nested type has several methods named MoveNext, the last one in declaration
            // order wins.
            foreach (IMethodDeclaration typeMethod in enumeratorType.Methods)
                if (typeMethod.Name == "MoveNext")
                    moveNextMethod = typeMethod;
            if (moveNextMethod == null)
                return null;
            // Each method whose name contains m__Finally is translated through the callback and
            // scanned for IDisposable.Dispose calls on fields. StateMachineRewriter later uses
            // this map to turn a call to that helper back into a using block.
            foreach (IMethodDeclaration finallyMethod in enumeratorType.Methods)
            {
                if (finallyMethod.Name.Contains("m__Finally"))
                {
                    DisposeCallCollector collector = new DisposeCallCollector();
                    IMethodDeclaration translatedFinally = translateMethod(finallyMethod);
                    collector.VisitMethodDeclaration(translatedFinally);
                    disposeFieldsByMethod.Add(finallyMethod, collector.GetDisposedFields());
                }
            }
            // Maps each normalized field key to the expression that replaces "this.field". Every
            // key is built the same way, as GenericField when it is not null and otherwise the
            // resolved declaration, so lookups made later with the same rule match. Dictionary.Add
            // throws if the same key is added twice.
            Dictionary<IFieldReference, IExpression> fieldReplacements = new Dictionary<IFieldReference, IExpression>();
            // Object-initializer members are taken in order, stopping at the first one that is not
            // a field initializer.
            if (creation.Initializer != null)
                foreach (IExpression initializerExpression in creation.Initializer.Expressions)
                {
                    IMemberInitializerExpression memberInitializer = initializerExpression as IMemberInitializerExpression;
                    if (memberInitializer == null)
                        break;
                    IFieldDeclaration initializedField = memberInitializer.Member as IFieldDeclaration;
                    if (initializedField == null)
                        break;
                    fieldKey = initializedField.Resolve().GenericField;
                    if (fieldKey == null)
                        fieldKey = initializedField.Resolve();
                    fieldReplacements.Add(fieldKey, memberInitializer.Value);
                }
            // Statements right after "x = new T(...)" that store into x's fields, such as "x.f =
            // arg;", map f to arg. The scan stops at the first statement that is not such a store.
            // When the object came from a return, enumeratorTarget is null and nothing is
            // collected.
            for (int assignmentIndex = statementIndex + 1; assignmentIndex < body.Statements.Count; assignmentIndex++)
            {
                IExpressionStatement assignmentStatement = body.Statements[assignmentIndex] as IExpressionStatement;
                if (assignmentStatement == null)
                    break;
                IAssignExpression fieldAssign = assignmentStatement.Expression as IAssignExpression;
                if (fieldAssign == null)
                    break;
                IFieldReferenceExpression fieldTarget = fieldAssign.Target as IFieldReferenceExpression;
                if (fieldTarget == null || enumeratorTarget == null || !fieldTarget.Target.Equals(enumeratorTarget))
                    break;
                fieldKey = fieldTarget.Field.Resolve().GenericField;
                if (fieldKey == null)
                    fieldKey = fieldTarget.Field.Resolve();
                fieldReplacements.Add(fieldKey, fieldAssign.Expression);
            }
            // The generic GetEnumerator copies fields of the nested type into other fields of the
            // same type. A Ldfld of B followed by a Stfld of A maps A to "this.B". If B itself was
            // mapped to an argument above, the replacement is resolved again later, so "this.A"
            // ends up as that argument.
            foreach (IMethodDeclaration enumerableMethod in enumeratorType.Methods)
                if (enumerableMethod.Name.StartsWith("System.Collections.Generic.IEnumerable<"))
                {
                    IMethodBody methodBody = enumerableMethod.Body as IMethodBody;
                    if (methodBody != null)
                    {
                        // Pairs are (i, i+1) with i running up to Count-3. With 5 instructions, i
                        // takes the values 0, 1 and 2.
                        for (int instructionIndex = 0; instructionIndex < methodBody.Instructions.Count - 2; instructionIndex++)
                        {
                            IInstruction loadInstruction = methodBody.Instructions[instructionIndex];
                            IInstruction storeInstruction = methodBody.Instructions[instructionIndex + 1];
                            if (loadInstruction.Code == Code.Ldfld && storeInstruction.Code == Code.Stfld)
                            {
                                IFieldReference sourceField = loadInstruction.Value as IFieldReference;
                                IFieldReference targetField = storeInstruction.Value as IFieldReference;
                                // The source and target fields must differ, and both must be
                                // declared by the nested type, so copies to or from other objects
                                // are ignored.
                                if ((sourceField != null) && (targetField != null) && !sourceField.Resolve().Equals(targetField.Resolve()) && (sourceField.Resolve().DeclaringType.Equals(enumeratorType)) && (targetField.Resolve().DeclaringType.Equals(enumeratorType)))
                                {
                                    FieldReferenceExpression sourceExpression = new FieldReferenceExpression();
                                    sourceExpression.IlOffset = -2;
                                    sourceExpression.Target = new ThisReferenceExpression();
                                    sourceExpression.Field = sourceField;
                                    fieldKey = targetField.Resolve().GenericField;
                                    if (fieldKey == null)
                                        fieldKey = targetField.Resolve();
                                    fieldReplacements.Add(fieldKey, sourceExpression);
                                }
                            }
                        }
                    }
                }
            // The names are made unique against the iterator method's own body. The labels and
            // locals that are added later then cannot clash with names that body already uses.
            LabelNameGenerator nameGenerator = new LabelNameGenerator();
            nameGenerator.MakeNamesUnique(body);
            int nextIdentifier = TranslateHelper.GetNextVariableIdentifier(method);
            int variableCount = 0;
            List<IExpressionStatement> extraLocals = new List<IExpressionStatement>();
            // A public field with "__" in its name that has no replacement yet becomes a fresh
            // local. With two such fields and the default prefix, they become iteratorVariable0
            // and iteratorVariable1, and each gets the next free identifier from
            // TranslateHelper.GetNextVariableIdentifier.
            foreach (IFieldDeclaration field in enumeratorType.Fields)
            {
                fieldKey = field.Resolve().GenericField;
                if (fieldKey == null)
                    fieldKey = field.Resolve();
                if (!fieldReplacements.ContainsKey(fieldKey) && field.Visibility == FieldVisibility.Public && field.Name.Contains("__"))
                {
                    IVariableDeclaration variable = new VariableDeclaration();
                    variable.Name = nameGenerator.GetIteratorVariableName() + (variableCount++);
                    variable.VariableType = field.FieldType;
                    variable.Identifier = nextIdentifier++;
                    IVariableDeclarationExpression declarationExpression = new VariableDeclarationExpression();
                    declarationExpression.Variable = variable;
                    // The declarations are not inserted here; BuildMoveNextBody puts them at the
                    // top of the rewritten body.
                    declarationExpression.IlOffset = -2;
                    IExpressionStatement declarationStatement = new ExpressionStatement();
                    declarationStatement.Expression = declarationExpression;
                    extraLocals.Add(declarationStatement);
                    IVariableReferenceExpression variableReference = TranslateHelper.CreateVarRefExp(variable);
                    // The key is computed again with the same rule as at the top of the loop, so
                    // the lookup above and this Add use the same value.
                    fieldKey = field.Resolve().GenericField;
                    if (fieldKey == null)
                        fieldKey = field.Resolve();
                    fieldReplacements.Add(fieldKey, variableReference);
                }
            }
            return new IteratorInfo(body, stateField, currentField, moveNextMethod, disposeFieldsByMethod, fieldReplacements, extraLocals, nameGenerator.GetPreSwitchLabelName(), nameGenerator.GetPostSwitchLabelName());
        }

        /// <summary>
        /// Returns null when the shape is not recognized. On success, the result holds a body of
        /// the form "PreSwitch: initial statements; PostSwitch: remaining statements", plus the
        /// statements each state resumes with, the exit statements and an optional result local.
        /// </summary>
        public static MoveNextBody RewriteMoveNext(IMethodDeclaration moveNextMethod, IteratorInfo info)
        {
            // Maps a state number to the statements that run when "return true" is reached after
            // that state was set. StateMachineRewriter splices them in at that point.
            Dictionary<int, IStatementCollection> caseBodies = new Dictionary<int, IStatementCollection>();
            IBlockStatement body = moveNextMethod.Body as IBlockStatement;
            if (body == null)
                return null;
            IStatementCollection statements = body.Statements;
            if (statements.Count == 0)
                return null;
            IStatementCollection innerStatements = null;
            IVariableDeclaration resultVariable = null;
            int tryIndex = 0;
            // A body of exactly three statements, "bool r; try {...} ...; return r;", means the
            // real code sits in statement 1. r is remembered so that later assignments to it can
            // become yield break.
            IExpressionStatement firstStatement = statements[0] as IExpressionStatement;
            if (firstStatement != null)
            {
                IVariableDeclarationExpression resultDeclaration = firstStatement.Expression as IVariableDeclarationExpression;
                if (resultDeclaration != null && statements.Count == 3)
                {
                    IMethodReturnStatement returnStatement = statements[2] as IMethodReturnStatement;
                    if (returnStatement != null)
                    {
                        IVariableReferenceExpression returnedVariable = returnStatement.Expression as IVariableReferenceExpression;
                        if (returnedVariable != null && returnedVariable.Variable.Equals(resultDeclaration.Variable))
                        {
                            tryIndex = 1;
                            resultVariable = resultDeclaration.Variable;
                        }
                    }
                }
            }
            // Without a try, the whole list is used. A try is accepted only with a fault block, no
            // catch clauses, an empty or absent finally, and at least two statements inside.
            ITryCatchFinallyStatement tryStatement = statements[tryIndex] as ITryCatchFinallyStatement;
            if (tryStatement == null)
                innerStatements = statements;
            else
            {
                if (tryStatement.Fault == null)
                    return null;
                if (tryStatement.CatchClauses.Count != 0)
                    return null;
                if (tryStatement.Finally != null && tryStatement.Finally.Statements.Count > 0)
                    return null;
                IBlockStatement tryBlock = tryStatement.Try;
                if (tryBlock == null || tryBlock.Statements.Count < 2)
                    return null;
                innerStatements = tryBlock.Statements;
            }
            if (innerStatements == null || innerStatements.Count == 0)
                return null;
            IBlockStatement initialBlock = null;
            IStatementCollection exitStatements = null;
            // Both labels use the unique names chosen in BuildIteratorInfo. Gotos built below jump
            // to them by name.
            ILabeledStatement postSwitchLabel = new LabeledStatement();
            postSwitchLabel.Name = info.GetPostSwitchLabelName();
            ILabeledStatement preSwitchLabel = new LabeledStatement();
            preSwitchLabel.Name = info.GetPreSwitchLabelName();
            // Index of the first statement that follows the dispatch. The switch form skips only
            // the switch. The if form sets it to 2 to skip the state local and the dispatch if.
            int firstBodyIndex = 1;
            ISwitchStatement switchStatement = innerStatements[0] as ISwitchStatement;
            if (switchStatement != null)
            {
                // The switch must test the state field itself. A switch on anything else means
                // this is not the dispatch.
                IFieldReferenceExpression switchField = switchStatement.Expression as IFieldReferenceExpression;
                if (switchField == null)
                    return null;
                if (!switchField.Field.Equals(info.GetStateField()))
                    return null;
                // When the switch is followed only by a return, a break in case 0 is the method's
                // end. That break becomes yield break instead of a goto to PostSwitch.
                bool onlyReturnFollows = false;
                int lastIndex = innerStatements.Count - 1;
                if (lastIndex == 1 && innerStatements[lastIndex] is IMethodReturnStatement)
                    onlyReturnFollows = true;
                CodeModelRewriter breakToGoto = new BreakToGotoRewriter(postSwitchLabel.Name);
                CodeModelRewriter initialRewriter = onlyReturnFollows ? new BreakToPlaceholderRewriter() : breakToGoto;
                foreach (ISwitchCase switchCase in switchStatement.Cases)
                {
                    IConditionCase conditionCase = switchCase as IConditionCase;
                    // The default case becomes the exit statements. They are used when "return
                    // true" is reached with a state that has no case, and their breaks jump to
                    // PostSwitch.
                    if (conditionCase == null)
                    {
                        IDefaultCase defaultCase = switchCase as IDefaultCase;
                        if (defaultCase == null)
                            return null;
                        IBlockStatement defaultBody = (IBlockStatement)breakToGoto.VisitBlockStatement(defaultCase.Body);
                        exitStatements = defaultBody.Statements;
                        continue;
                    }
                    ILiteralExpression caseLiteral = conditionCase.Condition as ILiteralExpression;
                    if (caseLiteral == null)
                        return null;
                    if (!(caseLiteral.Value is int))
                        return null;
                    int caseValue = (int)caseLiteral.Value;
                    // Case 0 is the first entry into MoveNext. Its body becomes the initial block
                    // between the two labels, and resuming in state 0 jumps back to PreSwitch.
                    // Example: "case 0: this.state = -1; break;" gives "PreSwitch: goto
                    // PostSwitch; PostSwitch: ...".
                    if (caseValue == 0)
                    {
                        initialBlock = (IBlockStatement)initialRewriter.VisitBlockStatement(conditionCase.Body);
                        GotoStatement gotoPreSwitch = new GotoStatement();
                        gotoPreSwitch.IlOffset = -2;
                        gotoPreSwitch.Name = preSwitchLabel.Name;
                        StatementCollection initialCase = new StatementCollection();
                        initialCase.Add(gotoPreSwitch);
                        caseBodies.Add(0, initialCase);
                        continue;
                    }
                    // For any other literal state, the case body with its breaks turned into gotos
                    // is stored as that state's continuation. Dictionary.Add throws on a repeated
                    // case value.
                    IBlockStatement caseBody = (IBlockStatement)breakToGoto.VisitBlockStatement(conditionCase.Body);
                    caseBodies.Add(caseValue, caseBody.Statements);
                }
            }
            else
            {
                // The second form is "s = <value>; if (s != 0) { if (s == 1) goto L1; ...; goto
                // Exit; }". Each state maps to its goto, the final goto becomes the exit, and
                // state 0 falls through to the statements after the if.
                IExpressionStatement stateStatement = innerStatements[0] as IExpressionStatement;
                if (stateStatement != null)
                {
                    IAssignExpression stateAssign = stateStatement.Expression as IAssignExpression;
                    if (stateAssign != null)
                    {
                        IVariableDeclarationExpression stateDeclaration = stateAssign.Target as IVariableDeclarationExpression;
                        if (stateDeclaration != null)
                        {
                            IVariableDeclaration stateVariable = stateDeclaration.Variable.Resolve();
                            if (stateVariable != null)
                            {
                                IConditionStatement dispatchCondition = innerStatements[1] as IConditionStatement;
                                if (dispatchCondition != null)
                                {
                                    if (dispatchCondition.Else == null || dispatchCondition.Else.Statements.Count == 0)
                                    {
                                        IBinaryExpression inequality = dispatchCondition.Condition as IBinaryExpression;
                                        if (inequality != null && inequality.Operator == BinaryOperator.ValueInequality)
                                        {
                                            IVariableReferenceExpression stateReference = inequality.Left as IVariableReferenceExpression;
                                            ILiteralExpression zeroLiteral = inequality.Right as ILiteralExpression;
                                            if (stateReference != null && zeroLiteral != null)
                                            {
                                                if (stateVariable.Equals(stateReference.Variable.Resolve()))
                                                {
                                                    if ((zeroLiteral.Value is int)
                                                        && ((int)zeroLiteral.Value == 0))
                                                    {
                                                        bool isDispatch = false;
                                                        // The Then block needs at least one state test
                                                        // before the final goto, so a Then block holding
                                                        // only the exit goto is not treated as a dispatch.
                                                        if (dispatchCondition.Then.Statements.Count > 1)
                                                        {
                                                            IGotoStatement exitGoto = dispatchCondition.Then.Statements[dispatchCondition.Then.Statements.Count - 1] as IGotoStatement;
                                                            if (exitGoto != null)
                                                            {
                                                                exitStatements = new StatementCollection();
                                                                exitStatements.Add(exitGoto);
                                                                isDispatch = true;
                                                                // Every statement before the final goto must be "if
                                                                // (s == int) goto X;" with no else. One mismatch
                                                                // ends the loop with isDispatch false, and then
                                                                // initialBlock stays null.
                                                                for (int dispatchIndex = 0; dispatchIndex < (dispatchCondition.Then.Statements.Count - 1) && isDispatch != false; dispatchIndex++)
                                                                {
                                                                    bool isCaseGoto = false;
                                                                    IConditionStatement caseCondition = dispatchCondition.Then.Statements[dispatchIndex] as IConditionStatement;
                                                                    if (caseCondition != null)
                                                                    {
                                                                        if (caseCondition.Else == null || caseCondition.Else.Statements.Count == 0)
                                                                        {
                                                                            IBinaryExpression equality = caseCondition.Condition as IBinaryExpression;
                                                                            if (equality != null && equality.Operator == BinaryOperator.ValueEquality)
                                                                            {
                                                                                IVariableReferenceExpression caseVariable = equality.Left as IVariableReferenceExpression;
                                                                                ILiteralExpression caseLiteralValue = equality.Right as ILiteralExpression;
                                                                                if (caseVariable != null && caseLiteralValue != null)
                                                                                {
                                                                                    if (stateVariable.Equals(caseVariable.Variable.Resolve()))
                                                                                    {
                                                                                        if ((caseLiteralValue.Value is int)
                                                                                            && caseCondition.Then.Statements.Count == 1 && caseCondition.Then.Statements[0] is IGotoStatement)
                                                                                        {
                                                                                            isCaseGoto = true;
                                                                                            StatementCollection caseGoto = new StatementCollection();
                                                                                            caseGoto.Add(caseCondition.Then.Statements[0]);
                                                                                            caseBodies.Add((int)caseLiteralValue.Value, caseGoto);
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    // Once false, isDispatch stays false. While true, it
                                                                    // takes the result for the current statement.
                                                                    isDispatch = isDispatch ? isCaseGoto : false;
                                                                }
                                                            }
                                                        }
                                                        // The if form has no case 0 body, so the initial
                                                        // block only jumps to PostSwitch, where the original
                                                        // code after the dispatch begins.
                                                        if (isDispatch)
                                                        {
                                                            GotoStatement gotoPostSwitch = new GotoStatement();
                                                            gotoPostSwitch.Name = postSwitchLabel.Name;
                                                            gotoPostSwitch.IlOffset = -2;
                                                            initialBlock = new BlockStatement();
                                                            initialBlock.Statements.Add(gotoPostSwitch);
                                                            firstBodyIndex = 2;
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
            // Reached with a null initialBlock when the switch had no case 0, or when neither form
            // matched.
            if (initialBlock == null)
                return null;
            StatementCollection newStatements = new StatementCollection();
            // The final order is PreSwitch label, initial statements, PostSwitch label, then the
            // rest of the inner statements starting at firstBodyIndex.
            newStatements.Add(preSwitchLabel);
            newStatements.AddRange(initialBlock.Statements);
            newStatements.Add(postSwitchLabel);
            for (int statementIndex = firstBodyIndex; statementIndex < innerStatements.Count; statementIndex++)
                newStatements.Add(innerStatements[statementIndex]);
            BlockStatement newBody = new BlockStatement();
            newBody.Statements.AddRange(newStatements);
            return new MoveNextBody(newBody, postSwitchLabel.Name, caseBodies, exitStatements, resultVariable);
        }

        /// <summary>
        /// Changes moveNext.Body in place and returns the rewritten block, or null if
        /// StateMachineRewriter met a state store or a return it could not handle.
        /// </summary>
        public static IBlockStatement BuildMoveNextBody(MoveNextBody moveNext, IteratorInfo info)
        {
            XTrace.WriteLog(238);
            IBlockStatement body = moveNext.Body;
            // Removes the leading run of plain assignments to the state field. The check stops at
            // the first statement that is not such an assignment.
            while (body.Statements.Count > 0)
            {
                if (!IsFieldAssignment(body.Statements[0], info.GetStateField()))
                    break;
                body.Statements.RemoveAt(0);
            }
            // Each local is inserted at index 0, so the final order is reversed. With
            // iteratorVariable0 and iteratorVariable1, the body starts with the declaration of
            // iteratorVariable1.
            foreach (IExpressionStatement extraLocal in info.GetExtraLocals())
                body.Statements.Insert(0, extraLocal);
            // All collected data goes to one rewriter, whose single pass over the body replaces
            // field stores, returns, finally calls and field reads.
            StateMachineRewriter rewriter = new StateMachineRewriter(moveNext.GetCaseBodies(), moveNext.GetExitStatements(), info.Current, info.GetStateField(), info.GetDisposeFieldsByMethod(), info.GetFieldReplacements(), moveNext.GetIteratorVariable());
            IBlockStatement result = (IBlockStatement)rewriter.VisitBlockStatement(body);
            // A failed rewrite can leave the body partly changed, because changes were already
            // made in place. The caller gets only null.
            if (!rewriter.GetRewriteSucceeded())
                return null;
            return result;
        }

        /// <summary>
        /// True only for an expression statement "x.f = ..." whose target field resolves to the
        /// given field. A null statement or any other shape gives false. The object on the left of
        /// the dot is not checked.
        /// </summary>
        private static bool IsFieldAssignment(IStatement statement, IFieldDeclaration field)
        {
            IExpressionStatement expressionStatement = statement as IExpressionStatement;
            if (expressionStatement != null)
            {
                IAssignExpression assign = expressionStatement.Expression as IAssignExpression;
                if (assign != null)
                {
                    IFieldReferenceExpression fieldReference = assign.Target as IFieldReferenceExpression;
                    if (fieldReference != null)
                        return fieldReference.Field.Resolve().Equals(field);
                }
            }
            return false;
        }

        /// <summary>
        /// Gathers the field expressions on which IDisposable.Dispose is called, for example
        /// "this.f.Dispose()" inside a translated finally helper. Calls on locals or on other
        /// expressions are ignored.
        /// </summary>
        private class DisposeCallCollector : CodeModelVisitor
        {
            public override void VisitMethodInvokeExpression(IMethodInvokeExpression expression)
            {
                IMethodReferenceExpression methodReference = expression.Method as IMethodReferenceExpression;
                // The name is checked first, and only then is the declaring type resolved. That
                // type must resolve to System.IDisposable, so a Dispose method of another type is
                // ignored.
                if (methodReference != null && methodReference.Method.Name == "Dispose")
                {
                    ITypeReference declaringType = methodReference.Method.DeclaringType as ITypeReference;
                    ITypeDeclaration declaringTypeDeclaration = declaringType == null ? null : declaringType.Resolve();
                    if (declaringTypeDeclaration != null && declaringTypeDeclaration.Namespace == "System" && declaringTypeDeclaration.Name == "IDisposable")
                    {
                        IFieldReferenceExpression fieldReference = methodReference.Target as IFieldReferenceExpression;
                        if (fieldReference != null)
                            disposedFields.Add(fieldReference);
                    }
                }
            }

            /// <summary>
            /// Returns the live list, so anything added by later visits also appears in a list
            /// returned earlier.
            /// </summary>
            public List<IFieldReferenceExpression> GetDisposedFields()
            {
                return disposedFields;
            }

            public List<IFieldReferenceExpression> disposedFields = new List<IFieldReferenceExpression>();
        }

        /// <summary>
        /// Chooses the names of the two labels and the local prefix so that none is a prefix of a
        /// name already used in the scanned body.
        /// </summary>
        private class LabelNameGenerator : CodeModelVisitor
        {
            public override void VisitLabeledStatement(ILabeledStatement statement)
            {
                // StartsWith, not equality, is used. An existing "Label_PreSwitchInIterator1" also
                // counts as a clash, because the rewrite adds nothing to label names and adds
                // numbers to local names.
                if (statement.Name.StartsWith(preSwitchLabelName) || statement.Name.StartsWith(postSwitchLabelName))
                {
                    namesAreUnique = false;
                    return;
                }
                // Nested statements are visited only when this label does not clash. One clash is
                // enough to force a new round.
                base.VisitLabeledStatement(statement);
            }

            public override void VisitVariableDeclaration(IVariableDeclaration variable)
            {
                if (variable.Name.StartsWith(iteratorVariableName))
                {
                    namesAreUnique = false;
                    return;
                }
                base.VisitVariableDeclaration(variable);
            }

            /// <summary>
            /// Rescans after each change. If "iteratorVariable0" is already declared, all three
            /// names gain an "N" (iteratorVariableN and so on), and the loop ends when a full scan
            /// finds no clash.
            /// </summary>
            public void MakeNamesUnique(IBlockStatement block)
            {
                do
                {
                    namesAreUnique = true;
                    this.VisitBlockStatement(block);
                    if (!namesAreUnique)
                    {
                        // All three names are changed together, even when only one of them
                        // clashed.
                        iteratorVariableName += "N";
                        preSwitchLabelName += "N";
                        postSwitchLabelName += "N";
                    }
                }
                while (!namesAreUnique);
            }

            public string GetIteratorVariableName()
            {
                return iteratorVariableName;
            }

            public string GetPreSwitchLabelName()
            {
                return preSwitchLabelName;
            }

            public string GetPostSwitchLabelName()
            {
                return postSwitchLabelName;
            }
            /// <summary>
            /// These fields hold the prefixes used before any clash. MakeNamesUnique changes them,
            /// so the getters return the final names only after it has run.
            /// </summary>
            private string iteratorVariableName = "iteratorVariable";
            private string preSwitchLabelName = "Label_PreSwitchInIterator";
            private string postSwitchLabelName = "Label_PostSwitchInIterator";
            private bool namesAreUnique = true;
        }

        /// <summary>
        /// Replaces each break in a switch case with "goto &lt;label&gt;", so that the case body
        /// can be moved out of the switch while keeping its jump target.
        /// </summary>
        private class BreakToGotoRewriter : CodeModelRewriter
        {
            private readonly string labelName;
            public BreakToGotoRewriter(string labelName)
            {
                this.labelName = labelName;
            }

            public override IStatement VisitBreakStatement(IBreakStatement statement)
            {
                GotoStatement gotoStatement = new GotoStatement();
                // The break's IL offset is kept on the goto, so the new statement keeps its
                // position in the IL.
                gotoStatement.IlOffset = statement.IlOffset;
                gotoStatement.Name = labelName;
                return gotoStatement;
            }
        }

        /// <summary>
        /// Used for case 0 when the switch is followed only by a return. There, leaving the switch
        /// ends the iterator, so each break becomes yield break.
        /// </summary>
        private class BreakToPlaceholderRewriter : CodeModelRewriter
        {
            public override IStatement VisitBreakStatement(IBreakStatement statement)
            {
                MethodYieldBreakStatement yieldBreak = new MethodYieldBreakStatement();
                yieldBreak.IlOffset = statement.IlOffset;
                return yieldBreak;
            }
        }

        /// <summary>
        /// Walks the MoveNext body and turns stores to the current field into yield return, and
        /// "return true" into the continuation for the last state stored. "return false" and stores
        /// to the result local become removals or yield break. Finally-helper calls become using
        /// blocks, and reads of "this.field" become the mapped expressions.
        /// </summary>
        private class StateMachineRewriter : CodeModelRewriter
        {
            /// <summary>
            /// Continuation statements for each state number, taken from the dispatch in
            /// RewriteMoveNext.
            /// </summary>
            private readonly Dictionary<int, IStatementCollection> caseBodies;
            private readonly IFieldDeclaration currentField;
            private readonly IFieldDeclaration stateField;
            private readonly Dictionary<IMethodReference, List<IFieldReferenceExpression>> disposeFieldsByMethod;
            private readonly Dictionary<IFieldReference, IExpression> fieldReplacements;
            /// <summary>
            /// Used for "return true" when the current state has no entry in caseBodies. If this is
            /// also null, the rewrite fails.
            /// </summary>
            private readonly IStatementCollection exitStatements;
            private readonly IVariableDeclaration resultVariable;
            /// <summary>
            /// Set to false on the first store or return that cannot be understood. After that, the
            /// method stops rewriting the current block and returns it as is.
            /// </summary>
            private bool rewriteSucceeded = true;
            /// <summary>
            /// Stays true except while inside an anonymous method, so only Dispose calls belonging
            /// to the state machine itself are removed.
            /// </summary>
            private bool removeDisposeCalls = true;
            public StateMachineRewriter(Dictionary<int, IStatementCollection> caseBodies, IStatementCollection exitStatements, IFieldDeclaration currentField, IFieldDeclaration stateField, Dictionary<IMethodReference, List<IFieldReferenceExpression>> disposeFieldsByMethod, Dictionary<IFieldReference, IExpression> fieldReplacements, IVariableDeclaration resultVariable)
            {
                this.caseBodies = caseBodies;
                this.currentField = currentField;
                this.stateField = stateField;
                this.disposeFieldsByMethod = disposeFieldsByMethod;
                this.fieldReplacements = fieldReplacements;
                this.exitStatements = exitStatements;
                this.resultVariable = resultVariable;
            }

            /// <summary>
            /// Works on one block at a time with an index cursor. Statements may be replaced,
            /// removed or expanded in place. The cursor moves forward only when nothing was removed
            /// and nothing was inserted, so new or shifted statements get examined as well.
            /// </summary>
            public override IStatement VisitBlockStatement(IBlockStatement block)
            {
                // The state is tracked per block, starting at -1. A "return true" whose preceding
                // state store lies in another block finds no case for -1 and uses the exit
                // statements.
                int state = -1;
                int index = 0;
                while (index >= 0 && index < block.Statements.Count)
                {
                    bool removeStatement = false;
                    bool inserted = false;
                    ILabeledStatement labeled = block.Statements[index] as ILabeledStatement;
                    // A labeled statement is examined through its inner statement, so rewrites
                    // keep the label and only swap what it labels.
                    IStatement statement = labeled != null ? labeled.Statement : block.Statements[index];
                    IExpressionStatement expressionStatement = statement as IExpressionStatement;
                    // "this.current = e;" becomes "yield return e;". The cursor does not move, so
                    // the new statement is examined again and falls through the remaining checks
                    // untouched.
                    if (IteratorRewriter.IsFieldAssignment(expressionStatement, currentField))
                    {
                        if (expressionStatement != null)
                        {
                            IAssignExpression currentAssign = expressionStatement.Expression as IAssignExpression;
                            if (currentAssign != null)
                            {
                                YieldReturnStatement yieldReturn = new YieldReturnStatement();
                                yieldReturn.Expression = currentAssign.Expression;
                                if (labeled == null)
                                    block.Statements[index] = yieldReturn;
                                else
                                    labeled.Statement = yieldReturn;
                                continue;
                            }
                        }
                    }
                    // "this.state = 3;" sets the tracked state to 3 and is dropped. A state store
                    // without an int literal on the right makes the whole rewrite fail.
                    if (IteratorRewriter.IsFieldAssignment(expressionStatement, stateField))
                    {
                        if (expressionStatement != null)
                        {
                            IAssignExpression stateAssign = expressionStatement.Expression as IAssignExpression;
                            if (stateAssign != null)
                            {
                                ILiteralExpression stateLiteral = stateAssign.Expression as ILiteralExpression;
                                if (stateLiteral == null || !(stateLiteral.Value is int))
                                {
                                    rewriteSucceeded = false;
                                    return block;
                                }
                                int newState = (int)stateLiteral.Value;
                                state = newState;
                                removeStatement = true;
                            }
                        }
                    }
                    // Every return in MoveNext must return a bool literal. "return false" is
                    // dropped, because the end of the generated body already ends the iteration.
                    IMethodReturnStatement returnStatement = statement as IMethodReturnStatement;
                    if (returnStatement != null)
                    {
                        ILiteralExpression returnLiteral = returnStatement.Expression as ILiteralExpression;
                        if (returnLiteral == null || !(returnLiteral.Value is bool))
                        {
                            rewriteSucceeded = false;
                            return block;
                        }
                        // Example: after "this.state = 1;", "return true;" with caseBodies[1] =
                        // "goto L1;" is replaced by "goto L1;". Together with the earlier steps,
                        // "this.current = x; this.state = 1; return true;" becomes "yield return
                        // x; goto L1;".
                        if ((bool)returnLiteral.Value)
                        {
                            IStatementCollection continuation;
                            if (!caseBodies.TryGetValue(state, out continuation))
                                continuation = exitStatements;
                            if (continuation == null)
                            {
                                rewriteSucceeded = false;
                                return block;
                            }
                            // For a labeled return, the label stays with an empty statement and
                            // the continuation is inserted in front of it.
                            if (labeled == null)
                                block.Statements.RemoveAt(index);
                            else
                                labeled.Statement = null;
                            int insertIndex = index;
                            foreach (IStatement continuationStatement in continuation)
                            {
                                block.Statements.Insert(insertIndex, continuationStatement);
                                insertIndex++;
                                // Because inserted is set, the cursor stays on the first inserted
                                // statement, so the continuation is scanned by the same rules.
                                inserted = true;
                            }
                        }
                        else
                            removeStatement = true;
                    }
                    // Any assignment to the result local found by RewriteMoveNext becomes yield
                    // break, whatever the assigned value.
                    IExpressionStatement assignStatement = statement as IExpressionStatement;
                    if (assignStatement != null)
                    {
                        IAssignExpression resultAssign = assignStatement.Expression as IAssignExpression;
                        if (resultAssign != null && resultVariable != null)
                        {
                            IVariableReferenceExpression resultReference = resultAssign.Target as IVariableReferenceExpression;
                            if (resultReference != null && resultVariable.Equals(resultReference.Variable.Resolve()))
                            {
                                MethodYieldBreakStatement yieldBreak = new MethodYieldBreakStatement();
                                yieldBreak.IlOffset = assignStatement.StartIlOffset;
                                if (labeled == null)
                                    block.Statements[index] = yieldBreak;
                                else
                                    labeled.Statement = yieldBreak;
                            }
                        }
                    }
                    if (expressionStatement != null)
                    {
                        IMethodInvokeExpression invoke = expressionStatement.Expression as IMethodInvokeExpression;
                        if (invoke != null)
                        {
                            IMethodReferenceExpression methodReference = invoke.Method as IMethodReferenceExpression;
                            if (methodReference != null)
                            {
                                // A call to one of the m__Finally helpers is dropped. Statements
                                // before it are searched for a store into a field that the helper
                                // disposes. The first match opens a using block whose resource is
                                // that store.
                                if (disposeFieldsByMethod.ContainsKey(methodReference.Method))
                                {
                                    removeStatement = true;
                                    for (int usingIndex = 0; usingIndex < index; usingIndex++)
                                    {
                                        IExpressionStatement previousStatement = block.Statements[usingIndex] as IExpressionStatement;
                                        if (previousStatement != null)
                                        {
                                            IAssignExpression resourceAssign = previousStatement.Expression as IAssignExpression;
                                            if (resourceAssign != null)
                                            {
                                                IFieldReferenceExpression resourceField = resourceAssign.Target as IFieldReferenceExpression;
                                                if (resourceField != null && disposeFieldsByMethod[methodReference.Method].Contains(resourceField))
                                                {
                                                    UsingStatement usingStatement = new UsingStatement();
                                                    usingStatement.IlOffset = -2;
                                                    usingStatement.Expression = resourceAssign;
                                                    BlockStatement usingBody = new BlockStatement();
                                                    usingStatement.Body = usingBody;
                                                    block.Statements[usingIndex] = usingStatement;
                                                    // With the store at u and the call at i, the i-u-1
                                                    // statements between them move into the using body.
                                                    // Each move takes the element right after the using,
                                                    // since the list shrinks every time.
                                                    for (int moveIndex = 0; moveIndex < index - usingIndex - 1; moveIndex++)
                                                    {
                                                        usingBody.Statements.Add(block.Statements[usingIndex + 1]);
                                                        block.Statements.RemoveAt(usingIndex + 1);
                                                    }
                                                    // After the moves, the element right after the using
                                                    // is the helper call. A labeled call keeps its label
                                                    // as an empty statement; an unlabeled one is
                                                    // removed.
                                                    ILabeledStatement finallyLabel = block.Statements[usingIndex + 1] as ILabeledStatement;
                                                    if (finallyLabel != null)
                                                    {
                                                        LabeledStatement emptyLabel = new LabeledStatement();
                                                        emptyLabel.Name = finallyLabel.Name;
                                                        block.Statements[usingIndex + 1] = emptyLabel;
                                                    }
                                                    else
                                                        block.Statements.RemoveAt(usingIndex + 1);
                                                    // The cursor goes back to the using statement. The
                                                    // next step moves it one past, so the using block
                                                    // itself is not rescanned in this pass.
                                                    index = usingIndex;
                                                    removeStatement = false;
                                                }
                                            }
                                        }
                                    }
                                }
                                // Explicit IDisposable.Dispose calls are dropped from the main
                                // body, but are kept inside anonymous methods.
                                if (methodReference.Method.Name == "System.IDisposable.Dispose")
                                {
                                    if (removeDisposeCalls)
                                        removeStatement = true;
                                }
                            }
                        }
                    }
                    // A removed statement is taken out of the list, or blanked if it is labeled.
                    // The cursor stays, so the statement that moved into its place is examined
                    // next.
                    if (removeStatement)
                    {
                        if (labeled == null)
                            block.Statements.RemoveAt(index);
                        else
                            labeled.Statement = null;
                        continue;
                    }
                    if (!inserted)
                        index++;
                }
                // The block is passed to the base rewriter only after the whole list has been
                // processed here.
                return base.VisitBlockStatement(block);
            }

            /// <summary>
            /// Turns off Dispose-call removal only while the anonymous method is visited. The
            /// previous value comes back in finally, even if visiting throws.
            /// </summary>
            public override IExpression VisitAnonymousMethodExpression(IAnonymousMethodExpression expression)
            {
                IExpression result;
                bool previous = removeDisposeCalls;
                try
                {
                    removeDisposeCalls = false;
                    result = base.VisitAnonymousMethodExpression(expression);
                }
                finally
                {
                    removeDisposeCalls = previous;
                }
                return result;
            }

            /// <summary>
            /// Only reads through "this" are replaced, using the same normalized key as
            /// BuildIteratorInfo. Each use gets its own cloned copy, so one mapped expression can
            /// appear in several places.
            /// </summary>
            public override IExpression VisitFieldReferenceExpression(IFieldReferenceExpression expression)
            {
                if (expression.Target is IThisReferenceExpression)
                {
                    IExpression replacement;
                    IFieldReference field = expression.Field.Resolve().GenericField;
                    if (field == null)
                        field = expression.Field.Resolve();
                    if (fieldReplacements.TryGetValue(field, out replacement))
                    {
                        replacement = new MemoryModelCloner().VisitExpression(replacement);
                        // The copy takes the IL offset of the field read it replaces, not the
                        // offset of the place where the mapped expression came from.
                        replacement.IlOffset = expression.StartIlOffset;
                        // The copy is visited again, so chained mappings resolve fully. For
                        // example, "this.A" becomes "this.B", and B then becomes the argument that
                        // was stored into it.
                        return this.VisitExpression(replacement);
                    }
                }
                return base.VisitFieldReferenceExpression(expression);
            }

            /// <summary>
            /// Read by BuildMoveNextBody after the visit. A false value makes it discard the result
            /// and return null.
            /// </summary>
            public bool GetRewriteSucceeded()
            {
                return rewriteSucceeded;
            }
        }

        /// <summary>
        /// Holds what BuildIteratorInfo found about the iterator method and its nested
        /// state-machine type. The label names and replacement map it carries must be the ones
        /// chosen for this method, because RewriteMoveNext and StateMachineRewriter rely on them.
        /// </summary>
        internal sealed class IteratorInfo
        {
            private readonly IBlockStatement originalBody;
            private readonly IFieldDeclaration stateField;
            private readonly IFieldDeclaration currentField;
            private readonly IMethodDeclaration moveNextMethod;
            private readonly Dictionary<IMethodReference, List<IFieldReferenceExpression>> disposeFieldsByMethod;
            /// <summary>
            /// Keys use the GenericField-or-resolved rule. Values are the mapped expressions, which
            /// are cloned at each use.
            /// </summary>
            private readonly Dictionary<IFieldReference, IExpression> fieldReplacements;
            /// <summary>
            /// Declarations of the locals that stand in for unmapped public fields.
            /// BuildMoveNextBody inserts them at the top of the rewritten body.
            /// </summary>
            private readonly List<IExpressionStatement> extraLocals;
            private readonly string preSwitchLabelName;
            private readonly string postSwitchLabelName;
            public IteratorInfo(IBlockStatement originalBody, IFieldDeclaration stateField, IFieldDeclaration currentField, IMethodDeclaration moveNextMethod, Dictionary<IMethodReference, List<IFieldReferenceExpression>> disposeFieldsByMethod, Dictionary<IFieldReference, IExpression> fieldReplacements, List<IExpressionStatement> extraLocals, string preSwitchLabelName, string postSwitchLabelName)
            {
                this.originalBody = originalBody;
                this.stateField = stateField;
                this.currentField = currentField;
                this.moveNextMethod = moveNextMethod;
                this.disposeFieldsByMethod = disposeFieldsByMethod;
                this.fieldReplacements = fieldReplacements;
                this.extraLocals = extraLocals;
                this.preSwitchLabelName = preSwitchLabelName;
                this.postSwitchLabelName = postSwitchLabelName;
            }

            public string GetPreSwitchLabelName()
            {
                return preSwitchLabelName;
            }

            public string GetPostSwitchLabelName()
            {
                return postSwitchLabelName;
            }

            public IBlockStatement GetOriginalBody()
            {
                return originalBody;
            }

            public IFieldDeclaration GetStateField()
            {
                return stateField;
            }

            /// <summary>
            /// The field whose stores become yield return statements.
            /// </summary>
            public IFieldDeclaration Current
            {
                get
                {
                    return currentField;
                }
            }

            public IMethodDeclaration GetMoveNextMethod()
            {
                return moveNextMethod;
            }

            public Dictionary<IMethodReference, List<IFieldReferenceExpression>> GetDisposeFieldsByMethod()
            {
                return disposeFieldsByMethod;
            }

            public Dictionary<IFieldReference, IExpression> GetFieldReplacements()
            {
                return fieldReplacements;
            }

            public List<IExpressionStatement> GetExtraLocals()
            {
                return extraLocals;
            }
        }

        /// <summary>
        /// Holds the result of RewriteMoveNext, which BuildMoveNextBody rewrites in place. The case
        /// map and exit statements are spliced in wherever "return true" is met.
        /// </summary>
        internal sealed class MoveNextBody
        {
            private readonly IBlockStatement body;
            private readonly string postSwitchLabelName;
            private readonly Dictionary<int, IStatementCollection> caseBodies;
            private readonly IStatementCollection exitStatements;
            /// <summary>
            /// The bool local returned at the end of MoveNext, or null if there was none.
            /// Assignments to it become yield break.
            /// </summary>
            private readonly IVariableDeclaration iteratorVariable;
            public MoveNextBody(IBlockStatement body, string postSwitchLabelName, Dictionary<int, IStatementCollection> caseBodies, IStatementCollection exitStatements, IVariableDeclaration iteratorVariable)
            {
                this.body = body;
                this.postSwitchLabelName = postSwitchLabelName;
                this.caseBodies = caseBodies;
                this.exitStatements = exitStatements;
                this.iteratorVariable = iteratorVariable;
            }

            public IBlockStatement Body
            {
                get
                {
                    return body;
                }
            }

            public Dictionary<int, IStatementCollection> GetCaseBodies()
            {
                return caseBodies;
            }

            public IStatementCollection GetExitStatements()
            {
                return exitStatements;
            }

            public IVariableDeclaration GetIteratorVariable()
            {
                return iteratorVariable;
            }
        }
    }
}
