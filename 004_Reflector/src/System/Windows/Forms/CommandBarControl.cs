/*
 * Gives command bar items a Click event backed by a private delegate. PerformClick runs the
 * virtual OnClick, which invokes the handlers only when at least one is attached, so derived
 * classes can override OnClick to change or suppress clicks.
 */
namespace System.Windows.Forms
{
	using System;
	using System.ComponentModel;

	[DesignTimeVisible(false), ToolboxItem(false)]
	public abstract class CommandBarControl : CommandBarItem
	{
		protected CommandBarControl(System.Drawing.Image image) : base(image)
		{
		}

		protected CommandBarControl(string text) : base(text)
		{
		}

		protected CommandBarControl(System.Drawing.Image image, string text) : base(image, text)
		{
		}

		protected virtual void OnClick(EventArgs e)
		{
			if (this.click != null)
				this.click(this, e);
		}

		internal void PerformClick(EventArgs e)
		{
			this.OnClick(e);
		}

		private EventHandler click;
		
		public event EventHandler Click
		{
			add{this.click += value;}
			remove{this.click -= value;}
		}
	}
}
