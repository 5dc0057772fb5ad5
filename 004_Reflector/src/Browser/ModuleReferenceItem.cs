/*
 * Tree node for a module reference held in the inherited Value. SetModuleReference stores the
 * reference, sets the icon and takes the label from its name, then prepares the node, and
 * GetModuleReference casts Value back. Copy puts the reference's ToString text on the clipboard,
 * and Write renders it through the selected language's writer.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows.Forms;

using Reflector.NS013;
using Reflector.Browser;
using Reflector.Application.Browser;

using Reflector.Common;

namespace Reflector.Browser
{
	internal class ModuleReferenceItem : AssemblyBrowserItem
	{
		private Reflector.CodeModel.IModule module;

		public override void Execute(String command)
		{
			switch (command)
			{
				case "ActiveItem.Copy":
					CopyToClipboard(GetModuleReference().ToString());
					break;
				default:
					base.Execute(command);
					break;
			}
		}

		public Reflector.CodeModel.IModuleReference GetModuleReference()
		{
			return (Reflector.CodeModel.IModuleReference) Value;
		}

		public void SetModuleReference(Reflector.CodeModel.IModuleReference moduleReference)
		{
			Value = moduleReference;
			ImageIndex = SelectedImageIndex = 154;
			Text = moduleReference.Name;
			PerformPrepareItem();
		}

		public override bool QueryStatus(String command)
		{
			switch (command)
			{
				case "ActiveItem.Copy":
					return true;
			}
			return base.QueryStatus(command);
		}

		/// <summary>
		/// Creates a writer for the given formatter and configuration and emits only the module
		/// reference.
		/// </summary>
		public override void Write(Reflector.CodeModel.IFormatter formatter, Reflector.CodeModel.ILanguage language, Reflector.CodeModel.ILanguageWriterConfiguration configuration)
		{
			Reflector.CodeModel.ILanguageWriter writer = language.GetWriter(formatter, configuration);
			writer.WriteModuleReference(GetModuleReference());
		}

		public override String CommandBar
		{
			get
			{
				return "Browser.ModuleReference";
			}
		}

		public Reflector.CodeModel.IModule Module
		{
			set
			{
				module = value;
			}
		}
	}
}
