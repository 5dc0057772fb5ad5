namespace Reflector.Translation
{
	using System.Diagnostics;
	using Reflector.CodeModel;
	using Reflector.Cloning;

	/// <summary>
	/// Tells which optimizer passes changed a method. Off unless the "OptimizerTrace" switch is on
	/// in the application's configuration file; then each pass that leaves the body different
	/// from the copy taken before it is written to the trace listeners.
	/// </summary>
	internal static class OptimizerTrace
	{
		private static readonly BooleanSwitch traceSwitch = new BooleanSwitch("OptimizerTrace", "Optimizer passes that change a method body.");

		[System.ThreadStatic]
		private static string pass;

		[System.ThreadStatic]
		private static IStatement before;

		public static void BeginMethod(IMethodDeclaration method)
		{
			if (traceSwitch.Enabled)
			{
				Trace.WriteLine(method.Name, "Optimizer");
			}
		}

		public static void BeginPass(string name, IMethodDeclaration method)
		{
			if (traceSwitch.Enabled)
			{
				pass = name;
				before = (method.Body == null) ? null : new MemoryModelCloner().VisitBlockStatement((IBlockStatement)method.Body);
			}
		}

		public static void EndPass(IMethodDeclaration method)
		{
			if (traceSwitch.Enabled && (before != null) && !before.Equals(method.Body))
			{
				Trace.WriteLine(pass + " changed " + method.Name, "Optimizer");
			}
			before = null;
		}
	}
}
