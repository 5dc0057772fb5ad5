/*
 * A switch case that is selected by a condition expression.
 */
namespace Reflector.CodeModel
{
    public interface IConditionCase : ISwitchCase
    {
        IExpression Condition { get; set; }
    }
}
