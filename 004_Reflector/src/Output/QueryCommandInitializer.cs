using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.CSharp;
using Reflector.AssemblyLoading;
using Reflector.CodeModel;
using Reflector.PowerCommands.Configuration.Query;

namespace Reflector.Output
{
	/// <summary>
	/// The saved queries: kept in the "Reflector.PowerCommands.Queries" configuration section as
	/// a list of "dll|name|type|output|showOnMenu" settings, each query's source in a .cs file
	/// beside its DLL. Builds and runs them.
	/// </summary>
	internal static class QueryCommandInitializer
	{
		public const string OutputWindowName = "QueryEditorOutputWindow";
		public const string ListWindowName = "QueryEditorListWindow";
		private const string QueriesResource = "Reflector.Output.Queries.zip";
		private static IServiceProvider serviceProvider;
		private static IConfiguration configuration;
		private static List<ReflectorQuery> queries = new List<ReflectorQuery>();

		public static event EventHandler QueryAdded;
		public static event EventHandler QueryRemoved;

		/// <summary>
		/// Reads the saved queries (on the first run, installs the shipped ones) and makes the two
		/// output windows.
		/// </summary>
		public static void Initialize(IServiceProvider provider)
		{
			serviceProvider = provider;
			configuration = ServiceLocator.GetService<IConfigurationManager>(provider)["Reflector.PowerCommands.Queries"];
			queries = new List<ReflectorQuery>();
			foreach (string setting in ConfigurationReader.GetValues(configuration))
			{
				queries.Add(new ReflectorQuery(queries.Count.ToString(CultureInfo.InvariantCulture), setting));
			}
			if ((queries.Count == 0) && (typeof(QueryCommandInitializer).Assembly.GetManifestResourceInfo(QueriesResource) != null))
			{
				QueryInstaller.InstallQueries(QueriesResource);
			}
			IWindowManager windowManager = ServiceLocator.GetService<IWindowManager>(provider);
			if (windowManager.Windows[OutputWindowName] == null)
			{
				RichTextBox textBox = new RichTextBox();
				textBox.Dock = DockStyle.Fill;
				textBox.ReadOnly = true;
				textBox.WordWrap = false;
				windowManager.Windows.Add(OutputWindowName, textBox, "Query Output");
			}
			if (windowManager.Windows[ListWindowName] == null)
			{
				windowManager.Windows.Add(ListWindowName, new ContentWindow(ServiceLocator.GetService<IAssemblyManager>(provider)), "Query Results");
			}
		}

		public static List<ReflectorQuery> GetQueries()
		{
			return new List<ReflectorQuery>(queries);
		}

		public static List<ReflectorQuery> GetMenuQueries()
		{
			return queries.FindAll(query => query.ShowOnMenuAsBool);
		}

		public static ReflectorQuery GetQueryByName(string name)
		{
			return queries.Find(query => query.Name == name);
		}

		/// <summary>
		/// A query whose Index is -1 (or out of range) is added at the end and gets that index;
		/// any other replaces the query at its index.
		/// </summary>
		public static void AddQuery(ReflectorQuery query)
		{
			if ((query.IndexAsInt32 < 0) || (query.IndexAsInt32 >= queries.Count))
			{
				query.IndexAsInt32 = queries.Count;
				queries.Add(query);
			}
			else
			{
				queries[query.IndexAsInt32] = query;
			}
			Store();
			if (QueryAdded != null)
				QueryAdded(query, EventArgs.Empty);
		}

		public static void RemoveQuery(ReflectorQuery query)
		{
			queries.Remove(query);
			for (int index = 0; index < queries.Count; index++)
				queries[index].IndexAsInt32 = index;
			Store();
			if (QueryRemoved != null)
				QueryRemoved(query, EventArgs.Empty);
		}

		/// <summary>
		/// Writes the query's source beside its DLL and adds or updates its setting.
		/// </summary>
		public static void Save(object value)
		{
			ReflectorQuery query = (ReflectorQuery)value;
			if (query.SourceCode != null)
				File.WriteAllText(GetSourcePath(query), query.SourceCode);
			AddQuery(query);
		}

		/// <summary>
		/// The saved source of a query, or the starting source when it has none.
		/// </summary>
		public static string GetSourceCode(ReflectorQuery query)
		{
			if ((query.SourceCode == null) && File.Exists(GetSourcePath(query)))
				query.SourceCode = File.ReadAllText(GetSourcePath(query));
			return (query.SourceCode != null) ? query.SourceCode : QueryTemplate.GetSourceCode(query.QueryType);
		}

		private static string GetSourcePath(ReflectorQuery query)
		{
			return Path.ChangeExtension(query.DllPath, ".cs");
		}

		private static void Store()
		{
			configuration.Clear();
			foreach (ReflectorQuery query in queries)
				configuration.SetProperty(query.Index, query.GetSettingValue());
		}

		/// <summary>
		/// Compiles the query's source into its DLL against this assembly; returns the compiler
		/// errors, one a line, or "" when it built.
		/// </summary>
		public static string Build(ReflectorQuery query)
		{
			CompilerParameters parameters = new CompilerParameters(new string[] { "System.dll", "System.Core.dll", typeof(QueryCommandInitializer).Assembly.Location });
			parameters.OutputAssembly = query.DllPath;
			parameters.GenerateInMemory = false;
			using (CSharpCodeProvider provider = new CSharpCodeProvider())
			{
				CompilerResults results = provider.CompileAssemblyFromSource(parameters, GetSourceCode(query));
				StringBuilder errors = new StringBuilder();
				foreach (CompilerError error in results.Errors)
				{
					if (!error.IsWarning)
						errors.AppendLine(error.ToString());
				}
				return errors.ToString();
			}
		}

		/// <summary>
		/// Runs a query, given itself or its name, with the output its OutputType names.
		/// </summary>
		public static void Execute(object value)
		{
			ReflectorQuery query = (value as ReflectorQuery) ?? GetQueryByName((string)value);
			IAssemblyManager assemblyManager = ServiceLocator.GetService<IAssemblyManager>(serviceProvider);
			IAssemblyBrowser assemblyBrowser = ServiceLocator.GetService<IAssemblyBrowser>(serviceProvider);
			IWindowManager windowManager = ServiceLocator.GetService<IWindowManager>(serviceProvider);
			IExecutable executable;
			if (query.OutputType == "Text File")
				executable = new QueryToFileExecutor(query, assemblyManager, assemblyBrowser, windowManager);
			else if (query.OutputType == "Linked List View")
				executable = new QueryListExecutor(query, assemblyManager, assemblyBrowser, windowManager);
			else
				executable = new QueryRunner(query, assemblyManager, assemblyBrowser, windowManager);
			executable.Execute();
		}
	}
}
