/*
 * Holds the data of a method's IL body: the maximum evaluation stack depth, the flag for
 * initialising locals, and collections of local variables, exception handlers and instructions.
 * Each collection is created on first read and reused afterwards. Callers fill these collections
 * through the getters, because no setters exist.
 */
namespace Reflector.CodeModel.Memory
{
	public class MethodBody : IMethodBody
	{
		private int maxStack;
		private bool initializeLocalVariables;
		private IVariableDeclarationCollection localVariables;
		private IExceptionHandlerCollection exceptionHandlers;
		private IInstructionCollection instructions;
		public IExceptionHandlerCollection ExceptionHandlers
		{
			get
			{
				if(this.exceptionHandlers == null)
				{
					this.exceptionHandlers = new ExceptionHandlerCollection();
				}
				return this.exceptionHandlers;
			}
		}

		public bool InitializeLocalVariables
		{
			get { return this.initializeLocalVariables; }
			set { this.initializeLocalVariables = value; }
		}

		public IInstructionCollection Instructions
		{
			get
			{
				if(this.instructions == null)
				{
					this.instructions = new InstructionCollection();
				}
				return this.instructions;
			}
		}

		public IVariableDeclarationCollection LocalVariables
		{
			get
			{
				if(this.localVariables == null)
				{
					this.localVariables = new VariableDeclarationCollection();
				}
				return this.localVariables;
			}
		}

		public int MaxStack
		{
			get { return this.maxStack; }
			set { this.maxStack = value; }
		}
	}
}
