/*
 * Abstract base whose subclasses supply a tab's header text, icon image and an attached tag
 * object.
 */
using System;
using System.Windows.Media;

namespace Reflector.Application.UserInterface.CustomControls.ViewModel
{
	abstract class AbstractTabModel : ITabModel
	{
		public abstract String HeaderDisplayString { get; }
		public abstract ImageSource Image { get; }
		public abstract object Tag { get; }
	}
}
