/*
 * Output writer for one named tool window: items go into the window's content control, Flush shows
 * the window and Finish hides it. Append puts the message on the shared status bar.
 */
namespace Reflector.Output
{
	using System;
	using System.Windows.Forms;
	using Reflector.NS058;
	
	internal class WindowWriter : IOutputWriter
	{
		private string name;
		private IWindowManager windowManager;
		private ContentWindow content;
		
		public WindowWriter(IWindowManager windowManager, string name)
		{
			this.name = name;
			this.windowManager = windowManager;
			// The content is looked up once by window name; content of any other type leaves this
			// field null.
			this.content = windowManager.Windows[name].Content as ContentWindow;
		}

		#region IOutputWriter Members

		public void Clear()
		{
			this.content.Clear();
		}

		public void Invoke(Delegate method, object[] args)
		{
			// Reflection finds Invoke(Delegate, object[]) on the content's runtime type and calls
			// it with the delegate and arguments.
			this.content.GetType().GetMethod("Invoke", new Type[] { typeof(Delegate), typeof(object[]) })
				.Invoke(this.content, new object[] { method, args });
		}

		public void Flush()
		{
			this.windowManager.Windows[name].Visible = true;
		}

		public void Append(string message)
		{
			this.windowManager.StatusBar.Text = message;
		}

		public void Finish()
		{
			this.windowManager.Windows[name].Visible = false;
		}

		public bool HasOutput()
		{
			return this.content.InvokeRequired; 
		}

		public void Write(Reflector.Review.Data.CodeIdentifier nodes)
		{
			this.content.Add(nodes);
		}

		public void Write(string message)
		{
		}

		public void WriteLine(string message)
		{
		}

		#endregion
	}
}
