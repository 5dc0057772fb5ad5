/*
 * Models a conditional expression that picks the Then or Else expression according to Condition.
 */
namespace Reflector.CodeModel
{
    public interface IConditionExpression : IExpression, IHasIlOffset
    {
        IExpression Condition { get; set; }

        IExpression Else { get; set; }

        IExpression Then { get; set; }
    }
}
