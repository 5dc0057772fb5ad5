/*
 * Renders the output of a code formatter as HTML in an embedded browser host, and turns clicks on
 * that HTML into selection events or command callbacks. The Write methods add to three buffers:
 * code text, a properties table and bound commands. Flush joins them into one page and then clears
 * the buffers. Link URLs map back to code objects through urlTargets and uniqueUrls, and command
 * URLs map to handlers. OnNavigating looks up each clicked URL and cancels the browser's own
 * navigation when one matches. The host is rebuilt each time the window handle is created, from
 * cached body, tab stop and font settings.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Reflector.CodeModel;
using Reflector.Common;
using Reflector.Documentation;
using Reflector.EventHandling;

namespace Reflector.Documentation
{
	internal class DisassemblyView : Control, IFormatter2, IFontFormatter, IFormatter
	{
        /// <summary>
        /// Handlers added through AddProgressHandler that receive the object behind a clicked
        /// reference link.
        /// </summary>
        private ItemSelectionEventHandler linkClicked;
        /// <summary>
        /// Exists only while the window handle exists; SetBody and SetItalic check for null, but
        /// Copy, Print and PrintPreview do not.
        /// </summary>
        private HtmlHostControl htmlHost;
        private bool tabStop;
        private ICommandBar commandBar;
        /// <summary>
        /// Code text as HTML; the Write methods append here, and ClearOutput replaces it.
        /// </summary>
        private StringBuilder Output = new StringBuilder();
        private StringBuilder propertiesOutput = new StringBuilder();
        private StringBuilder bindingsOutput = new StringBuilder();
        private bool showProperties;
        /// <summary>
        /// One unit of indentation whose width comes from SetFontSize; until that is called it is
        /// empty, so indentation adds nothing.
        /// </summary>
        private string Spaces = string.Empty;
        /// <summary>
        /// Set by WriteLine so that the next write on the new line adds the indentation first.
        /// </summary>
        private bool IsHeadOfLine;
        private int indentLevel;
        private int indentSize;
        /// <summary>
        /// Replaced by the Font setter with the unscaled size in points.
        /// </summary>
        private string propertyFontSize = "70%";
        /// <summary>
        /// Maps a link key to its code object; entries stay across Flush calls and are cleared only
        /// by Reset.
        /// </summary>
        private Hashtable urlTargets = new Hashtable();
        /// <summary>
        /// Maps a code object to a URL with a GUID added, used when another object already holds
        /// its plain key.
        /// </summary>
        private Hashtable uniqueUrls = new Hashtable();
        private Hashtable commandHandlers = new Hashtable();
        /// <summary>
        /// Numbers command URLs so each is unique; it restarts at zero after Reset.
        /// </summary>
        private int commandCounter;
        private bool scaleFont;
        /// <summary>
        /// Last HTML set, kept so a host created later shows it again.
        /// </summary>
        private string body = string.Empty;

        public DisassemblyView(ICommandBarManager commandBarManager, bool scaleFont)
		{
			Dock = DockStyle.Fill;
			TabStop = false;
			this.scaleFont = scaleFont;
			commandBar = commandBarManager.CommandBars.AddContextMenu("Formatter");
			commandBar.Items.AddButton("&Copy", CommandBarImages.GetIcon4(), new EventHandler(Copy), Keys.C | Keys.Control);
			commandBar.Items.AddSeparator();
			commandBar.Items.AddButton("Print Pre&view...", CommandBarImages.GetIcon10(), new EventHandler(PrintPreview));
			commandBar.Items.AddButton("&Print...", CommandBarImages.GetIcon11(), new EventHandler(Print), Keys.P | Keys.Control);
		}

		/// <summary>
		/// Build runs before clear, because clearing first would render an empty page; link and
		/// command maps stay, so links on the shown page still resolve.
		/// </summary>
		public void Flush()
		{
			SetBody(BuildHtml());
			ClearOutput();
        }

        private void Copy(object sender, EventArgs e)
        {
            htmlHost.Copy();
        }

        /// <summary>
        /// Removes itself so the host is added only once for each handle creation.
        /// </summary>
        private void OnIdle(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Idle -= new EventHandler(OnIdle);
            Controls.Add(htmlHost);
        }

        private void WriteTextWithColor(string text, int color)
        {
            WriteSpaces();
            // The color is written as six lowercase hex digits, e.g. 0x808080 gives 808080.
            Output.Append("<font color='#" + color.ToString("x6", CultureInfo.InvariantCulture) + "'>" + HtmlEncode(text) + "</font>");
        }

        /// <summary>
        /// Indents only at the start of a line, by indentLevel copies of Spaces, e.g. level 2 with
        /// a width of 4 gives 8 spaces; a negative level adds nothing.
        /// </summary>
        private void WriteSpaces()
        {
            if (IsHeadOfLine)
            {
                for (int i = 0; i < indentLevel; i++)
                {
                    Output.Append(Spaces);
                }
                IsHeadOfLine = false;
            }
        }

        public bool ShouldShowProperties()
        {
            return showProperties;
        }

        /// <summary>
        /// The link uses a command URL, so clicking it runs the handler through OnNavigating; the
        /// output goes below the code section.
        /// </summary>
        public void Bind(string text, EventHandler handler)
        {
            bindingsOutput.Append("<a href='" + RegisterCommand(handler) + "'><b>" + text + "</b></a>");
        }

        /// <summary>
        /// Locks on the instance while the handler is added.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddProgressHandler(ItemSelectionEventHandler handler)
        {
            linkClicked += handler;
        }

        protected virtual void OnLinkClicked(ItemSelectionEventArgs e)
        {
            if (linkClicked != null)
            {
                linkClicked(this, e);
            }
        }

        private void SetBody(string value)
        {
            if (htmlHost != null)
            {
                htmlHost.Body = value;
            }
            body = value;
        }

        private void Print(object sender, EventArgs e)
        {
            htmlHost.ExecutePrint();
        }

        private void PrintPreview(object sender, EventArgs e)
        {
            htmlHost.ExecutePrintPreview();
        }

        /// <summary>
        /// Tries the URL as given, then with %20 turned back into spaces. A match on a code object
        /// and a match on a command are both acted on, and either one cancels navigation so the
        /// browser does not load the URL.
        /// </summary>
        private void OnNavigating(object sender, NavigatingArgs e)
        {
            object target;
            if (Output != null)
            {
                target = LookupUrlTarget(e.Url);
                if (target == null)
                {
                    target = LookupUrlTarget(DecodeSpaces(e.Url));
                }
                if (target != null)
                {
                    // OpenInNewTab is taken from the navigation, which the Ctrl+Click hint in
                    // WriteReference refers to.
                    OnLinkClicked(new ItemSelectionEventArgs(target, e.OpenInNewTab()));
                    e.Cancel = true;
                }
                EventHandler handler = LookupCommand(e.Url);
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Controls whether WriteProperty records rows and whether BuildHtml includes the
        /// properties table.
        /// </summary>
        public void SetBold(bool value)
        {
            showProperties = value;
        }

        /// <summary>
        /// Sets the indentation width in spaces, e.g. 4 makes each level four spaces.
        /// </summary>
        public void SetFontSize(int value)
        {
            indentSize = value;
            Spaces = new string(' ', value);
        }

        /// <summary>
        /// Stores the tab stop so it can be applied to a host created later, and applies it now if
        /// a host exists.
        /// </summary>
        public void SetItalic(bool value)
        {
            tabStop = value;
            if (htmlHost != null)
            {
                htmlHost.TabStop = value;
            }
        }

        /// <summary>
        /// Resets the buffers and indentation but keeps the link and command maps.
        /// </summary>
        private void ClearOutput()
        {
            Output = new StringBuilder();
            propertiesOutput = new StringBuilder();
            bindingsOutput = new StringBuilder();
            IsHeadOfLine = false;
            indentLevel = 0;
        }

        private string DecodeSpaces(string url)
        {
            return url.Replace("%20", " ");
        }

        /// <summary>
        /// Maps an instantiated type, field, method, property or event reference to its generic
        /// definition, checked in that order; any other value comes back unchanged.
        /// </summary>
        private object GetGenericDefinition(object value)
        {
            ITypeReference typeRef = value as ITypeReference;
            if ((typeRef != null) && (typeRef.GenericType != null))
            {
                return typeRef.GenericType;
            }
            IFieldReference fieldRef = value as IFieldReference;
            if ((fieldRef != null) && (fieldRef.GenericField != null))
            {
                return fieldRef.GenericField;
            }
            IMethodReference methodRef = value as IMethodReference;
            if ((methodRef != null) && (methodRef.GenericMethod != null))
            {
                return methodRef.GenericMethod;
            }
            IPropertyReference propertyRef = value as IPropertyReference;
            if ((propertyRef != null) && (propertyRef.GenericProperty != null))
            {
                return propertyRef.GenericProperty;
            }
            IEventReference eventRef = value as IEventReference;
            if ((eventRef != null) && (eventRef.GenericEvent != null))
            {
                return eventRef.GenericEvent;
            }
            return value;
        }

        /// <summary>
        /// The identifier comes from the value as passed, while the stored target is its generic
        /// definition. The key keeps the first '#' and drops any later ones, e.g. Target=A#B#C has
        /// key Target=A#BC. A free key is claimed, and an equal object reuses it. Another object
        /// gets a URL with a GUID added, remembered in uniqueUrls, so it gets the same URL each
        /// time.
        /// </summary>
        private string GetUrl(object value)
        {
            string identifier = new Reflector.Review.Data.CodeIdentifier(value).Identifier;
            value = GetGenericDefinition(value);
            string str2 = "http://codeview.example/dotnet/Default.aspx";
            str2 = str2 + "?Target=" + identifier;
            string key = str2;
            int num = str2.IndexOf("#");
            if (num > 0)
            {
                key = str2.Substring(0, num + 1) + str2.Substring(num + 1).Replace("#", "");
            }
            if (!urlTargets.Contains(key))
            {
                urlTargets[key] = value;
                return str2;
            }
            object existing = urlTargets[key];
            if (((existing != null) || (value == null)) && existing.Equals(value))
            {
                return str2;
            }
            if (!uniqueUrls.Contains(value))
            {
                string guid = Guid.NewGuid().ToString();
                str2 = str2 + "&Guid=" + guid;
                key = key + "&Guid=" + guid;
                uniqueUrls[value] = str2;
                urlTargets[key] = value;
            }
            return (string) uniqueUrls[value];
        }

        /// <summary>
        /// Returns null for a URL that no link registered.
        /// </summary>
        public object LookupUrlTarget(string url)
        {
            return urlTargets[url];
        }

        /// <summary>
        /// Handlers stay registered until Reset, so every command URL on the page keeps working
        /// across Flush calls.
        /// </summary>
        private string RegisterCommand(EventHandler handler)
        {
            commandCounter++;
            string key = "http://codeview.example/dotnet/Default.aspx?Command=" + commandCounter;
            commandHandlers[key] = handler;
            return key;
        }

        private EventHandler LookupCommand(string url)
        {
            return (EventHandler) commandHandlers[url];
        }

        /// <summary>
        /// Code and bindings each sit in a padded table cell inside pre; the properties table sits
        /// between them and is included only when properties are shown.
        /// </summary>
        public string BuildHtml()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("<table width='100%' style='margin-bottom: 0;' cellspacing='0' cellpadding='0'><tr><td colspan='2' valign='top' style='padding-left: 5; padding-top: 4; padding-right: 5; padding-bottom: 4; '>");
            builder.Append("<pre>");
            builder.Append(Output.ToString());
            builder.Append("</pre>");
            builder.Append("</td></tr></table>");
            if (ShouldShowProperties())
            {
                builder.Append("<table width='100%' style='margin-bottom: 10;' cellspacing='0' cellpadding='0'>");
                builder.Append(propertiesOutput.ToString());
                builder.Append("</table>");
            }
            builder.Append("<table width='100%' style='margin-bottom: 0;' cellspacing='0' cellpadding='0'><tr><td colspan='2' valign='top' style='padding-left: 5; padding-top: 4; padding-right: 5; padding-bottom: 4; '>");
            builder.Append("<pre>");
            builder.Append(bindingsOutput.ToString());
            builder.Append("</pre>");
            builder.Append("</td></tr></table>");
            return builder.ToString();
        }

        private string HtmlEncode(string text)
        {
            // Ampersands are replaced first, so the entities added by the later replacements are
            // not escaped again.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Each new handle gets a new host restored from the cached tab stop and body. The
        /// stylesheet is built from the current Font, which is why the Font setter recreates the
        /// handle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            htmlHost = new HtmlHostControl();
            htmlHost.Dock = DockStyle.Fill;
            htmlHost.TabStop = false;
            htmlHost.AddNavigatingHandler(new NavigatingEventHandler(OnNavigating));
            htmlHost.TabStop = tabStop;
            htmlHost.ContextMenu = (ContextMenu) commandBar;
            htmlHost.BackColor = Color.White;
            htmlHost.SetFontFamily("5");
            htmlHost.Body = body;
            htmlHost.SetSource(string.Concat(new object[] { "body { background-color: ; }a { color: #006018; text-decoration: none; }a:hover { color: #008020; text-decoration: underline; }a.bold { color: #000000; text-decoration: none; }a.bold:hover { color: #000000; text-decoration: none; }pre { font-family: ", Font.Name, "; font-size: ", Font.SizeInPoints.ToString(CultureInfo.InvariantCulture), "pt; margin-top: 0; margin-bottom: 0; }td { font-family: ", Font.Name, "; font-size: ", Font.SizeInPoints.ToString(CultureInfo.InvariantCulture), "pt; }" }));
            // The host is added to Controls on the next idle pass, not during handle creation.
            System.Windows.Forms.Application.Idle += new EventHandler(OnIdle);
        }

        /// <summary>
        /// The host is removed and disposed, but body stays cached for the next handle.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            Controls.Clear();
            if (htmlHost != null)
            {
                htmlHost.Dispose();
                htmlHost = null;
            }
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Unlike Flush, this also drops link targets and command handlers, so URLs from earlier
        /// output no longer resolve.
        /// </summary>
        public void Reset()
        {
            ClearOutput();
            urlTargets.Clear();
            uniqueUrls.Clear();
            commandHandlers.Clear();
            commandCounter = 0;
            SetBody(string.Empty);
        }

        public void Write(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            WriteSpaces();
            Output.Append(HtmlEncode(text));
        }

        public void WriteComment(string comment)
        {
            WriteTextWithColor(comment, 0x808080);
        }

        public void WriteDeclaration(string declaration)
        {
            WriteSpaces();
            Output.Append("<b>" + FormatName(declaration) + "</b>");
        }

        /// <summary>
        /// With a null codeId the name is still bold and wrapped in an anchor, but has no link.
        /// </summary>
        public void WriteDeclaration(string declaration, object codeId)
        {
            WriteSpaces();
            Output.Append("<b>");
            Output.Append("<a class='bold'");
            if (codeId != null)
            {
                Output.Append("href=\"" + GetUrl(codeId) + "\" ");
            }
            Output.Append(">" + FormatName(declaration) + "</a>");
            Output.Append("</b>");
        }

        /// <summary>
        /// The new level takes effect at the first write after the next WriteLine, because
        /// WriteSpaces reads it only at the start of a line.
        /// </summary>
        public void WriteIndent()
        {
            indentLevel++;
        }

        public void WriteKeyword(string keyword)
        {
            WriteTextWithColor(keyword, 0x1000a0);
        }

        public void WriteLine()
        {
            Output.Append("\n");
            IsHeadOfLine = true;
        }

        public void WriteLiteral(string literal)
        {
            WriteTextWithColor(literal, 0x800000);
        }

        public void WriteOutdent()
        {
            indentLevel--;
        }

        /// <summary>
        /// Does nothing while properties are hidden; an empty or null value becomes a non-breaking
        /// space so the cell is still drawn.
        /// </summary>
        public void WriteProperty(string name, string value)
        {
            if (showProperties)
            {
                string str = "font-size: " + propertyFontSize + "; padding-left: 5; padding-top: 2; padding-right: 5; padding-bottom: 2;";
                propertiesOutput.Append("<tr>");
                propertiesOutput.Append("<td nowrap='true' width='1%' valign='top' style='" + str + "'>");
                propertiesOutput.Append("<b>" + name + ":</b>");
                propertiesOutput.Append("</td>");
                propertiesOutput.Append("<td valign='top' style='" + str + "'>");
                propertiesOutput.Append(((value == null) || (value.Length == 0)) ? "&nbsp;" : HtmlEncode(value));
                propertiesOutput.Append("</td>");
                propertiesOutput.Append("</tr>");
            }
        }

        /// <summary>
        /// The title becomes the tooltip; linked references also get a hint that Ctrl+Click opens a
        /// new tab.
        /// </summary>
        public void WriteReference(string name, string title, object codeid)
        {
            WriteSpaces();
            Output.Append("<a ");
            if (codeid != null)
            {
                Output.Append("href=\"" + GetUrl(codeid) + "\" ");
            }
            Output.Append("title=\"" + HtmlEncode(title));
            if (codeid != null)
            {
                Output.Append("\r\n\r\nCTRL+Click to open in new tab.");
            }
            Output.Append("\">" + FormatName(name) + "</a>");
        }

        /// <summary>
        /// Characters up to and including space become a backslash and two hex digits, e.g. a space
        /// gives \20 and a tab \09. The result is then HTML-encoded and colored when CodeColor is
        /// set.
        /// </summary>
        private string FormatName(string name)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char ch in name)
            {
                if (ch <= ' ')
                {
                    builder.AppendFormat("\\{0:x2}", (byte) ch);
                }
                else
                {
                    builder.Append(ch);
                }
            }
            name = HtmlEncode(builder.ToString());
            if (CodeColor == Color.Empty)
            {
                return name;
            }
            return string.Format("<font color='#{1:x2}{2:x2}{3:x2}'>{0}</font>", new object[] { name, CodeColor.R, CodeColor.G, CodeColor.B });
        }
        private Color _CodeColor = Color.Empty;

        /// <summary>
        /// Color.Empty turns off coloring of names in FormatName.
        /// </summary>
        public Color CodeColor {
            get {
                return _CodeColor;
            }
            set {
                _CodeColor = value;
            }
        }

        /// <summary>
        /// The properties size always uses the size as given. With scaleFont the base font is
        /// enlarged, e.g. 9pt Segoe UI becomes about 10pt and 9pt of another font about 10.9pt.
        /// RecreateHandle rebuilds the host so its stylesheet picks up the new font.
        /// </summary>
        public override Font Font
        {
            get
            {
                return base.Font;
            }
            set
            {
                propertyFontSize = value.SizeInPoints.ToString(CultureInfo.InvariantCulture) + "pt";
                if (scaleFont)
                {
                    float num = 1.212121f;
                    if ((value.Name == "Segoe UI") && (value.SizeInPoints >= 9f))
                    {
                        num = 1.111111f;
                    }
                    base.Font = new Font(value.Name, value.SizeInPoints * num);
                }
                else
                {
                    base.Font = value;
                }
                RecreateHandle();
            }
        }
    }
}
