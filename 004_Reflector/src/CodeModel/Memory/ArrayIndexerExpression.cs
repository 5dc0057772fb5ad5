/*
 * Models an array element access as a target expression plus an ordered list of index expressions.
 * Equality compares the target and then each index in order, ToString renders the Target[i, j]
 * form, and StartIlOffset prefers the target's start offset.
 */
using System;
using System.Globalization;
using System.IO;

using Reflector.CodeModel;
using Reflector.CodeModel.Memory;

namespace Reflector.CodeModel.Memory
{
	public class ArrayIndexerExpression : Expression, IArrayIndexerExpression
	{
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) return true;
			IArrayIndexerExpression expression = obj as IArrayIndexerExpression;
			if (expression != null)
			{
				// The target is compared first, then the indices position by position, so a[x, y]
				// differs from a[y, x].
				if (!this.Target.Equals(expression.Target)) return false;
				if (this.Indices.Count != expression.Indices.Count) return false;
				for (int i = 0; i < this.Indices.Count; i++)
				{
					if (!this.Indices[i].Equals(expression.Indices[i])) return false;
				}
				return true;
			}
			return false;
		}
		
		public override int GetHashCode()
		{
			// Hashes only the target, which stays consistent with Equals because equal expressions
			// have equal targets; different indices just collide.
			return this.Target.GetHashCode();
		}
		
		public override string ToString()
		{
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				writer.Write(this.Target.ToString());
				writer.Write("[");
				for (int i = 0; i < this.Indices.Count;i++)
				{
					// The separator goes before every index but the first; target a with indices x
					// and 1 prints a[x, 1].
					if (i != 0) writer.Write(", ");
					writer.Write(this.Indices[i].ToString());
				}
				writer.Write("]");
				return writer.ToString();
			}
		}
		
		private IExpressionCollection indices;
		public IExpressionCollection Indices
		{
			get
			{
				// Created on first read, so Indices is never null and callers add to the returned
				// collection directly.
				if (this.indices == null)
				{
					this.indices = new ExpressionCollection();
				}
				return this.indices;
			}
		}
		
		public override int StartIlOffset
		{
			get
			{
				// With no target this falls back to the node's own IlOffset; a negative target
				// offset counts as unknown and defers to the base.
				if (this.target == null) return this.IlOffset;
				int offset = this.target.StartIlOffset;
				if (offset >= 0) return offset;
				return base.StartIlOffset;
			}
		}
		
		private IExpression target;
		public IExpression Target
		{
			get
			{
				return this.target;
			}
			set
			{
				this.target = value;
			}
		}
	}
}
