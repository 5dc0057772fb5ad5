using System.Drawing;
using Reflector.Execution;
using Reflector.NS058;

namespace Reflector.NS064
{
	/// <summary>
	/// A command of the query editor: it works on the editor form it was made for. Buttons are the
	/// command bar buttons that start it, and Image is its picture for a toolbar.
	/// </summary>
	internal abstract class QueryCommandBase : IRunnable
	{
		private FrmQuery owner;
		private ICommandBarButton[] buttons;
		private Image image;

		protected QueryCommandBase(FrmQuery owner, ICommandBarButton[] buttons)
		{
			this.owner = owner;
			this.buttons = buttons;
		}

		protected QueryCommandBase(FrmQuery owner, Image image, ICommandBarButton[] buttons)
			: this(owner, buttons)
		{
			this.image = image;
		}

		public FrmQuery Owner
		{
			get { return this.owner; }
		}

		public ICommandBarButton[] Buttons
		{
			get { return this.buttons; }
		}

		public Image Image
		{
			get { return this.image; }
		}

		public abstract void Run();
	}
}
