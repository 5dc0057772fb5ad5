/*
 * Holds two read-only values and compares, hashes and prints instances by both values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalriLio.Licensing.NS003
{
	internal class TransparentPair<T1, T2>
	{
		public T1 First() { return this.first; }
		public T2 Second() { return this.second; }
		public TransparentPair(T1 first, T2 second) { this.first = first; this.second = second; }
		readonly T1 first;
		readonly T2 second;
		/// <summary>
		/// Combines each component's default hash with a fixed seed and multiplier, so equal pairs
		/// hash alike. Null components hash as 0.
		/// </summary>
		public override int GetHashCode() {
		  int hash = -153284063;
		  hash = (-1521134295) * hash + EqualityComparer<T1>.Default.GetHashCode(this.first);
		  hash = (-1521134295) * hash + EqualityComparer<T2>.Default.GetHashCode(this.second);
		  return hash;
		}
		public override bool Equals(object obj)
		{
			// The other object must convert to the same closed generic type, and then both
			// components must match under their default comparers.
			TransparentPair<T1, T2> other = obj as TransparentPair<T1, T2>;
			return other != null && EqualityComparer<T1>.Default.Equals(this.first, other.first) && EqualityComparer<T2>.Default.Equals(this.second, other.second);
		}
        /// <summary>
        /// Prints both values with fixed labels; a null value prints as nothing.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{ <>h__TransparentIdentifierf = ");
            sb.Append(this.first);
            sb.Append(", mr = ");
            sb.Append(this.second);
            sb.Append(" }");
            return sb.ToString();
        }
	}
}
