namespace Reflector.CodeModel
{
    /// <summary>
    /// Pre and post forms are separate members because they differ in the value the expression
    /// yields.
    /// </summary>
    public enum UnaryOperator
    {
        Negate,
        BooleanNot,
        BitwiseNot,
        PreIncrement,
        PreDecrement,
        PostIncrement,
        PostDecrement
    }
}
