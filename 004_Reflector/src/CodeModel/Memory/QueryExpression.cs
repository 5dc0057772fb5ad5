/*
 * Models a query expression as a leading from clause followed by a query body, with value equality
 * and hashing over those two parts. ToString joins their texts with a space. StartIlOffset is
 * overridden so the query reports the earliest known offset, comparing its own with that of the
 * from clause's source expression.
 */
using System;
using System.Globalization;
using System.IO;

namespace Reflector.CodeModel.Memory
{
    public class QueryExpression : Expression, IQueryExpression, IExpression, IHasIlOffset
    {
        private IFromClause from;
        private IQueryBody body;

        public override bool Equals(object obj) {
            // tackle obvious comparison
            if (object.ReferenceEquals(this, obj))
                return true;

            // type must match
            IQueryExpression other = obj as IQueryExpression;
            // Non-query objects and null compare unequal. From and Body must be non-null on this
            // instance, because both are dereferenced.
            if (other == null)
                return false;

            // compare from
            if (!this.From.Equals(other.From))
                return false;

            // compare body
            if (!this.Body.Equals(other.Body))
                return false;

            return true;
        }

        public override int GetHashCode() {
            int basicHash = this.From.GetHashCode();
            return basicHash + this.Body.GetHashCode();
        }

        public override string ToString() {
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture)) {
                writer.Write(this.From.ToString());

                writer.Write(" ");

                writer.Write(this.Body.ToString());

                return writer.ToString();
            }
        }

        public IQueryBody Body {
            get
            {
                return body;
            }
            set
            {
                body = value;
            }
        }


        public IFromClause From {
            get {
                return from;
            }
            set {
                from = value;
            }
        }

        public override int StartIlOffset {
            get {
                // the query's own index
                int queryIndex = base.StartIlOffset;

                // if the from expression starts earlier, use that index
                int fromIndex = from.Expression.StartIlOffset;
                // Negative offsets count as unknown. Traces: own 10 and from 4 gives 4; own 10 and
                // from -1 gives 10; own 10 and from 12 gives 10; own -1 gives the from offset,
                // which may itself be -1. The from clause and its Expression must be set, since
                // both are dereferenced before this test.
                if (queryIndex >= 0) {
                    if (fromIndex < 0 || fromIndex >= queryIndex) {
                        return queryIndex;
                    }
                }
                return fromIndex;
            }
        }
    }
}
