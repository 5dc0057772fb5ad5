namespace Reflector.Metadata
{
	/// <summary>
	/// One name="value" attribute of an XmlElement2.
	/// </summary>
	internal class XmlAttributeItem
	{
		private string name;
		private string value;

		/// <summary>
		/// The attribute as markup, unescaped like XmlElement2's text: Name="Value".
		/// </summary>
		public override string ToString()
		{
			return this.name + "=\"" + this.value + "\"";
		}

		public string Name
		{
			get { return this.name; }
			set { this.name = value; }
		}

		public string Value
		{
			get { return this.value; }
			set { this.value = value; }
		}
	}
}
