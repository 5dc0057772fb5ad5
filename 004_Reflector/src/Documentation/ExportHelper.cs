/*
 * Exports an assembly's source to disk on a background thread. StartWork launches the worker. The
 * worker gathers the types, creates one translator with the stored optimization, writes the
 * assembly file, then writes each type in turn and reports progress. Cancel sets a volatile flag
 * that the loop checks between types. The worker reads Export and the output directory, so both
 * are set before StartWork. Failures are caught per file and reported, so one bad type does not
 * end the run.
 */
namespace Reflector.Documentation {
    using System;
    using System.Collections;
    using System.IO;
    using System.Threading;
    using Reflector.CodeModel;
    using Reflector.CodeModel.Memory;
    using Reflector.Common;
    using Reflector.Formatting;

    /// <summary>
    /// Exports the source of an assembly in one language on a worker thread: an AssemblyInfo file
    /// and one file per top-level type, in a folder per namespace under the output directory.
    /// Each file written is logged, each one that fails is reported as an error, and progress goes
    /// to the Export window.
    /// </summary>
    internal class ExportHelper {
        private IAssembly assembly;
        private IAssemblyManager assemblyManager;
        private ILanguage language;
        private ITranslatorManager translatorManager;
        private string optimization;
        private string outputDirectory;
        private IExport export;
        private Thread worker;
        /// <summary>
        /// Volatile so the worker thread sees a Cancel made on another thread without taking a
        /// lock.
        /// </summary>
        private volatile bool canceled;

        public ExportHelper(IAssembly assembly, IAssemblyManager assemblyManager, ILanguage language, ITranslatorManager translatorManager, string optimization) {
            this.assembly = assembly;
            this.assemblyManager = assemblyManager;
            this.language = language;
            this.translatorManager = translatorManager;
            this.optimization = optimization;
            // The default output folder is the assembly's name under the user's personal documents
            // folder; SetOutputDirectory replaces it.
            this.outputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), assembly.Name);
        }

        public IExport Export {
            get { return this.export; }
            set { this.export = value; }
        }

        public string GetOutputDirectory() {
            return this.outputDirectory;
        }

        public void SetOutputDirectory(string value) {
            this.outputDirectory = value;
        }

        public bool IsWorking() {
            // Copied to a local so that the null check and the IsAlive read use the same thread
            // object, even if StartWork replaces the field in between.
            Thread thread = this.worker;
            return (thread != null) && thread.IsAlive;
        }

        /// <summary>
        /// The worker stops before its next file.
        /// </summary>
        public void Cancel() {
            this.canceled = true;
        }

        public void StartWork() {
            // Cleared so an earlier Cancel does not stop the new run. A second call while a worker
            // is alive starts another thread and overwrites the field, after which IsWorking
            // tracks only the newer thread.
            this.canceled = false;
            this.worker = new Thread(new ThreadStart(this.Work));
            this.worker.IsBackground = true;
            this.worker.Start();
        }

        private void Work() {
            ArrayList types = new ArrayList();
            foreach (IModule module in this.assembly.Modules) {
                foreach (ITypeDeclaration type in module.Types) {
                    // The "<Module>" type holds module-level members and gets no file of its own.
                    if (type.Name != "<Module>") {
                        types.Add(type);
                    }
                }
            }
            // The null documentation argument takes the configured value, while optimization comes
            // from the value given to the constructor.
            ITranslator translator = this.translatorManager.CreateDisassembler(null, this.optimization);
            this.export.ReportProgress(0);
            // Languages with Translate set receive a translated copy; other languages get the code
            // model as loaded.
            this.WriteFile(this.outputDirectory, "AssemblyInfo", this.language.Translate ? translator.TranslateAssembly(this.assembly, false) : this.assembly);
            // The cancel flag is tested before each type. A type already being written when Cancel
            // arrives still finishes, and progress stays at its last reported value.
            for (int i = 0; (i < types.Count) && !this.canceled; i++) {
                ITypeDeclaration type = (ITypeDeclaration) types[i];
                string folder = string.IsNullOrEmpty(type.Namespace) ? this.outputDirectory : Path.Combine(this.outputDirectory, GetFileName(type.Namespace));
                try {
                    this.WriteFile(folder, type.Name, this.language.Translate ? translator.TranslateTypeDeclaration(type, true, true) : type);
                }
                catch (Exception exception) {
                    this.export.WriteError(type.Namespace + "." + type.Name + ": " + exception.Message);
                }
                // Progress counts the types handled so far. Example: the 3rd of 12 types gives (2
                // + 1) * 100 / 12 = 25. With no types the loop never runs, so there is no division
                // by zero.
                this.export.ReportProgress((i + 1) * 100 / types.Count);
            }
        }

        /// <summary>
        /// Writes an assembly or a type declaration to folder/name plus the language's extension.
        /// </summary>
        private void WriteFile(string folder, string name, object value) {
            string path = Path.Combine(folder, GetFileName(name) + this.language.FileExtension);
            try {
                DefaultFormatter formatter = new DefaultFormatter();
                LanguageWriterConfiguration configuration = new LanguageWriterConfiguration();
                configuration["ShowCustomAttributes"] = "true";
                configuration["ShowNamespaceImports"] = "true";
                configuration["ShowNamespaceBody"] = "true";
                configuration["ShowTypeDeclarationBody"] = "true";
                configuration["ShowMethodDeclarationBody"] = "true";
                configuration["ShowDocumentation"] = "false";
                ILanguageWriter writer = this.language.GetWriter(formatter, configuration);
                IAssembly assemblyValue = value as IAssembly;
                ITypeDeclaration type = value as ITypeDeclaration;
                if (assemblyValue != null) {
                    writer.WriteAssembly(assemblyValue);
                }
                else if (string.IsNullOrEmpty(type.Namespace)) {
                    writer.WriteTypeDeclaration(type);
                }
                else {
                    // A type in a namespace is written inside its namespace declaration.
                    Namespace namespaceValue = new Namespace();
                    namespaceValue.Name = type.Namespace;
                    namespaceValue.Types.Add(type);
                    writer.WriteNamespace(namespaceValue);
                }
                // The folder is created only after the writer has produced text, so a type that
                // fails to format does not create its folder.
                Directory.CreateDirectory(folder);
                File.WriteAllText(path, formatter.ToString());
                this.export.WriteLog(path);
            }
            catch (Exception exception) {
                this.export.WriteError(path + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Characters a file name cannot hold, such as the angle brackets of compiler-generated
        /// types, become underscores.
        /// </summary>
        private static string GetFileName(string name) {
            // The extra replace of angle brackets applies whatever the platform's
            // invalid-character list contains. Example: "<>c" becomes "__c".
            foreach (char invalid in Path.GetInvalidFileNameChars()) {
                name = name.Replace(invalid, '_');
            }
            return name.Replace('<', '_').Replace('>', '_');
        }
    }
}
