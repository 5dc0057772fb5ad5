/*
 * Holds a name, a value and an exception as three slots that callers set and read independently;
 * nothing here links them.
 */
using System;

namespace Reflector.Common
{
	internal sealed class ItemResult
	{
		private string name;
		private object value;
		private Exception exception;

		public ItemResult()
		{
		}

		public Exception													GetException()
		{
			return this.exception;
		}

		public void															SetException(Exception value)
		{
			this.exception = value;
		}

		public string														Name
		{
			get { return this.name; }
			set { this.name = value; }
		}

		public object														Value
		{
			get { return this.value; }
			set { this.value = value; }
		}
	}
}
