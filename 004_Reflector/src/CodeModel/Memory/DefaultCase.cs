/*
 * Models the default branch of a switch: equality and hashing go through its body, and the text is
 * "default:" and a line break followed by the body's text.
 */
using System;
using System.IO;

using Reflector;
using Reflector.CodeModel;

namespace Reflector.CodeModel.Memory
{
	public class DefaultCase : IDefaultCase
	{
		private IBlockStatement body;
		
		public override bool Equals(object obj)
		{
			if (this == obj) return true;
			IDefaultCase item = obj as IDefaultCase;
			if (item != null) 
			{
				if (!this.Body.Equals(item.Body)) return false;
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Body must be set before hashing or comparing.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Body.GetHashCode();
		}

		public override string ToString()
		{
			using (StringWriter writer = new StringWriter())
			{
				writer.Write("default:");
				writer.WriteLine();
				writer.Write(this.Body.ToString());
				return writer.ToString();
			}
		}

		public IBlockStatement Body
		{
			get { return this.body; }
			set { this.body = value;}
		}
	}
}
