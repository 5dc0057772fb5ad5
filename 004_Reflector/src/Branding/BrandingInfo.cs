/*
 * Holds one icon and three display strings, all given once to the internal constructor and
 * afterwards only readable through the Get methods. The setters are private, so a BrandingInfo
 * never changes after construction.
 */
namespace Reflector.Branding
{
	using Reflector.Common;
	using System.Drawing;
	using System.Windows.Forms;

	internal sealed class BrandingInfo
	{
		private string thankYouText;

		private string sloganText;

		private string windowTitle;

		private Icon icon;

		/// <summary>
		/// No argument is checked; null values are stored as given.
		/// </summary>
		internal BrandingInfo(Icon icon, string thankYouText, string sloganText, string windowTitle)
		{
			SetIcon(icon);
			ThankYouText = thankYouText;
			SloganText = sloganText;
			WindowTitle = windowTitle;
		}

		internal Icon GetIcon()
		{
			return icon;
		}

		internal string GetThankYouText()
		{
			return thankYouText;
		}

		internal string GetSloganText()
		{
			return sloganText;
		}

		internal string GetWindowTitle()
		{
			return windowTitle;
		}

		private void SetIcon(Icon value)
		{
			icon = value;
		}

		private string SloganText
		{
			set
			{
				sloganText = value;
			}
		}

		private string ThankYouText
		{
			set
			{
				thankYouText = value;
			}
		}

		private string WindowTitle
		{
			set
			{
				windowTitle = value;
			}
		}
	}
}
