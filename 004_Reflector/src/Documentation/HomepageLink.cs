using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

namespace Reflector.Documentation
{
	/// <summary>
	/// The link to the product's web site in the About box; a click opens it in the browser.
	/// </summary>
	internal sealed class HomepageLink : LinkLabel
	{
		private const string Address = "http://www.decompiler.example/";

		protected override void OnLinkClicked(LinkLabelLinkClickedEventArgs e)
		{
			base.OnLinkClicked(e);
			try
			{
				Process.Start(Address);
			}
			catch (Win32Exception)
			{
			}
		}
	}
}
