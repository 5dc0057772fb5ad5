namespace Reflector.Output
{
	using Reflector.CodeModel;
	using Reflector.NS058;
	using Reflector.Review.Data;

	/// <summary>
	/// Window content of the "Linked List View" query output: one row per code identifier.
	/// </summary>
	internal class ContentWindow : AssemblyListView
	{
		public ContentWindow(IAssemblyManager assemblyManager)
		{
			this.AssemblyManager = assemblyManager;
		}

		public void Add(CodeIdentifier identifier)
		{
			IdentifierListItem item = new IdentifierListItem(identifier);
			this.Items.Add(item);
			// The text and image come from resolving the identifier, which needs the list view.
			item.Identifier = identifier;
		}

		public void Clear()
		{
			this.Items.Clear();
		}
	}
}
