/*
 * Models access to a dynamic property by name on a target expression, with compile-time type
 * positions.
 */
namespace Reflector.CodeModel
{
    public interface IDynamicPropertyReferenceExpression : IExpression, IHasIlOffset
    {
        int[] CompileTimeTypePositions { get; set; }

        string PropertyName { get; set; }

        IExpression Target { get; set; }
    }
}
