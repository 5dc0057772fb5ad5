/*
 * Creates query objects from compiled query assemblies, found by path or by query name.
 */
using System;
using Reflector;
using System.IO;
using Reflector.PowerCommands.Configuration.Query;

namespace Reflector.Output
{
	internal sealed class AssemblyManagerQueryFactory
	{
		public static IAssemblyManagerQuery CreateInstance(ReflectorQuery query)
		{
			if (!File.Exists(query.DllPath))
			{
				throw new FileNotFoundException(query.DllPath + " not found");
			}
			// Loads the assembly from its bytes into the current domain and instantiates its
			// GeneratedQuery type; a type not implementing IAssemblyManagerQuery yields null.
			return Activator.CreateInstance(AppDomain.CurrentDomain.Load(File.ReadAllBytes(query.DllPath)).GetType("GeneratedQuery")) as IAssemblyManagerQuery;
		}

		public static IAssemblyManagerQuery CreateInstance(string queryName)
		{
			ReflectorQuery query = QueryCommandInitializer.GetQueryByName(queryName);
			if (query == null) throw new ArgumentOutOfRangeException("queryName", "Query not found");
			return CreateInstance(query);
		}
	}
}
