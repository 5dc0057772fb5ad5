/*
 * Shows a type reference in the browser tree and navigates to its declaration on activation or on
 * the GoToTypeDeclaration command. SetTypeReference stores the reference and sets its icon, color
 * and label. The Context property holds a second reference whose namespace decides whether the
 * label is short or fully qualified, and changing Context refreshes the label. Copy hands the
 * node's full name, with its expanded children, to CopyToClipboard.
 */
namespace Reflector.Browser
{
    using Reflector;
    using Reflector.NS013;
    using Reflector.Common;
    using Reflector.CodeModel;
    using Reflector.Application.Browser;
    using System;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Windows;
    using System.Windows.Forms;

    internal class TypeReferenceItem : AssemblyBrowserItem
	{
		private ITypeReference context;

        public override void Activate()
        {
            GoToTypeDeclaration();
        }

        private void Copy()
        {
            XTrace.WriteLog(302);
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                Write(writer, string.Empty, new TreeNode[] { this });
                CopyToClipboard(writer.ToString());
            }
        }

        public override void Execute(string command)
        {
            switch (command)
            {
                case "ActiveItem.Copy":
                    this.Copy();
                    return;

                case "ActiveItem.GoToTypeDeclaration":
                    this.GoToTypeDeclaration();
                    return;
            }
            base.Execute(command);
        }

        public ITypeReference GetTypeReference()
        {
            return (ITypeReference)base.Value;
        }

        public void SetTypeReference(ITypeReference value)
        {
            base.Value = value;
            try
            {
                // If resolving the icon, color or text throws NullReferenceException, the fixed
                // icon index in the catch block is used and the label is left as it was.
                base.ImageIndex = base.SelectedImageIndex = ImageIndexResolver.GetTypeImageIndex(value);
                base.ForeColor = Color.FromArgb(ImageIndexResolver.GetTypeColorIndex(value));
                this.UpdateText();
            }
            catch (NullReferenceException)
            {
                base.ImageIndex = base.SelectedImageIndex = 166;
            }
        }

        public void GoToTypeDeclaration()
        {
            XTrace.WriteLog(0x13a);
            IAssemblyBrowser service = (IAssemblyBrowser)base.GetService(typeof(IAssemblyBrowser));
            service.ActiveItem = this.GetTypeReference();
        }

        private void UpdateText()
        {
            if (this.GetTypeReference() != null)
            {
                // Uses the short name only when a context exists and both namespaces are equal,
                // for example two types in the same namespace. Without a context, the full name is
                // used. Nothing changes when no reference is stored.
                if ((this.Context != null) && (this.GetTypeReference().Namespace == this.Context.Namespace))
                {
                    base.Text = NameFormatter.GetName(this.GetTypeReference());
                    return;
                }
                base.Text = NameFormatter.GetFullName(this.GetTypeReference());
            }
        }

        /// <summary>
        /// Left empty so the base class's collapse handling does not run.
        /// </summary>
        protected override void OnCollapseItem(EventArgs e)
        {
        }

        public override bool QueryStatus(string command)
        {
            string str;
            // A null command goes to the base class; only these two names return true here.
            if (((str = command) == null) || ((str != "ActiveItem.Copy") && (str != "ActiveItem.GoToTypeDeclaration")))
            {
                return base.QueryStatus(command);
            }
            return true;
        }

        private void Write(StringWriter writer, string indent, System.Collections.ICollection nodes)
        {
            // Recursion adds one tab per level and descends only into expanded nodes. Example: an
            // expanded item A with children B and C yields the lines A, tab B, tab C. Each line
            // uses the full name, whatever Context holds.
            foreach (TypeReferenceItem item in nodes)
            {
                writer.Write(indent);
                writer.Write(NameFormatter.GetFullName(item.GetTypeReference()));
                writer.WriteLine();
                if (item.IsExpanded)
                {
                    this.Write(writer, indent + "\t", item.Nodes);
                }
            }
        }

        public override string CommandBar
        {
            get
            {
                return "Browser.TypeReference";
            }
        }

        public ITypeReference Context
        {
            get
            {
                return this.context;
            }
            set
            {
                this.context = value;
                this.UpdateText();
            }
        }
    }
}
