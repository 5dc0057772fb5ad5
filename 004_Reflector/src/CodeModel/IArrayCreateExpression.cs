/*
 * Array creation: element type, a read-only collection of dimension expressions, and an
 * initializer block.
 */
namespace Reflector.CodeModel
{
	public interface IArrayCreateExpression : IExpression, IHasIlOffset
	{
		IExpressionCollection Dimensions { get; }
		IBlockExpression Initializer { get; set; }
		IType Type { get; set; }
	}
}
