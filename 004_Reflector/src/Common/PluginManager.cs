/*
 * Loads add-in assemblies from a list of paths, keeps those that contribute at least one package,
 * and gathers load failures into one error dialog. Load runs LoadPlugin for each path and only
 * then ShowMessage, so all errors of a batch appear together. ReportError and ShowMessage share
 * errorForm, which exists only while a batch has errors.
 */
namespace Reflector.Common {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Reflection;
	using System.Windows.Forms;
	using Reflector.Encoding;
	using Reflector.Images;

	internal class PluginManager : IPluginManager {
		private IServiceProvider Provider;
		private FrmAddIn2 errorForm;
		private List<IPlugin> plugins;

		public PluginManager(IServiceProvider serviceProvider) {
			Provider = serviceProvider;
			plugins = new List<IPlugin>();
		}
		
		public void Load(string[] fileNames) {
			foreach (string fileName in fileNames) {
				LoadPlugin(fileName);
			}
			ShowMessage();
		}
		
		/// <summary>
		/// Returns the live list, not a copy, so callers see later loads and unloads.
		/// </summary>
		public List<IPlugin> GetPlugins() {
			return plugins;
		}

		private IPlugin LoadPlugin(string fileName) {
			Assembly assembly = null;
			try {
				// Environment variables are expanded before loading; error reports show the
				// unexpanded name.
				string path = Environment.ExpandEnvironmentVariables(fileName);
				FileChecker.CheckZoneInentifierFileAttributes(path);
				assembly = Assembly.LoadFrom(path);
				UsageTracker.TrackAddIn(Path.GetFileName(path));
			}
			catch (FileNotFoundException notFoundException) {
				ReportError(fileName, notFoundException);
			}
			catch (FileLoadException loadException) {
				ReportError(fileName, loadException);
			}
			catch (ReflectionTypeLoadException reflectionTypeLoadException) {
				ReportError(fileName, reflectionTypeLoadException);
			}
			catch (BadImageFormatException badImageException) {
				ReportError(fileName, badImageException);
			}
			catch (TypeLoadException typeLoadException) {
				ReportError(fileName, typeLoadException);
			}
			if (assembly != null) {
				string assemblyName = assembly.GetName().Name;
				// An add-in already loaded under the same simple assembly name rejects this one,
				// even when it came from a different path.
				foreach (AssemblyPackage loadedPackage in GetPlugins()) {
					if (assemblyName == loadedPackage.Name) {
						InvalidOperationException duplicateException = new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "An add-in with the name '{0}' is already loaded.", new object[] { assemblyName }));
						ReportError(fileName, duplicateException);
						return null;
					}
				}
			}
			if (assembly == null) {
				return null;
			}
			AssemblyPackage package = null;
			try {
				package = new AssemblyPackage(fileName, assembly);
				package.Load(Provider);
				// An assembly yielding no packages is reported and not added to the list.
				if (package.GetPackages().Count != 0) {
					plugins.Add(package);
					return package;
				}
				InvalidOperationException emptyException = new InvalidOperationException("Add-in contains no packages.");
				ReportError(fileName, emptyException);
			}
			catch (OutOfMemoryException) {
				throw;
			}
			catch (StackOverflowException) {
				throw;
			}
			catch (ExecutionEngineException) {
				throw;
			}
			catch (Exception exception) {
				ReportError(fileName, exception);
			}
			return package;
		}
		
		private void ReportError(string fileName, Exception exception) {
			if (errorForm == null) {
				errorForm = new FrmAddIn2();
			}
			errorForm.AddError(fileName, exception);
		}

		private void ShowMessage() {
			if (errorForm != null) {
				IWin32Window owner = Provider.GetService(typeof(IWindowManager)) as IWin32Window;
				errorForm.ShowDialog(owner);
			}
			// Reset so the next Load starts with no errors.
			errorForm = null;
		}

		/// <summary>
		/// The plugin is disposed whether or not this manager held it; null is ignored.
		/// </summary>
		public void Unload(IPlugin plugin) {
			if (plugin != null) {
				if (plugins.Contains(plugin)) {
					plugins.Remove(plugin);
				}
				plugin.Dispose();
			}
		}
	}
}
