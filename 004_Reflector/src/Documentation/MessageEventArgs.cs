/*
 * Carries the text received through WM_COPYDATA plus a handled flag that starts false; FrmMain
 * turns that flag into the reply sent back.
 */
using System;

namespace Reflector.Documentation
{
	internal sealed class MessageEventArgs : EventArgs
	{
		private string message;
		private bool handled;

		public MessageEventArgs(string message)
		{
			this.message = message;
			this.handled = false;
		}

		public string GetMessage()
		{
			return this.message;
		}

		public bool IsHandled()
		{
			return this.handled;
		}

		public void SetHandled(bool value)
		{
			this.handled = value;
		}
	}
}
