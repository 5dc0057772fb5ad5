/*
 * Tree item for a property declaration. Setting the declaration stores it as the node's member,
 * derives its caption, icon and colour, and then prepares the node. Preparing adds one empty
 * placeholder child when the property has any accessor, so the node can be expanded. Expanding
 * adds a child for each accessor that resolves. The item handles two commands of its own, copying
 * the property name and going to the property type, and reports both as available. All other
 * commands go to the base class.
 */
namespace Reflector.Browser {
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using Reflector;
	using Reflector.Application.Browser;
	using Reflector.CodeModel;
	
	internal class PropertyBrowserItem : MemberBrowserItem {
		public override void Activate() {
			this.ShowDisassembler();
		}
		
		public override void Execute(string command) {
			// These two commands are the same two that QueryStatus reports as available. Any other
			// command falls through to the base implementation.
			switch (command) {
				case "ActiveItem.Copy":
					this.CopyToClipboard(this.GetPropertyDeclaration().Name);
					return;
				case "ActiveItem.GoToPropertyType":
					this.GoToPropertyType();
					return;
			}
			base.Execute(command);
		}
		
		internal MemberBrowserItem FindNode(IMemberDeclaration value) {
			// Expansion runs first so that the accessor children exist before the search. The
			// match is by reference equality on the stored member, and the method returns null
			// when no child matches.
			this.PerformExpandItem();
			foreach (AssemblyBrowserItem node in this.Nodes) {
				MemberBrowserItem item = node as MemberBrowserItem;
				if ((item != null) && (value == item.GetMember())) {
					return item;
				}
			}
			return null;
		}
		
		public IPropertyDeclaration GetPropertyDeclaration() {
			return (IPropertyDeclaration)this.GetMember();
		}
		
		public void SetPropertyDeclaration(IPropertyDeclaration value) {
			this.SetMember(value);
			this.Text = Reflector.Common.NameFormatter.GetPropertyName((IPropertyReference)value);
			this.SelectedImageIndex = this.ImageIndex = Reflector.Common.ImageIndexResolver.GetMemberImageIndex((IMemberReference)value);
			this.ForeColor = Color.FromArgb(Reflector.Common.ImageIndexResolver.GetMemberColorIndex((IMemberReference)value));
			// This must come after SetMember, because OnPrepareItem reads the declaration back
			// through GetPropertyDeclaration.
			this.PerformPrepareItem();
		}
		
		private void GoToPropertyType() {
			Reflector.NS013.XTrace.WriteLog(309);
			IAssemblyBrowser assemblyBrowser = (IAssemblyBrowser)this.GetService(typeof(IAssemblyBrowser));
			assemblyBrowser.ActiveItem = this.GetPropertyDeclaration().PropertyType;
		}
		
		protected override void OnExpandItem(EventArgs e) {
			// The setter child is added before the getter child. An accessor that is null, or
			// whose Resolve returns null, gets no child node.
			IMethodReference setMethodReference = this.GetPropertyDeclaration().SetMethod;
			IMethodDeclaration setMethod = (setMethodReference == null) ? (null) : setMethodReference.Resolve();
			if (setMethod != null) {
				MethodDeclarationCommand setCommand = new MethodDeclarationCommand();
				this.Nodes.Add(setCommand);
				setCommand.BindMethod(setMethod);
			}
			IMethodReference getMethodReference = this.GetPropertyDeclaration().GetMethod;
			IMethodDeclaration getMethod = (getMethodReference == null) ? (null) : getMethodReference.Resolve();
			if (getMethod != null) {
				MethodDeclarationCommand getCommand = new MethodDeclarationCommand();
				this.Nodes.Add(getCommand);
				getCommand.BindMethod(getMethod);
			}
			base.OnExpandItem(e);
		}
		
		protected override void OnPrepareItem(EventArgs e) {
			// Only a placeholder is added here; the real accessor children are built later in
			// OnExpandItem. A property with neither accessor gets no child, so it cannot be
			// expanded.
			if ((this.GetPropertyDeclaration().GetMethod != null) || (this.GetPropertyDeclaration().SetMethod != null)) {
				this.Nodes.Add(new AssemblyBrowserItem());
			}
			base.OnPrepareItem(e);
		}
		
		public override bool QueryStatus(string command) {
			switch (command) {
				case "ActiveItem.Copy":
				case "ActiveItem.GoToPropertyType":
					return true;
			}
			return base.QueryStatus(command);
		}
		
		public override void Write(IFormatter formatter, ILanguage language, ILanguageWriterConfiguration configuration) {
			language.GetWriter(formatter, configuration).WritePropertyDeclaration(this.GetPropertyDeclaration());
		}
		
		public override string CommandBar {
			get {
				return "Browser.PropertyDeclaration";
			}
		}
	}
}
