/*
 * Models a dynamic method reference given by method name on a target expression, with compile-time
 * type positions.
 */
namespace Reflector.CodeModel
{
    public interface IDynamicMethodReferenceExpression : IExpression, IHasIlOffset
    {
        int[] CompileTimeTypePositions { get; set; }
        string MethodName { get; set; }

        IExpression Target { get; set; }
    }
}
