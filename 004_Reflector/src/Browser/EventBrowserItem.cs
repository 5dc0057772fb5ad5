/*
 * Represents one event in the assembly browser tree. BindEvent stores the event in the inherited
 * member slot, sets the label, icon and color, and prepares the node so it has a child when the
 * event has accessors. Expanding the node later adds one method node per accessor. Commands it
 * does not handle, and their enabled status, pass on to MemberBrowserItem.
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
    using System.Windows;
    using System.Windows.Forms;

    internal class EventBrowserItem : MemberBrowserItem
    {
		public override void Activate()
		{
			ShowDisassembler();
		}

		public override void Execute(string command)
		{
			switch (command)
			{
				case "ActiveItem.Copy":
					// Copies the bare event name, not the formatted label that BindEvent set.
					CopyToClipboard(GetEvent().Name);
					return;

				case "ActiveItem.GoToEventType":
					GoToEventType();
					return;
			}
			base.Execute(command);
		}

		public IEventDeclaration GetEvent()
		{
			return (IEventDeclaration)GetMember();
		}

		public void BindEvent(IEventDeclaration value)
		{
			SetMember(value);
			Text = NameFormatter.GetName((IEventReference)value);
			SelectedImageIndex = ImageIndex = ImageIndexResolver.GetMemberImageIndex(value);
			ForeColor = System.Drawing.Color.FromArgb(ImageIndexResolver.GetMemberColorIndex(value));
			PerformPrepareItem();
		}

		internal MemberBrowserItem FindChildItem(IMemberDeclaration value)
		{
			// Expands first so the accessor nodes exist before the search. Matching is by
			// reference, and null is returned when no child holds the member.
			PerformExpandItem();
			foreach (AssemblyBrowserItem item in Nodes)
			{
                MemberBrowserItem item2 = item as MemberBrowserItem;
                if (item2 != null && value == item2.GetMember())
                {
                    return item2;
                }
			}
			return null;
		}

		private void GoToEventType()
		{
			XTrace.WriteLog(307);
			IAssemblyBrowser service = (IAssemblyBrowser)GetService(typeof(IAssemblyBrowser));
			service.ActiveItem = GetEvent().EventType;
		}

		/// <summary>
		/// Adds nodes in add, remove, invoke order and skips any accessor that NameFormatter
		/// reports as null. Each node joins Nodes before BindMethod fills it. Example: an event
		/// with only add and remove methods gets two children.
		/// </summary>
		protected override void OnExpandItem(EventArgs e)
		{
			if (NameFormatter.GetAddMethod(GetEvent()) != null)
			{
				MethodDeclarationCommand item = new MethodDeclarationCommand();
				Nodes.Add(item);
				item.BindMethod(NameFormatter.GetAddMethod(GetEvent()));
			}
			if (NameFormatter.GetRemoveMethod(GetEvent()) != null)
			{
				MethodDeclarationCommand item2 = new MethodDeclarationCommand();
				Nodes.Add(item2);
				item2.BindMethod(NameFormatter.GetRemoveMethod(GetEvent()));
			}
			if (NameFormatter.GetInvokeMethod(GetEvent()) != null)
			{
				MethodDeclarationCommand item3 = new MethodDeclarationCommand();
				Nodes.Add(item3);
				item3.BindMethod(NameFormatter.GetInvokeMethod(GetEvent()));
			}
			base.OnExpandItem(e);
		}

		protected override void OnPrepareItem(EventArgs e)
		{
			if (GetEvent().AddMethod != null || GetEvent().InvokeMethod != null || GetEvent().RemoveMethod != null)
			{
				// A single empty child is added whenever any accessor exists, so the node has a
				// child before it is expanded.
				Nodes.Add(new AssemblyBrowserItem());
			}
			base.OnPrepareItem(e);
		}

		public override bool QueryStatus(string command)
		{
			switch (command)
			{
				case "ActiveItem.Copy":
				case "ActiveItem.GoToEventType":
					return true;
			}
			return base.QueryStatus(command);
		}

		public override void Write(IFormatter formatter, ILanguage language, ILanguageWriterConfiguration configuration)
		{
			language.GetWriter(formatter, configuration).WriteEventDeclaration(GetEvent());
		}

		public override string CommandBar
		{
			get
			{
				return "Browser.EventDeclaration";
			}
		}
    }
}
