/*
 * One array dimension's integer lower and upper bounds; nothing here enforces their order.
 */
namespace Reflector.CodeModel
{
	public interface IArrayDimension
	{
		int LowerBound { get; set; }
		int UpperBound { get; set; }
	}
}
