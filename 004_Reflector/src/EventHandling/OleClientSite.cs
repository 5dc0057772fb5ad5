/*
 * Hosts an embedded OLE document object inside an HtmlHostControl by acting as its client site,
 * frame, UI handler and command host. InitializeDocument must run first. It creates the object,
 * attaches this site, activates it in place and caches its view and keyboard-target interfaces.
 * After that, RunScript, ExecuteCommand, SetBorderRectangle and IsTranslatedKey use the cached
 * interfaces. Most callback methods only return a fixed HRESULT: E_NOTIMPL declines a request and
 * S_OK accepts it without acting. The few that do act report the control's handle and rectangles,
 * or show the control's own context menu. ReleaseComObjects closes and releases the interfaces and
 * nulls every field it releases.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Reflector.EventHandling
{
    /// <summary>
    /// ClassInterfaceType.None means COM clients see only the interfaces listed here; no class
    /// interface is generated.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    class OleClientSite : OleInterop.IHostSite, OleInterop.IHostFrame, OleInterop.IHostUi, OleInterop.IHostCommands, OleInterop.IHostDispatch
    {
        private const int S_OK = 0;
        private const int S_FALSE = 1;
        /// <summary>
        /// unchecked is required because these HRESULTs have the high bit set and exceed int's
        /// positive range.
        /// </summary>
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int E_NOINTERFACE = unchecked((int)0x80004002);
        private const int WM_KEYDOWN = 0x100;
        private const int WM_SYSKEYDOWN = 0x104;
        private const int OLEIVERB_SHOW = -1;
        private const int OLEIVERB_INPLACEACTIVATE = -5;
        private const int DOCHOSTUIFLAG_NO3DBORDER = 4;

        /// <summary>
        /// Every COM field below is null until InitializeDocument runs and again after
        /// ReleaseComObjects. The last three are casts of the object held in document.
        /// </summary>
        private HtmlHostControl webBrowser;
        private OleInterop.IDocumentObject document;
        private OleInterop.IInPlaceObject inPlaceObject;     
        private OleInterop.IDocumentView documentView;
        private OleInterop.IKeyboardTarget keyboardTarget;

        public OleClientSite(HtmlHostControl webBrowser)
        {
            this.webBrowser = webBrowser;
        }

        /// <summary>
        /// Requires InitializeDocument to have run. COM failures and UnauthorizedAccessException
        /// are swallowed, so a failed navigation is silently ignored.
        /// </summary>
        public void RunScript(string url)
        {
            try
            {
                // The interop signature passes these by ref, so they have to be boxed object
                // locals: flags 0 and empty strings for the target frame, post data and headers.
                object flags = 0;
                object targetFrame = string.Empty;
                object postData = string.Empty;
                object headers = string.Empty;
                document.Navigate(url, ref flags, ref targetFrame, ref postData, ref headers);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                // If the Url passed to us is considered unsafe, this exception will result.
            }
        }

        public int RejectWindowHandle(IntPtr windowHandle)
        {
            return E_NOTIMPL;
        }

        public int ReturnSuccess()
        {
            return S_OK;
        }

        /// <summary>
        /// Returns null before InitializeDocument or after ReleaseComObjects.
        /// </summary>
        public OleInterop.IDocumentSource GetDocument()
        {
            if (document != null)
            {
                return document.Document;
            }
            return null;
        }

        public int SetBorderSpace(OleInterop.OleRect rect)
        {
            return E_NOTIMPL;
        }

        public int GetMoniker(int assign, int whichMoniker, out object moniker)
        {
            moniker = null;
            return E_NOTIMPL;
        }

        /// <summary>
        /// Passes this site and the control's handle as the parent window. The rectangle is built
        /// from Bounds, which is in the parent's coordinates, not from ClientRectangle.
        /// </summary>
        public void ShowObject(int verb)
        {
            OleInterop.OleRect rect = new OleInterop.OleRect();
            rect.Left = webBrowser.Bounds.Left;
            rect.Top = webBrowser.Bounds.Top;
            rect.Bottom = webBrowser.Bounds.Bottom;
            rect.Right = webBrowser.Bounds.Right;
            inPlaceObject.DoVerb(verb, IntPtr.Zero, this, 0, webBrowser.Handle, rect);
        }

        /// <summary>
        /// Reading Handle creates the control's window if it doesn't exist yet.
        /// </summary>
        public int GetWindowHandle(out IntPtr windowHandle)
        {
            windowHandle = webBrowser.Handle;
            return S_OK;
        }

        public int ContextSensitiveHelp(int enterMode)
        {
            return E_NOTIMPL;
        }

        public int RequestBorderSpace(OleInterop.OleRect rect)
        {
            return E_NOTIMPL;
        }

        public int CommitBorderSpace(OleInterop.OleRect rect)
        {
            return E_NOTIMPL;
        }

        public int SetActiveObject(OleInterop.IKeyboardTarget activeObject, string objectName)
        {
            return E_NOTIMPL;
        }

        public int SetMenu(IntPtr menuHandle, object menuObject)
        {
            return E_NOTIMPL;
        }

        public int SetMenuResources(IntPtr sharedMenu, IntPtr menuHandle, IntPtr activeObjectHandle)
        {
            return E_NOTIMPL;
        }

        public int SetStatusMessage(string statusText)
        {
            return S_OK;
        }

        public int SetStatusVisibility(bool enable)
        {
            return S_OK;
        }

        public int TranslateKeyStroke(ref OleInterop.KeyMessage msg, short id)
        {
            return S_OK;
        }

        /// <summary>
        /// Returns S_FALSE, unlike the other keystroke callbacks here, which return S_OK.
        /// </summary>
        public int TranslateKeyStrokeGroup(OleInterop.KeyMessage msg, ref Guid group, int commandId)
        {
            return S_FALSE;
        }

        public int EnableModeless(bool enable)
        {
            return E_NOTIMPL;
        }

        public int SetDocumentMode(bool activate)
        {
            return E_NOTIMPL;
        }

        public int SetToolbarSpace(OleInterop.OleRect rect, object window, bool frameWindow)
        {
            return E_NOTIMPL;
        }

        public int NotifyDocumentChange()
        {
            return E_NOTIMPL;
        }

        /// <summary>
        /// Reports that there is no container object: the output is null and the result is
        /// E_NOINTERFACE.
        /// </summary>
        public int GetContainer(out object container)
        {
            container = null;
            return E_NOINTERFACE;
        }

        public int ActivateFrame()
        {
            return S_OK;
        }

        public int SetFocusState(int state)
        {
            return S_OK;
        }

        public int RejectFocusChange()
        {
            return E_NOTIMPL;
        }

        public int ConfirmFocus()
        {
            return S_OK;
        }

        /// <summary>
        /// Sizes the view to the control's whole client area. Before the view exists this does
        /// nothing but still returns S_OK.
        /// </summary>
        public int ApplyClientBorder()
        {
            Rectangle clientRectangle = webBrowser.ClientRectangle;
            SetBorderRectangle(clientRectangle.Left, clientRectangle.Top, clientRectangle.Right, clientRectangle.Bottom);
            return S_OK;
        }

        public int AcceptShutdown()
        {
            return S_OK;
        }

        /// <summary>
        /// Reports this object as the frame and the control's client rectangle as the position. The
        /// clip rectangle is a fixed 32000-pixel square from the origin. Frame info gets the
        /// marshaled structure size, no MDI, the control's handle as the frame window, and no
        /// accelerator table.
        /// </summary>
        public int GetWindowFrame([MarshalAs(UnmanagedType.Interface)] out OleInterop.IHostFrame frame, [MarshalAs(UnmanagedType.Interface)] out object doc, [Out] OleInterop.OleRect rect, [Out] OleInterop.OleRect clipRect, [In, Out] OleInterop.FrameInfo frameInfo)
        {
            frame = this;
            doc = null;

            rect.Left = webBrowser.ClientRectangle.Left;
            rect.Right = webBrowser.ClientRectangle.Right;
            rect.Top = webBrowser.ClientRectangle.Top;
            rect.Bottom = webBrowser.ClientRectangle.Bottom;

            clipRect.Left = 0;
            clipRect.Top = 0;
            clipRect.Right = 32000;
            clipRect.Bottom = 32000;

            frameInfo.Size = Marshal.SizeOf(typeof(OleInterop.FrameInfo));
            frameInfo.IsMdiApp = 0;
            frameInfo.FrameHandle = webBrowser.Handle;
            frameInfo.AcceleratorTable = IntPtr.Zero;
            frameInfo.AcceleratorCount = 0;
            return S_OK;
        }

        public int SetAcceleratorFlags(int flags)
        {
            return E_NOTIMPL;
        }

        public int RejectUndoState()
        {
            return E_NOTIMPL;
        }

        public int RejectSaveState()
        {
            return E_NOTIMPL;
        }

        public int RejectHelpState()
        {
            return E_NOTIMPL;
        }

        public int ResizeBorder(OleInterop.OleRect rect)
        {
            SetBorderRectangle(rect.Left, rect.Top, rect.Right, rect.Bottom);
            return S_OK;
        }

        /// <summary>
        /// Shows the control's own ContextMenu in place of the document's menu. The incoming point
        /// is converted with PointToClient, so it is treated as screen coordinates. Returns S_OK
        /// even when no menu exists and nothing is shown.
        /// </summary>
        public int ShowContextMenu(int id, OleInterop.ContextMenuPoint pt, object commandTarget, object dispatch)
        {
            if (webBrowser != null && webBrowser.ContextMenu != null)
            {
                Point point = webBrowser.PointToClient(new Point(pt.X, pt.Y));
                webBrowser.ContextMenu.Show(webBrowser, point);
            }

            return S_OK;
        }

        /// <summary>
        /// The only flag set is DOCHOSTUIFLAG_NO3DBORDER (4); the double-click, host CSS and
        /// namespace fields are all zero.
        /// </summary>
        public int GetInfoOptions(OleInterop.InfoOptions info)
        {
            info.Size = Marshal.SizeOf(typeof(OleInterop.InfoOptions));
            info.DoubleClick = 0;
            info.Flags = DOCHOSTUIFLAG_NO3DBORDER;
            info.HostCss = 0;
            info.HostNamespace = 0;
            return S_OK;
        }

        public int TranslateHostAccelerator(int id, OleInterop.IKeyboardTarget activeObject, object commandTarget, OleInterop.IHostFrame frame, object doc)
        {
            return S_OK;
        }

        public int ConfirmModeChange()
        {
            return S_OK;
        }

        /// <summary>
        /// Writes to the first element, so key must hold at least one slot.
        /// </summary>
        public int GetDropFiles(string[] key, int reserved)
        {
            key[0] = null;
            return S_OK;
        }

        public int RejectDropTarget(object dropSource, out object dropTarget)
        {
            dropTarget = null;
            return E_NOTIMPL;
        }

        public int GetAmbientDispatch(out object dispatch)
        {
            dispatch = null;
            return E_NOTIMPL;
        }

        public int TranslateUrl(int translate, string urlIn, out string urlOut)
        {
            urlOut = null;
            return E_NOTIMPL;
        }

        public int FilterDataObject(object dataObject, out object filteredDataObject)
        {
            filteredDataObject = null;
            return E_NOTIMPL;
        }

        /// <summary>
        /// Runs the command only if QueryStatus reports the Enabled bit. It runs without prompting
        /// the user and with null in and out arguments. Requires document to be set.
        /// </summary>
        public void ExecuteCommand(OleInterop.EditCommand command)
        {
            if ((document.QueryStatus(command) & OleInterop.OleCommandFlags.Enabled) != 0)
            {
                object argumentIn = null;
                object argumentOut = null;
                document.Execute(command, OleInterop.OleCommandExecOption.DontPromptUser, ref argumentIn, ref argumentOut);
            }            
        }

        /// <summary>
        /// Order: create the object, attach this site, activate it in place (verb -5), then show it
        /// (verb -1). The view and keyboard-target casts are taken only after that. Drag-and-drop
        /// registration is then turned off.
        /// </summary>
        public void InitializeDocument()
        {           
            document = (OleInterop.IDocumentObject)new OleInterop.DocumentObjectClass();
            inPlaceObject = (OleInterop.IInPlaceObject)document;
            inPlaceObject.SetClientSite(this);
            ShowObject(OLEIVERB_INPLACEACTIVATE);
            ShowObject(OLEIVERB_SHOW);
            documentView = (OleInterop.IDocumentView)inPlaceObject;
            keyboardTarget = (OleInterop.IKeyboardTarget)inPlaceObject;
            document.RegisterAsDropTarget = false;
        }

        /// <summary>
        /// The in-place object is closed and detached from this site before it is released. Each
        /// field is nulled after release, so a second call finds nothing to do.
        /// </summary>
        public void ReleaseComObjects()
        {
            if (inPlaceObject != null)
            {
                inPlaceObject.Close(1);
                inPlaceObject.SetClientSite(null);
                Marshal.ReleaseComObject(inPlaceObject);
                inPlaceObject = null;
            }
            if (keyboardTarget != null)
            {
                Marshal.ReleaseComObject(keyboardTarget);
                keyboardTarget = null;
            }
            if (documentView != null)
            {
                Marshal.ReleaseComObject(documentView);
                documentView = null;
            }
            if (document != null)
            {
                Marshal.ReleaseComObject(document);
                document = null;
            }
        }

        /// <summary>
        /// Returns null if there is no document or if it doesn't implement ICommandTarget2.
        /// </summary>
        public OleInterop.ICommandTarget2 GetCommandTarget()
        {
            return document as OleInterop.ICommandTarget2;            
        }

        /// <summary>
        /// UI-deactivates the view, then gives the same rectangle as both the object and the clip
        /// area. Does nothing before InitializeDocument.
        /// </summary>
        public void SetBorderRectangle(int left, int top, int right, int bottom)
        {
            if (documentView != null)
            {
                documentView.UIDeactivate();

                OleInterop.OleRect rect = new OleInterop.OleRect();
                rect.Left = left;
                rect.Top = top;
                rect.Bottom = bottom;
                rect.Right = right;

                OleInterop.OleRect clipRect = new OleInterop.OleRect();
                clipRect.Left = left;
                clipRect.Top = top;
                clipRect.Bottom = bottom;
                clipRect.Right = right;

                documentView.SetObjectRects(rect, clipRect);
            }
        }

        /// <summary>
        /// For key-down messages, the virtual key in WParam is ORed with the modifiers held at call
        /// time, so O with Ctrl gives Keys.O | Keys.Control. Only exact matches of F5, Ctrl+N,
        /// Ctrl+O, Alt+Left and Alt+Right return false, so those keys stay with the host; Shift+F5
        /// does not match. Every other message goes to the keyboard target. Any result except
        /// S_FALSE, error codes included, counts as translated. Without a target the result is
        /// false.
        /// </summary>
        public bool IsTranslatedKey(OleInterop.KeyMessage msg)
        {
            if (msg.Message == WM_KEYDOWN || msg.Message == WM_SYSKEYDOWN)
            {
                Keys keyCode = (Keys)((int)msg.WParam | (int)Control.ModifierKeys);

                switch (keyCode)
                {
                    case Keys.F5:
                    case Keys.N | Keys.Control:
                    case Keys.O | Keys.Control:
                    case Keys.Left | Keys.Alt:
                    case Keys.Right | Keys.Alt:
                        return false;
                }
            }

            return keyboardTarget != null && keyboardTarget.TranslateAccelerator(msg) != S_FALSE;
        }

        public int Scroll(object scrollExtent)
        {
            return E_NOTIMPL;
        }
    }
}
