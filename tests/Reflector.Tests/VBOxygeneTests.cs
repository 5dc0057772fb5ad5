/*
 * Checks the Visual Basic and Oxygene writers by building code-model trees by hand and comparing
 * the exact text written. The trees are a summing method with a counted for loop, a small class
 * with a field, a method and a read-only property, and a for loop that has no counting form. Write
 * drives a language's writer into a DefaultFormatter with bodies switched on and returns the text
 * with "\n" line ends. Each test passes the same trees to both languages, so the two expected
 * strings show how each one maps the same construct.
 */
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;
using Reflector.Formatting;
using Reflector.NS048;
using Xunit;

namespace Reflector.Tests
{
    public class VBOxygeneTests
    {
        /// <summary>
        /// These type references are shared by every tree the tests build; the writers print
        /// System.Int32 as Integer.
        /// </summary>
        private static readonly TypeReference Int32 = new TypeReference { Namespace = "System", Name = "Int32" };
        private static readonly TypeReference Void = new TypeReference { Namespace = "System", Name = "Void" };

        private static LiteralExpression Literal(object value) => new LiteralExpression { Value = value };

        private static BinaryExpression Binary(IExpression left, BinaryOperator op, IExpression right) =>
            new BinaryExpression { Left = left, Operator = op, Right = right };

        private static BlockStatement Block(params IStatement[] statements)
        {
            BlockStatement block = new BlockStatement();
            block.Statements.AddRange(statements);
            return block;
        }

        private static ExpressionStatement Assign(IExpression target, IExpression value) =>
            new ExpressionStatement { Expression = new AssignExpression { Target = target, Expression = value } };

        // int Sum(int n) { int total = 0; for (int i = 0; i < n; i++) { if (i % 2 == 0) { total = total + Math.Max(i, 1); } } return total; }
        private static MethodDeclaration SumMethod()
        {
            ParameterDeclaration n = new ParameterDeclaration { Name = "n", ParameterType = Int32 };
            VariableDeclaration total = new VariableDeclaration { Name = "total", VariableType = Int32 };
            VariableDeclaration i = new VariableDeclaration { Name = "i", VariableType = Int32 };
            // These local functions build a new reference expression on every call, so each place
            // in the tree gets its own node.
            IExpression I() => new VariableReferenceExpression { Variable = i };
            IExpression Total() => new VariableReferenceExpression { Variable = total };
            MethodReference max = new MethodReference { Name = "Max", DeclaringType = new TypeReference { Namespace = "System", Name = "Math" } };
            // The target is a type reference to Math, so the call is written as Math.Max(i, 1).
            MethodInvokeExpression call = new MethodInvokeExpression { Method = new MethodReferenceExpression { Method = max, Target = new TypeReferenceExpression { Type = (ITypeReference) max.DeclaringType } } };
            call.Arguments.AddRange(new IExpression[] { I(), Literal(1) });
            // Start 0, condition i < n and step i++ give the counting form. A strict < with step 1
            // makes the inclusive upper bound n - 1, as in "For i As Integer = 0 To n - 1" and
            // "for i: Integer := 0 to n - 1".
            ForStatement loop = new ForStatement
            {
                Initializer = Assign(new VariableDeclarationExpression { Variable = i }, Literal(0)),
                Condition = Binary(I(), BinaryOperator.LessThan, new ArgumentReferenceExpression { Parameter = n }),
                Increment = new ExpressionStatement { Expression = new UnaryExpression { Operator = UnaryOperator.PostIncrement, Expression = I() } },
                Body = Block(new ConditionStatement
                {
                    Condition = Binary(Binary(I(), BinaryOperator.Modulus, Literal(2)), BinaryOperator.ValueEquality, Literal(0)),
                    Then = Block(Assign(Total(), Binary(Total(), BinaryOperator.Add, call))),
                    Else = Block()
                })
            };
            MethodDeclaration method = new MethodDeclaration { Name = "Sum", Visibility = MethodVisibility.Public, ReturnType = new MethodReturnType { Type = Int32 } };
            method.Parameters.Add(n);
            // A declaration expression as the assignment target is written as a declaration with
            // initializer, such as "Dim total As Integer = 0".
            method.Body = Block(Assign(new VariableDeclarationExpression { Variable = total }, Literal(0)), loop, new MethodReturnStatement { Expression = Total() });
            return method;
        }

        // public class Counter { private int count; public void Add(int value) { this.count = this.count + value; } public int Count { get { return this.count; } } }
        private static TypeDeclaration CounterType()
        {
            // The base type is System.Object, and the expected output has no base class, so an
            // Object base is not written.
            TypeDeclaration type = new TypeDeclaration { Namespace = "Demo", Name = "Counter", Visibility = TypeVisibility.Public, BaseType = new TypeReference { Namespace = "System", Name = "Object" } };
            FieldDeclaration count = new FieldDeclaration { Name = "count", FieldType = Int32, Visibility = FieldVisibility.Private, DeclaringType = type };
            IExpression Count() => new FieldReferenceExpression { Field = count, Target = new ThisReferenceExpression() };
            ParameterDeclaration value = new ParameterDeclaration { Name = "value", ParameterType = Int32 };
            MethodDeclaration add = new MethodDeclaration { Name = "Add", Visibility = MethodVisibility.Public, ReturnType = new MethodReturnType { Type = Void }, DeclaringType = type };
            add.Parameters.Add(value);
            add.Body = Block(Assign(Count(), Binary(Count(), BinaryOperator.Add, new ArgumentReferenceExpression { Parameter = value })));
            // The getter is a special-name method. VB writes its body only inside the property,
            // while Oxygene lists it as a method and names it in the property's read clause.
            MethodDeclaration getter = new MethodDeclaration { Name = "get_Count", SpecialName = true, Visibility = MethodVisibility.Public, ReturnType = new MethodReturnType { Type = Int32 }, DeclaringType = type };
            getter.Body = Block(new MethodReturnStatement { Expression = Count() });
            type.Fields.Add(count);
            type.Methods.Add(add);
            type.Methods.Add(getter);
            // With no SetMethod, VB writes the property as ReadOnly.
            type.Properties.Add(new PropertyDeclaration { Name = "Count", PropertyType = Int32, GetMethod = getter, DeclaringType = type });
            return type;
        }

        private static string Write(ILanguage language, System.Action<ILanguageWriter> write)
        {
            DefaultFormatter formatter = new DefaultFormatter();
            TextBuffer configuration = new TextBuffer();
            // Both switches are set so the writers emit method and type bodies and not just their
            // signatures.
            configuration["ShowTypeDeclarationBody"] = "true";
            configuration["ShowMethodDeclarationBody"] = "true";
            write(language.GetWriter(formatter, configuration));
            // CRLF becomes "\n", so the expected strings do not depend on the formatter's line
            // ending.
            return formatter.ToString().Replace("\r\n", "\n");
        }

        [Fact]
        public void VisualBasicWritesMethodAndType()
        {
            VB vb = new VB();
            // The three properties are compared together as one tuple.
            Assert.Equal(("Visual Basic", ".vb", true), (vb.Name, vb.FileExtension, vb.Translate));
            Assert.Equal(
                "Public Function Sum(ByVal n As Integer) As Integer\n" +
                "    Dim total As Integer = 0\n" +
                "    For i As Integer = 0 To n - 1\n" +
                "        If i Mod 2 = 0 Then\n" +
                "            total = total + Math.Max(i, 1)\n" +
                "        End If\n" +
                "    Next\n" +
                "    Return total\n" +
                "End Function\n",
                Write(vb, w => w.WriteMethodDeclaration(SumMethod())));
            // VB writes members in groups headed ' Methods, ' Properties and ' Fields, in that
            // order, with a blank line between groups.
            Assert.Equal(
                "Public Class Counter\n" +
                "    ' Methods\n" +
                "    Public Sub Add(ByVal value As Integer)\n" +
                "        Me.count = Me.count + value\n" +
                "    End Sub\n" +
                "\n" +
                "    ' Properties\n" +
                "    Public ReadOnly Property Count As Integer\n" +
                "        Get\n" +
                "            Return Me.count\n" +
                "        End Get\n" +
                "    End Property\n" +
                "\n" +
                "    ' Fields\n" +
                "    Private count As Integer\n" +
                "End Class\n",
                Write(vb, w => w.WriteTypeDeclaration(CounterType())));
        }

        [Fact]
        public void OxygeneWritesMethodAndType()
        {
            Oxygene oxygene = new Oxygene();
            Assert.Equal(("Oxygene", ".pas", true), (oxygene.Name, oxygene.FileExtension, oxygene.Translate));
            Assert.Equal(
                "method Sum(n: Integer): Integer;\n" +
                "begin\n" +
                "    var total: Integer := 0;\n" +
                "    for i: Integer := 0 to n - 1 do begin\n" +
                "        if i mod 2 = 0 then begin\n" +
                "            total := total + Math.Max(i, 1);\n" +
                "        end;\n" +
                "    end;\n" +
                "    exit total;\n" +
                "end;\n",
                Write(oxygene, w => w.WriteMethodDeclaration(SumMethod())));
            // Oxygene groups members by visibility: a private section, then a public one.
            Assert.Equal(
                "Counter = public class\n" +
                "private\n" +
                "    var count: Integer;\n" +
                "public\n" +
                "    method Add(value: Integer);\n" +
                "    begin\n" +
                "        self.count := self.count + value;\n" +
                "    end;\n" +
                "    method get_Count: Integer;\n" +
                "    begin\n" +
                "        exit self.count;\n" +
                "    end;\n" +
                "    property Count: Integer read get_Count;\n" +
                "end;\n",
                Write(oxygene, w => w.WriteTypeDeclaration(CounterType())));
        }

        // for (x = 10; x != 0; x--) { if (x == 5) { continue; } switch (x) { case 1: case 2: x = 3; break; } }
        // has no counting form: the loop turns into a while loop, and its continue must run the
        // decrement first; the break that ends the case is dropped.
        [Fact]
        public void ForLoopWithoutCountingFormKeepsIncrementBeforeContinue()
        {
            VariableDeclaration x = new VariableDeclaration { Name = "x", VariableType = Int32 };
            IExpression X() => new VariableReferenceExpression { Variable = x };
            SwitchStatement select = new SwitchStatement { Expression = X() };
            // The case condition 1 || 2 is written as a list of values, "Case 1, 2" and "1, 2:".
            // The trailing break does not appear in either output.
            select.Cases.Add(new ConditionCase { Condition = Binary(Literal(1), BinaryOperator.BooleanOr, Literal(2)), Body = Block(Assign(X(), Literal(3)), new BreakStatement()) });
            // x != 0 with a decrement is not a counting loop. The expected text puts the decrement
            // both before the continue and at the end of the body, so every path through the loop
            // still steps x.
            ForStatement loop = new ForStatement
            {
                Initializer = Assign(X(), Literal(10)),
                Condition = Binary(X(), BinaryOperator.ValueInequality, Literal(0)),
                Increment = new ExpressionStatement { Expression = new UnaryExpression { Operator = UnaryOperator.PostDecrement, Expression = X() } },
                Body = Block(new ConditionStatement { Condition = Binary(X(), BinaryOperator.ValueEquality, Literal(5)), Then = Block(new ContinueStatement()) }, select)
            };
            Assert.Equal(
                "x = 10\nDo While x <> 0\n    If x = 5 Then\n        x -= 1\n        Continue Do\n    End If\n" +
                "    Select Case x\n        Case 1, 2\n            x = 3\n    End Select\n    x -= 1\nLoop\n",
                Write(new VB(), w => w.WriteStatement(loop)));
            // Oxygene writes the decrement as dec(x) where VB writes x -= 1.
            Assert.Equal(
                "x := 10;\nwhile x <> 0 do begin\n    if x = 5 then begin\n        dec(x);\n        continue;\n    end;\n" +
                "    case x of\n        1, 2: begin\n            x := 3;\n        end;\n    end;\n    dec(x);\nend;\n",
                Write(new Oxygene(), w => w.WriteStatement(loop)));
        }
    }
}
