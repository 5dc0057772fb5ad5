namespace Reflector.NS040
{
	/// <summary>
	/// How this copy of the product was distributed. CommandTarget runs only Global and Download
	/// copies; Local, the value when nothing declares a mode, ends the process.
	/// </summary>
	internal enum DistributionMode
	{
		Local = 0,
		Global = 1,
		Download = 2
	}
}
