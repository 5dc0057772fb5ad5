/*
 * Represents one join clause of a query as five parts: the range variable, the source after "in",
 * the key expressions on either side of "equals", and an optional "into" variable. Equals compares
 * the parts one by one, ToString renders them in query-syntax order, and GetHashCode combines the
 * three expression parts.
 */
using System;
using System.Globalization;
using System.IO;

namespace Reflector.CodeModel.Memory
{
    public class JoinClause : IJoinClause, IQueryClause
    {
        private IVariableDeclaration variable;
        private IExpression inExpression;
        private IExpression onExpression;
        private IExpression equality;
        private IVariableDeclaration into;

        public override bool Equals(object obj) {
            // tackle obvious comparison
            if (object.ReferenceEquals(this, obj))
                return true;

            // type must match
            IJoinClause other = obj as IJoinClause;
            // Anything that is not an IJoinClause, null included, is unequal.
            if (other == null)
                return false;

            // compare variable
            if (!this.Variable.Equals(other.Variable))
                return false;

            // compare in
            if (!this.In.Equals(other.In))
                return false;

            // compare on
            if (!this.On.Equals(other.On))
                return false;

            // compare equality
            if (!this.Equality.Equals(other.Equality))
                return false;

            // compare into
            if ((this.Into == null) != (other.Into == null))
                return false;

            // Into is the only part allowed to be null. The previous check already rejects a pair
            // where just one side has it, so here both are null or both are set. Variable, In, On
            // and Equality are dereferenced directly and must be non-null on this instance.
            if (this.Into != null && !this.Into.Equals(other.Into))
                return false;

            return true;
        }

        public override int GetHashCode() {
            // Variable and Into are left out of the hash. This stays consistent because Equals
            // requires them to match as well, so equal clauses share In, On and Equality and
            // therefore produce the same sum.
            int basicHash = this.In.GetHashCode();
            basicHash += this.On.GetHashCode();
            return basicHash + this.Equality.GetHashCode();
        }

        public override string ToString() {
            // InvariantCulture keeps the text independent of the current locale. If the parts
            // render as c, customers, c.Id, o.CustomerId and g, the result is "join c in customers
            // on c.Id equals o.CustomerId into g", and the " into g" part appears only when Into
            // is set.
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) {
                writer.Write("join ");

                writer.Write(this.Variable.ToString());

                writer.Write(" in ");

                writer.Write(this.In.ToString());

                writer.Write(" on ");

                writer.Write(this.On.ToString());

                writer.Write(" equals ");

                writer.Write(this.Equality.ToString());

                if (this.Into != null) {
                    writer.Write(" into ");

                    writer.Write(this.Into.ToString());

                }
                return writer.ToString();
            }
        }

        public IExpression Equality {
            get {
                return equality;
            }
            set {
                equality = value;
            }
        }


        public IExpression In {
            get {
                return inExpression;
            }
            set {
                inExpression = value;
            }
        }


        public IVariableDeclaration Into {
            get {
                return into;
            }
            set {
                into = value;
            }
        }


        public IExpression On {
            get {
                return onExpression;
            }
            set {
                onExpression = value;
            }
        }


        public IVariableDeclaration Variable {
            get {
                return variable;
            }
            set {
                variable = value;
            }
        }
    }
}
