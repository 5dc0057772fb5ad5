/*
 * Tests how language writers turn code-model trees into text, and how the language manager tracks
 * languages. Hand-built trees (a static Sum method and a sealed Point class) and types translated
 * from a small sample assembly are written through a language's GetWriter into a DefaultFormatter.
 * The result is compared with expected source after line endings are turned into plain \n. The
 * sample assembly is compiled once, on first use, from embedded source. NameFormatter is checked
 * against the Point tree for names and visibility filtering. The last test counts language events
 * and round-trips the active language's name through a ConfigurationStore.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Reflector.Common;
using Reflector.Formatting;
using Reflector.NS048;
using Xunit;

namespace Reflector.Tests
{
    /// <summary>
    /// The C# language writes code-model objects through GetWriter to the plain-text formatter;
    /// the language manager switches, reports, saves and restores the active language.
    /// </summary>
    public class LanguageTests
    {
        /// <summary>
        /// Type references shared by every tree in the class. Int32 and Void are marked as value
        /// types; String, Console and Object are not. Each is one static instance reused across all
        /// tests, so changing one of them inside a test would change it for every other test as
        /// well.
        /// </summary>
        private static readonly TypeReference Int32 = new TypeReference { Namespace = "System", Name = "Int32", ValueType = true };
        private static readonly TypeReference Void = new TypeReference { Namespace = "System", Name = "Void", ValueType = true };
        private static readonly TypeReference String = new TypeReference { Namespace = "System", Name = "String" };
        private static readonly TypeReference Console = new TypeReference { Namespace = "System", Name = "Console" };
        private static readonly TypeReference Object = new TypeReference { Namespace = "System", Name = "Object" };

        /// <summary>
        /// Builds a C# writer over a fresh formatter and sets the two body switches as the strings
        /// "true" or "false". It then runs the caller's write action and returns the collected
        /// text. With typeBody false and methodBody true, only the method is written, with its
        /// body. With true and false, the type's members appear as signatures ending in ";".
        /// </summary>
        private static string Write(bool typeBody, bool methodBody, Action<ILanguageWriter> write)
        {
            DefaultFormatter formatter = new DefaultFormatter();
            LanguageWriterConfiguration configuration = new LanguageWriterConfiguration();
            configuration["ShowTypeDeclarationBody"] = typeBody ? "true" : "false";
            configuration["ShowMethodDeclarationBody"] = methodBody ? "true" : "false";
            write(new CSharp().GetWriter(formatter, configuration));
            // CRLF is turned into LF so that the expected strings can use \n alone, whatever line
            // ending the formatter emits.
            return formatter.ToString().Replace("\r\n", "\n");
        }

        /// <summary>
        /// The literal keeps the runtime type of its value, and the output form follows it: 1.5f
        /// prints with f, 5000000000L with L, and a char in single quotes.
        /// </summary>
        private static LiteralExpression Literal(object value) => new LiteralExpression { Value = value };

        /// <summary>
        /// The tree itself has no parentheses; only its nesting decides the grouping. The writer
        /// adds parentheses where priority demands them, so Binary(Binary(i, Add, 1), Multiply, 2)
        /// prints as (i + 1) * 2.
        /// </summary>
        private static BinaryExpression Binary(IExpression left, BinaryOperator op, IExpression right) =>
            new BinaryExpression { Left = left, Operator = op, Right = right };

        /// <summary>
        /// Copies the statements into a new block in the given order. With no arguments it gives an
        /// empty block, which Sum uses as an Else that does not appear in the output.
        /// </summary>
        private static BlockStatement Block(params IStatement[] statements)
        {
            BlockStatement block = new BlockStatement();
            block.Statements.AddRange(statements);
            return block;
        }

        /// <summary>
        /// When the target is a VariableDeclarationExpression, the writer prints a declaration with
        /// an initializer, as in "int total = 0;", rather than a plain assignment.
        /// </summary>
        private static ExpressionStatement Assign(IExpression target, IExpression value) =>
            new ExpressionStatement { Expression = new AssignExpression { Target = target, Expression = value } };

        /// <summary>
        /// Makes a public method owned by the given type, with the return type wrapped in a
        /// MethodReturnType. Callers set Static, HasThis, Virtual, SpecialName or a narrower
        /// Visibility afterwards.
        /// </summary>
        private static MethodDeclaration Method(TypeDeclaration owner, string name, IType returnType, params ParameterDeclaration[] parameters)
        {
            MethodDeclaration method = new MethodDeclaration { Name = name, DeclaringType = owner, Visibility = MethodVisibility.Public, ReturnType = new MethodReturnType { Type = returnType } };
            method.Parameters.AddRange(parameters);
            return method;
        }

        // public static int Sum(int count)
        // {
        //     int total = 0;
        //     for (int i = 0; i < count; i++) { if ((i + 1) * 2 == 4 || i > 2 && !(i < 7)) { total = total - (i - 1); } }
        //     Console.WriteLine("done \"\n");
        //     return total;
        // }
        private static MethodDeclaration Sum()
        {
            // The owning type Demo is only set as DeclaringType and is never written. Because the
            // test passes typeBody false, only the method itself appears.
            TypeDeclaration demo = new TypeDeclaration { Namespace = "Demo", Name = "Demo", Visibility = TypeVisibility.Public };
            ParameterDeclaration count = new ParameterDeclaration { Name = "count", ParameterType = Int32 };
            VariableDeclaration total = new VariableDeclaration { Name = "total", VariableType = Int32 };
            VariableDeclaration i = new VariableDeclaration { Name = "i", VariableType = Int32 };
            // Each call builds a new reference node, so no node is shared between places in the
            // tree. All of them point to the same declaration, so the writer prints the same name
            // every time.
            IExpression I() => new VariableReferenceExpression { Variable = new VariableReference(i) };
            IExpression Total() => new VariableReferenceExpression { Variable = new VariableReference(total) };

            // firstTest is ((i + 1) * 2) == 4. The Add needs parentheses under Multiply, but the
            // Multiply needs none under the equality.
            IExpression firstTest = Binary(Binary(Binary(I(), BinaryOperator.Add, Literal(1)), BinaryOperator.Multiply, Literal(2)), BinaryOperator.ValueEquality, Literal(4));
            // secondTest is (i > 2) && !(i < 7). Since && ranks above ||, combining it with
            // firstTest needs no parentheses, while the comparison under the ! operator keeps its
            // own.
            IExpression secondTest = Binary(Binary(I(), BinaryOperator.GreaterThan, Literal(2)), BinaryOperator.BooleanAnd,
                new UnaryExpression { Operator = UnaryOperator.BooleanNot, Expression = Binary(I(), BinaryOperator.LessThan, Literal(7)) });
            // Then computes total - (i - 1). The right operand of a subtraction is itself a
            // subtraction, and since subtraction groups to the left, total - i - 1 would mean
            // something else, so the parentheses are required.
            ConditionStatement test = new ConditionStatement
            {
                Condition = Binary(firstTest, BinaryOperator.BooleanOr, secondTest),
                Then = Block(Assign(Total(), Binary(Total(), BinaryOperator.Subtract, Binary(I(), BinaryOperator.Subtract, Literal(1))))),
                Else = Block(),
            };
            // The initializer declares i inside an assignment and prints "int i = 0". The bound is
            // the parameter count, reached through an ArgumentReferenceExpression. PostIncrement
            // prints "i++".
            ForStatement loop = new ForStatement
            {
                Initializer = Assign(new VariableDeclarationExpression { Variable = i }, Literal(0)),
                Condition = Binary(I(), BinaryOperator.LessThan, new ArgumentReferenceExpression { Parameter = count }),
                Increment = new ExpressionStatement { Expression = new UnaryExpression { Operator = UnaryOperator.PostIncrement, Expression = I() } },
                Body = Block(test),
            };
            // The WriteLine reference has one unnamed string parameter and a Void return. Its
            // target is a TypeReferenceExpression, so the call prints as Console.WriteLine,
            // without the namespace.
            MethodReference writeLine = new MethodReference { Name = "WriteLine", DeclaringType = Console, ReturnType = new MethodReturnType { Type = Void } };
            writeLine.Parameters.Add(new ParameterDeclaration { ParameterType = String });
            MethodInvokeExpression call = new MethodInvokeExpression { Method = new MethodReferenceExpression { Method = writeLine, Target = new TypeReferenceExpression { Type = Console } } };
            // The literal holds a double quote and a newline. The expected output shows them
            // escaped as \" and \n inside the quotes.
            call.Arguments.Add(Literal("done \"\n"));

            // Static is set after Method builds the declaration. The body statements are written
            // in the order given: declaration, loop, call, then return.
            MethodDeclaration sum = Method(demo, "Sum", Int32, count);
            sum.Static = true;
            sum.Body = Block(
                Assign(new VariableDeclarationExpression { Variable = total }, Literal(0)),
                loop,
                new ExpressionStatement { Expression = call },
                new MethodReturnStatement { Expression = Total() });
            return sum;
        }

        // public sealed class Point : IComparable { private int x; public Point(int x); public override string ToString(); public int X { get; private set; } }
        private static TypeDeclaration Point()
        {
            // Object is set as the base type, yet the expected header lists only IComparable after
            // the colon. Sealed prints as "sealed".
            TypeDeclaration point = new TypeDeclaration { Namespace = "Demo", Name = "Point", Visibility = TypeVisibility.Public, BaseType = Object, Sealed = true };
            point.Interfaces.Add(new TypeReference { Namespace = "System", Name = "IComparable" });
            point.Fields.Add(new FieldDeclaration { Name = "x", FieldType = Int32, Visibility = FieldVisibility.Private, DeclaringType = point });
            // A SpecialName ".ctor" with HasThis prints as a constructor named after the type,
            // "public Point(int x)", with no return type shown.
            MethodDeclaration ctor = Method(point, ".ctor", Void, new ParameterDeclaration { Name = "x", ParameterType = Int32 });
            ctor.HasThis = true;
            ctor.SpecialName = true;
            // ToString has HasThis and Virtual but NewSlot is left unset, which gives "public
            // override string ToString()".
            MethodDeclaration toString = Method(point, "ToString", String);
            toString.HasThis = true;
            toString.Virtual = true;
            // The get_X and set_X methods sit in the Methods list, but they are printed only
            // inside property X. set_X is private, so the property shows "private set".
            MethodDeclaration getX = Method(point, "get_X", Int32);
            getX.SpecialName = true;
            MethodDeclaration setX = Method(point, "set_X", Void, new ParameterDeclaration { Name = "value", ParameterType = Int32 });
            setX.SpecialName = true;
            setX.Visibility = MethodVisibility.Private;
            // The order of Methods matters to NameFormatterNamesMembersAndListsVisibleOnes, which
            // picks the constructor at index 0 and the setter at index 3.
            point.Methods.Add(ctor);
            point.Methods.Add(toString);
            point.Methods.Add(getX);
            point.Methods.Add(setX);
            // GetMethod and SetMethod are the same objects that were added to Methods. That shared
            // identity is what ties each listed method to this property as its accessor.
            point.Properties.Add(new PropertyDeclaration { Name = "X", PropertyType = Int32, GetMethod = getX, SetMethod = setX, DeclaringType = point });
            return point;
        }

        /// <summary>
        /// The first assert writes only the method, with its body. The second writes the type with
        /// its body but no method bodies, so members end in ";" and are separated by blank lines.
        /// </summary>
        [Fact]
        public void CSharpWritesMethodAndType()
        {
            // Parentheses only where priority needs them; the string literal is escaped.
            Assert.Equal(
                "public static int Sum(int count)\n" +
                "{\n" +
                "    int total = 0;\n" +
                "    for (int i = 0; i < count; i++)\n" +
                "    {\n" +
                "        if ((i + 1) * 2 == 4 || i > 2 && !(i < 7))\n" +
                "        {\n" +
                "            total = total - (i - 1);\n" +
                "        }\n" +
                "    }\n" +
                "    Console.WriteLine(\"done \\\"\\n\");\n" +
                "    return total;\n" +
                "}\n",
                Write(false, true, w => w.WriteMethodDeclaration(Sum())));

            // Accessors are written inside their property, the narrower setter with its own
            // visibility; a virtual method that is not a new slot is an override.
            Assert.Equal(
                "public sealed class Point : IComparable\n" +
                "{\n" +
                "    private int x;\n" +
                "\n" +
                "    public Point(int x);\n" +
                "\n" +
                "    public override string ToString();\n" +
                "\n" +
                "    public int X { get; private set; }\n" +
                "}\n",
                Write(true, false, w => w.WriteTypeDeclaration(Point())));
        }

        [Fact]
        public void CSharpWritesStatementFormsAndLiterals()
        {
            // One top-level block of four statements is built here: an if/else chain, a
            // declaration with a conditional expression, a switch, and a try/catch/finally.
            ParameterDeclaration o = new ParameterDeclaration { Name = "o", ParameterType = Object };
            VariableDeclaration k = new VariableDeclaration { Name = "k", VariableType = Int32 };
            VariableDeclaration value = new VariableDeclaration { Name = "value", VariableType = Object };
            VariableDeclaration e = new VariableDeclaration { Name = "e", VariableType = new TypeReference { Namespace = "System", Name = "Exception" } };
            // O() refers to the parameter through an ArgumentReferenceExpression, which prints
            // just the name "o".
            IExpression O() => new ArgumentReferenceExpression { Parameter = o };
            IExpression K() => new VariableReferenceExpression { Variable = new VariableReference(k) };
            IExpression Value() => new VariableReferenceExpression { Variable = new VariableReference(value) };

            // List<string>.Enumerator: the nested type carries its declaring type's argument.
            TypeReference list = new TypeReference { Namespace = "System.Collections.Generic", Name = "List`1" };
            // The owner List`1 carries the open parameter T. The nested Enumerator carries string,
            // and that string is printed on the owner in place of T, giving
            // List<string>.Enumerator.
            list.GenericArguments.Add(new GenericParameter { Name = "T" });
            TypeReference enumerator = new TypeReference { Name = "Enumerator", Owner = list, ValueType = true };
            enumerator.GenericArguments.Add(String);

            // The object creation prints as "new ArgumentNullException(\"o\")", with the string
            // argument quoted.
            ObjectCreateExpression exception = new ObjectCreateExpression { Type = new TypeReference { Namespace = "System", Name = "ArgumentNullException" } };
            exception.Arguments.Add(Literal("o"));
            PropertyReference length = new PropertyReference { Name = "Length", DeclaringType = String, PropertyType = Int32 };
            // CanCastExpression prints as "is". The cast under a property access gets its own
            // parentheses, ((string) o).Length, because member access binds tighter than a cast.
            ConditionStatement test = new ConditionStatement
            {
                Condition = new CanCastExpression { Expression = O(), TargetType = String },
                Then = Block(new MethodReturnStatement { Expression = new PropertyReferenceExpression { Property = length, Target = new CastExpression { Expression = O(), TargetType = String } } }),
                Else = Block(new ConditionStatement
                {
                    Condition = Binary(O(), BinaryOperator.IdentityEquality, Literal(null)),
                    Then = Block(new ThrowExceptionStatement { Expression = exception }),
                    Else = Block(new ExpressionStatement { Expression = new VariableDeclarationExpression { Variable = new VariableDeclaration { Name = "class", VariableType = enumerator } } }),
                }),
            };
            // A case whose condition is an || of two literals is written as two labels, "case 1:"
            // and "case 2:", sharing one body. The char literal '\'' keeps its backslash escape.
            SwitchStatement choose = new SwitchStatement { Expression = K() };
            choose.Cases.Add(new ConditionCase { Condition = Binary(Literal(1), BinaryOperator.BooleanOr, Literal(2)), Body = Block(new MethodReturnStatement { Expression = Literal('\'') }) });
            choose.Cases.Add(new DefaultCase { Body = Block(new BreakStatement()) });
            // Negate over a subtraction prints as -(k - 1). The finally block assigns 5000000000L,
            // which is beyond the int range, and it prints with its L suffix.
            TryCatchFinallyStatement guard = new TryCatchFinallyStatement
            {
                Try = Block(Assign(K(), new UnaryExpression { Operator = UnaryOperator.Negate, Expression = Binary(K(), BinaryOperator.Subtract, Literal(1)) })),
                Finally = Block(Assign(Value(), Literal(5000000000L))),
            };
            // A CatchClause with a Condition prints a "when (...)" filter. Its empty body prints
            // as a bare pair of braces.
            guard.CatchClauses.Add(new CatchClause
            {
                Variable = e,
                Condition = Binary(new VariableReferenceExpression { Variable = new VariableReference(e) }, BinaryOperator.IdentityInequality, Literal(null)),
                Body = Block(),
            });
            // The Then branch is a float, so 1.5f keeps its f. The Else branch negates the literal
            // -2.0 and prints as "- -2.0", with a space between the two minus signs.
            IExpression choice = new ConditionExpression { Condition = Binary(K(), BinaryOperator.GreaterThan, Literal(0)), Then = Literal(1.5f), Else = new UnaryExpression { Operator = UnaryOperator.Negate, Expression = Literal(-2.0) } };

            // The second statement declares value through Assign and prints it as "object value =
            // ..." from the variable's Object type.
            Assert.Equal(
                "if (o is string)\n" +
                "{\n" +
                "    return ((string) o).Length;\n" +
                "}\n" +
                "else if (o == null)\n" +
                "{\n" +
                "    throw new ArgumentNullException(\"o\");\n" +
                "}\n" +
                "else\n" +
                "{\n" +
                "    List<string>.Enumerator @class;\n" +
                "}\n" +
                "object value = k > 0 ? 1.5f : - -2.0;\n" +
                "switch (k)\n" +
                "{\n" +
                "    case 1:\n" +
                "    case 2:\n" +
                "        return '\\'';\n" +
                "    default:\n" +
                "        break;\n" +
                "}\n" +
                "try\n" +
                "{\n" +
                "    k = -(k - 1);\n" +
                "}\n" +
                "catch (Exception e) when (e != null)\n" +
                "{\n" +
                "}\n" +
                "finally\n" +
                "{\n" +
                "    value = 5000000000L;\n" +
                "}\n",
                Write(false, true, w => w.WriteStatement(Block(test, Assign(new VariableDeclarationExpression { Variable = value }, choice), choose, guard))));
        }

        [Fact]
        public void NameFormatterNamesMembersAndListsVisibleOnes()
        {
            // Uses the Point tree as built above, whose Methods are the constructor, ToString,
            // get_X and set_X, in that order.
            TypeDeclaration point = Point();
            IMethodDeclaration ctor = point.Methods[0];
            // A member name is the name, the parameter types in parentheses, then " : " and the
            // return type, so the constructor gives ".ctor(int) : void". The full name of the
            // property adds the namespace and type in front.
            Assert.Equal(".ctor(int) : void", NameFormatter.GetMemberName(ctor));
            Assert.Equal("Demo.Point.X : int", NameFormatter.GetMemberFullName(point.Properties[0]));
            TypeReference list = new TypeReference { Namespace = "System.Collections.Generic", Name = "List`1" };
            list.GenericArguments.Add(new GenericParameter { Name = "T" });
            TypeReference enumerator = new TypeReference { Name = "Enumerator", Owner = list };
            enumerator.GenericArguments.Add(String);
            // GetFullName joins the owner and the nested type with "+". The nested reference's
            // string argument fills the owner's brackets, giving List<string>+Enumerator.
            Assert.Equal("System.Collections.Generic.List<string>+Enumerator", NameFormatter.GetFullName(enumerator));

            // Accessors are left out of the method list, which is sorted by name; with public
            // members only, the private field and setter are hidden and the property stays.
            Assert.Equal(new[] { ".ctor", "ToString" }, NameFormatter.GetMethods(point, null).Cast<IMethodDeclaration>().Select(m => m.Name));
            // The section "Visibility" gets its property "Visibility" set to "PublicOnly".
            // VisibilityConfiguration then reads that section through SetConfiguration.
            ConfigurationStore store = new ConfigurationStore();
            store["Visibility"].SetProperty("Visibility", "PublicOnly");
            VisibilityConfiguration publicOnly = new VisibilityConfiguration();
            publicOnly.SetConfiguration(store["Visibility"]);
            Assert.Empty(NameFormatter.GetFields(point, publicOnly));
            // Index 3 is set_X, which was made private in Point().
            Assert.False(NameFormatter.IsVisible(point.Methods[3], publicOnly));
            // Exactly one property is returned, even though one of its accessors is private.
            Assert.Single(NameFormatter.GetProperties(point, publicOnly));
        }

        /// <summary>
        /// Counter has a loop, a condition, a compound assignment and a call. Box&lt;T&gt; has a
        /// custom event, a get-only property that divides by 2, and a method returning a lambda
        /// that reads a field. Later tests use each of these.
        /// </summary>
        private const string SampleSource = @"
namespace Sample {
    public class Counter {
        private int total;
        public int Add(int[] values) {
            for (int i = 0; i < values.Length; i++) {
                if (values[i] > 10) {
                    total += values[i];
                }
            }
            System.Console.WriteLine(""sum"");
            return total;
        }
    }
    public class Box<T> {
        private T[] items;
        public event System.EventHandler Changed { add { this.items = null; } remove { } }
        public int Half { get { return this.items.Length / 2; } }
        public System.Func<T> First() { return () => this.items[0]; }
    }
}";

        // Compiles the sample with the C# compiler and loads it with the metadata reader;
        // references resolve to the framework beside mscorlib.
        private static readonly Lazy<IAssembly> Sample = new Lazy<IAssembly>(() =>
        {
            // A new GUID in "N" form gives each run its own folder, so repeated or parallel runs
            // never write over the same Sample.dll.
            string folder = Path.Combine(Path.GetTempPath(), "LanguageTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string output = Path.Combine(folder, "Sample.dll");
            // Builds the source with optimization on into the given path. If compilation fails,
            // the assert fails with every compiler error joined into the message.
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = output, CompilerOptions = "/optimize+" }, SampleSource);
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));
            // The resolver gets the same manager, so the references it resolves are loaded
            // alongside the sample.
            Reflector.Metadata.AssemblyManager2 manager = new Reflector.Metadata.AssemblyManager2();
            manager.Resolver = new TranslationTests.FrameworkResolver { Manager = manager };
            return manager.LoadFile(output);
        });

        /// <summary>
        /// One translator shared by every test that translates members from the sample.
        /// </summary>
        private static readonly ITranslator Decompiler = new Reflector.Translation.Translator(new Reflector.Translation.TranslateConfig("4.0"), true, false);

        /// <summary>
        /// Looks only at the first module. Single throws unless exactly one type has the given
        /// name.
        /// </summary>
        private static ITypeDeclaration SampleType(string name) => Sample.Value.Modules[0].Types.Cast<ITypeDeclaration>().Single(t => t.Name == name);

        // Counter translated with the decompiler.
        private static ITypeDeclaration DecompiledCounter() => Decompiler.TranslateTypeDeclaration(SampleType("Counter"), true, true);

        /// <summary>
        /// The source's "total += values[i]" comes out as an expanded assignment through this, and
        /// the loop variable is declared before the for.
        /// </summary>
        [Fact]
        public void CSharpWritesDecompiledType()
        {
            // Without a symbol file the local gets the decompiler's name and is declared first;
            // the compiler's default constructor is left out.
            Assert.Equal(
                "public class Counter\n" +
                "{\n" +
                "    private int total;\n" +
                "\n" +
                "    public int Add(int[] values)\n" +
                "    {\n" +
                "        int num;\n" +
                "        for (num = 0; num < values.Length; num++)\n" +
                "        {\n" +
                "            if (values[num] > 10)\n" +
                "            {\n" +
                "                this.total = this.total + values[num];\n" +
                "            }\n" +
                "        }\n" +
                "        Console.WriteLine(\"sum\");\n" +
                "        return this.total;\n" +
                "    }\n" +
                "}\n",
                Write(true, true, w => w.WriteTypeDeclaration(DecompiledCounter())));
        }

        // The decompiled type of CSharpWritesDecompiledType (a loop, a condition, a call and a
        // literal) in each of the other languages; Delphi writes its method bodies after the type.
        [Fact]
        public void OtherLanguagesWriteDecompiledType()
        {
            // Translates once, and the same type is written in all four languages.
            ITypeDeclaration type = DecompiledCounter();
            // Both body switches are on. For Delphi, the Add method is written a second time after
            // the type, because its body follows the class declaration.
            Func<ILanguage, string> write = language =>
            {
                DefaultFormatter formatter = new DefaultFormatter();
                LanguageWriterConfiguration configuration = new LanguageWriterConfiguration();
                configuration["ShowTypeDeclarationBody"] = "true";
                configuration["ShowMethodDeclarationBody"] = "true";
                ILanguageWriter writer = language.GetWriter(formatter, configuration);
                writer.WriteTypeDeclaration(type);
                if (language is Delphi) writer.WriteMethodDeclaration(type.Methods.Cast<IMethodDeclaration>().Single(m => m.Name == "Add"));
                return formatter.ToString().Replace("\r\n", "\n");
            };
            // Visual Basic puts a "Methods" section before "Fields". The exclusive bound "num <
            // values.Length" becomes the inclusive "To values.Length - 1".
            Assert.Equal(
                "Public Class Counter\n" +
                "    ' Methods\n" +
                "    Public Function Add(ByVal values As Integer()) As Integer\n" +
                "        Dim num As Integer\n" +
                "        For num = 0 To values.Length - 1\n" +
                "            If values(num) > 10 Then\n" +
                "                Me.total = Me.total + values(num)\n" +
                "            End If\n" +
                "        Next\n" +
                "        Console.WriteLine(\"sum\")\n" +
                "        Return Me.total\n" +
                "    End Function\n" +
                "\n" +
                "    ' Fields\n" +
                "    Private total As Integer\n" +
                "End Class\n",
                write(new VB()));
            // Oxygene groups members under private and public sections and returns with "exit".
            Assert.Equal(
                "Counter = public class\n" +
                "private\n" +
                "    var total: Integer;\n" +
                "public\n" +
                "    method Add(values: array of Integer): Integer;\n" +
                "    begin\n" +
                "        var num: Integer;\n" +
                "        for num := 0 to values.Length - 1 do begin\n" +
                "            if values[num] > 10 then begin\n" +
                "                self.total := self.total + values[num];\n" +
                "            end;\n" +
                "        end;\n" +
                "        Console.WriteLine('sum');\n" +
                "        exit self.total;\n" +
                "    end;\n" +
                "end;\n",
                write(new Oxygene()));
            // C++/CLI uses "ref class", an array<int>^ handle, -> for member access, :: for the
            // static call, and ends the class with "};".
            Assert.Equal(
                "public ref class Counter\n" +
                "{\n" +
                "private:\n" +
                "    int total;\n" +
                "public:\n" +
                "    int Add(array<int>^ values)\n" +
                "    {\n" +
                "        int num;\n" +
                "        for (num = 0; num < values->Length; num++)\n" +
                "        {\n" +
                "            if (values[num] > 10)\n" +
                "            {\n" +
                "                this->total = this->total + values[num];\n" +
                "            }\n" +
                "        }\n" +
                "        Console::WriteLine(\"sum\");\n" +
                "        return this->total;\n" +
                "    }\n" +
                "};\n",
                write(new Cpp()));
            // Delphi lists the signatures under "strict private" and "public" in the type. The
            // body follows, with its local in a var block, and returns through Exit(...).
            Assert.Equal(
                "type\n" +
                "    Counter = class\n" +
                "    strict private\n" +
                "        total: Integer;\n" +
                "    public\n" +
                "        function Add(values: array of Integer): Integer;\n" +
                "    end;\n" +
                "function Counter.Add(values: array of Integer): Integer;\n" +
                "var\n" +
                "    num: Integer;\n" +
                "begin\n" +
                "    for num := 0 to values.Length - 1 do\n" +
                "    begin\n" +
                "        if (values[num] > 10) then\n" +
                "        begin\n" +
                "            Self.total := Self.total + values[num];\n" +
                "        end;\n" +
                "    end;\n" +
                "    Console.WriteLine('sum');\n" +
                "    Exit(Self.total);\n" +
                "end;\n",
                write(new Delphi()));
        }

        /// <summary>
        /// Only the method-body switch is set; the type-body switch keeps the configuration's
        /// default. Used for single members and bare expressions.
        /// </summary>
        private static string Write(ILanguage language, Action<ILanguageWriter> write)
        {
            DefaultFormatter formatter = new DefaultFormatter();
            LanguageWriterConfiguration configuration = new LanguageWriterConfiguration();
            configuration["ShowMethodDeclarationBody"] = "true";
            write(language.GetWriter(formatter, configuration));
            return formatter.ToString().Replace("\r\n", "\n");
        }

        // A property or an event decompiled on its own, as the disassembler shows it: the
        // translated accessors are written, not the loaded type's IL ones.
        [Fact]
        public void CSharpWritesPropertyAndEventOnTheirOwn()
        {
            // Box has one property (Half) and one event (Changed), so index 0 picks each of them.
            ITypeDeclaration box = SampleType("Box");
            // Half's getter shows "/" for the integer division of Length by 2, and its reads of
            // items stay on this.
            Assert.Equal("public int Half\n{\n    get\n    {\n        return this.items.Length / 2;\n    }\n}\n",
                Write(new CSharp(), w => w.WritePropertyDeclaration(Decompiler.TranslatePropertyDeclaration(box.Properties[0]))));
            Assert.Equal("public event EventHandler Changed\n{\n    add\n    {\n        this.items = null;\n    }\n    remove\n    {\n    }\n}\n",
                Write(new CSharp(), w => w.WriteEventDeclaration(Decompiler.TranslateEventDeclaration(box.Events[0]))));
        }

        // "/" divides as real numbers in Visual Basic; an integer division is "\".
        [Fact]
        public void VisualBasicWritesIntegerDivision()
        {
            // The same getter written in Visual Basic shows "\" for the division.
            Assert.Equal("Public ReadOnly Property Half As Integer\n    Get\n        Return Me.items.Length \\ 2\n    End Get\nEnd Property\n",
                Write(new VB(), w => w.WritePropertyDeclaration(Decompiler.TranslatePropertyDeclaration(SampleType("Box").Properties[0]))));
            // "\" ranks below "*" and above "Mod".
            ArgumentReferenceExpression a = new ArgumentReferenceExpression { Parameter = new ParameterDeclaration { Name = "a", ParameterType = Int32 } };
            // With int operands the division prints as "\". Under a Multiply it needs parentheses:
            // (a \ 2) * 3.
            Assert.Equal("(a \\ 2) * 3", Write(new VB(), w => w.WriteExpression(Binary(Binary(a, BinaryOperator.Divide, Literal(2)), BinaryOperator.Multiply, Literal(3)))));
            // Mod under "\" is parenthesized because it ranks lower: (a Mod 2) \ 3.
            Assert.Equal("(a Mod 2) \\ 3", Write(new VB(), w => w.WriteExpression(Binary(Binary(a, BinaryOperator.Modulus, Literal(2)), BinaryOperator.Divide, Literal(3)))));
        }

        // A custom event selected on its own shows its accessors in Visual Basic's own form.
        [Fact]
        public void VisualBasicWritesCustomEventWithItsAccessors()
        {
            // Each accessor takes "ByVal value As EventHandler", null prints as Nothing, and each
            // accessor closes with its own End line.
            Assert.Equal("Public Custom Event Changed As EventHandler\n    AddHandler(ByVal value As EventHandler)\n        Me.items = Nothing\n    End AddHandler\n"
                + "    RemoveHandler(ByVal value As EventHandler)\n    End RemoveHandler\nEnd Event\n",
                Write(new VB(), w => w.WriteEventDeclaration(Decompiler.TranslateEventDeclaration(SampleType("Box").Events[0]))));
        }

        // The lambda's method is reached through the generic type's own instance; its reads of
        // the type's fields stay on this.
        [Fact]
        public void CSharpKeepsThisInLambdaOfGenericType()
        {
            // Single requires exactly one method named First in Box.
            IMethodDeclaration first = SampleType("Box").Methods.Cast<IMethodDeclaration>().Single(m => m.Name == "First");
            Assert.Equal("public Func<T> First()\n{\n    return () => this.items[0];\n}\n",
                Write(new CSharp(), w => w.WriteMethodDeclaration(Decompiler.TranslateMethodDeclaration(first))));
        }

        [Fact]
        public void LanguageManagerRaisesChangeAndRestoresSavedLanguage()
        {
            // The added and changed counters record how often each event is raised across
            // registrations and assignments.
            LanguageManager manager = new LanguageManager();
            CSharp csharp = new CSharp();
            FSharp fsharp = new FSharp();
            int added = 0;
            int changed = 0;
            // Each RegisterLanguage raises the added handler once, so two registrations give two.
            manager.AddLanguageAdded((s, e) => added++);
            manager.ActiveLanguageChanged += (s, e) => changed++;
            manager.RegisterLanguage(csharp);
            manager.RegisterLanguage(fsharp);
            // Three assignments, one of them repeating the current language, leave two change
            // events by this point.
            manager.ActiveLanguage = csharp;
            manager.ActiveLanguage = csharp;
            manager.ActiveLanguage = fsharp;
            Assert.Equal(2, added);
            Assert.Equal(2, changed);

            // Saved as CommandTarget.SaveLanguage does, loaded into a fresh store and manager as
            // CommandTarget.LoadLanguage does.
            ConfigurationStore store = new ConfigurationStore();
            // The active language's name, "F#", is stored under the "ActiveLanguage" property of
            // the "LanguageManager" section.
            store["LanguageManager"].SetProperty("ActiveLanguage", manager.ActiveLanguage.Name);
            MemoryStream stream = new MemoryStream();
            store.Save(stream);
            ConfigurationStore loaded = new ConfigurationStore();
            // ToArray copies the saved bytes into a new stream that starts at position 0, so Load
            // reads from the beginning.
            loaded.Load(new MemoryStream(stream.ToArray()));
            LanguageManager restored = new LanguageManager();
            restored.RegisterLanguage(new CSharp());
            restored.RegisterLanguage(new FSharp());
            // A first language is made active before the saved name is applied. Single throws if
            // no registered language has that name.
            restored.ActiveLanguage = restored.Languages[0];
            string name = loaded["LanguageManager"].GetProperty("ActiveLanguage");
            restored.ActiveLanguage = restored.Languages.Single(l => l.Name == name);
            Assert.Equal("F#", restored.ActiveLanguage.Name);

            // Removing the active language falls back to the first one left.
            manager.UnregisterLanguage(fsharp);
            Assert.Same(csharp, manager.ActiveLanguage);
            Assert.Equal(3, changed);
        }
    }
}
