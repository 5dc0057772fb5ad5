/*
 * Opens fixed web pages through Process.Start.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;
using System.Threading;

namespace Reflector.NS040
{
	internal sealed class WebLinks
	{
		/// <summary>
		/// Makes up to five attempts, waiting 200 ms after each Win32Exception. Other exceptions
		/// propagate, and after the fifth failure it returns without reporting an error.
		/// </summary>
		static void OpenWeb(string address)
		{
			int retryCount = 5;
			bool shouldRetry = true;
			while (shouldRetry && retryCount > 0)
			{
				shouldRetry = false;
				retryCount--;
				try 
				{ 
					Process.Start(address); 
				}
				catch(Win32Exception)
				{
					shouldRetry = true;
					Thread.Sleep(200);
				}
			}
		}
		
		public static void OpenForum()
		{
			WebLinks.OpenWeb("http://www.decompiler.example/support/forum");
		}

        public static void OpenEaExpiry()
        {
            WebLinks.OpenWeb("http://www.decompiler.example/support/EAExpiry");
        }
	}
}
