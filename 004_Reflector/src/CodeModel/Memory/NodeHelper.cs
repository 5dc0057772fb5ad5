namespace Reflector.CodeModel.Memory
{
	using System;
	using System.Collections;
	using System.Text;

	/// <summary>
	/// Pieces shared by the expression, statement and query clause classes.
	/// </summary>
	internal static class NodeHelper
	{
		/// <summary>
		/// The smallest non-negative offset among own and the start offsets of the parts; parts
		/// may be nodes, collections of nodes or null. -1 when no offset is known.
		/// </summary>
		public static int Earliest(int own, params object[] parts)
		{
			int result = own;
			foreach (object part in parts)
			{
				int offset = (part is ICollection) ? Earliest(-1, ToArray((ICollection) part)) : (part is IHasIlOffset) ? ((IHasIlOffset) part).StartIlOffset : -1;
				if ((offset >= 0) && ((result < 0) || (offset < result)))
				{
					result = offset;
				}
			}
			return result;
		}

		/// <summary>
		/// Same count and equal items in the same order.
		/// </summary>
		public static bool SameItems(ICollection left, ICollection right)
		{
			if (left.Count != right.Count)
			{
				return false;
			}
			object[] leftItems = ToArray(left);
			object[] rightItems = ToArray(right);
			for (int i = 0; i < leftItems.Length; i++)
			{
				if (!object.Equals(leftItems[i], rightItems[i]))
				{
					return false;
				}
			}
			return true;
		}

		public static int Hash(object value)
		{
			return (value != null) ? value.GetHashCode() : 0;
		}

		public static string Join(ICollection items, string separator)
		{
			StringBuilder builder = new StringBuilder();
			foreach (object item in items)
			{
				if (builder.Length != 0)
				{
					builder.Append(separator);
				}
				builder.Append(item);
			}
			return builder.ToString();
		}

		/// <summary>
		/// "target.name", or the name alone for a static member.
		/// </summary>
		public static string Member(IExpression target, string name)
		{
			return (target != null) ? target + "." + name : name;
		}

		/// <summary>
		/// A statement as a for-loop part: without its semicolon and line break.
		/// </summary>
		public static string Inline(IStatement statement)
		{
			return (statement != null) ? statement.ToString().TrimEnd().TrimEnd(';') : "";
		}

		private static object[] ToArray(ICollection items)
		{
			object[] array = new object[items.Count];
			items.CopyTo(array, 0);
			return array;
		}
	}
}
