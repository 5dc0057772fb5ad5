/*
 * Compares, character for character, the text that the C++, Delphi and IL writers produce for
 * fixed inputs. The inputs are a static method Sum and a class Point built by hand, a block of
 * switch, try and countdown-loop statements, a hand-built IL body with a finally region, and a
 * method read from an assembly compiled during the test. Write is the only route into the writers:
 * it sets the two body switches, runs one writer call against a fresh formatter and returns the
 * text with LF line ends.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using Microsoft.CSharp;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Reflector.Common;
using Reflector.Formatting;
using Reflector.Metadata;
using Reflector.NS048;
using Xunit;

namespace Reflector.Tests
{
    /// <summary>
    /// The C++, Delphi and IL languages write code-model objects through GetWriter to the
    /// plain-text formatter.
    /// </summary>
    public class ILCppDelphiTests
    {
        /// <summary>
        /// These references carry only a namespace and a name, plus ValueType for Int32 and Void,
        /// and no owner; the writers print them as keywords such as int, Integer, or in IL string
        /// with no assembly prefix.
        /// </summary>
        private static readonly TypeReference Int32 = new TypeReference { Namespace = "System", Name = "Int32", ValueType = true };
        private static readonly TypeReference Void = new TypeReference { Namespace = "System", Name = "Void", ValueType = true };
        private static readonly TypeReference String = new TypeReference { Namespace = "System", Name = "String" };
        private static readonly TypeReference Console = new TypeReference { Namespace = "System", Name = "Console" };
        private static readonly TypeReference Object = new TypeReference { Namespace = "System", Name = "Object" };

        /// <summary>
        /// typeBody and methodBody set ShowTypeDeclarationBody and ShowMethodDeclarationBody to the
        /// strings true or false. The type tests pass false for method bodies, which is why Point's
        /// methods end in ';' with no body.
        /// </summary>
        private static string Write(ILanguage language, bool typeBody, bool methodBody, System.Action<ILanguageWriter> write)
        {
            DefaultFormatter formatter = new DefaultFormatter();
            LanguageWriterConfiguration configuration = new LanguageWriterConfiguration();
            configuration["ShowTypeDeclarationBody"] = typeBody ? "true" : "false";
            configuration["ShowMethodDeclarationBody"] = methodBody ? "true" : "false";
            write(language.GetWriter(formatter, configuration));
            // Turns CRLF into LF so the expected strings, written with \n, do not depend on the
            // line end the formatter emits.
            return formatter.ToString().Replace("\r\n", "\n");
        }

        private static LiteralExpression Literal(object value) => new LiteralExpression { Value = value };

        private static BinaryExpression Binary(IExpression left, BinaryOperator op, IExpression right) =>
            new BinaryExpression { Left = left, Operator = op, Right = right };

        private static BlockStatement Block(params IStatement[] statements)
        {
            BlockStatement block = new BlockStatement();
            block.Statements.AddRange(statements);
            return block;
        }

        /// <summary>
        /// Wraps an assignment as a statement; with a VariableDeclarationExpression as its target
        /// it serves as a declaration with an initial value.
        /// </summary>
        private static ExpressionStatement Assign(IExpression target, IExpression value) =>
            new ExpressionStatement { Expression = new AssignExpression { Target = target, Expression = value } };

        /// <summary>
        /// Every method built here is public, with the given return type and its parameters in
        /// order; Static, HasThis and SpecialName are set by the caller afterwards.
        /// </summary>
        private static MethodDeclaration Method(TypeDeclaration owner, string name, IType returnType, params ParameterDeclaration[] parameters)
        {
            MethodDeclaration method = new MethodDeclaration { Name = name, DeclaringType = owner, Visibility = MethodVisibility.Public, ReturnType = new MethodReturnType { Type = returnType } };
            method.Parameters.AddRange(parameters);
            return method;
        }

        // static int Sum(int count)
        // {
        //     int total = 0;
        //     for (int i = 0; i < count; i++) { if (i % 2 == 0 && i > 2) { total = total + i; } }
        //     Console.WriteLine("done");
        //     return total;
        // }
        private static MethodDeclaration Sum()
        {
            // Demo is the declaring type; Delphi prefixes the lone method with it, as Demo.Sum.
            TypeDeclaration demo = new TypeDeclaration { Namespace = "Demo", Name = "Demo", Visibility = TypeVisibility.Public };
            ParameterDeclaration count = new ParameterDeclaration { Name = "count", ParameterType = Int32 };
            VariableDeclaration total = new VariableDeclaration { Name = "total", VariableType = Int32 };
            VariableDeclaration i = new VariableDeclaration { Name = "i", VariableType = Int32 };
            // Each call makes a new reference node bound to the single declaration of i or total.
            IExpression I() => new VariableReferenceExpression { Variable = new VariableReference(i) };
            IExpression Total() => new VariableReferenceExpression { Variable = new VariableReference(total) };

            // The condition nests as (i % 2 == 0) && (i > 2), which C++ prints with no inner
            // parentheses.
            ConditionStatement test = new ConditionStatement
            {
                Condition = Binary(Binary(Binary(I(), BinaryOperator.Modulus, Literal(2)), BinaryOperator.ValueEquality, Literal(0)),
                    BinaryOperator.BooleanAnd, Binary(I(), BinaryOperator.GreaterThan, Literal(2))),
                Then = Block(Assign(Total(), Binary(Total(), BinaryOperator.Add, I()))),
                Else = Block(),
            };
            // The initializer declares i = 0, the test is i < count and the step is i++. With
            // count 5, i runs from 0 through 4, which is why the Delphi bound is count - 1.
            ForStatement loop = new ForStatement
            {
                Initializer = Assign(new VariableDeclarationExpression { Variable = i }, Literal(0)),
                Condition = Binary(I(), BinaryOperator.LessThan, new ArgumentReferenceExpression { Parameter = count }),
                Increment = new ExpressionStatement { Expression = new UnaryExpression { Operator = UnaryOperator.PostIncrement, Expression = I() } },
                Body = Block(test),
            };
            MethodReference writeLine = new MethodReference { Name = "WriteLine", DeclaringType = Console, ReturnType = new MethodReturnType { Type = Void } };
            writeLine.Parameters.Add(new ParameterDeclaration { ParameterType = String });
            // The target is a TypeReferenceExpression, so the call is written on the type:
            // Console::WriteLine in C++ and Console.WriteLine in Delphi, with the string in double
            // or single quotes.
            MethodInvokeExpression call = new MethodInvokeExpression { Method = new MethodReferenceExpression { Method = writeLine, Target = new TypeReferenceExpression { Type = Console } } };
            call.Arguments.Add(Literal("done"));

            MethodDeclaration sum = Method(demo, "Sum", Int32, count);
            // Static makes C++ write public: static and Delphi write class function Demo.Sum.
            sum.Static = true;
            // The first statement assigns to a declaration, so C++ writes int total = 0; in place;
            // Delphi writes total := 0; and turns the return into Exit(total).
            sum.Body = Block(
                Assign(new VariableDeclarationExpression { Variable = total }, Literal(0)),
                loop,
                new ExpressionStatement { Expression = call },
                new MethodReturnStatement { Expression = Total() });
            return sum;
        }

        // public class Point { private int x; public Point(int x); public int Length(); public int X { get; } }
        private static TypeDeclaration Point()
        {
            TypeDeclaration point = new TypeDeclaration { Namespace = "Demo", Name = "Point", Visibility = TypeVisibility.Public, BaseType = Object };
            point.Fields.Add(new FieldDeclaration { Name = "x", FieldType = Int32, Visibility = FieldVisibility.Private, DeclaringType = point });
            // .ctor is the constructor name: C++ writes Point(int x) with no return type, and
            // Delphi writes constructor Create(x: Integer).
            MethodDeclaration ctor = Method(point, ".ctor", Void, new ParameterDeclaration { Name = "x", ParameterType = Int32 });
            ctor.HasThis = true;
            MethodDeclaration length = Method(point, "Length", Int32);
            length.HasThis = true;
            // get_X is marked SpecialName and bound as the getter of property X. C++ shows it only
            // inside the property block, as int get(), while Delphi lists it as a function and
            // names it in read get_X.
            MethodDeclaration getX = Method(point, "get_X", Int32);
            getX.HasThis = true;
            getX.SpecialName = true;
            point.Methods.Add(ctor);
            point.Methods.Add(length);
            point.Methods.Add(getX);
            point.Properties.Add(new PropertyDeclaration { Name = "X", PropertyType = Int32, GetMethod = getX, DeclaringType = point });
            return point;
        }

        [Fact]
        public void CppWritesMethodAndType()
        {
            // Writes the method alone, with its body; the empty else branch of the if leaves
            // nothing in the output.
            Assert.Equal(
                "public: static int Sum(int count)\n" +
                "{\n" +
                "    int total = 0;\n" +
                "    for (int i = 0; i < count; i++)\n" +
                "    {\n" +
                "        if (i % 2 == 0 && i > 2)\n" +
                "        {\n" +
                "            total = total + i;\n" +
                "        }\n" +
                "    }\n" +
                "    Console::WriteLine(\"done\");\n" +
                "    return total;\n" +
                "}\n",
                Write(new Cpp(), false, true, w => w.WriteMethodDeclaration(Sum())));

            // Writes the type with method bodies off: members fall under private: and public:
            // labels, and the class closes with };.
            Assert.Equal(
                "public ref class Point\n" +
                "{\n" +
                "private:\n" +
                "    int x;\n" +
                "public:\n" +
                "    Point(int x);\n" +
                "    int Length();\n" +
                "    property int X\n" +
                "    {\n" +
                "        int get();\n" +
                "    }\n" +
                "};\n",
                Write(new Cpp(), true, false, w => w.WriteTypeDeclaration(Point())));
        }

        [Fact]
        public void DelphiWritesMethodAndType()
        {
            // Locals move to the var section, the counting loop becomes "to count - 1", the
            // comparisons inside "and" keep their parentheses.
            Assert.Equal(
                "class function Demo.Sum(count: Integer): Integer;\n" +
                "var\n" +
                "    total: Integer;\n" +
                "    i: Integer;\n" +
                "begin\n" +
                "    total := 0;\n" +
                "    for i := 0 to count - 1 do\n" +
                "    begin\n" +
                "        if ((i mod 2 = 0) and (i > 2)) then\n" +
                "        begin\n" +
                "            total := total + i;\n" +
                "        end;\n" +
                "    end;\n" +
                "    Console.WriteLine('done');\n" +
                "    Exit(total);\n" +
                "end;\n",
                Write(new Delphi(), false, true, w => w.WriteMethodDeclaration(Sum())));

            // In Delphi the class sits in a type block as Point = class, with the field under
            // strict private.
            Assert.Equal(
                "type\n" +
                "    Point = class\n" +
                "    strict private\n" +
                "        x: Integer;\n" +
                "    public\n" +
                "        constructor Create(x: Integer);\n" +
                "        function Length: Integer;\n" +
                "        function get_X: Integer;\n" +
                "        property X: Integer read get_X;\n" +
                "    end;\n",
                Write(new Delphi(), true, false, w => w.WriteTypeDeclaration(Point())));
        }

        [Fact]
        public void DelphiWritesStatementsItHasNoSyntaxFor()
        {
            // x and i are only referenced, never declared, and the block goes through
            // WriteStatement rather than a method, so the output has no var section and starts
            // with begin.
            VariableDeclaration x = new VariableDeclaration { Name = "x", VariableType = Int32 };
            VariableDeclaration i = new VariableDeclaration { Name = "i", VariableType = Int32 };
            IExpression X() => new VariableReferenceExpression { Variable = new VariableReference(x) };
            IExpression I() => new VariableReferenceExpression { Variable = new VariableReference(i) };

            // switch (x) { case 1: case 2: x = 1; break; default: x = 2; break; }
            SwitchStatement choice = new SwitchStatement { Expression = X() };
            // case 1: case 2: is modeled as one ConditionCase whose condition is 1 || 2; Delphi
            // writes that as the label list 1, 2.
            choice.Cases.Add(new ConditionCase { Condition = Binary(Literal(1), BinaryOperator.BooleanOr, Literal(2)), Body = Block(Assign(X(), Literal(1)), new BreakStatement()) });
            // The DefaultCase becomes the else branch of case.
            choice.Cases.Add(new DefaultCase { Body = Block(Assign(X(), Literal(2)), new BreakStatement()) });
            // try { x = 1; } catch (Exception e) { x = 2; } finally { x = 3; }
            TryCatchFinallyStatement guarded = new TryCatchFinallyStatement { Try = Block(Assign(X(), Literal(1))), Finally = Block(Assign(X(), Literal(3))) };
            // The catch variable e of type Exception gives on e: Exception do inside the except
            // part.
            guarded.CatchClauses.Add(new CatchClause { Variable = new VariableDeclaration { Name = "e", VariableType = new TypeReference { Namespace = "System", Name = "Exception" } }, Body = Block(Assign(X(), Literal(2))) });
            // for (i = 10; i != 0; i--) { x = x + i; }
            ForStatement countdown = new ForStatement
            {
                Initializer = Assign(I(), Literal(10)),
                Condition = Binary(I(), BinaryOperator.ValueInequality, Literal(0)),
                Increment = new ExpressionStatement { Expression = new UnaryExpression { Operator = UnaryOperator.PostDecrement, Expression = I() } },
                Body = Block(Assign(X(), Binary(X(), BinaryOperator.Add, I()))),
            };

            // A case branch ends without Break (which would leave a loop), try..except sits
            // in try..finally, a for loop that does not count is a while loop, i-- is Dec(i).
            Assert.Equal(
                "begin\n" +
                "    case x of\n" +
                "        1, 2:\n" +
                "        begin\n" +
                "            x := 1;\n" +
                "        end;\n" +
                "    else\n" +
                "        begin\n" +
                "            x := 2;\n" +
                "        end;\n" +
                "    end;\n" +
                "    try\n" +
                "        try\n" +
                "            x := 1;\n" +
                "        except\n" +
                "            on e: Exception do\n" +
                "            begin\n" +
                "                x := 2;\n" +
                "            end;\n" +
                "        end;\n" +
                "    finally\n" +
                "        x := 3;\n" +
                "    end;\n" +
                "    i := 10;\n" +
                "    while (i <> 0) do\n" +
                "    begin\n" +
                "        x := x + i;\n" +
                "        Dec(i);\n" +
                "    end;\n" +
                "end;\n",
                Write(new Delphi(), false, true, w => w.WriteStatement(Block(choice, guarded, countdown))));
        }

        [Fact]
        public void ILWritesInstructionsLocalsAndTryBlocks()
        {
            // .locals (int32 n); try { n = 1; Console.WriteLine("x"); leave } finally { endfinally } ret
            TypeDeclaration demo = new TypeDeclaration { Namespace = "Demo", Name = "Demo", Visibility = TypeVisibility.Public };
            // Static and HideBySignature produce hidebysig static in the header, and a void method
            // with no parameters prints as void Run().
            MethodDeclaration run = Method(demo, "Run", Void);
            run.Static = true;
            run.HideBySignature = true;
            MethodReference writeLine = new MethodReference { Name = "WriteLine", DeclaringType = new TypeReference { Namespace = "System", Name = "Console", Owner = new AssemblyReference { Name = "mscorlib" } }, ReturnType = new MethodReturnType { Type = Void } };
            writeLine.Parameters.Add(new ParameterDeclaration { ParameterType = String });
            // MaxStack gives .maxstack 1 and InitializeLocalVariables gives the init in .locals
            // init; the single local prints with its index [0], the type int32 and the name n.
            MethodBody body = new MethodBody { MaxStack = 1, InitializeLocalVariables = true };
            body.LocalVariables.Add(new VariableDeclaration { Name = "n", VariableType = Int32 });
            // The offsets follow the encoded sizes: ldc.i4.1, stloc.0 and endfinally take one byte
            // each, ldstr and call take five (opcode plus a 4-byte token) and leave.s takes two,
            // giving 0, 1, 2, 7, 12, 14, 15. Each offset prints in hex as its label, so 12 becomes
            // L_000C.
            body.Instructions.Add(new Instruction { Offset = 0, Code = OpCodes.Ldc_I4_1.Value });
            body.Instructions.Add(new Instruction { Offset = 1, Code = OpCodes.Stloc_0.Value });
            body.Instructions.Add(new Instruction { Offset = 2, Code = OpCodes.Ldstr.Value, Value = "x" });
            // The operand is a method reference, printed as its return type, then [mscorlib] taken
            // from the Console reference's owner, then Type::Name and the parameter types.
            body.Instructions.Add(new Instruction { Offset = 7, Code = OpCodes.Call.Value, Value = writeLine });
            // The leave.s operand is the target offset 15, printed as the label L_000F of the ret.
            body.Instructions.Add(new Instruction { Offset = 12, Code = OpCodes.Leave_S.Value, Value = 15 });
            body.Instructions.Add(new Instruction { Offset = 14, Code = OpCodes.Endfinally.Value });
            body.Instructions.Add(new Instruction { Offset = 15, Code = OpCodes.Ret.Value });
            // The try region covers offsets 0 to 13 (length 14) and the handler the single byte at
            // 14. The writer wraps those instructions in .try and finally blocks and leaves the
            // ret at 15 outside both.
            body.ExceptionHandlers.Add(new CodeModel.Memory.ExceptionHandler { Type = ExceptionHandlerType.Finally, TryOffset = 0, TryLength = 14, HandlerOffset = 14, HandlerLength = 1 });
            run.Body = body;

            Assert.Equal(
                ".method public hidebysig static void Run() cil managed\n" +
                "{\n" +
                "    .maxstack 1\n" +
                "    .locals init (\n" +
                "        [0] int32 n)\n" +
                "    .try\n" +
                "    {\n" +
                "        L_0000: ldc.i4.1\n" +
                "        L_0001: stloc.0\n" +
                "        L_0002: ldstr \"x\"\n" +
                "        L_0007: call void [mscorlib]System.Console::WriteLine(string)\n" +
                "        L_000C: leave.s L_000F\n" +
                "    }\n" +
                "    finally\n" +
                "    {\n" +
                "        L_000E: endfinally\n" +
                "    }\n" +
                "    L_000F: ret\n" +
                "}\n",
                Write(new ILLanguage(), false, true, w => w.WriteMethodDeclaration(run)));
        }

        [Fact]
        public void ILListsRealInstructionsOfBuiltAssembly()
        {
            // Builds a new file name in the temp folder on each run, so runs do not overwrite each
            // other's output.
            string file = Path.Combine(Path.GetTempPath(), "ILCppDelphiTests" + Guid.NewGuid().ToString("N") + ".dll");
            // /optimize+ keeps the compiler from emitting nop instructions, so the body is exactly
            // the five instructions expected below.
            CompilerParameters parameters = new CompilerParameters { OutputAssembly = file, CompilerOptions = "/optimize+" };
            // The compiler turns "Hi " + name into a call to String.Concat(string, string).
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "namespace Sample { public class Greeter { public static void Greet(string name) { System.Console.WriteLine(\"Hi \" + name); } } }");
            // The compiler's errors form the assertion message, so a failed build shows why it
            // failed.
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));

            // AssemblyManager2 loads the built file; Greeter and Greet are then picked by name
            // from the first module.
            IAssembly assembly = new AssemblyManager2().LoadFile(file);
            ITypeDeclaration greeter = assembly.Modules[0].Types.Cast<ITypeDeclaration>().Single(t => t.Name == "Greeter");
            IMethodDeclaration greet = greeter.Methods.Cast<IMethodDeclaration>().Single(m => m.Name == "Greet");

            // The body is 17 bytes with no locals, which fits the tiny method header. That header
            // implies a max stack of 8, so .maxstack 8 shows even though the code needs at most
            // two slots.
            Assert.Equal(
                ".method public hidebysig static void Greet(string name) cil managed\n" +
                "{\n" +
                "    .maxstack 8\n" +
                "    L_0000: ldstr \"Hi \"\n" +
                "    L_0005: ldarg.0\n" +
                "    L_0006: call string [mscorlib]System.String::Concat(string, string)\n" +
                "    L_000B: call void [mscorlib]System.Console::WriteLine(string)\n" +
                "    L_0010: ret\n" +
                "}\n",
                Write(new ILLanguage(), false, true, w => w.WriteMethodDeclaration(greet)));
        }
    }
}
