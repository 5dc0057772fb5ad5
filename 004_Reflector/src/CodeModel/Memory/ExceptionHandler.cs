/*
 * Plain mutable record for one exception-handling clause, holding its kind, the offset and length
 * of the protected and handler ranges, a filter offset and a catch type.
 */
using System;

namespace Reflector.CodeModel.Memory
{
	/// <summary>
	/// Every setter stores its value as given, with no range or consistency checks between offsets,
	/// lengths and the handler type.
	/// </summary>
	public class ExceptionHandler : IExceptionHandler
	{
		private ExceptionHandlerType type;
		private int tryOffset;
		private int tryLength;
		private int handlerOffset;
		private int handlerLength;
		private int filterOffset;
		private IType catchType;

		public IType CatchType
		{
			get
			{
				return this.catchType;
			}
			set
			{
				this.catchType = value;
			}
		}
		public int FilterOffset
		{
			get
			{
				return this.filterOffset;
			}
			set
			{
				this.filterOffset = value;
			}
		}
		public int HandlerLength
		{
			get
			{
				return this.handlerLength;
			}
			set
			{
				this.handlerLength = value;
			}
		}
		public int HandlerOffset
		{
			get
			{
				return this.handlerOffset;
			}
			set
			{
				this.handlerOffset = value;
			}
		}
		public int TryLength
		{
			get
			{
				return this.tryLength;
			}
			set
			{
				this.tryLength = value;
			}
		}
		public int TryOffset
		{
			get
			{
				return this.tryOffset;
			}
			set
			{
				this.tryOffset = value;
			}
		}
		public ExceptionHandlerType Type
		{
			get
			{
				return this.type;
			}
			set
			{
				this.type = value;
			}
		}
	}
}
