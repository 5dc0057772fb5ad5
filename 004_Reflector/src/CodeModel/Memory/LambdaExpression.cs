/*
 * Represents a lambda expression in memory: a parameter list, a body expression, an optional
 * captured method declaration and an IL offset. Equality and hashing look only at the parameters,
 * compared position by position. Two lambdas with equal parameter lists but different bodies
 * therefore count as equal and hash alike. ToString renders the parameters and body in C# arrow
 * form.
 */
using System;
using System.IO;
using System.Globalization;

namespace Reflector.CodeModel.Memory
{
    public class LambdaExpression : ILambdaExpression
    {
        private IVariableDeclarationCollection parameters;
        private IExpression body;
        private IMethodDeclaration capturedMethodDeclaration;

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            
            ILambdaExpression le = obj as ILambdaExpression;
            if (le != null)
            {
                // Differing counts end the check early. Otherwise each pair at the same index must
                // be Equals, and two empty lists are equal.
                if (this.Parameters.Count != le.Parameters.Count) return false;
                for (int i = 0; i < this.Parameters.Count; i++)
                {
                    if (!this.Parameters[i].Equals(le.Parameters[i])) return false;
                }
                
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Combines the parameter count and each parameter's hash code, matching Equals.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // Seeding with the count and folding each parameter's hash in with 31 keeps the
                // hash consistent with Equals. For example, no parameters gives 0, and one
                // parameter hashing to 5 gives 1*31+5 = 36.
                int hash = this.Parameters.Count;
                for (int i = 0; i < this.Parameters.Count; i++)
                    hash = hash * 31 + this.Parameters[i].GetHashCode();
                return hash;
            }
        }

        public override string ToString()
        {
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                // Two parameters printing as a and b, with a body printing as x, produce "(a, b)
                // => x".
                writer.Write("(");
                for (int i = 0; i < this.Parameters.Count; i++)
                {
                    if (i != 0)
                        writer.Write(", ");
                    writer.Write(this.Parameters[i].ToString());

                }
                writer.Write(")");
                writer.Write(" => ");
                writer.Write(this.Body.ToString());

                return writer.ToString();
            }
        }


        public IExpression Body
        {
            get { return this.body; }
            set { this.body = value; }
        }

        public IMethodDeclaration CapturedMethodDeclaration
        {
            get { return this.capturedMethodDeclaration; }
            set { this.capturedMethodDeclaration = value; }
        }

        public int IlOffset
        {
            get { return ilOffset; }
            set { ilOffset = value; }
        }
        /// <summary>
        /// Holds -1 until a caller assigns an offset.
        /// </summary>
        private int ilOffset = -1;

        public IVariableDeclarationCollection Parameters
        {
            get
            {
                // Created on first read, so callers can add parameters without assigning a
                // collection first. The same instance is returned afterwards.
                if (this.parameters == null)
                    this.parameters = new VariableDeclarationCollection();
                return this.parameters;
            }
        }

        public int StartIlOffset
        {
            // Fixed at -2 whatever IlOffset holds.
            get { return -2; }
        }
    }
}
