/*
 * Kinds of assembly; None is zero and therefore the default value.
 */
namespace Reflector.CodeModel
{
	public enum AssemblyType
	{
		None,
		Console,
		Application,
		Library
	}
}
