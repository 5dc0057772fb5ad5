/*
 * Models a yield return statement with an optional expression. Equality and hashing depend only on
 * that expression, it prints itself as source text, and it reports the earlier of its own IL
 * offset and its expression's.
 */
using System;
using System.IO;
using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

#pragma warning disable 429
namespace Reflector.Comparison
{
    internal class YieldReturnStatement : Statement, IMethodYieldReturnStatement, IStatement, IHasIlOffset
    {
        private IExpression expression;

        /// <summary>
        /// Any IMethodYieldReturnStatement can compare equal, not only this class, and two null
        /// expressions count as equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (this == obj)
            {
                return true;
            }
            IMethodYieldReturnStatement other = obj as IMethodYieldReturnStatement;
            if (other == null)
            {
                return false;
            }
            if (this.Expression != null)
            {
                if (!this.Expression.Equals(other.Expression))
                {
                    return false;
                }
            }
            else if (other.Expression != null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Matches Equals: a null expression hashes to 0, as it does for any other null-expression
        /// statement.
        /// </summary>
        public override int GetHashCode()
        {
            return (Expression != null ? Expression.GetHashCode() : 0);
        }

        public override string ToString()
        {
            using (StringWriter stringWriter = new StringWriter())
            {
                stringWriter.Write("yield return");
                if (Expression != null)
                {
                    stringWriter.Write(" ");
                    // The expression prints through its own ToString, giving for example "yield
                    // return x;" followed by a newline.
                    stringWriter.Write(Expression);
                }
                stringWriter.Write(";");
                stringWriter.WriteLine();
                return stringWriter.ToString();
            }
        }

        public IExpression Expression
        {
            get
            {
                return expression;
            }
            set
            {
                expression = value;
            }
        }

        public override int StartIlOffset
        {
            get
            {
                int result = IlOffset;
                if (Expression == null)
                {
                    return result;
                }
                int startIlOffset = Expression.StartIlOffset;
                // Negative offsets are skipped. With IlOffset 10 and expression 4 the result is 4;
                // with IlOffset -1 and expression 7 it is 7.
                if (startIlOffset >= 0 && (result < 0 || startIlOffset < result))
                {
                    return startIlOffset;
                }
                return result;
            }
        }


    }
}
#pragma warning restore 429
