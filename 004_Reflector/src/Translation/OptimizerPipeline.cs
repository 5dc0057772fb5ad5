namespace Reflector.Translation {
    using System;

    internal partial class OptimizerPipeline : Reflector.Cloning.CodeModelRewriter {
        /// <summary>
        /// Feature flags read during visiting to decide which optional passes run. The constructor
        /// sets the field, and nothing in this class changes it afterwards. The code does not check
        /// for null, so a null config throws NullReferenceException at the first flag read.
        /// </summary>
        private TranslateConfig config;

        /// <summary>
        /// Only stores the configuration. No pass runs until one of the Visit overrides is called.
        /// </summary>
        public OptimizerPipeline(TranslateConfig config) {
            this.config = config;
        }

        /// <summary>
        /// Runs three expression passes over the whole assembly, in order, and returns the
        /// rewritten assembly instead of calling the base visit. The order is literal, then
        /// object-creation, then overload, which matches the start of the module and
        /// type-declaration lists.
        /// </summary>
        public override Reflector.CodeModel.IAssembly VisitAssembly(Reflector.CodeModel.IAssembly assembly) {
            DebugOutput.LogInfo("Optimizer.LiteralExpressionOptimizer");
            // Every pass is a new instance, so nothing is carried from one pass to the next except
            // the tree that is passed along. The reassignment matters because a pass may return a
            // different object from the one it was given.
            assembly = new OptimizerPipeline.LiteralExpressionOptimizer().VisitAssembly(assembly);
            DebugOutput.LogWarning("Optimizer.LiteralExpressionOptimizer");
            DebugOutput.LogInfo("Optimizer.ObjectCreateExpression");
            // The object-creation pass sees the literal pass's output, not the original assembly.
            assembly = new OptimizerPipeline.ObjectCreateExpressionOptimizer().VisitAssembly(assembly);
            DebugOutput.LogWarning("Optimizer.ObjectCreateExpression");
            DebugOutput.LogInfo("Optimizer.OverloadExpressionOptimizer");
            // The overload pass runs last, so the tree it sees has already been through the
            // literal and object-creation rewrites.
            assembly = new OptimizerPipeline.OverloadExpressionOptimizer().VisitAssembly(assembly);
            DebugOutput.LogWarning("Optimizer.OverloadExpressionOptimizer");
            return assembly;
        }

        /// <summary>
        /// Module-level version of the assembly sequence: the same three passes in the same order,
        /// each one's result feeding the next, and no base visit.
        /// </summary>
        public override Reflector.CodeModel.IModule VisitModule(Reflector.CodeModel.IModule module) {
            DebugOutput.LogInfo("Optimizer.LiteralExpressionOptimizer");
            module = new OptimizerPipeline.LiteralExpressionOptimizer().VisitModule(module);
            DebugOutput.LogWarning("Optimizer.LiteralExpressionOptimizer");
            DebugOutput.LogInfo("Optimizer.ObjectCreateExpression");
            module = new OptimizerPipeline.ObjectCreateExpressionOptimizer().VisitModule(module);
            DebugOutput.LogWarning("Optimizer.ObjectCreateExpression");
            DebugOutput.LogInfo("Optimizer.OverloadExpressionOptimizer");
            module = new OptimizerPipeline.OverloadExpressionOptimizer().VisitModule(module);
            DebugOutput.LogWarning("Optimizer.OverloadExpressionOptimizer");
            return module;
        }

        /// <summary>
        /// Runs the three shared expression passes, then three declaration-level passes, then an
        /// optional automatic-property pass. Each pass receives the type returned by the one before
        /// it. All of these work on the whole type declaration, while method bodies get their own
        /// pipeline in VisitMethodDeclaration.
        /// </summary>
        public override Reflector.CodeModel.ITypeDeclaration VisitTypeDeclaration(Reflector.CodeModel.ITypeDeclaration type) {
            DebugOutput.LogInfo("Optimizer.LiteralExpressionOptimizer");
            type = new OptimizerPipeline.LiteralExpressionOptimizer().VisitTypeDeclaration(type);
            DebugOutput.LogWarning("Optimizer.LiteralExpressionOptimizer");
            DebugOutput.LogInfo("Optimizer.ObjectCreateExpression");
            type = new OptimizerPipeline.ObjectCreateExpressionOptimizer().VisitTypeDeclaration(type);
            DebugOutput.LogWarning("Optimizer.ObjectCreateExpression");
            DebugOutput.LogInfo("Optimizer.OverloadExpressionOptimizer");
            type = new OptimizerPipeline.OverloadExpressionOptimizer().VisitTypeDeclaration(type);
            DebugOutput.LogWarning("Optimizer.OverloadExpressionOptimizer");

            // Runs only after the expression passes, so the constructors it inspects already carry
            // the rewritten literal, object-creation and overload forms.
            DebugOutput.LogInfo("Optimizer.ConstructorDeclarationOptimizer");
            type = new OptimizerPipeline.ConstructorDeclarationOptimizer().VisitTypeDeclaration(type);
            DebugOutput.LogWarning("Optimizer.ConstructorDeclarationOptimizer");

            // Works on the type that the constructor pass returned.
            DebugOutput.LogInfo("Optimizer.ImplicitInterfaceOptimizer");
            type = new OptimizerPipeline.ImplicitInterfaceOptimizer().VisitTypeDeclaration(type);
            DebugOutput.LogWarning("Optimizer.ImplicitInterfaceOptimizer");

            // The last unconditional type-level pass.
            DebugOutput.LogInfo("Optimizer.CompilerGeneratedCodeOptimizer");
            type = new OptimizerPipeline.CompilerGeneratedCodeOptimizer().VisitTypeDeclaration(type);
            DebugOutput.LogWarning("Optimizer.CompilerGeneratedCodeOptimizer");

            // When the flag is off, the automatic-property pass is skipped completely and the type
            // from the previous pass is returned unchanged.
            if (this.config.AutomaticProperties) {
                DebugOutput.LogInfo("Optimizer.AutomaticPropertyDeclarationOptimizer");
                type = new OptimizerPipeline.AutomaticPropertyDeclarationOptimizer().VisitTypeDeclaration(type);
                DebugOutput.LogWarning("Optimizer.AutomaticPropertyDeclarationOptimizer");
            }
            // Returns whatever the last pass that ran produced, so callers must use this return
            // value and not the argument they passed in.
            return type;
        }

        /// <summary>
        /// Rewrites one method in four phases. First, six setup passes run once. Second, an outer
        /// loop runs iterator inlining and two passes, then an inner fixpoint loop of expression
        /// and statement passes, then goto, label and feature passes. Third, once the outer loop
        /// reports no change, a tail of variable and cleanup passes runs once. Finally, the result
        /// goes to the base rewriter. Both loops stop when a deep clone taken at the start of an
        /// iteration equals the body at the end, and each loop throws after too many rounds.
        /// </summary>
        public override Reflector.CodeModel.IMethodDeclaration VisitMethodDeclaration(Reflector.CodeModel.IMethodDeclaration method) {
            // Opened once per method, before any pass. The per-pass BeginPass/EndPass calls below
            // are nested inside it.
            OptimizerTrace.BeginMethod(method);
            // Each pass follows the same pattern: BeginPass with a label and the method before the
            // pass, then the pass itself, then EndPass with the method it returned. The labels are
            // plain strings, so renaming a pass class does not change its trace label.
            OptimizerTrace.BeginPass("Optimizer.UnsafeExpressionOptimizer", method);
            DebugOutput.LogInfo("Optimizer.UnsafeExpressionOptimizer");
            // The method is reassigned after every pass. Later passes, and both loop comparisons,
            // always work on the latest returned object rather than the original argument.
            method = new OptimizerPipeline.UnsafeExpressionOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.UnsafeExpressionOptimizer");
            OptimizerTrace.EndPass(method);
            OptimizerTrace.BeginPass("Optimizer.StatementExpressionOptimizer", method);
            DebugOutput.LogInfo("Optimizer.StatementExpressionOptimizer");
            // This pass runs once here, before the loops, and again in the final tail, so
            // statement expressions produced by the loops are handled too.
            method = new OptimizerPipeline.StatementExpressionOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.StatementExpressionOptimizer");
            OptimizerTrace.EndPass(method);
            OptimizerTrace.BeginPass("Optimizer.VariableAssignInitializerOptimizer", method);
            DebugOutput.LogInfo("Optimizer.VariableAssignInitializerOptimizer");
            // Part of the one-time setup, so these passes never repeat even when the loops below
            // run many rounds.
            method = new OptimizerPipeline.VariableAssignInitializerOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.VariableAssignInitializerOptimizer");
            OptimizerTrace.EndPass(method);
            OptimizerTrace.BeginPass("Optimizer.RemoveVariableOptimizer", method);
            DebugOutput.LogInfo("Optimizer.RemoveVariableOptimizer");
            method = new OptimizerPipeline.RemoveVariableOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.RemoveVariableOptimizer");
            OptimizerTrace.EndPass(method);
            OptimizerTrace.BeginPass("Optimizer.ObjectInitializerOptimizer", method);
            DebugOutput.LogInfo("Optimizer.ObjectInitializerOptimizer");
            // The object-initializer pass runs here once, and again inside each outer round when
            // lambda expressions are enabled.
            method = new OptimizerPipeline.ObjectInitializerOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.ObjectInitializerOptimizer");
            OptimizerTrace.EndPass(method);
            OptimizerTrace.BeginPass("Optimizer.ImplicitInterfaceInvokeOptimizer", method);
            DebugOutput.LogInfo("Optimizer.ImplicitInterfaceInvokeOptimizer");
            // The last setup pass; the method it returns is the one the outer loop snapshots
            // first.
            method = new OptimizerPipeline.ImplicitInterfaceInvokeOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.ImplicitInterfaceInvokeOptimizer");
            OptimizerTrace.EndPass(method);

            // Counts completed outer rounds for the 1024-round limit checked at the end of each
            // round.
            int outer = 0;

            // The do/while form means at least one outer round always runs. Because the snapshot
            // is taken before the inner loop, changes made by the inner loop also count as outer
            // changes. So if the first outer round changes anything at all, a second round
            // follows, and the loop can exit only after a whole round that changes nothing.
            bool outerChanged; do {
                DebugOutput.LogInfo("Optimizer.OuterChangeCopy");
                // The deep clone is the snapshot that the end of the outer loop compares against.
                // It has to be a separate copy, because some passes edit the body in place
                // (InlineProxyBody returns nothing). If this were a shared reference, the
                // comparison would always see "unchanged". A method without a body leaves the
                // snapshot null, so the outer loop runs exactly once.
                Reflector.CodeModel.IStatement outerCopy = method.Body == null ? null : new Reflector.Cloning.MemoryModelCloner().VisitBlockStatement((Reflector.CodeModel.IBlockStatement)method.Body);
                DebugOutput.LogWarning("Optimizer.OuterChangeCopy");

                // Iterator inlining runs only when the Iterators flag is set. When it is off, each
                // outer round starts directly with the label pass below.
                if (this.config.Iterators) {
                    OptimizerTrace.BeginPass("OptimizerIterators", method);
                    DebugOutput.LogInfo("OptimizerIterators");
                    // InlineProxyBody returns nothing and works on the method object directly.
                    // That is why the outer snapshot is taken before it runs, not after.
                    this.InlineProxyBody(method);
                    DebugOutput.LogWarning("OptimizerIterators");
                    OptimizerTrace.EndPass(method);
                }

                // These two passes run once per outer round, before the inner loop, so the inner
                // loop always starts from their output.
                OptimizerTrace.BeginPass("Optimizer.CallingFromPreviousBlockToNextLabelOptimizer", method);
                DebugOutput.LogInfo("Optimizer.CallingFromPreviousBlockToNextLabelOptimizer");
                method = new OptimizerPipeline.CallingFromPreviousBlockToNextLabelOptimizer().VisitMethodDeclaration(method);
                DebugOutput.LogWarning("Optimizer.CallingFromPreviousBlockToNextLabelOptimizer");
                OptimizerTrace.EndPass(method);

                OptimizerTrace.BeginPass("Optimizer.KillTrailingYieldBreak", method);
                DebugOutput.LogInfo("Optimizer.KillTrailingYieldBreak");
                // Runs after the label pass and before the inner loop, so the inner passes see the
                // body without whatever this pass removes.
                method = new OptimizerPipeline.KillTrailingYieldBreakOptimizer().VisitMethodDeclaration(method);
                DebugOutput.LogWarning("Optimizer.KillTrailingYieldBreak");
                OptimizerTrace.EndPass(method);

                // Reset to zero at the start of every outer round, so the 1024 limit applies to
                // each run of the inner loop, not to the whole method.
                int inner = 0;

                // Fixpoint loop: it repeats the full list of passes until one complete sweep
                // leaves the body equal to the snapshot taken at the start of that sweep. For
                // example, if sweep 1 and sweep 2 change the body and sweep 3 does not, the loop
                // ends after sweep 3, so every normal exit follows one sweep that changed nothing.
                bool innerChanged; do {
                    DebugOutput.LogInfo("Optimizer.InnerChangeCopy");
                    // Taken before any inner pass, for the same reason as the outer snapshot: it
                    // has to stay apart from the body the passes change. With a null body the
                    // snapshot is null, innerChanged becomes false, and only one sweep runs.
                    Reflector.CodeModel.IStatement innerCopy = method.Body == null ? null : new Reflector.Cloning.MemoryModelCloner().VisitBlockStatement((Reflector.CodeModel.IBlockStatement)method.Body);
                    DebugOutput.LogWarning("Optimizer.InnerChangeCopy");

                    OptimizerTrace.BeginPass("Optimizer.MethodInvokeExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.MethodInvokeExpressionOptimizer");
                    // The first pass of every inner sweep, so it also sees whatever the last
                    // passes of the previous sweep produced.
                    method = new OptimizerPipeline.MethodInvokeExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.MethodInvokeExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    // Skipped entirely when NullableTypes is off. The remaining passes in the
                    // sweep then work on the method returned by the invoke pass.
                    if (config.NullableTypes) {
                        OptimizerTrace.BeginPass("Optimizer.NullableOptimizer", method);
                        DebugOutput.LogInfo("Optimizer.NullableOptimizer");
                        method = new OptimizerPipeline.NullableOptimizer().VisitMethodDeclaration(method);
                        DebugOutput.LogWarning("Optimizer.NullableOptimizer");
                        OptimizerTrace.EndPass(method);
                    }

                    OptimizerTrace.BeginPass("Optimizer.AddressOfExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.AddressOfExpressionOptimizer");
                    // The address-of, address-reference and, further down, dereference passes are
                    // spread across the sweep. A dereference form created by a later pass is
                    // therefore seen by the earlier ones only in the next sweep, which the change
                    // check makes sure happens.
                    method = new OptimizerPipeline.AddressOfExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.AddressOfExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.AddressReferenceExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.AddressReferenceExpressionOptimizer");
                    method = new OptimizerPipeline.AddressReferenceExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.AddressReferenceExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.AssignStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.AssignStatementOptimizer");
                    // The assign-statement pass runs before the assign-expression pass inside the
                    // same sweep, so the expression pass sees the statement pass's output.
                    method = new OptimizerPipeline.AssignStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.AssignStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.AssignExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.AssignExpressionOptimizer");
                    // Its result feeds the cast pass next, like every other pass in the sweep.
                    method = new OptimizerPipeline.AssignExpressionOptimizer().VisitMethodDeclaration(method);
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.CastExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.CastExpressionOptimizer");
                    method = new OptimizerPipeline.CastExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.CastExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.AddressDereferenceExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.AddressDereferenceExpressionOptimizer");
                    method = new OptimizerPipeline.AddressDereferenceExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.AddressDereferenceExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.SwitchStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.SwitchStatementOptimizer");
                    // Switch, if and iteration passes run in this order on every sweep, each one
                    // working on the method the pass before it returned.
                    method = new OptimizerPipeline.SwitchStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.SwitchStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.IfStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.IfStatementOptimizer");
                    method = new OptimizerPipeline.IfStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.IfStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.IterationStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.IterationStatementOptimizer");
                    method = new OptimizerPipeline.IterationStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.IterationStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    // The same three expression passes used at assembly, module and type level run
                    // again here, on every inner sweep, so literals, object creations and
                    // overloads produced by the statement passes above are rewritten as well.
                    OptimizerTrace.BeginPass("Optimizer.LiteralExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.LiteralExpressionOptimizer");
                    method = new OptimizerPipeline.LiteralExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.LiteralExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.ObjectCreateExpression", method);
                    DebugOutput.LogInfo("Optimizer.ObjectCreateExpression");
                    method = new OptimizerPipeline.ObjectCreateExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.ObjectCreateExpression");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.OverloadExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.OverloadExpressionOptimizer");
                    method = new OptimizerPipeline.OverloadExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.OverloadExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.UsingStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.UsingStatementOptimizer");
                    method = new OptimizerPipeline.UsingStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.UsingStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.LockStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.LockStatementOptimizer");
                    method = new OptimizerPipeline.LockStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.LockStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.DeMorganConditionStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.DeMorganConditionStatementOptimizer");
                    // The condition-rewriting pass runs before the if-then and if-else passes, so
                    // those two see its rewritten conditions within the same sweep.
                    method = new OptimizerPipeline.DeMorganConditionStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.DeMorganConditionStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.IfThenStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.IfThenStatementOptimizer");
                    method = new OptimizerPipeline.IfThenStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.IfThenStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.IfElseStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.IfElseStatementOptimizer");
                    method = new OptimizerPipeline.IfElseStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.IfElseStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.LabeledStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.LabeledStatementOptimizer");
                    // The label pass runs twice per sweep: here, and again after the goto pass, so
                    // the second run works on the tree left by the goto and continue rewrites.
                    method = new OptimizerPipeline.LabeledStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.LabeledStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.FixedStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.FixedStatementOptimizer");
                    method = new OptimizerPipeline.FixedStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.FixedStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.AssignConditionStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.AssignConditionStatementOptimizer");
                    method = new OptimizerPipeline.AssignConditionStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.AssignConditionStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.GotoBranchStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.GotoBranchStatementOptimizer");
                    // Goto passes appear here, later in this sweep, and again after the inner
                    // loop. Each run sees the result of all the passes before it.
                    method = new OptimizerPipeline.GotoBranchStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.GotoBranchStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.LiteralSwitchStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.LiteralSwitchStatementOptimizer");
                    method = new OptimizerPipeline.LiteralSwitchStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.LiteralSwitchStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.ContinueStatementOpimitzer", method);
                    DebugOutput.LogInfo("Optimizer.ContinueStatementOpimitzer");
                    method = new OptimizerPipeline.ContinueStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.ContinueStatementOpimitzer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.GotoStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.GotoStatementOptimizer");
                    method = new OptimizerPipeline.GotoStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.GotoStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    // The second label pass in this sweep, running directly on the goto pass's
                    // output.
                    OptimizerTrace.BeginPass("Optimizer.LabeledStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.LabeledStatementOptimizer");
                    method = new OptimizerPipeline.LabeledStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.LabeledStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.DoStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.DoStatementOptimizer");
                    method = new OptimizerPipeline.DoStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.DoStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.TryCatchFinallyStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.TryCatchFinallyStatementOptimizer");
                    method = new OptimizerPipeline.TryCatchFinallyStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.TryCatchFinallyStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.BooleanExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.BooleanExpressionOptimizer");
                    // Boolean, unary, binary and condition expression passes run in this fixed
                    // order each sweep.
                    method = new OptimizerPipeline.BooleanExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.BooleanExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.UnaryExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.UnaryExpressionOptimizer");
                    method = new OptimizerPipeline.UnaryExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.UnaryExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.BinaryExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.BinaryExpressionOptimizer");
                    method = new OptimizerPipeline.BinaryExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.BinaryExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.ConditionExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.ConditionExpressionOptimizer");
                    method = new OptimizerPipeline.ConditionExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.ConditionExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.ForEachStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.ForEachStatementOptimizer");
                    // The foreach pass runs after all the expression passes of the sweep.
                    method = new OptimizerPipeline.ForEachStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.ForEachStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.MethodReturnStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.MethodReturnStatementOptimizer");
                    method = new OptimizerPipeline.MethodReturnStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.MethodReturnStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.NullStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.NullStatementOptimizer");
                    // The null-statement and empty-return passes run after the method-return pass,
                    // so they see statements it has just produced.
                    method = new OptimizerPipeline.NullStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.NullStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.EmptyReturnStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.EmptyReturnStatementOptimizer");
                    method = new OptimizerPipeline.EmptyReturnStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.EmptyReturnStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.TargetExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.TargetExpressionOptimizer");
                    method = new OptimizerPipeline.TargetExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.TargetExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.RemoveCastExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.RemoveCastExpressionOptimizer");
                    // The cast-removal pass comes after the target-expression pass and late in the
                    // sweep, after the earlier cast pass, so it works on casts left by every pass
                    // before it.
                    method = new OptimizerPipeline.RemoveCastExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.RemoveCastExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.ExpressionStatementOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.ExpressionStatementOptimizer");
                    method = new OptimizerPipeline.ExpressionStatementOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.ExpressionStatementOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.ArrayCreateInitializerExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.ArrayCreateInitializerExpressionOptimizer");
                    // The array-creation-initializer and array-indexer passes run back to back,
                    // followed by the string-creation pass.
                    method = new OptimizerPipeline.ArrayCreateInitializerExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.ArrayCreateInitializerExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.ArrayIndexerExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.ArrayIndexerExpressionOptimizer");
                    method = new OptimizerPipeline.ArrayIndexerExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.ArrayIndexerExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.StringObjectCreateExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.StringObjectCreateExpressionOptimizer");
                    method = new OptimizerPipeline.StringObjectCreateExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.StringObjectCreateExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    // The object-creation-initializer pass is the last pass of the sweep, and it
                    // runs only when ObjectInitializers is set. When the flag is off, the sweep
                    // ends with the string-creation pass.
                    if (config.ObjectInitializers) {
                        OptimizerTrace.BeginPass("Optimizer.OptimizeObjectCreateInitializerExpression", method);
                        DebugOutput.LogInfo("Optimizer.OptimizeObjectCreateInitializerExpression");
                        method = new OptimizerPipeline.ObjectCreateInitializerExpressionOptimizer().VisitMethodDeclaration(method);
                        DebugOutput.LogWarning("Optimizer.OptimizeObjectCreateInitializerExpression");
                        OptimizerTrace.EndPass(method);
                    }

                    DebugOutput.LogInfo("Optimizer.InnerChangeCompare");
                    // The sweep counts as changed only if a snapshot exists and Equals between the
                    // snapshot and the current body returns false. What "equal" means depends on
                    // the code model's Equals implementation.
                    innerChanged = innerCopy != null && !innerCopy.Equals(method.Body);
                    DebugOutput.LogWarning("Optimizer.InnerChangeCompare");

                    // The counter goes up before the check, so sweeps 1 through 1024 can end
                    // normally. Completing sweep 1025 throws InvalidOperationException, even if
                    // that sweep changed nothing.
                    inner++; if (inner > 1024) {
                        throw new InvalidOperationException("Inner optimization dead-lock.");
                    }

                    // Called once per inner sweep with a fixed target string. The outer loop and
                    // the end of the method make the same call.
                    DebugOutput.Write(@"c:\Scratch\Reflector.Optimizer.performance");

                } while (innerChanged);

                // These passes run once per outer round, after the inner loop has settled. If any
                // of them changes the body, the outer comparison sends control back through the
                // inner loop.
                OptimizerTrace.BeginPass("Optimizer.GotoBlockOptimizer", method);
                DebugOutput.LogInfo("Optimizer.GotoBlockOptimizer");
                method = new OptimizerPipeline.GotoBlockOptimizer().VisitMethodDeclaration(method);
                DebugOutput.LogWarning("Optimizer.GotoBlockOptimizer");
                OptimizerTrace.EndPass(method);

                OptimizerTrace.BeginPass("Optimizer.GotoStatementOptimizer", method);
                DebugOutput.LogInfo("Optimizer.GotoStatementOptimizer");
                // The goto pass runs again here on the output of the goto-block pass, followed by
                // another label pass.
                method = new OptimizerPipeline.GotoStatementOptimizer().VisitMethodDeclaration(method);
                DebugOutput.LogWarning("Optimizer.GotoStatementOptimizer");
                OptimizerTrace.EndPass(method);

                OptimizerTrace.BeginPass("Optimizer.LabeledStatementOptimizer", method);
                DebugOutput.LogInfo("Optimizer.LabeledStatementOptimizer");
                method = new OptimizerPipeline.LabeledStatementOptimizer().VisitMethodDeclaration(method);
                DebugOutput.LogWarning("Optimizer.LabeledStatementOptimizer");
                OptimizerTrace.EndPass(method);

                OptimizerTrace.BeginPass("Optimizer.SwitchBreakOptimizer", method);
                DebugOutput.LogInfo("Optimizer.SwitchBreakOptimizer");
                // The switch-break, break/continue and goto-return passes follow the label pass in
                // this fixed order.
                method = new OptimizerPipeline.SwitchBreakOptimizer().VisitMethodDeclaration(method);
                DebugOutput.LogWarning("Optimizer.SwitchBreakOptimizer");
                OptimizerTrace.EndPass(method);

                OptimizerTrace.BeginPass("Optimizer.BreakContinueStatementOptimizer", method);
                DebugOutput.LogInfo("Optimizer.BreakContinueStatementOptimizer");
                method = new OptimizerPipeline.BreakContinueStatementOptimizer().VisitMethodDeclaration(method);
                DebugOutput.LogWarning("Optimizer.BreakContinueStatementOptimizer");
                OptimizerTrace.EndPass(method);

                OptimizerTrace.BeginPass("Optimizer.GotoReturnStatementOptimizer", method);
                DebugOutput.LogInfo("Optimizer.GotoReturnStatementOptimizer");
                method = new OptimizerPipeline.GotoReturnStatementOptimizer().VisitMethodDeclaration(method);
                DebugOutput.LogWarning("Optimizer.GotoReturnStatementOptimizer");
                OptimizerTrace.EndPass(method);

                // Each feature pass from here on is gated by its own config flag. With every flag
                // off, the outer round ends right after the goto-return pass.
                if (this.config.AnonymousMethods) {
                    OptimizerTrace.BeginPass("Optimizer.AnonymousMethodOptimizer", method);
                    method = new OptimizerPipeline.AnonymousMethodOptimizer().VisitMethodDeclaration(method);
                    OptimizerTrace.EndPass(method);
                }

                // Runs only when Dynamic is set, after the anonymous-method pass, and like the
                // other passes it reassigns the method.
                if (this.config.Dynamic) {
                    OptimizerTrace.BeginPass("Optimizer.Dynamic", method);
                    method = new OptimizerPipeline.DynamicOptimizer().VisitMethodDeclaration(method);
                    OptimizerTrace.EndPass(method);
                }

                // When lambda expressions are enabled, the object-initializer pass runs again
                // straight after the lambda pass, so initializers inside the rewritten lambdas are
                // handled in the same outer round.
                if (this.config.LambdaExpressions) {
                    OptimizerTrace.BeginPass("Optimizer.LambdaExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.LambdaExpressionOptimizer");
                    method = new OptimizerPipeline.LambdaExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.LambdaExpressionOptimizer");
                    OptimizerTrace.EndPass(method);

                    OptimizerTrace.BeginPass("Optimizer.ObjectInitializerOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.ObjectInitializerOptimizer");
                    method = new OptimizerPipeline.ObjectInitializerOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.ObjectInitializerOptimizer");
                    OptimizerTrace.EndPass(method);
                }

                // The query-expression pass runs last in the outer round, after any lambda
                // rewriting.
                if (this.config.QueryExpressions) {
                    OptimizerTrace.BeginPass("Optimizer.QueryExpressionOptimizer", method);
                    DebugOutput.LogInfo("Optimizer.QueryExpressionOptimizer");
                    method = new OptimizerPipeline.QueryExpressionOptimizer().VisitMethodDeclaration(method);
                    DebugOutput.LogWarning("Optimizer.QueryExpressionOptimizer");
                    OptimizerTrace.EndPass(method);
                }

                DebugOutput.LogInfo("Optimizer.OuterChangeCompare");
                // The comparison is against the snapshot taken before iterator inlining and the
                // inner loop. Any change made anywhere in this round, including inside the inner
                // loop, triggers another outer round. A null snapshot always ends the loop here.
                outerChanged = outerCopy != null && !outerCopy.Equals(method.Body);
                DebugOutput.LogWarning("Optimizer.OuterChangeCompare");

                // As with the inner counter, the 1025th completed outer round throws
                // InvalidOperationException, whatever the result of the comparison.
                outer++; if (outer > 1024) {
                    throw new InvalidOperationException("Outer optimization dead-lock.");
                }

                DebugOutput.Write(@"c:\Scratch\Reflector.Optimizer.performance");

            } while (outerChanged);

            // The tail passes run exactly once, after both loops have settled, so nothing after
            // this point is checked for further changes.
            OptimizerTrace.BeginPass("Optimizer.VariableInlineOptimizer", method);
            DebugOutput.LogInfo("Optimizer.VariableInlineOptimizer");
            method = new OptimizerPipeline.VariableInlineOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.VariableInlineOptimizer");
            OptimizerTrace.EndPass(method);

            OptimizerTrace.BeginPass("Optimizer.ConstructorInitializerOptimizer", method);
            DebugOutput.LogInfo("Optimizer.ConstructorInitializerOptimizer");
            method = new OptimizerPipeline.ConstructorInitializerOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.ConstructorInitializerOptimizer");
            OptimizerTrace.EndPass(method);

            // This repeats the setup-phase statement-expression pass, now on the fully looped
            // body.
            OptimizerTrace.BeginPass("Optimizer.StatementExpressionOptimizer", method);
            DebugOutput.LogInfo("Optimizer.StatementExpressionOptimizer");
            method = new OptimizerPipeline.StatementExpressionOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.StatementExpressionOptimizer");
            OptimizerTrace.EndPass(method);

            OptimizerTrace.BeginPass("Optimizer.EmptyStatementOptimizer", method);
            DebugOutput.LogInfo("Optimizer.EmptyStatementOptimizer");
            method = new OptimizerPipeline.EmptyStatementOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.EmptyStatementOptimizer");
            OptimizerTrace.EndPass(method);

            // The variable-declaration pass runs on both sides of the variable-initializer pass,
            // so declarations are processed both before and after initializers are rewritten.
            OptimizerTrace.BeginPass("Optimizer.VariableDeclarationOptimizer", method);
            DebugOutput.LogInfo("Optimizer.VariableDeclarationOptimizer");
            method = new OptimizerPipeline.VariableDeclarationOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.VariableDeclarationOptimizer");
            OptimizerTrace.EndPass(method);

            OptimizerTrace.BeginPass("Optimizer.VariableInitializerOptimizer", method);
            DebugOutput.LogInfo("Optimizer.VariableInitializerOptimizer");
            method = new OptimizerPipeline.VariableInitializerOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.VariableInitializerOptimizer");
            OptimizerTrace.EndPass(method);

            OptimizerTrace.BeginPass("Optimizer.VariableDeclarationOptimizer", method);
            DebugOutput.LogInfo("Optimizer.VariableDeclarationOptimizer");
            method = new OptimizerPipeline.VariableDeclarationOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.VariableDeclarationOptimizer");
            OptimizerTrace.EndPass(method);

            OptimizerTrace.BeginPass("Optimizer.VariableNameOptimizer", method);
            DebugOutput.LogInfo("Optimizer.VariableNameOptimizer");
            // Variable naming comes after all the other variable passes, so it works on the final
            // set of declarations.
            method = new OptimizerPipeline.VariableNameOptimizer().VisitMethodDeclaration(method);
            DebugOutput.LogWarning("Optimizer.VariableNameOptimizer");
            OptimizerTrace.EndPass(method);

            // The base rewriter is called last, so it receives the fully optimized method rather
            // than the original argument.
            method = base.VisitMethodDeclaration(method);
            // The same output call made at the end of each inner and outer round, this time once
            // per finished method.
            DebugOutput.Write(@"c:\Scratch\Reflector.Optimizer.performance");
            return method;
        }

        /// <summary>
        /// Fields get only the literal and overload passes, in that order. There is no
        /// object-creation pass at this level, unlike the assembly, module and type lists.
        /// </summary>
        public override Reflector.CodeModel.IFieldDeclaration VisitFieldDeclaration(Reflector.CodeModel.IFieldDeclaration field) {
            DebugOutput.LogInfo("Optimizer.LiteralExpressionOptimizer");
            // The returned field, not the argument, carries the literal pass's changes into the
            // overload pass.
            field = new OptimizerPipeline.LiteralExpressionOptimizer().VisitFieldDeclaration(field);
            DebugOutput.LogWarning("Optimizer.LiteralExpressionOptimizer");
            DebugOutput.LogInfo("Optimizer.OverloadExpressionOptimizer");
            // The overload pass works on the literal pass's output, and its result is what the
            // caller receives.
            field = new OptimizerPipeline.OverloadExpressionOptimizer().VisitFieldDeclaration(field);
            DebugOutput.LogWarning("Optimizer.OverloadExpressionOptimizer");
            return field;
        }
    }
}
