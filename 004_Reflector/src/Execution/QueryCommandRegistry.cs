/*
 * Maps fixed command keys to runnable commands in one static dictionary shared across the process.
 * Each getter looks up one key, and GetAllCommands hands out the dictionary itself, so callers can
 * fill it or read it directly.
 */
using System.Collections.Generic;

namespace Reflector.Execution
{
    internal static class QueryCommandRegistry
    {
        private static Dictionary<string, IRunnable> commands = new Dictionary<string, IRunnable>();
        /// <summary>
        /// The indexer throws KeyNotFoundException when a key has not been added, so entries must
        /// be registered before any getter is called.
        /// </summary>
        public static IRunnable GetBuildCommand() { return commands["Build"]; }
        public static IRunnable GetNewCommand() { return commands["New"]; }
        public static IRunnable GetOpenCommand() { return commands["Open"]; }
        public static IRunnable GetSaveCommand() { return commands["Save"]; }
        public static IRunnable GetStartCommand() { return commands["Start"]; }
        public static Dictionary<string, IRunnable> GetAllCommands() { return commands; }
        public static IRunnable GetConfigureCommand() { return commands["Configure"]; }
        public static IRunnable GetQueryEditorCommand() { return commands["QueryEditor"]; }
        public static IRunnable GetImportCommand() { return commands["Import"]; }
        public static IRunnable GetExportCommand() { return commands["Export"]; }
    }
}
