/*
 * Adds a keyboard shortcut to command bar controls and raises PropertyChanged named "Shortcut"
 * only when the assigned value differs from the current one.
 */
namespace System.Windows.Forms
{
	public abstract class CommandBarButtonBase : CommandBarControl
	{
		private Keys shortcut;

		protected CommandBarButtonBase(System.Drawing.Image image) : base(image)
		{
		}

		protected CommandBarButtonBase(string text) : base(text)
		{
		}

		protected CommandBarButtonBase(System.Drawing.Image image, string text) : base(image, text)
		{
		}

		public Keys Shortcut
		{
			get{return this.shortcut;}
			set
			{
				if (value != this.shortcut)
				{
					this.shortcut = value;
					this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Shortcut"));
				}
			}
		}

	}
}
