/*
 * Raw body of a method as IL. It holds the instructions, exception handlers, local variables, a
 * maximum stack depth and a flag for initializing locals.
 */
namespace Reflector.CodeModel
{
    public interface IMethodBody
{
        IExceptionHandlerCollection ExceptionHandlers { get; }

        bool InitializeLocalVariables { get; set; }

        IInstructionCollection Instructions { get; }

        IVariableDeclarationCollection LocalVariables { get; }

        int MaxStack { get; set; }
}
}
