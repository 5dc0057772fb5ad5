/*
 * Shows XML documentation comments for a code member as styled HTML inside an embedded browser
 * control, and turns clicks on member links into member-request events. Setting Documentation
 * parses the XML fragment, renders it to an HTML body through the nested DocumentationWriter, and
 * hands that body to the browser. The browser exists only while this control has a window handle:
 * it is built in OnHandleCreated with a stylesheet that uses the control's font, added as a child
 * on the next idle pass, and disposed when the handle goes away. A font change recreates the
 * handle, so the browser and its stylesheet are rebuilt. Links whose URL starts with "urn:member:"
 * never navigate; their target is passed to the handlers registered through
 * AddMemberRequestHandler.
 */
namespace Reflector.Documentation {
    using System;
    using System.Drawing;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using System.Xml;
    using Reflector.Common;
    using Reflector.EventHandling;

    /// <summary>
    /// Fills its parent and is skipped by tab navigation; keyboard focus goes to the browser child
    /// instead, which is the tab stop.
    /// </summary>
    internal class DocumentationControl : System.Windows.Forms.Control {
        /// <summary>
        /// Multicast delegate built up by AddMemberRequestHandler and invoked when a member link is
        /// clicked; stays null until the first handler is added.
        /// </summary>
        private MemberRequestEventHandler memberRequested;

        /// <summary>
        /// Created once in the constructor and reused: each new browser instance gets it as its
        /// context menu.
        /// </summary>
        private ICommandBar contextMenu;

        /// <summary>
        /// Null whenever no window handle exists, so every member that touches it either runs only
        /// from UI events of a live browser or checks for null first.
        /// </summary>
        private HtmlHostControl browser;

        /// <summary>
        /// Raw XML fragment last assigned to Documentation, kept so it can be rendered again once a
        /// browser is ready.
        /// </summary>
        private string documentation = string.Empty;

        /// <summary>
        /// Last rendered HTML, or an exception message, kept so a browser created later can be
        /// given the current content at once.
        /// </summary>
        private string body = string.Empty;

        /// <summary>
        /// Only builds the context menu; the browser is not created here but when the handle is
        /// created. Copy has the shortcut Ctrl+C and Print has Ctrl+P; Print Preview has no
        /// shortcut.
        /// </summary>
        public DocumentationControl(ICommandBarManager commandBarManager) {
            this.TabStop = false;
            this.Dock = DockStyle.Fill;
            this.contextMenu = commandBarManager.CommandBars.AddContextMenu("DocumentationWindow");
            this.contextMenu.Items.AddButton("&Copy", CommandBarImages.GetIcon4(), new EventHandler(this.OnCopy), Keys.C | Keys.Control);
            this.contextMenu.Items.AddSeparator();
            this.contextMenu.Items.AddButton("Print Pre&view...", CommandBarImages.GetIcon10(), new EventHandler(this.OnPrintPreview));
            this.contextMenu.Items.AddButton("&Print...", CommandBarImages.GetIcon11(), new EventHandler(this.OnPrint), Keys.P | Keys.Control);
        }

        private void OnCopy(object sender, EventArgs e) {
            this.browser.Copy();
        }

        /// <summary>
        /// Runs once per handle creation: the handler unsubscribes itself before adding the browser
        /// as a child, so later idle events do nothing.
        /// </summary>
        private void OnApplicationIdle(object sender, EventArgs e) {
            System.Windows.Forms.Application.Idle -= new EventHandler(this.OnApplicationIdle);
            this.Controls.Add(this.browser);
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent registrations cannot lose a handler
        /// while the delegate is combined.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddMemberRequestHandler(MemberRequestEventHandler handler) {
            this.memberRequested += handler;
        }

        /// <summary>
        /// Raises the request only when at least one handler is registered, so a click with no
        /// listener is just cancelled and ignored.
        /// </summary>
        protected virtual void OnMemberRequested(MemberRequestArgs e) {
            if (this.memberRequested != null) {
                this.memberRequested(this, e);
            }
        }

        /// <summary>
        /// Always stores the body, so the content survives the time without a browser; the browser
        /// is updated only when it exists.
        /// </summary>
        private void SetBody(string value) {
            this.body = value;
            if (this.browser != null) {
                this.browser.Body = this.body;
            }
        }

        private void OnPrint(object sender, EventArgs e) {
            this.browser.ExecutePrint();
        }

        private void OnPrintPreview(object sender, EventArgs e) {
            this.browser.ExecutePrintPreview();
        }

        /// <summary>
        /// Re-assigns the property to itself, which runs the setter again and re-renders the stored
        /// XML now that the browser's document is loaded.
        /// </summary>
        private void OnBrowserDocument(object sender, ItemEventArgs e) {
            this.Documentation = this.Documentation;
        }

        /// <summary>
        /// For example, the URL "urn:member:T:System.String" is cancelled and "T:System.String" is
        /// sent to the handlers. Any other URL is left to navigate normally, including external
        /// links that WriteSee renders from href.
        /// </summary>
        private void OnBrowserNavigating(object sender, NavigatingArgs e) {
            string prefix = "urn:member:";
            if (e.Url.StartsWith(prefix)) {
                e.Cancel = true;
                MemberRequestArgs request = new MemberRequestArgs(e.Url.Substring(prefix.Length));
                this.OnMemberRequested(request);
            }
        }

        /// <summary>
        /// The browser font and the heading font in its stylesheet are copied from this control
        /// only when the browser is created, so recreating the handle is what makes a new font
        /// appear.
        /// </summary>
        protected override void OnFontChanged(EventArgs e) {
            base.OnFontChanged(e);
            this.RecreateHandle();
        }

        /// <summary>
        /// Each handle gets a fresh browser, and its event handlers, context menu and current body
        /// are attached before it is shown.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            this.browser = new HtmlHostControl();
            this.browser.BackColor = Color.FromArgb(255, 255, 225);
            this.browser.Font = this.Font;
            this.browser.TabStop = true;
            this.browser.Dock = DockStyle.Fill;
            this.browser.AddNavigatingHandler(new NavigatingEventHandler(this.OnBrowserNavigating));
            this.browser.AddDocumentHandler(new NavigatedEventHandler(this.OnBrowserDocument));
            // The same command-bar menu is reused for every new browser.
            this.browser.ContextMenu = (System.Windows.Forms.ContextMenu)this.contextMenu;
            this.browser.Body = this.body;
            // The stylesheet sets the rules for the markup that DocumentationWriter emits, such as
            // the standard table class, the syntax and code blocks, and the lang label; the
            // heading font family comes from the current font name.
            this.browser.SetSource("dl { margin-top: 0em; padding-left: 1px; }dd { margin-bottom: 0em; margin-left: 1.5em; }dt { margin-top: .5em; }a:link { color: #0000ff }a:visited { color: #0000ff }a:hover { color: #3165ff }p { margin-top: .5em; margin-bottom: .5em; }h1, h2, h3, h4 { font-family: " + this.Font.Name + "; margin-bottom: .4em; margin-top: 1em; font-weight: bold; }h1 { font-size: 150%; margin-top: 0em; }h2 { font-size: 120%; }h3 { font-size: 110%; }h4 { font-size: 100%; }table { width: 100%; margin-top: .6em; margin-bottom: .3em; font-size: 100%; background-color: #999999; }.standard { border-width: 1px 1px 0px 0px; border-style: solid; border-color: #999999; }table.standard th, table.standard td { border-style: solid; border-width: 0px 0px 1px 1px; border-style: solid; border-color: #999999; padding: 4px 6px; text-align: left; }th { background: #cccccc; vertical-align: bottom; }td { background: #ffffff; vertical-align: top; }pre { margin-top: .5em; margin-bottom: .5em; }pre, code, .code { font-family: Consolas, Courier New, Courier; font-size: 100%; color: #000066; }pre.syntax { background: #cccccc; padding: 4px 8px; cursor: text; margin-top: 1em; margin-bottom: 1em; color: #000000; border-width: 1px; border-style: solid; border-color: #999999; }.lang { color: #666666; font-family: Verdana, Arial, Helvetica, font-size: 80%; font-weight: normal; font-style: normal; }blockquote { margin: .5em 1.5em .5em 1.5em; }ol, ul { margin: .5em 0em 0em 2em; }li { margin-bottom: .5em; }");
            // Adding the browser as a child is deferred to the next idle pass rather than done
            // inside handle creation.
            System.Windows.Forms.Application.Idle += new EventHandler(this.OnApplicationIdle);
        }

        /// <summary>
        /// Children are removed before the browser is disposed and the field cleared, so after this
        /// point the null checks in SetBody and the Documentation setter skip the browser.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e) {
            this.Controls.Clear();
            if (this.browser != null) {
                this.browser.Dispose();
                this.browser = null;
            }
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// The value is an XML fragment of documentation elements, such as summary and param,
        /// without a single root element.
        /// </summary>
        public string Documentation {
            get {
                return this.documentation;
            }
            // Without a browser the value is only stored; it is rendered later when
            // OnBrowserDocument assigns it again.
            set {
                this.documentation = value;
                if (this.browser != null) {
                    try {
                        // The fragment is wrapped in a member element so that several top-level
                        // elements still form one well-formed document; DocumentationWriter starts
                        // from this wrapper.
                        StringReader stringReader = new StringReader("<member>" + this.documentation + "</member>");
                        XmlTextReader reader = new XmlTextReader(stringReader);
                        reader.WhitespaceHandling = WhitespaceHandling.All;
                        // With no resolver set, external entities and DTDs named in the text are
                        // not fetched while it is parsed.
                        reader.XmlResolver = null;
                        XmlDocument document = new XmlDocument();
                        document.PreserveWhitespace = true;
                        document.Load(reader);
                        // A new writer is created for each assignment, so its output buffer starts
                        // empty.
                        this.SetBody(new DocumentationWriter(document).ToString());
                    }
                    catch (Exception exception) {
                        // Malformed XML, or any failure while rendering, shows the exception
                        // message as the body instead of throwing.
                        this.SetBody(exception.Message);
                    }
                    // Pumps pending window messages so the browser can process the new body before
                    // the setter returns.
                    System.Windows.Forms.Application.DoEvents();
                }
            }
        }

        /// <summary>
        /// Walks an XmlDocument and appends HTML to an in-memory writer; ToString triggers the walk
        /// and returns the text.
        /// </summary>
        private class DocumentationWriter {
            private XmlDocument document;

            /// <summary>
            /// Uses the invariant culture so formatting does not depend on the user's locale.
            /// </summary>
            private TextWriter writer = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);

            public DocumentationWriter(XmlDocument document) {
                this.document = document;
            }

            /// <summary>
            /// Selects the member children of the document node, which is the root wrapper the
            /// Documentation setter adds.
            /// </summary>
            private void Render() {
                this.WriteNodes(this.document, "member");
            }

            private void WriteNodes(XmlNode node) {
                this.WriteNodes(node.ChildNodes);
            }

            /// <summary>
            /// Recursive dispatcher: each element's name picks the HTML it becomes, and most cases
            /// recurse into the element's children through the single-node overload. Elements with
            /// no case are copied as raw markup, and text nodes are escaped.
            /// </summary>
            private void WriteNodes(XmlNodeList nodes) {
                foreach (XmlNode node in nodes) {
                    XmlElement xmlElement = node as XmlElement;
                    if (xmlElement != null) {
                        // At member level WriteMember has already chosen which children to render
                        // and in what order; inside other elements, every child is handled here in
                        // document order.
                        switch (xmlElement.Name) {
                            case "member":
                                this.WriteMember(xmlElement);
                                break;
                            case "failure":
                                this.WriteNodes(xmlElement);
                                break;
                            case "summary":
                                this.WriteNodes(xmlElement);
                                break;
                            case "error":
                                this.writer.Write("<h4>Error</h4>");
                                this.WriteNodes(xmlElement);
                                break;
                            case "returns":
                                this.writer.Write("<h4>Return Value</h4>");
                                this.WriteNodes(xmlElement);
                                break;
                            // Writes one table row: a link to the cref target and the element's
                            // content as the description. It needs the table header that
                            // WriteMember writes around these rows.
                            case "exception":
                                this.writer.Write("<tr valign='top'><td><a href='");
                                // The href carries the full cref after the urn:member: prefix,
                                // which OnBrowserNavigating removes again when the link is
                                // clicked.
                                this.writer.Write(Escape("urn:member:" + GetText(xmlElement, "@cref")));
                                this.writer.Write("' title='");
                                this.writer.Write(Escape(new DocCommentId(GetText(xmlElement, "@cref")).Identifier));
                                this.writer.Write("'>");
                                this.writer.Write(Escape(new DocCommentId(GetText(xmlElement, "@cref")).Text));
                                this.writer.Write("</a></td><td>");
                                this.WriteNodes(xmlElement);
                                this.writer.Write("</td></tr>");
                                break;
                            case "permission":
                                this.writer.Write("<tr valign='top'><td><a href='");
                                this.writer.Write(Escape("urn:member:" + GetText(xmlElement, "@cref")));
                                this.writer.Write("' title='");
                                this.writer.Write(Escape(new DocCommentId(GetText(xmlElement, "@cref")).Identifier));
                                this.writer.Write("'>");
                                this.writer.Write(Escape(new DocCommentId(GetText(xmlElement, "@cref")).Text));
                                this.writer.Write("</a></td><td>");
                                this.WriteNodes(xmlElement);
                                this.writer.Write("</td></tr>");
                                break;
                            case "para":
                                this.writer.Write("<p>");
                                this.WriteNodes(xmlElement);
                                this.writer.Write("</p>");
                                break;
                            case "value":
                                this.writer.Write("<h4>Value</h4>");
                                this.WriteNodes(xmlElement);
                                break;
                            case "remarks":
                                this.writer.Write("<h4>Remarks</h4>");
                                this.WriteNodes(xmlElement);
                                break;
                            case "example":
                                this.WriteNodes(xmlElement);
                                break;
                            case "typeparam":
                                this.writer.Write("<dt><i>");
                                this.writer.Write(Escape(GetText(xmlElement, "@name")));
                                this.writer.Write("</i></dt>");
                                this.writer.Write("<dd>");
                                this.WriteNodes(xmlElement);
                                this.writer.Write("</dd>");
                                break;
                            case "param":
                                this.writer.Write("<dt><i>");
                                this.writer.Write(Escape(GetText(xmlElement, "@name")));
                                this.writer.Write("</i></dt>");
                                this.writer.Write("<dd>");
                                this.WriteNodes(xmlElement);
                                this.writer.Write("</dd>");
                                break;
                            case "paramref":
                                this.writer.Write("<i>");
                                this.writer.Write(Escape(GetText(xmlElement, "@name")));
                                this.writer.Write("</i>");
                                break;
                            case "c":
                                this.writer.Write("<code>");
                                this.WriteNodes(xmlElement);
                                this.writer.Write("</code>");
                                break;
                            case "see":
                                this.WriteSee(xmlElement);
                                break;
                            case "seealso":
                                this.WriteSeeAlso(xmlElement);
                                break;
                            case "note":
                                this.WriteNote(xmlElement);
                                break;
                            case "list":
                                this.WriteList(xmlElement);
                                break;
                            case "p":
                                this.writer.Write("<p>");
                                this.WriteNodes(xmlElement);
                                this.writer.Write("</p>");
                                break;
                            case "b":
                                this.writer.Write("<b>");
                                this.WriteNodes(xmlElement);
                                this.writer.Write("</b>");
                                break;
                            case "code":
                                this.writer.Write("<pre class='code'>");
                                // The lang attribute, when present, becomes a small label above
                                // the code block.
                                if (HasNode(xmlElement, "@lang")) {
                                    this.writer.Write("<span class='lang'>[");
                                    this.writer.Write(Escape(GetText(xmlElement, "@lang")));
                                    this.writer.Write("]</span><br/>");
                                }
                                // InnerXml keeps entities in escaped form, so Unescape restores
                                // the characters before Escape encodes them for HTML; for example,
                                // "a &lt; b" becomes "a < b" and then "a &lt; b" again. Child
                                // elements inside code appear as literal tag text.
                                this.writer.Write(Escape(Unescape(NormalizeIndentation(xmlElement.InnerXml))));
                                this.writer.Write("</pre>");
                                break;
                            // Unknown elements are passed through as their XML markup, unescaped,
                            // so the browser treats them as HTML tags.
                            default:
                                this.writer.Write(xmlElement.OuterXml);
                                break;
                        }
                    }
                    // A CDATA section also derives from XmlText, so its content is written escaped
                    // too; whitespace-only nodes kept by PreserveWhitespace are XmlWhitespace or
                    // XmlSignificantWhitespace nodes, not XmlText, and are not written here.
                    if (node is XmlText) {
                        string text = GetText(node, ".");
                        this.writer.Write(Escape(text));
                    }
                }
            }

            /// <summary>
            /// The xpath is relative to the node, so a plain name such as "summary" selects only
            /// its direct child elements of that name.
            /// </summary>
            private void WriteNodes(XmlNode node, string xpath) {
                this.WriteNodes(node.SelectNodes(xpath));
            }

            /// <summary>
            /// Writes the sections in a fixed order no matter how the source XML orders them:
            /// error, summary, type parameters, parameters, returns, value, exceptions,
            /// permissions, remarks, example, see also. Child elements not named in that list are
            /// not rendered at this level.
            /// </summary>
            private void WriteMember(XmlElement element) {
                this.WriteNodes(element, "error");
                this.WriteNodes(element, "summary");
                if (GetChildElements(element, "typeparam").Length != 0) {
                    this.writer.Write("<h4>Type Parameters</h4>");
                    this.writer.Write("<dl>");
                    this.WriteNodes(element, "typeparam");
                    this.writer.Write("</dl>");
                }
                if (GetChildElements(element, "param").Length != 0) {
                    this.writer.Write("<h4>Parameters</h4>");
                    this.writer.Write("<dl>");
                    this.WriteNodes(element, "param");
                    this.writer.Write("</dl>");
                }
                this.WriteNodes(element, "returns");
                this.WriteNodes(element, "value");
                if (GetChildElements(element, "exception").Length != 0) {
                    this.writer.Write("<h4>Exceptions</h4>");
                    this.writer.Write("<table cellspacing='0' class='standard'>");
                    this.writer.Write("<tr valign='top'><th>Exception</th><th>Condition</th></tr>");
                    this.WriteNodes(element, "exception");
                    this.writer.Write("</table>");
                }
                if (GetChildElements(element, "permission").Length != 0) {
                    this.writer.Write("<h4>Permission</h4>");
                    this.writer.Write("<table cellspacing='0' class='standard'>");
                    this.writer.Write("<tr valign='top'><th>Member</th><th>Description</th></tr>");
                    this.WriteNodes(element, "permission");
                    this.writer.Write("</table>");
                }
                this.WriteNodes(element, "remarks");
                if (GetChildElements(element, "example").Length != 0) {
                    this.writer.Write("<h4>Example</h4>");
                    this.WriteNodes(element, "example");
                }
                if (GetChildElements(element, "seealso").Length != 0) {
                    this.writer.Write("<h4>See Also</h4>");
                    this.WriteNodes(element, "seealso");
                }
                // Two line breaks close each member, separating it from any member that follows.
                this.writer.Write("<br/><br/>");
            }

            /// <summary>
            /// A cref becomes a member link and, without a cref, a topic becomes underlined text.
            /// The separator loop below then checks every seealso sibling except the last; when one
            /// of them is this element, " | " follows it. With three siblings, for example, the
            /// first two each get a separator and the last does not.
            /// </summary>
            private void WriteSeeAlso(XmlElement element) {
                if (HasNode(element, "@cref")) {
                    this.writer.Write("<a href='");
                    this.writer.Write(Escape("urn:member:" + GetText(element, "@cref")));
                    this.writer.Write("' title='");
                    this.writer.Write(Escape(new DocCommentId(GetText(element, "@cref")).Identifier));
                    this.writer.Write("'>");
                    this.writer.Write(Escape(new DocCommentId(GetText(element, "@cref")).Text));
                    this.writer.Write("</a>");
                }
                else {
                    if (HasNode(element, "@topic")) {
                        this.writer.Write("<u>");
                        this.writer.Write(Escape(GetText(element, "@topic")));
                        this.writer.Write("</u>");
                    }
                }
                // Siblings are found from the parent, and the comparison is by node reference, so
                // the same element matches only itself.
                XmlNodeList xmlNodeList = element.ParentNode.SelectNodes("seealso");
                for (int index = 0; index < xmlNodeList.Count - 1; index++) {
                    if (xmlNodeList[index] == element) {
                        this.writer.Write(" | ");
                    }
                }
            }

            /// <summary>
            /// The attributes are checked in order langword, cref, href, internal, topic, and only
            /// the first one present is rendered; an element with none of them writes nothing, and
            /// its content is not rendered either.
            /// </summary>
            private void WriteSee(XmlElement element) {
                if (HasNode(element, "@langword")) {
                    this.writer.Write("<b>");
                    this.writer.Write(Escape(GetText(element, "@langword")));
                    this.writer.Write("</b>");
                    return;
                }
                if (HasNode(element, "@cref")) {
                    string cref = GetText(element, "@cref");
                    DocCommentId codeIdentifier = new DocCommentId(cref);
                    string innerText = GetText(element, ".");
                    this.writer.Write("<a href='");
                    this.writer.Write(Escape("urn:member:" + cref));
                    this.writer.Write("' title='");
                    this.writer.Write(Escape(codeIdentifier.Identifier));
                    this.writer.Write("'>");
                    // The element's own text is the link label when it is non-empty; otherwise the
                    // label comes from the DocCommentId built from the cref.
                    this.writer.Write(Escape((innerText != null && innerText.Length > 0) ? innerText : codeIdentifier.Text));
                    this.writer.Write("</a>");
                    return;
                }
                // External links open with target _blank, and their URL is not handled by
                // OnBrowserNavigating because it lacks the urn:member: prefix.
                if (HasNode(element, "@href")) {
                    string href = GetText(element, "@href");
                    string innerText = GetText(element, ".");
                    this.writer.Write("<a href='");
                    this.writer.Write(Escape(href));
                    this.writer.Write("' title='");
                    this.writer.Write(Escape(href));
                    this.writer.Write("' target='_blank'>");
                    this.writer.Write(Escape((innerText != null && innerText.Length > 0) ? innerText : href));
                    this.writer.Write("</a>");
                    return;
                }
                if (HasNode(element, "@internal")) {
                    this.writer.Write("<u>");
                    this.writer.Write(Escape(GetText(element, "@internal")));
                    this.writer.Write("</u>");
                    return;
                }
                if (HasNode(element, "@topic")) {
                    this.writer.Write("<u>");
                    this.writer.Write(Escape(GetText(element, "@topic")));
                    this.writer.Write("</u>");
                }
            }

            /// <summary>
            /// Only the types note, inheritinfo and inotes produce output; an absent or other type
            /// writes nothing, not even the content.
            /// </summary>
            private void WriteNote(XmlElement element) {
                string innerText = GetText(element, "@type");
                if (innerText != null) {
                    if (innerText == "note") {
                        this.writer.Write("<blockquote><b>Note: </b>");
                        this.WriteNodes(element);
                        this.writer.Write("</blockquote>");
                        return;
                    }
                    if (innerText == "inheritinfo") {
                        this.writer.Write("<p><b>Note to Inheritors: </b>");
                        this.WriteNodes(element);
                        this.writer.Write("</p>");
                        return;
                    }
                    if (innerText == "inotes") {
                        this.writer.Write("<p><b>Note to Implementers: </b>");
                        this.WriteNodes(element);
                        this.writer.Write("</p>");
                    }
                }
            }

            /// <summary>
            /// The type attribute chooses a table, a bulleted list or a numbered list; any other or
            /// absent type writes nothing.
            /// </summary>
            private void WriteList(XmlElement element) {
                string innerText = GetText(element, "@type");
                if (innerText != null) {
                    if (innerText == "table") {
                        this.writer.Write("<table cellspacing='0' class='standard'>");
                        // Header rows come before item rows whatever their order in the source.
                        // Each row has two cells: all terms concatenated in the first and all
                        // descriptions in the second.
                        foreach (XmlNode xmlNode in GetChildElements(element, "listheader")) {
                            XmlElement xmlElement = (XmlElement)xmlNode;
                            this.writer.Write("<tr><th>");
                            foreach (XmlNode xmlNode2 in GetChildElements(xmlElement, "term")) {
                                XmlElement term = (XmlElement)xmlNode2;
                                this.WriteNodes(term);
                            }
                            this.writer.Write("</th><th>");
                            foreach (XmlNode xmlNode3 in GetChildElements(xmlElement, "description")) {
                                XmlElement description = (XmlElement)xmlNode3;
                                this.WriteNodes(description);
                            }
                            this.writer.Write("</th></tr>");
                        }
                        foreach (XmlNode xmlNode4 in GetChildElements(element, "item")) {
                            XmlElement xmlElement2 = (XmlElement)xmlNode4;
                            this.writer.Write("<tr><td>");
                            foreach (XmlNode xmlNode5 in GetChildElements(xmlElement2, "term")) {
                                XmlElement term = (XmlElement)xmlNode5;
                                this.WriteNodes(term);
                            }
                            this.writer.Write("</td><td>");
                            foreach (XmlNode xmlNode6 in GetChildElements(xmlElement2, "description")) {
                                XmlElement description = (XmlElement)xmlNode6;
                                this.WriteNodes(description);
                            }
                            this.writer.Write("</td></tr>");
                        }
                        this.writer.Write("</table>");
                        return;
                    }

                    // Each item becomes one list entry; terms and descriptions are paired by
                    // position.
                    if (innerText == "bullet") {
                        this.writer.Write("<ul type='disc'>");
                        foreach (XmlNode xmlNode7 in GetChildElements(element, "item")) {
                            XmlElement xmlElement3 = (XmlElement)xmlNode7;
                            this.writer.Write("<li>");
                            XmlNode[] terms = GetChildElements(xmlElement3, "term");
                            XmlNode[] descriptions = GetChildElements(xmlElement3, "description");
                            // An item with neither terms nor descriptions renders its whole
                            // content, so plain text inside an item still appears.
                            if (terms.Length == 0 && descriptions.Length == 0) {
                                this.WriteNodes(xmlElement3);
                            }
                            else {
                                // The loop runs to the longer of the two lists. For example, with
                                // two terms and one description, index 0 writes bold term 0, " - "
                                // and description 0, and index 1 writes term 1 alone.
                                int count = (terms.Length > descriptions.Length) ? terms.Length : descriptions.Length;
                                for (int index = 0; index < count; index++) {
                                    if (index < terms.Length && index < descriptions.Length) {
                                        this.writer.Write("<b>");
                                        this.WriteNodes(terms[index]);
                                        this.writer.Write("</b>");
                                        this.writer.Write(" - ");
                                        this.WriteNodes(descriptions[index]);
                                    }
                                    else {
                                        if (index < terms.Length) {
                                            this.WriteNodes(terms[index]);
                                        }
                                        else {
                                            if (index < descriptions.Length) {
                                                this.WriteNodes(descriptions[index]);
                                            }
                                        }
                                    }
                                }
                            }
                            this.writer.Write("</li>");
                        }
                        this.writer.Write("</ul>");
                        return;
                    }

                    // Unlike bullets, all terms and then all descriptions of an item run together
                    // in its entry with no separator.
                    if (innerText == "number") {
                        this.writer.Write("<ol type='1'>");
                        foreach (XmlNode xmlNode8 in GetChildElements(element, "item")) {
                            XmlElement xmlElement4 = (XmlElement)xmlNode8;
                            this.writer.Write("<li>");
                            foreach (XmlNode xmlNode9 in GetChildElements(xmlElement4, "term")) {
                                XmlElement term = (XmlElement)xmlNode9;
                                this.WriteNodes(term);
                            }
                            foreach (XmlNode xmlNode10 in GetChildElements(xmlElement4, "description")) {
                                XmlElement description = (XmlElement)xmlNode10;
                                this.WriteNodes(description);
                            }
                            this.writer.Write("</li>");
                        }
                        this.writer.Write("</ol>");
                    }
                }
            }

            /// <summary>
            /// Returns the inner text only when the xpath matches exactly one node; no match or
            /// several matches give an empty string, never null. With ".", it returns the node's
            /// own inner text.
            /// </summary>
            private static string GetText(XmlNode node, string xpath) {
                XmlNodeList xmlNodeList = node.SelectNodes(xpath);
                if (xmlNodeList.Count == 1) {
                    return xmlNodeList[0].InnerText;
                }
                return string.Empty;
            }

            private static bool HasNode(XmlNode node, string xpath) {
                XmlNodeList xmlNodeList = node.SelectNodes(xpath);
                return xmlNodeList.Count != 0;
            }

            /// <summary>
            /// Checks direct children only, in document order; text nodes are named "#text" and so
            /// never match an element name.
            /// </summary>
            private static XmlNode[] GetChildElements(XmlElement element, string name) {
                System.Collections.ArrayList arrayList = new System.Collections.ArrayList();
                for (int index = 0; index < element.ChildNodes.Count; index++) {
                    if (element.ChildNodes[index].Name == name) {
                        arrayList.Add(element.ChildNodes[index]);
                    }
                }
                XmlNode[] array = new XmlNode[arrayList.Count];
                arrayList.CopyTo(array, 0);
                return array;
            }

            /// <summary>
            /// Replaces each tab with four spaces, drops a leading line break together with any
            /// spaces before it, and then removes the smallest common run of leading spaces from
            /// every line. For example, "  a\n    b" has minimum indent 2 and becomes "a\n  b".
            /// </summary>
            public static string NormalizeIndentation(string text) {
                text = text.Replace("\t", "    ");
                // Content that begins with a newline right after the opening tag would otherwise
                // start the block with an empty line.
                if (text.TrimStart(new char[]
                {
                    ' '
                }).StartsWith("\n")) {
                    text = text.TrimStart(new char[]
                    {
                        ' '
                    }).Substring(1);
                }
                // Splitting on '\n' alone leaves any '\r' at the end of each line, where it is
                // kept in the output.
                string[] lines = text.Split(new char[]
                {
                    '\n'
                });
                if (lines.Length > 0) {
                    // Every line counts toward the minimum, including empty ones, so a single
                    // empty line gives 0 and no line is trimmed.
                    int indent = int.MaxValue;
                    for (int index = 0; index < lines.Length; index++) {
                        int spaces;
                        for (spaces = 0; spaces < lines[index].Length && lines[index].Substring(spaces, 1) == " "; spaces++) {
                        }
                        if (indent > spaces) {
                            indent = spaces;
                        }
                    }
                    if (indent > 0 && indent < int.MaxValue) {
                        for (int index = 0; index < lines.Length; index++) {
                            // A line no longer than the indent is made only of spaces, so it is
                            // trimmed to empty instead of cut with Substring.
                            lines[index] = ((indent < lines[index].Length) ? lines[index].Substring(indent) : lines[index].TrimStart(new char[0]));
                        }
                    }
                }
                text = string.Join("\n", lines);
                return text;
            }

            /// <summary>
            /// Escapes the five XML special characters so the text is safe inside element content
            /// and inside single-quoted or double-quoted attribute values.
            /// </summary>
            private static string Escape(string text) {
                // The ampersand is replaced first so the ampersands of the entities added by the
                // later replacements are not escaped again.
                text = text.Replace("&", "&amp;");
                text = text.Replace("<", "&lt;");
                text = text.Replace(">", "&gt;");
                text = text.Replace("'", "&apos;");
                text = text.Replace("\"", "&quot;");
                return text;
            }

            /// <summary>
            /// Turns the five entity forms that InnerXml can produce back into characters before
            /// NormalizeIndentation's output is escaped for HTML.
            /// </summary>
            private static string Unescape(string text) {
                text = text.Replace("&amp;", "&");
                text = text.Replace("&lt;", "<");
                text = text.Replace("&gt;", ">");
                text = text.Replace("&apos;", "'");
                text = text.Replace("&quot;", "\"");
                return text;
            }

            /// <summary>
            /// Renders the document into the writer and returns everything written so far; the
            /// control creates a new instance for each render and calls this once.
            /// </summary>
            public override string ToString() {
                this.Render();
                return this.writer.ToString();
            }
        }
    }
}
