/*
 * Kinds of exception handler; Finally is zero, so it is the default value.
 */
namespace Reflector.CodeModel
{
	public enum ExceptionHandlerType
	{
		Finally,
		Catch,
		Filter,
		Fault
	}
}
