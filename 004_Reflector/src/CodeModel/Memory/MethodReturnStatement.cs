/*
 * Models a return statement whose value expression may be null, meaning a bare "return;".
 * Equality, hash and ToString each handle the null case explicitly, and the start offset is the
 * earlier known offset of the statement and its value.
 */
namespace Reflector.CodeModel.Memory
{
    using Reflector.CodeModel;
    using System;
    using System.IO;

    public class MethodReturnStatement : Statement, IMethodReturnStatement, IStatement, IHasIlOffset
    {
        private IExpression expression;

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            IMethodReturnStatement statement = obj as IMethodReturnStatement;
            if (statement == null)
            {
                return false;
            }
            // Two bare returns are equal, and a bare return never equals one with a value.
            if (this.Expression != null)
            {
                if (!this.Expression.Equals(statement.Expression))
                {
                    return false;
                }
            }
            else if (statement.Expression != null)
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            if (this.Expression == null)
            {
                // Bare returns all hash to 0, consistent with their mutual equality.
                return 0;
            }
            return this.Expression.GetHashCode();
        }

        public override string ToString()
        {
            using (StringWriter writer = new StringWriter())
            {
                // Output ends with a line break, e.g. "return x;" followed by a newline.
                writer.Write("return");
                if (this.Expression != null)
                {
                    writer.Write(" ");
                    writer.Write(this.Expression.ToString());
                }
                writer.Write(";");
                writer.WriteLine();
                return writer.ToString();
            }
        }

        public IExpression Expression
        {
            get => 
                this.expression;
            set => 
                this.expression = value;
        }

        public override int StartIlOffset
        {
            get
            {
                int startIlOffset = this.IlOffset;
                if (this.expression == null)
                {
                    return startIlOffset;
                }
                int num2 = this.expression.StartIlOffset;
                // Keeps the statement offset unless the value's start is known and earlier.
                // Example: IlOffset 10 with the value at 4 gives 4; with the value at 12 or -1 it
                // gives 10; IlOffset -1 with the value at 4 gives 4.
                if ((num2 < 0) || ((startIlOffset >= 0) && (num2 >= startIlOffset)))
                {
                    return startIlOffset;
                }
                return num2;
            }
        }
    }
}
