/*
 * Routed event arguments that add a read-only IsVetoed flag to the routed event and source passed
 * through to the base class.
 */
using System.Windows;

namespace Reflector.Application.UserInterface.ComponentModel
{
	#region VetoableRoutedEventArgs class

	internal sealed class VetoableRoutedEventArgs : RoutedEventArgs
	{
		public VetoableRoutedEventArgs()
		{
		}
		
		public VetoableRoutedEventArgs(RoutedEvent @event, object source)
			: base(@event, source)
		{
		}

		public bool IsVetoed
		{
			get
			{
				return this.isVetoed;
			}
		}

		private bool isVetoed;
	}

	#endregion
}
