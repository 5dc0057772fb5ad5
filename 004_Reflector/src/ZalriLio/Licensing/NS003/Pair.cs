/*
 * An immutable pair of values with equality over both parts, a hash combining both, and a "{ a =
 * first, m = second }" text form.
 */
namespace ZalriLio.Licensing.NS003
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    internal class Pair<T1, T2>
    {
        private readonly T1 first;
        private readonly T2 second;

        public Pair(T1 first, T2 second)
        {
            this.first = first;
            this.second = second;
        }

        /// <summary>
        /// Null, or an object that is not a Pair&lt;T1, T2&gt;, gives false. Parts compare with
        /// their default equality comparers, so two null parts compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Pair<T1, T2> other = obj as Pair<T1, T2>;
            return (((other != null) && EqualityComparer<T1>.Default.Equals(this.first, other.first)) && EqualityComparer<T2>.Default.Equals(this.second, other.second));
        }

        public override int GetHashCode()
        {
            // Combines the two part hashes by multiply-and-add, so swapping the parts usually
            // changes the result. In an unchecked context, the products wrap around on overflow.
            int hashCode = -2007400528;
            hashCode = (hashCode * -1521134295) + EqualityComparer<T1>.Default.GetHashCode(this.first);
            return ((hashCode * -1521134295) + EqualityComparer<T2>.Default.GetHashCode(this.second));
        }

        public T1 First() =>
            this.first;

        public T2 Second() =>
            this.second;

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("{ a = ");
            builder.Append(this.first);
            builder.Append(", m = ");
            builder.Append(this.second);
            builder.Append(" }");
            return builder.ToString();
        }
    }
}
