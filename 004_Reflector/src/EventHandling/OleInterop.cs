/*
 * Declares the COM types used to create the WebBrowser control, embed it in place as an OLE
 * object, drive it through IDispatch, and receive its events and host callbacks. IUnknown and dual
 * interfaces bind by vtable slot, so inserting, dropping or reordering any member, placeholders
 * included, sends every later call to a different native method. IDispatch interfaces bind by
 * DispId, so their member order is free. The host-side interfaces are implemented in managed code
 * and called back by the control; [PreserveSig] lets them return HRESULTs as plain ints.
 */
namespace Reflector.EventHandling
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The COM declarations the HTML view uses to host the WebBrowser control (Windows only).
    /// Vtable interfaces list their methods in the order of the OLE and MSHTML headers, up to the
    /// last one called; the host interfaces carry OleClientSite's methods in the slots whose
    /// signature and result they match.
    /// </summary>
    internal static class OleInterop
    {
        /// <summary>OLECMDID values.</summary>
        internal enum EditCommand
        {
            /// <summary>
            /// Passed to QueryStatus and Execute; the values follow OLECMDID numbering, so they are
            /// neither consecutive nor sorted.
            /// </summary>
            Print = 6,
            Copy = 12,
            PrintPreview = 7
        }

        /// <summary>
        /// Bits returned together by QueryStatus; for example, 3 means Supported and Enabled.
        /// </summary>
        [Flags]
        internal enum OleCommandFlags
        {
            Supported = 1,
            Enabled = 2,
            Latched = 4,
            Ninched = 8
        }

        internal enum OleCommandExecOption
        {
            /// <summary>
            /// The second argument to Execute, choosing whether the control may show its own dialog
            /// for the command.
            /// </summary>
            DoDefault = 0,
            PromptUser = 1,
            DontPromptUser = 2,
            ShowHelp = 3
        }

        /// <summary>
        /// These layouts are classes, so a parameter of one of these types is marshalled as a
        /// pointer to the struct, as the native signatures expect; field order must stay as in the
        /// native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class OleRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>OLEINPLACEFRAMEINFO.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class FrameInfo
        {
            public int Size;
            public int IsMdiApp;
            /// <summary>
            /// The frame window handle, plus the accelerator table and its entry count, which the
            /// control uses to hand keystrokes back to the frame.
            /// </summary>
            public IntPtr FrameHandle;
            public IntPtr AcceleratorTable;
            public int AcceleratorCount;
        }

        /// <summary>DOCHOSTUIINFO.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class InfoOptions
        {
            /// <summary>
            /// Filled in by the host's GetInfoOptions; Flags carries DOCHOSTUIFLAG bits.
            /// </summary>
            public int Size;
            public int Flags;
            public int DoubleClick;
            public int HostCss;
            public int HostNamespace;
        }

        /// <summary>MSG.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class KeyMessage
        {
            /// <summary>
            /// Fields follow the native MSG order; the two properties give read access to the
            /// message id and wParam.
            /// </summary>
            public IntPtr hwnd;
            public int message;
            public IntPtr wParam;
            public IntPtr lParam;
            public int time;
            public int x;
            public int y;

            public int Message
            {
                get { return this.message; }
            }

            public IntPtr WParam
            {
                get { return this.wParam; }
            }
        }

        /// <summary>POINT.</summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class ContextMenuPoint
        {
            public int X;
            public int Y;
        }

        /// <summary>The WebBrowser control (CLSID_WebBrowser).</summary>
        [ComImport, Guid("8856F961-340A-11D0-A96B-00C04FD705A2")]
        internal class DocumentObjectClass
        {
        }

        /// <summary>IWebBrowser2, called through IDispatch.</summary>
        [ComImport, Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        internal interface IDocumentObject
        {
            /// <summary>
            /// Late-bound by DispId, so only the DispId and argument types matter here. Navigate's
            /// optional arguments are VARIANTs passed by reference.
            /// </summary>
            [DispId(104)]
            void Navigate([In] string url, [In] ref object flags, [In] ref object targetFrameName, [In] ref object postData, [In] ref object headers);

            /// <summary>
            /// Marshalled as IDispatch, so calls on the returned document are late-bound as well.
            /// </summary>
            [DispId(203)]
            IDocumentSource Document { [return: MarshalAs(UnmanagedType.IDispatch)] get; }

            /// <summary>
            /// Returns the OleCommandFlags for one command without running it.
            /// </summary>
            [DispId(501)]
            OleCommandFlags QueryStatus([In] EditCommand command);

            /// <summary>
            /// Runs a command; argumentIn and argumentOut carry optional command-specific VARIANT
            /// data.
            /// </summary>
            [DispId(502)]
            void Execute([In] EditCommand command, [In] OleCommandExecOption option, [In] ref object argumentIn, [In, Out] ref object argumentOut);

            [DispId(552)]
            bool RegisterAsDropTarget { get; set; }
        }

        /// <summary>IHTMLDocument2, called through IDispatch: body and createStyleSheet.</summary>
        [ComImport, Guid("332C4425-26CB-11D0-B483-00C04FD90119"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        internal interface IDocumentSource
        {
            /// <summary>
            /// The result is used through the vtable interface IHtmlDocument, so calls on it go by
            /// slot, not by DispId.
            /// </summary>
            [DispId(1004)]
            IHtmlDocument GetHtmlDocument();

            [DispId(1071)]
            void LoadSource([In] string source, [In] int index);
        }

        /// <summary>IHTMLElement (the body), up to put_innerHTML.</summary>
        [ComImport, Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        internal interface IHtmlDocument
        {
            /// <summary>
            /// Placeholders that hold the slots before GetStyle and SetBodyHtml; they are never
            /// called, so their signatures do not matter, but their count and order do.
            /// </summary>
            void setAttribute(); void getAttribute(); void removeAttribute();
            void put_className(); void get_className(); void put_id(); void get_id();
            void get_tagName(); void get_parentElement();
            /// <summary>
            /// Sits in the get_style slot and returns the element's style object.
            /// </summary>
            IHtmlStyle GetStyle();
            void put_onhelp(); void get_onhelp(); void put_onclick(); void get_onclick();
            void put_ondblclick(); void get_ondblclick(); void put_onkeydown(); void get_onkeydown();
            void put_onkeyup(); void get_onkeyup(); void put_onkeypress(); void get_onkeypress();
            void put_onmouseout(); void get_onmouseout(); void put_onmouseover(); void get_onmouseover();
            void put_onmousemove(); void get_onmousemove(); void put_onmousedown(); void get_onmousedown();
            void put_onmouseup(); void get_onmouseup(); void get_document();
            void put_title(); void get_title(); void put_language(); void get_language();
            void put_onselectstart(); void get_onselectstart(); void scrollIntoView(); void contains();
            void get_sourceIndex(); void get_recordNumber(); void put_lang(); void get_lang();
            void get_offsetLeft(); void get_offsetTop(); void get_offsetWidth(); void get_offsetHeight();
            void get_offsetParent();
            /// <summary>
            /// Sits in the put_innerHTML slot and replaces the element's content with the given
            /// markup.
            /// </summary>
            void SetBodyHtml([In] string html);
        }

        /// <summary>IHTMLStyle, up to put_backgroundColor.</summary>
        [ComImport, Guid("3050F25E-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        internal interface IHtmlStyle
        {
            /// <summary>
            /// put_fontFamily is the first IHTMLStyle slot, so no placeholder comes before this
            /// member.
            /// </summary>
            void SetFontFamily([In] string value);
            void get_fontFamily(); void put_fontStyle(); void get_fontStyle();
            void put_fontVariant(); void get_fontVariant(); void put_fontWeight(); void get_fontWeight();
            /// <summary>
            /// UnmanagedType.Struct marshals the object as a VARIANT, so a boxed string or number
            /// can be passed.
            /// </summary>
            void SetFontSize([In, MarshalAs(UnmanagedType.Struct)] object value);
            void get_fontSize();
            void SetFontName([In] string value);
            void get_font();
            void SetColor([In, MarshalAs(UnmanagedType.Struct)] object value);
            void get_color(); void put_background(); void get_background();
            void SetBackgroundColor([In, MarshalAs(UnmanagedType.Struct)] object value);
        }

        /// <summary>IOleObject, up to DoVerb.</summary>
        [ComImport, Guid("00000112-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IInPlaceObject
        {
            /// <summary>
            /// In OLE the client site is set before DoVerb, because activation calls back into it.
            /// </summary>
            void SetClientSite([In, MarshalAs(UnmanagedType.Interface)] IHostSite site);
            void GetClientSite(); void SetHostNames();
            void Close([In] int saveOption);
            void SetMoniker(); void GetMoniker(); void InitFromData(); void GetClipboardData();
            /// <summary>
            /// Activates the object with the given verb inside the parent window, within rect.
            /// </summary>
            void DoVerb([In] int verb, [In] IntPtr message, [In, MarshalAs(UnmanagedType.Interface)] IHostSite activeSite, [In] int index, [In] IntPtr parent, [In] OleRect rect);
        }

        /// <summary>IOleInPlaceObject, up to SetObjectRects.</summary>
        [ComImport, Guid("00000113-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IDocumentView
        {
            void GetWindow(); void ContextSensitiveHelp(); void InPlaceDeactivate();
            void UIDeactivate();
            /// <summary>
            /// Tells the in-place object its new position and clip rectangles.
            /// </summary>
            void SetObjectRects([In] OleRect position, [In] OleRect clip);
        }

        /// <summary>IOleInPlaceActiveObject, up to TranslateAccelerator.</summary>
        [ComImport, Guid("00000117-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IKeyboardTarget
        {
            void GetWindow(); void ContextSensitiveHelp();
            /// <summary>
            /// PreserveSig keeps the HRESULT: 0 (S_OK) means the control consumed the key, and 1
            /// (S_FALSE) means the host should process it.
            /// </summary>
            [PreserveSig]
            int TranslateAccelerator([In] KeyMessage message);
        }

        /// <summary>IConnectionPointContainer.</summary>
        [ComImport, Guid("B196B284-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface ICommandTarget2
        {
            void EnumConnectionPoints();
            /// <summary>
            /// Looks up the connection point for an event interface by its IID, such as the Guid of
            /// IDocumentEvents or IWindowEvents.
            /// </summary>
            void FindConnectionPoint([In] ref Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out IConnectionPoint connectionPoint);
        }

        /// <summary>IConnectionPoint, up to Unadvise.</summary>
        [ComImport, Guid("B196B286-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IConnectionPoint
        {
            void GetConnectionInterface(); void GetConnectionPointContainer();
            /// <summary>
            /// Registers the sink and returns a cookie; passing that cookie to Unadvise detaches
            /// the sink and releases the control's reference to it.
            /// </summary>
            void Advise([In, MarshalAs(UnmanagedType.IUnknown)] object sink, out int cookie);
            void Unadvise([In] int cookie);
        }

        /// <summary>DWebBrowserEvents: BeforeNavigate and NavigateComplete.</summary>
        [ComImport, Guid("EAB22AC2-30C1-11CF-A7EB-0000C05BAE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        internal interface IDocumentEvents
        {
            /// <summary>
            /// Invoked by DispId on the sink, so the managed names are free. Setting cancel to true
            /// stops the navigation.
            /// </summary>
            [DispId(100)]
            void HandleBeforeNavigate(string url, int flags, string targetFrameName, ref object postData, string headers, ref bool cancel);

            [DispId(101)]
            void HandleNavigated(string url);
        }

        /// <summary>DWebBrowserEvents2: DocumentComplete.</summary>
        [ComImport, Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        internal interface IWindowEvents
        {
            /// <summary>
            /// Raised for each frame as well as for the top document; element tells which one
            /// finished.
            /// </summary>
            [DispId(259)]
            void HandleDocumentReady([MarshalAs(UnmanagedType.IDispatch)] object element, ref string data);
        }

        /// <summary>IOleClientSite.</summary>
        [ComImport, Guid("00000118-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IHostSite
        {
            /// <summary>
            /// The control calls these host methods by position, not by name, and [PreserveSig]
            /// makes the returned int the HRESULT, with 0 meaning success.
            /// </summary>
            [PreserveSig] int ReturnSuccess();
            [PreserveSig] int GetMoniker(int assign, int whichMoniker, [MarshalAs(UnmanagedType.Interface)] out object moniker);
            [PreserveSig] int GetContainer([MarshalAs(UnmanagedType.Interface)] out object container);
            [PreserveSig] int ConfirmModeChange();
            [PreserveSig] int SetStatusVisibility(bool enable);
            [PreserveSig] int NotifyDocumentChange();
        }

        /// <summary>IOleInPlaceSite.</summary>
        [ComImport, Guid("00000119-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IHostCommands
        {
            /// <summary>
            /// Twelve slots in IOleInPlaceSite order, starting with the two IOleWindow methods.
            /// </summary>
            [PreserveSig] int GetWindowHandle(out IntPtr windowHandle);
            [PreserveSig] int ContextSensitiveHelp(int enterMode);
            [PreserveSig] int ConfirmFocus();
            [PreserveSig] int ActivateFrame();
            [PreserveSig] int ApplyClientBorder();
            /// <summary>
            /// Sits in the GetWindowContext slot: the host returns its frame, the object's position
            /// and clip rectangles, and fills frameInfo.
            /// </summary>
            [PreserveSig] int GetWindowFrame([MarshalAs(UnmanagedType.Interface)] out IHostFrame frame, [MarshalAs(UnmanagedType.Interface)] out object doc, [Out] OleRect rect, [Out] OleRect clipRect, [In, Out] FrameInfo frameInfo);
            [PreserveSig] int Scroll(object scrollExtent);
            [PreserveSig] int SetFocusState(int state);
            [PreserveSig] int AcceptShutdown();
            [PreserveSig] int RejectUndoState();
            [PreserveSig] int RejectSaveState();
            [PreserveSig] int ResizeBorder([In] OleRect rect);
        }

        /// <summary>IOleInPlaceFrame.</summary>
        [ComImport, Guid("00000116-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IHostFrame
        {
            /// <summary>
            /// Twelve slots in IOleInPlaceFrame order, including the inherited IOleWindow and
            /// IOleInPlaceUIWindow methods.
            /// </summary>
            [PreserveSig] int GetWindowHandle(out IntPtr windowHandle);
            [PreserveSig] int ContextSensitiveHelp(int enterMode);
            [PreserveSig] int CommitBorderSpace([Out] OleRect rect);
            [PreserveSig] int RequestBorderSpace([In] OleRect rect);
            [PreserveSig] int SetBorderSpace([In] OleRect rect);
            /// <summary>
            /// The control passes its active-object interface here, and the host can keep it to
            /// forward keystrokes through TranslateAccelerator.
            /// </summary>
            [PreserveSig] int SetActiveObject([MarshalAs(UnmanagedType.Interface)] IKeyboardTarget activeObject, [MarshalAs(UnmanagedType.LPWStr)] string objectName);
            [PreserveSig] int SetMenu(IntPtr menuHandle, [MarshalAs(UnmanagedType.IUnknown)] object menuObject);
            [PreserveSig] int SetMenuResources(IntPtr sharedMenu, IntPtr menuHandle, IntPtr activeObjectHandle);
            [PreserveSig] int RejectWindowHandle(IntPtr windowHandle);
            [PreserveSig] int SetStatusMessage([MarshalAs(UnmanagedType.LPWStr)] string statusText);
            [PreserveSig] int EnableModeless(bool enable);
            [PreserveSig] int TranslateKeyStroke([In] ref KeyMessage msg, short id);
        }

        /// <summary>IDocHostUIHandler.</summary>
        [ComImport, Guid("BD3F23C0-D43E-11CF-893B-00AA00BDCE1A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IHostUi
        {
            /// <summary>
            /// Fifteen slots in IDocHostUIHandler order. Returning 0 from ShowContextMenu tells the
            /// control the host handled the menu, so the default menu is not shown.
            /// </summary>
            [PreserveSig] int ShowContextMenu(int id, [In] ContextMenuPoint pt, [MarshalAs(UnmanagedType.IUnknown)] object commandTarget, [MarshalAs(UnmanagedType.IDispatch)] object dispatch);
            /// <summary>
            /// The control sets Size before the call; the host fills in the remaining fields.
            /// </summary>
            [PreserveSig] int GetInfoOptions([In, Out] InfoOptions info);
            [PreserveSig] int TranslateHostAccelerator(int id, [MarshalAs(UnmanagedType.Interface)] IKeyboardTarget activeObject, [MarshalAs(UnmanagedType.IUnknown)] object commandTarget, [MarshalAs(UnmanagedType.Interface)] IHostFrame frame, [MarshalAs(UnmanagedType.IUnknown)] object doc);
            [PreserveSig] int RejectFocusChange();
            [PreserveSig] int RejectHelpState();
            [PreserveSig] int EnableModeless(bool enable);
            [PreserveSig] int SetDocumentMode(bool activate);
            [PreserveSig] int SetAcceleratorFlags(int flags);
            [PreserveSig] int SetToolbarSpace([In] OleRect rect, [MarshalAs(UnmanagedType.IUnknown)] object window, bool frameWindow);
            [PreserveSig] int TranslateKeyStrokeGroup([In] KeyMessage msg, ref Guid group, int commandId);
            [PreserveSig] int GetDropFiles([Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeConst = 1)] string[] key, int reserved);
            [PreserveSig] int RejectDropTarget([MarshalAs(UnmanagedType.IUnknown)] object dropSource, [MarshalAs(UnmanagedType.IUnknown)] out object dropTarget);
            [PreserveSig] int GetAmbientDispatch([MarshalAs(UnmanagedType.IDispatch)] out object dispatch);
            /// <summary>
            /// Returns 0 with a new URL in urlOut to replace the target, or S_FALSE (1) to keep the
            /// original.
            /// </summary>
            [PreserveSig] int TranslateUrl(int translate, [MarshalAs(UnmanagedType.LPWStr)] string urlIn, [MarshalAs(UnmanagedType.LPWStr)] out string urlOut);
            [PreserveSig] int FilterDataObject([MarshalAs(UnmanagedType.IUnknown)] object dataObject, [MarshalAs(UnmanagedType.IUnknown)] out object filteredDataObject);
        }

        /// <summary>IDispatch, for the document's ambient property queries.</summary>
        [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        internal interface IHostDispatch
        {
        }
    }
}
