/*
 * Compiles a small C# sample into a temporary assembly, loads it through the Reflector metadata
 * model, and checks that the translator rebuilds each sample method's IL as structured statements:
 * ifs, for and while loops, switches, try/catch/finally, using, lock, foreach, lambdas,
 * initialisers and yield return. The compiled Shapes type is loaded lazily, once, and shared by
 * every test. Most tests call Body for the translated top-level statements of one method,
 * optionally under a named optimisation setting. They then walk the resulting code model with
 * small assertion helpers, each of which checks a node's kind and returns it typed for further
 * checks. A few tests translate a whole property or type instead, or flatten nested blocks to
 * search below the top level.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Reflector.CodeModel;
using Reflector.Common;
using Reflector.Metadata;
using Xunit;

namespace Reflector.Tests
{
    /// <summary>
    /// The only shared state is the static, lazily loaded Shapes declaration; each test builds its
    /// own translator and reads translated copies, so tests do not depend on one another's order.
    /// </summary>
    public class TranslationTests
    {
        /// <summary>
        /// Sample compiled at test time; in this verbatim string a doubled quote stands for one
        /// quote. Each Shapes method gives the translator one construct to rebuild, and its exact
        /// shape matters: the tests count statements and compare literal values, so changing a body
        /// here usually means changing the matching test. Point and Bag exist only to be used by
        /// Shapes methods.
        /// </summary>
        private const string Source = @"
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
namespace Sample {
    public class Point { public int X; public int Y { get; set; } }
    // Its enumerator is not IDisposable, so a foreach over it has no try/finally.
    public sealed class Bag { public Walker GetEnumerator() { return new Walker(); } }
    public sealed class Walker { private int i; public bool MoveNext() { this.i++; return this.i < 3; } public int Current { get { return this.i; } } }
    public class Shapes {
        private int count;
        public int Count { get { return this.count; } }
        public static string Sign(int v) { if (v < 0) { return ""neg""; } else { return ""pos""; } }
        public static int Sum(int n) { int total = 0; for (int i = 0; i < n; i++) { total += i; } return total; }
        public static int Halve(int n) { while (n > 10) { n = n / 2; } return n; }
        public static string Name(int k) { switch (k) { case 1: return ""one""; case 2: return ""two""; case 5: return ""five""; default: return ""many""; } }
        public static int Guard(string s) { try { return int.Parse(s); } catch (FormatException) { return -1; } finally { Console.WriteLine(""done""); } }
        public static void Dispose(IDisposable d) { using (d) { Console.WriteLine(""in""); } }
        public static void Locked(object o) { lock (o) { Console.WriteLine(""locked""); } }
        public static int Each(List<int> items) { int s = 0; foreach (int x in items) { s += x; } return s; }
        public static Func<int, int> Inc() { return x => x + 1; }
        public static Point Make() { return new Point { X = 1, Y = 2 }; }
        public static List<int> Items() { return new List<int> { 3, 4 }; }
        public static DateTime ResetDate(bool c, DateTime d) { DateTime t = d; if (c) { t = new DateTime(); } return t; }
        // Mono's compilers shape iterators differently from the one the rewriter reads, so this is
        // ""for (int i = 0; i < n; i++) yield return i * 2;"" written out in the form it reads.
        public static IEnumerable<int> Numbers(int n) { Evens d = new Evens(-2); d.n__3 = n; return d; }
        [CompilerGenerated]
        private sealed class Evens : IEnumerable<int>, IEnumerator<int> {
            private int state;
            private int current;
            public int n__3;
            public int n;
            public int i__1;
            public Evens(int state) { this.state = state; }
            IEnumerator<int> IEnumerable<int>.GetEnumerator() { Evens d; if (this.state == -2) { this.state = 0; d = this; } else { d = new Evens(0); } d.n = this.n__3; return d; }
            IEnumerator IEnumerable.GetEnumerator() { return ((IEnumerable<int>) this).GetEnumerator(); }
            public bool MoveNext() {
                switch (this.state) {
                    case 0: this.state = -1; this.i__1 = 0; break;
                    case 1: this.state = -1; this.i__1++; break;
                    default: return false;
                }
                if (this.i__1 < this.n) { this.current = this.i__1 * 2; this.state = 1; return true; }
                return false;
            }
            int IEnumerator<int>.Current { get { return this.current; } }
            object IEnumerator.Current { get { return this.current; } }
            void IEnumerator.Reset() { throw new NotSupportedException(); }
            void IDisposable.Dispose() { }
        }
        public static List<int> Fill(List<int> other) { List<int> mine = new List<int>(); other.Add(1); return mine; }
        public static List<object> Self() { List<object> l = new List<object>(); l.Add(1); l.Add(l); return l; }
        public static void NotThree() { int y = Environment.TickCount; Console.WriteLine(y); int x = y; if (x != 3) { Console.WriteLine(""a""); } Console.WriteLine(y); }
        public static int Walk(Bag b) { int s = 0; foreach (int x in b) { s += x; } return s; }
        public static string Last(string[] a) { string last = """"; string[] copy = (string[]) a.Clone(); for (int i = 0; i < copy.Length; i++) { last = copy[i]; Console.WriteLine(last); } return last; }
        public static string Pick() { int a = Environment.TickCount; int b = Environment.TickCount; if (a != 1) { switch (b) { case 2: return ""two""; case 3: return ""three""; } } else { Console.WriteLine(""one""); return ""one""; } return ""other""; }
    }
}";

        /// <summary>
        /// Lazy runs Load at most once, on the first test that needs Shapes, and its default
        /// thread-safe mode also covers tests that start at the same time.
        /// </summary>
        private static readonly Lazy<ITypeDeclaration> Shapes = new Lazy<ITypeDeclaration>(Load);

        // Compiles the sample with Mono's compiler and loads it; references resolve to the framework beside mscorlib.
        private static ITypeDeclaration Load()
        {
            // A new GUID in the name gives each run its own output file in the temp folder, so no
            // earlier output is overwritten or reused.
            string file = Path.Combine(Path.GetTempPath(), "TranslationTests" + Guid.NewGuid().ToString("N") + ".dll");
            // Compiles with optimisation on; the statement shapes the tests expect, such as where
            // a jump target falls in ResetDate, are checked against this IL layout.
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = file, CompilerOptions = "/optimize+" }, Source);
            // On failure the message joins every compiler error one per line, so a broken Source
            // shows its errors in the test output rather than failing later in the load.
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));
            // The resolver needs the manager to load what it finds, so the two are wired to each
            // other before any file is loaded.
            AssemblyManager2 manager = new AssemblyManager2();
            manager.Resolver = new FrameworkResolver { Manager = manager };
            IAssembly assembly = manager.LoadFile(file);
            // Single fails the load if no type or more than one type is named Shapes.
            return assembly.Modules[0].Types.Cast<ITypeDeclaration>().Single(t => t.Name == "Shapes");
        }

        /// <summary>
        /// Resolves each assembly reference by name to a .dll in the folder holding the running
        /// runtime's core library, and returns null when no such file exists there.
        /// </summary>
        internal sealed class FrameworkResolver : IAssemblyResolver
        {
            /// <summary>
            /// Must be set before Resolve is called; Load sets it to the same manager that owns
            /// this resolver.
            /// </summary>
            public IAssemblyManager Manager;
            public IAssembly Resolve(IAssemblyReference value, string localPath)
            {
                // For a reference named System.Core this is the core library's directory joined
                // with System.Core.dll.
                string location = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), value.Name + ".dll");
                return File.Exists(location) ? this.Manager.LoadFile(location) : null;
            }
        }

        /// <summary>
        /// Builds a fresh translator on each call from a new configuration store. Null leaves
        /// Optimization unset; the tests pass "None", "2.0" and "4.0" to pick which rebuilding
        /// passes run, as OptimizationSettingSelectsThePasses shows.
        /// </summary>
        private static ITranslator Translator(string optimization)
        {
            ConfigurationStore configuration = new ConfigurationStore();
            if (optimization != null) configuration["Disassembler"].SetProperty("Optimization", optimization);
            return new TranslatorManager(configuration).CreateDisassembler(null, null);
        }

        /// <summary>
        /// Single fails the test if the name is absent or overloaded, so each sample method needs a
        /// unique name.
        /// </summary>
        private static IMethodDeclaration Method(string name) => Shapes.Value.Methods.Cast<IMethodDeclaration>().Single(m => m.Name == name);

        private static IStatement[] Body(string name, string optimization = null)
        {
            // Translation returns a separate declaration; only its body is read, nested bodies
            // being reached later through Statements on each node's parts.
            IMethodDeclaration method = Method(name);
            IMethodDeclaration translated = Translator(optimization).TranslateMethodDeclaration(method);
            // The loaded model keeps its IL; only the copy holds statements.
            Assert.IsAssignableFrom<IMethodBody>(method.Body);
            // The cast fails if translation left the body as something other than a block of
            // statements.
            return Statements((IBlockStatement) translated.Body);
        }

        private static IStatement[] Statements(IBlockStatement block) => block.Statements.Cast<IStatement>().ToArray();

        /// <summary>
        /// Lists statements in pre-order, each before its children, descending into nested blocks
        /// and both branches of an if but not into loop, switch or try bodies. The iterator test
        /// uses it to find statements below the top level.
        /// </summary>
        private static IEnumerable<IStatement> Flatten(IBlockStatement block) => block.Statements.Cast<IStatement>().SelectMany(s => new[] { s }.Concat(
            s is IBlockStatement b ? Flatten(b) : s is IConditionStatement c ? Flatten(c.Then).Concat(Flatten(c.Else)) : Enumerable.Empty<IStatement>()));

        /// <summary>
        /// Checks that the statement is an expression statement, then that its expression is a T,
        /// and returns it typed; either check failing fails the test.
        /// </summary>
        private static T Expression<T>(IStatement statement) => Assert.IsAssignableFrom<T>(Assert.IsAssignableFrom<IExpressionStatement>(statement).Expression);

        /// <summary>
        /// Fails unless the expression is a literal, then returns its value boxed, so an int
        /// literal compares equal to a boxed int such as 0 or 10.
        /// </summary>
        private static object Literal(IExpression expression) => Assert.IsAssignableFrom<ILiteralExpression>(expression).Value;

        /// <summary>
        /// Gives a comparable name for the three kinds the tests inspect: a parameter's name, a
        /// local's resolved declaration name, or the called method's name for an invocation. Any
        /// other expression fails the IsAssignableFrom check.
        /// </summary>
        private static string Name(IExpression expression)
        {
            if (expression is IArgumentReferenceExpression argument) return argument.Parameter.Name;
            if (expression is IVariableReferenceExpression variable) return variable.Variable.Resolve().Name;
            return ((IMethodReferenceExpression) Assert.IsAssignableFrom<IMethodInvokeExpression>(expression).Method).Method.Name;
        }

        /// <summary>
        /// A null literal skips the value check, letting callers inspect a non-literal return
        /// expression themselves from the returned statement.
        /// </summary>
        private static IMethodReturnStatement Return(IStatement statement, object literal)
        {
            IMethodReturnStatement result = Assert.IsAssignableFrom<IMethodReturnStatement>(statement);
            if (literal != null) Assert.Equal(literal, Literal(result.Expression));
            return result;
        }

        /// <summary>
        /// Checks a one-argument call such as WriteLine("done"): its method name, and that its
        /// single argument is the given literal.
        /// </summary>
        private static void Call(IStatement statement, string method, object argument)
        {
            IMethodInvokeExpression invoke = Expression<IMethodInvokeExpression>(statement);
            Assert.Equal(method, Name(invoke));
            Assert.Equal(argument, Literal(invoke.Arguments.Cast<IExpression>().Single()));
        }

        [Fact]
        public void IfElseBecomesConditionAndReturns()
        {
            // Sign should come back as if (v < 0) { return "neg"; } followed by return "pos"; with
            // the else branch's return as the statement after the if, giving two top-level
            // statements.
            IStatement[] body = Body("Sign");
            Assert.Equal(2, body.Length);
            IConditionStatement condition = Assert.IsAssignableFrom<IConditionStatement>(body[0]);
            IBinaryExpression test = Assert.IsAssignableFrom<IBinaryExpression>(condition.Condition);
            Assert.Equal(BinaryOperator.LessThan, test.Operator);
            Assert.Equal("v", Name(test.Left));
            Assert.Equal(0, Literal(test.Right));
            Return(Statements(condition.Then).Single(), "neg");
            Return(body[1], "pos");
        }

        [Fact]
        public void LoopsBecomeForAndWhile()
        {
            IStatement[] sum = Body("Sum");
            // The for loop is found by kind, since a declaration of total may come before it. Its
            // initializer must assign 0, its condition compare against n, and its body hold only
            // the Add assignment, the increment having moved into the loop header.
            IForStatement loop = Assert.IsAssignableFrom<IForStatement>(sum.Single(s => s is IForStatement));
            IBinaryExpression condition = Assert.IsAssignableFrom<IBinaryExpression>(loop.Condition);
            Assert.Equal(BinaryOperator.LessThan, condition.Operator);
            Assert.Equal("n", Name(condition.Right));
            Assert.Equal(0, Literal(Expression<IAssignExpression>(loop.Initializer).Expression));
            IAssignExpression add = Expression<IAssignExpression>(Statements(loop.Body).Single());
            Assert.Equal(BinaryOperator.Add, Assert.IsAssignableFrom<IBinaryExpression>(add.Expression).Operator);
            Assert.IsAssignableFrom<IMethodReturnStatement>(sum.Last());

            // Halve must start directly with the while, test against 10, and hold a single
            // assignment dividing n by 2.
            IStatement[] halve = Body("Halve");
            IWhileStatement whileLoop = Assert.IsAssignableFrom<IWhileStatement>(halve[0]);
            Assert.Equal(10, Literal(((IBinaryExpression) whileLoop.Condition).Right));
            IAssignExpression divide = Expression<IAssignExpression>(Statements(whileLoop.Body).Single());
            Assert.Equal("n", Name(divide.Target));
            Assert.Equal(2, Literal(((IBinaryExpression) divide.Expression).Right));
        }

        [Fact]
        public void SwitchKeepsCasesAndDefaultReturn()
        {
            // The cases come back in source order 1, 2, 5, each body a single return of its word,
            // and the default becomes the return after the switch.
            IStatement[] body = Body("Name");
            ISwitchStatement switchStatement = Assert.IsAssignableFrom<ISwitchStatement>(body[0]);
            Assert.Equal("k", Name(switchStatement.Expression));
            IConditionCase[] cases = switchStatement.Cases.Cast<IConditionCase>().ToArray();
            Assert.Equal(new object[] { 1, 2, 5 }, cases.Select(c => Literal(c.Condition)));
            Assert.Equal(new object[] { "one", "two", "five" }, cases.Select(c => Literal(Return(Statements(c.Body).Single(), null).Expression)));
            Return(body[1], "many");
        }

        [Fact]
        public void TryCatchFinallyKeepsEachBlock()
        {
            // The try block and the catch each hold a single assignment in place of their returns:
            // the try assigns the result of Parse and the catch assigns -1. The finally holds the
            // WriteLine call.
            ITryCatchFinallyStatement tryStatement = Assert.IsAssignableFrom<ITryCatchFinallyStatement>(Body("Guard").Single(s => s is ITryCatchFinallyStatement));
            Assert.Equal("Parse", Name(Expression<IAssignExpression>(Statements(tryStatement.Try).Single()).Expression));
            ICatchClause clause = tryStatement.CatchClauses.Cast<ICatchClause>().Single();
            Assert.Equal("FormatException", ((ITypeReference) clause.Variable.VariableType).Name);
            Assert.Equal(-1, Literal(Expression<IAssignExpression>(Statements(clause.Body).Single()).Expression));
            Call(Statements(tryStatement.Finally).Single(), "WriteLine", "done");
        }

        [Fact]
        public void UsingLockAndForEachAreRebuilt()
        {
            // Dispose's whole body must be one using statement over parameter d.
            IUsingStatement usingStatement = Assert.IsAssignableFrom<IUsingStatement>(Body("Dispose").Single());
            Assert.Equal("d", Name(usingStatement.Expression));
            Call(Statements(usingStatement.Body).Single(), "WriteLine", "in");

            // Only the last statement is checked, whatever precedes the lock.
            ILockStatement lockStatement = Assert.IsAssignableFrom<ILockStatement>(Body("Locked").Last());
            Call(Statements(lockStatement.Body).Single(), "WriteLine", "locked");

            // The foreach variable must be an Int32, and the body's addition must read that same
            // variable, tying it to the enumerator's current value.
            IForEachStatement each = Assert.IsAssignableFrom<IForEachStatement>(Body("Each").Single(s => s is IForEachStatement));
            Assert.Equal("items", Name(each.Expression));
            Assert.Equal("Int32", ((ITypeReference) each.Variable.VariableType).Name);
            IAssignExpression add = Expression<IAssignExpression>(Statements(each.Body).Single());
            Assert.Equal(each.Variable.Name, Name(((IBinaryExpression) add.Expression).Right));

            // e = b.GetEnumerator(); while (e.MoveNext()) { x = e.Current; ... } with no try round it.
            IStatement[] walk = Body("Walk");
            // No while left means the enumerator loop was folded into a foreach even without a
            // Dispose call around it.
            Assert.DoesNotContain(walk, s => s is IWhileStatement);
            Assert.Equal("b", Name(Assert.IsAssignableFrom<IForEachStatement>(walk.Single(s => s is IForEachStatement)).Expression));

            // A for loop over an array local set just before it becomes a foreach; the item variable is read
            // after the loop, so it keeps its declaration.
            IStatement[] last = Body("Last");
            // outer is the local that the method returns at its end, the last variable.
            IVariableDeclaration outer = ((IVariableReferenceExpression) Return(last.Last(), null).Expression).Variable.Resolve();
            Assert.Contains(last, s => s is IExpressionStatement e && e.Expression is IVariableDeclarationExpression d && d.Variable == outer);
            // The foreach declares its own item variable, distinct from last.
            Assert.NotSame(outer, Assert.IsAssignableFrom<IForEachStatement>(last.Single(s => s is IForEachStatement)).Variable);
        }

        [Fact]
        public void LambdaInitialisersAndPropertyGetter()
        {
            // Inc's first statement is an if whose then-branch assigns the lambda; the test reads
            // x => x + 1 from that single assignment.
            IExpression inc = Expression<IAssignExpression>(Statements(((IConditionStatement) Body("Inc")[0]).Then).Single()).Expression;
            ILambdaExpression lambda = Assert.IsAssignableFrom<ILambdaExpression>(inc);
            Assert.Equal("x", lambda.Parameters.Cast<IVariableDeclaration>().Single().Name);
            IBinaryExpression plus = Assert.IsAssignableFrom<IBinaryExpression>(lambda.Body);
            Assert.Equal("x", Name(plus.Left));
            Assert.Equal(1, Literal(plus.Right));

            // Make must be a single return of new Point whose member initialisers, formatted as
            // name=value, are X=1 and Y=2 in source order.
            IObjectCreateExpression point = Assert.IsAssignableFrom<IObjectCreateExpression>(Return(Body("Make").Single(), null).Expression);
            IMemberInitializerExpression[] members = point.Initializer.Expressions.Cast<IMemberInitializerExpression>().ToArray();
            Assert.Equal(new[] { "X=1", "Y=2" }, members.Select(m => m.Member.Name + "=" + Literal(m.Value)));

            // Items likewise returns one creation whose collection initialiser holds 3 and 4.
            IObjectCreateExpression list = Assert.IsAssignableFrom<IObjectCreateExpression>(Return(Body("Items").Single(), null).Expression);
            Assert.Equal(new object[] { 3, 4 }, list.Initializer.Expressions.Cast<IExpression>().Select(Literal));

            // The getter is translated through its property; Single holds because Count is the
            // only property Shapes declares.
            IPropertyDeclaration count = Translator(null).TranslatePropertyDeclaration(Shapes.Value.Properties.Cast<IPropertyDeclaration>().Single());
            IFieldReferenceExpression field = Assert.IsAssignableFrom<IFieldReferenceExpression>(Return(Statements((IBlockStatement) ((IMethodDeclaration) count.GetMethod).Body).Single(), null).Expression);
            Assert.Equal("count", field.Field.Name);
            // The field read must target this, not a local copy.
            Assert.IsAssignableFrom<IThisReferenceExpression>(field.Target);
        }

        [Fact]
        public void IteratorBecomesYieldReturn()
        {
            // Numbers itself only creates an Evens object and sets its field; the translator must
            // recognise this as an iterator and bring back the loop from Evens.MoveNext.
            IMethodDeclaration numbers = Translator(null).TranslateMethodDeclaration(Method("Numbers"));
            Assert.True(((IMethodIsIterator) numbers).MethodIsIterator);
            IStatement[] all = Flatten((IBlockStatement) numbers.Body).ToArray();
            // No plain return may remain in the flattened body, at the top level or in nested
            // blocks and branches.
            Assert.DoesNotContain(all, s => s is IMethodReturnStatement);
            IBinaryExpression value = Assert.IsAssignableFrom<IBinaryExpression>(Assert.IsAssignableFrom<IMethodYieldReturnStatement>(all.Single(s => s is IMethodYieldReturnStatement)).Expression);
            Assert.Equal(BinaryOperator.Multiply, value.Operator);
            Assert.Equal(2, Literal(value.Right));
            // The loop bound reads the parameter in place of the field the proxy copied it into.
            IBinaryExpression bound = (IBinaryExpression) ((IConditionStatement) all.Single(s => s is IConditionStatement)).Condition;
            Assert.Equal("n", Name(bound.Right));
            // Checking the kind shows the bound reads the parameter n rather than a field with the
            // same name.
            Assert.IsAssignableFrom<IArgumentReferenceExpression>(bound.Right);
        }

        [Fact]
        public void OptimizationSettingSelectsThePasses()
        {
            // "None": the IL comes out as gotos and labels, with no loop rebuilt.
            IStatement[] raw = Body("Sum", "None");
            Assert.DoesNotContain(raw, s => s is IForStatement);
            Assert.Contains(raw, s => s is IGotoStatement);
            // "2.0" predates object initialisers and lambdas.
            IStatement[] make = Body("Make", "2.0");
            // Under 2.0 Make returns a local, and X is set by a separate field assignment rather
            // than by an initialiser.
            Assert.IsAssignableFrom<IVariableReferenceExpression>(Return(make.Last(), null).Expression);
            Assert.Contains(make, s => s is IExpressionStatement e && e.Expression is IAssignExpression a && a.Target is IFieldReferenceExpression f && f.Field.Name == "X");
            IExpression inc = Expression<IAssignExpression>(Statements(((IConditionStatement) Body("Inc", "2.0")[0]).Then).Single()).Expression;
            // An anonymous method takes the place of the lambda that the default setting gives.
            Assert.IsAssignableFrom<IAnonymousMethodExpression>(inc);
        }

        [Fact]
        public void ZeroedStructBeforeAJoinStaysAnAssignment()
        {
            // "t = new DateTime()" ends the if, so the load of t after it is a jump target and
            // does not merge with the zeroing into the return.
            IStatement[] body = Body("ResetDate");
            IConditionStatement condition = Assert.IsAssignableFrom<IConditionStatement>(body.Single(s => s is IConditionStatement));
            Assert.IsAssignableFrom<IObjectCreateExpression>(Expression<IAssignExpression>(Statements(condition.Then).Single()).Expression);
            // The return reads t instead of folding the zeroing into it.
            Assert.IsAssignableFrom<IVariableReferenceExpression>(Return(body.Last(), null).Expression);
        }

        [Fact]
        public void TypeTranslatesMembersWithBodies()
        {
            // With both flags true, method bodies are translated, as Sign's first statement shows,
            // and the count field is kept.
            ITypeDeclaration type = Translator("4.0").TranslateTypeDeclaration(Shapes.Value, true, true);
            IMethodDeclaration sign = type.Methods.Cast<IMethodDeclaration>().Single(m => m.Name == "Sign");
            Assert.IsAssignableFrom<IConditionStatement>(Statements((IBlockStatement) sign.Body)[0]);
            Assert.Contains(type.Fields.Cast<IFieldDeclaration>(), f => f.Name == "count");

            // With the second argument false, the declaration keeps its name but lists no methods.
            ITypeDeclaration header = Translator("4.0").TranslateTypeDeclaration(Shapes.Value, false, true);
            Assert.Empty(header.Methods);
            Assert.Equal("Shapes", header.Name);
        }

        [Fact]
        public void FoldsKeepOtherVariablesAndInequalities()
        {
            // An Add on another list stays a call and does not join the new list's initialiser.
            IStatement[] fill = Body("Fill");
            // The match needs a call named Add whose target is the parameter other.
            Assert.Contains(fill, s => s is IExpressionStatement e && e.Expression is IMethodInvokeExpression call && Name(call) == "Add" && Name(((IMethodReferenceExpression) call.Method).Target) == "other");
            // Nor does an Add of the list to itself, which reads the list before it is built.
            Assert.Contains(Body("Self"), s => s is IExpressionStatement e && e.Expression is IMethodInvokeExpression call && Name(call) == "Add");

            // A copy tested with != stays an if: a switch case would run its body on == instead.
            IStatement[] notThree = Body("NotThree");
            Assert.DoesNotContain(notThree, s => s is ISwitchStatement);
            // The only if must keep the != test against 3.
            IBinaryExpression test = Assert.IsAssignableFrom<IBinaryExpression>(notThree.OfType<IConditionStatement>().Single().Condition);
            Assert.Equal(BinaryOperator.ValueInequality, test.Operator);
            Assert.Equal(3, Literal(test.Right));

            // The else of a != test on a joins no switch on b.
            IConditionStatement pick = Body("Pick").OfType<IConditionStatement>().Single();
            // The outer if compares against 1, and its then-branch holds only the switch; the
            // cases being just 2 and 3 shows the else's "one" branch stayed out of it.
            Assert.Equal(1, Literal(((IBinaryExpression) pick.Condition).Right));
            ISwitchStatement onB = Assert.IsAssignableFrom<ISwitchStatement>(Statements(pick.Then).Single());
            Assert.Equal(new object[] { 2, 3 }, onB.Cases.Cast<IConditionCase>().Select(c => Literal(c.Condition)));
        }
    }
}
