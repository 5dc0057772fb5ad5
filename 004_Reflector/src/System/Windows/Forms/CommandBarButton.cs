/*
 * A clickable command bar button. Its constructors combine text, an optional image, a click
 * handler added to the Click event, and an optional keyboard shortcut.
 */
namespace System.Windows.Forms
{
	using System;
	using System.Windows.Threading;
	using System.ComponentModel;

	[DesignTimeVisible(false), ToolboxItem(false)]
	public class CommandBarButton : CommandBarButtonBase
	{
		/// <summary>
		/// Without arguments the button text is "None".
		/// </summary>
		public CommandBarButton() : this("None")
		{
		}

		public CommandBarButton(string text) : base(text)
		{
		}

		public CommandBarButton(string text, EventHandler clickHandler) : base(text)
		{
			this.Click += clickHandler;
		}

		public CommandBarButton(System.Drawing.Image image, string text, EventHandler clickHandler) : base(image, text)
		{
			this.Click += clickHandler;
		}

		public CommandBarButton(string text, EventHandler clickHandler, Keys shortcut) : base(text)
		{
			this.Click += clickHandler;
            this.Shortcut = shortcut;
		}

		public CommandBarButton(System.Drawing.Image image, string text, EventHandler clickHandler, Keys shortcut) : base(image, text)
		{
			this.Click += clickHandler;
            this.Shortcut = shortcut;
		}
	
		public override string ToString()
		{
			// Wraps the text, so a button with the text Open prints Button(Open).
			return "Button(" + this.Text + ")";
		}
	}
}
