namespace Reflector.Translation
{
	using Reflector.CodeModel;

	/// <summary>
	/// The text of a comment statement the translater puts in place of a body it cannot rebuild.
	/// </summary>
	internal class Comment : IComment
	{
		public string Text { get; set; }

		public override bool Equals(object obj)
		{
			IComment that = obj as IComment;
			return (that != null) && (this.Text == that.Text);
		}

		public override int GetHashCode()
		{
			return (this.Text == null) ? 0 : this.Text.GetHashCode();
		}

		public override string ToString()
		{
			return this.Text;
		}
	}
}
