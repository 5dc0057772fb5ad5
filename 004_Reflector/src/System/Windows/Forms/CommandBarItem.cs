/*
 * Base component for command bar entries, holding text, image, tag and visible and enabled states,
 * both of which start true. The setters of Text, Image, Visible and Enabled raise PropertyChanged
 * only when the value actually changes, while Tag is stored without notice. Disposing with
 * disposing true drops the image and text references before the base Component disposes.
 */
namespace System.Windows.Forms
{
	using System.Windows.Threading;
	using System.ComponentModel;

	[DesignTimeVisible(false), ToolboxItem(false)]
	public class CommandBarItem : Component
	{
		private CommandBarItem()
		{
            this.visible = true;
			this.enabled = true;
		}

		public CommandBarItem(System.Drawing.Image image) 
		{
            this.visible = true;
			this.enabled = true;
            this.image = image;
		}

		public CommandBarItem(string text)
		{
            this.visible = true;
			this.enabled = true;
            this.text = text;
		}

		public CommandBarItem(System.Drawing.Image image, string text) 
		{
			this.visible = true;
			this.enabled = true;
			this.text = text;
            this.image = image;
		}

		protected override void Dispose(bool disposing)
		{
            if (disposing)
            {
                this.image = null;
                this.text = null;
            }
			base.Dispose (disposing);
		}

		/// <summary>
		/// Handlers run synchronously on the calling thread, in the order they subscribed.
		/// </summary>
		protected virtual void OnPropertyChanged(PropertyChangedEventArgs p0)
		{
			if (this.propertyChanged != null)
				this.propertyChanged(this, p0);
		}

		public virtual bool Enabled
		{
			get{return this.enabled;}
			set
			{
				if (this.enabled != value)
				{
					this.enabled = value;
					// The event carries the name "IsEnabled", not "Enabled", so listeners must
					// compare against that string; Visible likewise reports "IsVisible".
					this.OnPropertyChanged(new PropertyChangedEventArgs("IsEnabled"));
				}
			}
		}

		public System.Drawing.Image Image
		{
			get{return this.image;}
			set
			{
				// Images compare by reference, so assigning an equal but separate image still
				// raises the event; Text, by contrast, compares string contents.
				if (value != this.image)
				{
					this.image = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs("Image"));
				}
			}
		}

		public virtual object Tag
		{
			get{return this.tag;}
			set{this.tag = value;}
		}

		public string Text
		{
			get{return this.text;}
			set
			{
				if (value != this.text)
				{
					this.text = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs("Text"));
				}
			}
		}

		public virtual bool Visible
		{
			get{return this.visible;}
			set
			{
				if (value != this.visible)
				{
					this.visible = value;
					this.OnPropertyChanged(new PropertyChangedEventArgs("IsVisible"));
				}
			}
		}

		private System.Drawing.Image image;
		private string text;
		private bool visible;
		private bool enabled;
		private object tag;

		private PropertyChangedEventHandler propertyChanged;
		
		public event PropertyChangedEventHandler PropertyChanged
		{
			add{this.propertyChanged += value;}
			remove{this.propertyChanged -= value;}
		}
	}
}
