/*
 * Hands each given file name, in order, to the assembly manager to load it.
 */
namespace Reflector.AssemblyLoading
{
	internal static class AssemblyLoader
	{
		public static void LoadAssemblies(Reflector.CodeModel.IAssemblyManager assemblyManager, string[] fileNames)
		{
			foreach (string fileName in fileNames)
			{
				assemblyManager.LoadFile(fileName);
			}
		}
	}
}
