/*
 * Base for code-model statements, storing an IL offset that starts at -1; StartIlOffset reports it
 * through the virtual IlOffset.
 */
namespace Reflector.CodeModel.Memory
{
	using System;

	public abstract class Statement : IStatement, IHasIlOffset
	{
		protected Statement()
		{
		}

		public virtual int IlOffset
		{
			get{return this.ilOffset;}
			set{this.ilOffset = value;}
		}

		public virtual int StartIlOffset
		{
			get{return this.IlOffset;}
		}
		
		private int ilOffset = -1;
	}
}
