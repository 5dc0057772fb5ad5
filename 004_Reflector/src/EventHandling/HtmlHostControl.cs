/*
 * Windows Forms control that hosts an HTML document through an OLE client site. Creating the
 * handle creates the site and document and subscribes this control to the document and window
 * event interfaces through connection points. Destroying the handle unsubscribes and releases
 * them. The source, body and font family are kept in fields, because setting them before the
 * document exists does nothing. When the document reports it is ready, style, source and body are
 * applied again. A shared message filter tracks whether the middle mouse button is down, and that
 * state is passed to navigation event handlers.
 */
namespace Reflector.EventHandling {
	using System;
	using System.Globalization;
	using System.Drawing;
	using System.Windows.Forms;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices ;
	using System.Security.Permissions ;
	using Reflector.Browser;
	
	internal class HtmlHostControl : System.Windows.Forms.Control, OleInterop.IDocumentEvents, OleInterop.IWindowEvents {
		[PermissionSet(SecurityAction.InheritanceDemand, Unrestricted = true), PermissionSet(SecurityAction.LinkDemand, Unrestricted = true)]	
		private class ConnectionPointSink : System.IDisposable {
			private OleInterop.IConnectionPoint connectionPoint;
			/// <summary>
			/// The Advise cookie. Zero means there is no active subscription.
			/// </summary>
			private int cookie;
			
			public ConnectionPointSink(OleInterop.ICommandTarget2 connectionPointContainer, object sink, Type interfaceType) {
				if (connectionPointContainer == null) {
					throw new ArgumentNullException("connectionPointContainer");
				}
				// The connection point is looked up by the GUID of the event interface type.
				Guid interfaceId = interfaceType.GUID;
				connectionPointContainer.FindConnectionPoint(ref interfaceId, out connectionPoint);
				if (connectionPoint == null) {
					throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The source object does not expose '{0}'.", new Object[] {interfaceType.Name}));
				}
				// The sink must be non-null and must implement the requested interface before it
				// is advised.
				if ((sink == null) || !interfaceType.IsInstanceOfType(sink)) {
					throw new InvalidCastException(string.Format(CultureInfo.InvariantCulture, "The given 'sink' object does not implement '{0}'.", new Object[] {interfaceType.Name}));
				}
				connectionPoint.Advise(sink, out cookie);
				// A zero cookie is treated as a failed Advise. The connection point is released
				// before the exception is thrown.
				if ((connectionPoint == null) || (cookie == 0)) {
					if (connectionPoint != null) {
						Marshal.ReleaseComObject(connectionPoint);
					}
					throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Could not create connection point for '{0}'.", new Object[] {interfaceType.Name}));
				}
			}
			
			public void Dispose() {
				// Resetting cookie to zero makes any later call, including the one from the
				// finalizer, do nothing.
				if ((connectionPoint != null) && (cookie != 0)) {
					connectionPoint.Unadvise(cookie);
					cookie = 0;
					Marshal.ReleaseComObject(connectionPoint);
					connectionPoint = null;
				}
			}
			
			~ConnectionPointSink() {
				this.Dispose();
			}
		}
		
		private string source = string.Empty;
		private string body = String.Empty;
		private string fontFamily = String.Empty;
		private NavigatingEventHandler navigating;
		private NavigatedEventHandler navigated;
		private OleClientSite site;
		private HtmlHostControl.ConnectionPointSink documentEventsSink;
		private HtmlHostControl.ConnectionPointSink windowEventsSink;
		private InternetExplorerMessageFilter messageFilter;
		private bool middleButtonDown;
		
		public HtmlHostControl() {
			this.Dock = DockStyle.Fill;
			this.TabStop = false;
			this.SetStyle(ControlStyles.UserPaint, true);
			// The filter comes from GetInstance and is registered with the application message
			// loop. It notifies this control of middle-button presses and releases.
			this.messageFilter = InternetExplorerMessageFilter.GetInstance();
			this.messageFilter.AddMiddleButtonDown(new EventHandler(this.OnMiddleButtonDown));
			this.messageFilter.AddMiddleButtonUp(new EventHandler(this.OnMiddleButtonUp));
			Application.AddMessageFilter(this.messageFilter);
		}
		
		public void Copy() {
			this.ExecuteCommand(OleInterop.EditCommand.Copy);
		}
		
		protected override void Dispose(bool disposing) {
			// The middle-button handlers are removed from the filter so it no longer calls into
			// this control. Removing them with new delegates of the same target and method matches
			// the ones added.
			base.Dispose(disposing);
			this.site = null;
			if (this.messageFilter != null) {
				this.messageFilter.RemoveMiddleButtonDown(new EventHandler(this.OnMiddleButtonDown));
				this.messageFilter.RemoveMiddleButtonUp(new EventHandler(this.OnMiddleButtonUp));
				this.messageFilter = null;
			}
		}
		
		protected override bool IsInputKey(Keys keyData) {
			// Returning false means Escape is not treated as input to this control, so normal
			// dialog-key processing can handle it.
			if (keyData == Keys.Escape) {
				return false;
			}
			return base.IsInputKey(keyData);
		}
		
		/// <summary>
		/// The value is stored so it can be loaded again when the document becomes ready. If there
		/// is no document yet, the update call does nothing.
		/// </summary>
		public void SetSource(string value) {
			this.source = value;
			this.UpdateSource(this.source);
		}
		
		/// <summary>
		/// Returns null before the site exists or after it has been released. Callers release the
		/// returned COM object themselves.
		/// </summary>
		private OleInterop.IDocumentSource GetDocument() {
			if (this.site != null) {
				return this.site.GetDocument();
			}
			return null;
		}
		
		/// <summary>
		/// Synchronized locks on this instance for the whole call, so concurrent registrations
		/// cannot lose a handler.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void AddNavigatingHandler(NavigatingEventHandler handler) {
			this.navigating += new NavigatingEventHandler(handler);
		}
		
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void AddDocumentHandler(NavigatedEventHandler handler) {
			this.navigated += new NavigatedEventHandler(handler);
		}
		
		public void HandleBeforeNavigate(string url, int flags, string targetFrameName, ref object postData, string headers, ref bool cancel) {
			// Handlers receive the URL and whether the middle button is currently down. If a
			// handler sets Cancel, it is copied to the cancel out parameter.
			NavigatingArgs args = new NavigatingArgs(url, this.middleButtonDown, false);
			this.OnNavigating(args);
			cancel = args.Cancel;
		}
		
		public void HandleNavigated(string url) {
			this.OnNavigated(new ItemEventArgs(url, this.middleButtonDown));
		}
		
		public void HandleDocumentReady(object element, ref string data) {
			this.OnDocumentReady(EventArgs.Empty);
		}
		
		private void OnMiddleButtonDown(object sender, System.EventArgs e) {
			this.middleButtonDown = true;
		}
		
		private void OnMiddleButtonUp(object sender, System.EventArgs e) {
			this.middleButtonDown = false;
		}
		
		public string GetFontFamily() {
			return this.fontFamily;
		}
		
		public void SetFontFamily(string value) {
			this.fontFamily = value;
			this.UpdateStyle();
		}
		
		public void ExecutePrint() {
			this.ExecuteCommand(OleInterop.EditCommand.Print);
		}
		
		public void ExecutePrintPreview() {
			this.ExecuteCommand(OleInterop.EditCommand.PrintPreview);
		}
		
		private void OnNavigating(NavigatingArgs e) {
			if (this.navigating != null) {
				this.navigating(this, e);
			}
		}
		
		private void OnNavigated(ItemEventArgs e) {
			if (this.navigated != null) {
				this.navigated(this, e);
			}
		}
		
		/// <summary>
		/// The stored style, source and body are applied again once the document exists, because
		/// any earlier setter calls had no document to act on.
		/// </summary>
		private void OnDocumentReady(EventArgs e) {
			this.UpdateStyle();
			this.UpdateSource(this.source);
			this.UpdateBody(this.body);
		}
		
		private void UpdateStyle() {
			OleInterop.IDocumentSource document = this.GetDocument();
			if (document != null) {
				OleInterop.IHtmlDocument htmlDocument = document.GetHtmlDocument();
				if (htmlDocument != null) {
					OleInterop.IHtmlStyle style = htmlDocument.GetStyle();
					if (style != null) {
						// Colours are formatted as "#RRGGBB" in uppercase hex, so RGB 255, 128, 0
						// becomes "#FF8000".
						string backColor = "#" + this.BackColor.R.ToString("X2") + this.BackColor.G.ToString("X2") + this.BackColor.B.ToString("X2");
						string foreColor = "#" + this.ForeColor.R.ToString("X2") + this.ForeColor.G.ToString("X2") + this.ForeColor.B.ToString("X2");
						string fontName = this.Font.Name;
						// Invariant formatting keeps a period as the decimal separator, so an
						// 8.25-point font gives "8.25pt".
						string fontSize = this.Font.SizeInPoints.ToString(CultureInfo.InvariantCulture.NumberFormat) + "pt";
						string family = this.GetFontFamily();
						style.SetBackgroundColor(backColor);
						style.SetColor(foreColor);
						style.SetFontName(fontName);
						style.SetFontSize(fontSize);
						// The font family is set only when it is a non-empty string.
						if ((family != null) && (family.Length > 0)) {
							style.SetFontFamily(family);
						}
						// Each COM object is released after use, innermost first: style, then HTML
						// document, then document source.
						Marshal.ReleaseComObject(style);
					}
					Marshal.ReleaseComObject(htmlDocument);
				}
				Marshal.ReleaseComObject(document);
			}
		}
		
		private void UpdateSource(string value) {
			OleInterop.IDocumentSource document = this.GetDocument();
			if (document != null) {
				OleInterop.IHtmlDocument htmlDocument = document.GetHtmlDocument();
				// The source is loaded only when the document already has an HTML document object.
				if (htmlDocument != null) {
					document.LoadSource(value, 0);
					Marshal.ReleaseComObject(htmlDocument);
				}
				Marshal.ReleaseComObject(document);
			}
		}
		
		private void UpdateBody(string value) {
			OleInterop.IDocumentSource document = this.GetDocument();
			if (document != null) {
				OleInterop.IHtmlDocument htmlDocument = document.GetHtmlDocument();
				if (htmlDocument != null) {
					htmlDocument.SetBodyHtml(value);
					Marshal.ReleaseComObject(htmlDocument);
				}
				Marshal.ReleaseComObject(document);
			}
		}
		
		private void ExecuteCommand(OleInterop.EditCommand command) {
			if (this.site != null) {
				this.site.ExecuteCommand(command);
			}
		}
		
		protected override void OnEnter(System.EventArgs e) {
			base.OnEnter(e);
			// The site receives one fixed code on entering focus and a different fixed code in
			// OnLeave.
			this.site.ShowObject(-4);
		}
		
		protected override void OnHandleCreated(System.EventArgs e) {
			base.OnHandleCreated(e);
			// The order matters: the document is initialized before its command target is used to
			// advise the two event sinks, and only then is the first page requested.
			this.site = new OleClientSite(this);
			this.site.InitializeDocument();
			this.documentEventsSink = new ConnectionPointSink(this.site.GetCommandTarget(), this, typeof(OleInterop.IDocumentEvents));
			this.windowEventsSink = new ConnectionPointSink(this.site.GetCommandTarget(), this, typeof(OleInterop.IWindowEvents));
			this.site.RunScript("about:blank");
		}
		
		protected override void OnHandleDestroyed(EventArgs e) {
			// Both event subscriptions are removed before the site releases its COM objects.
			if (this.documentEventsSink != null) {
				this.documentEventsSink.Dispose();
				this.documentEventsSink = null;
			}
			if (this.windowEventsSink != null) {
				this.windowEventsSink.Dispose();
				this.windowEventsSink = null;
			}
			if (this.site != null) {
				this.site.ReleaseComObjects();
				this.site = null;
			}
			base.OnHandleDestroyed(e);
		}
		
		protected override void OnLeave(System.EventArgs e) {
			base.OnLeave(e);
			this.site.ShowObject(-5);
		}
		
		public override bool PreProcessMessage(ref Message msg) {
			OleInterop.KeyMessage keyMessage = new OleInterop.KeyMessage();
			keyMessage.message = msg.Msg;
			keyMessage.wParam = msg.WParam;
			keyMessage.lParam = msg.LParam;
			keyMessage.hwnd = msg.HWnd;
			// The site gets the first chance at each key message. If it translates the key, base
			// processing is skipped.
			return (this.site.IsTranslatedKey(keyMessage) || base.PreProcessMessage(ref msg));
		}
		
		protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified) {
			base.SetBoundsCore(x, y, width, height, specified);
			// This keeps the hosted document's border rectangle equal to the client area. Before
			// the site exists, only the base bounds change.
			if (this.site != null) {
				Rectangle bounds = this.ClientRectangle;
				this.site.SetBorderRectangle(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
			}
		}
		
		public override Color BackColor {
			get {
				return base.BackColor;
			}
			// Changing the back colour, font or fore colour immediately updates the document style
			// when a document exists.
			set {
				base.BackColor = value;
				this.UpdateStyle();
			}
		}
		
		/// <summary>
		/// The body is write-only. It is stored so it can be set again when the document becomes
		/// ready.
		/// </summary>
		public string Body {
			set {
				this.body = value;
				this.UpdateBody(this.body);
			}
		}
		
		public override Font Font {
			get {
				return base.Font;
			}
			set {
				base.Font = value;
				this.UpdateStyle();
			}
		}
		
		public override Color ForeColor {
			get {
				return base.ForeColor;
			}
			set {
				base.ForeColor = value;
				this.UpdateStyle();
			}
		}
	}
}
