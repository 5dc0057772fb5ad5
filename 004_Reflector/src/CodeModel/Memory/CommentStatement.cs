/*
 * Wraps an IComment as a statement whose equality, hash and text all come from that comment, and
 * it reports no IL position.
 */
using System;

namespace Reflector.CodeModel.Memory
{
	public class CommentStatement : ICommentStatement, IHasIlOffset
	{
		private IComment comment;

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
				return true;
			ICommentStatement that = obj as ICommentStatement;
			if (that != null)
			{
				if (!this.Comment.Equals(that.Comment))
					return false;
				return true;
			}
			return false;
		}

		public override int GetHashCode()
		{
			return this.Comment.GetHashCode();
		}

		public override string ToString()
		{
			return this.Comment.ToString();
		}

		public IComment Comment
		{
			get { return this.comment; }
			set { this.comment = value; }
		}

		/// <summary>
		/// Always reads -1 and discards any write, so StartIlOffset is also -1 whatever a caller
		/// assigns.
		/// </summary>
		public int IlOffset
		{
			get { return -1; }
			set { }
		}

		public int StartIlOffset
		{
			get { return this.IlOffset; }
		}
	}
}
