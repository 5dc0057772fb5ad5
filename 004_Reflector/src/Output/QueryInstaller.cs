/*
 * Unpacks a zip stored as a manifest resource into a Queries folder under the user's personal
 * folder. It then registers one ReflectorQuery for each extracted file whose name matches a
 * template. Each template maps a file name built from a query name to a pipe-separated definition
 * with a {0} slot for the extracted path. Returns the number of queries added, or 0 if any step
 * throws, even when some queries were already added before the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Reflector.PowerCommands.Common;
using Reflector.PowerCommands.Configuration.Query;

namespace Reflector.Output
{
    internal static class QueryInstaller
    {
        public static int InstallQueries(string assemblyResource)
        {
            int ctr = 0;
            try
            {
                // CreateDirectory succeeds without any change when the folder already exists.
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Reflector\Queries";
                Directory.CreateDirectory(folderPath);
                List<string> filesInZip = GetFileNamesInZip(assemblyResource);
                var files = IOHelper.ExtractFilesFromZip(folderPath, filesInZip, typeof(QueryInstaller).Assembly.GetManifestResourceStream(assemblyResource));
                Dictionary<string, string> templateResourceNames = new Dictionary<string, string>();
                // Each call adds names that share one query type and output target. A name
                // repeated across calls would make Dictionary.Add throw, and the catch turns that
                // into a return of 0.
                AddTemplates(templateResourceNames, "Assembly", "Output Window", "Assembly Dependencies", "Box Count by Method", "Count of Sealed Classes", "Method and Property Count by Type", "Type Count by Namespace for Assembly");
                AddTemplates(templateResourceNames, "Assembly Manager", "Output Window", "List Javascript resources", "Type Count by Namespace All Assemblies");
                AddTemplates(templateResourceNames, "Type", "Output Window", "Exceptions Thrown", "Find Extension Methods For This Type");
                AddTemplates(templateResourceNames, "Type", "Linked List View", "List Events", "List Fields", "List Methods", "List Properties", "Types that Implement Interface");
                AddTemplates(templateResourceNames, "Method", "Linked List View", "Find Implementations", "Method References Used By");
                AddTemplates(templateResourceNames, "Assembly Manager", "Linked List View", "List All Types with a Finalizer", "List Types with a Close and Dispose Method");
                AddTemplates(templateResourceNames, "Assembly", "Linked List View", "List Enums", "List Enums with FlagsAttribute", "List Extension Methods", "List Interfaces", "List All Control Children");
                AddTemplates(templateResourceNames, "Method", "Output Window", "Method IL Instructions");
                AddTemplates(templateResourceNames, "Module", "Output Window", "Private Method Overrides");
                // Sorting case-insensitively fixes the order in which the queries are added.
                files.Sort(StringComparer.InvariantCultureIgnoreCase);
                foreach (var file in files)
                {
                    var fileName = Path.GetFileName(file);
                    // Only the bare file name is matched, so extracted files without a template
                    // are skipped.
                    if (templateResourceNames.ContainsKey(fileName))
                    {
                        // For "List Enums" the key is List_Enums.dll and the template is "{0}|List
                        // Enums|Assembly|Linked List View|True", so the extracted file path fills
                        // the first field.
                        string queryString = string.Format(templateResourceNames[fileName], file);
                        QueryCommandInitializer.AddQuery(new ReflectorQuery("-1", queryString));
                        ctr++;
                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
            return ctr;
        }
        private static string CreateTemplate(string queryName, string queryType, string queryTarget, out string rest)
        {
            rest = "{0}|" + queryName + "|" + queryType + "|" + queryTarget + "|True";
            // Spaces become underscores, so "Box Count by Method" maps to Box_Count_by_Method.dll.
            return queryName.Replace(' ', '_') + ".dll";
        }
        private static void AddTemplates(Dictionary<string, string> templates, string queryType, string queryTarget, params string[] queryNames)
        {
            string rest;
            foreach (var item in queryNames)
            {
                templates.Add(CreateTemplate(item, queryType, queryTarget, out rest), rest);
            }
        }
        private static List<string> GetFileNamesInZip(string assemblyResource)
        {
            var filesInZip = new List<string>();
            // Opens a resource stream separate from the one used for extraction and copies the
            // names into a list.
            foreach (var file in IOHelper.FileNamesInZip(typeof(QueryInstaller).Assembly.GetManifestResourceStream(assemblyResource)))
            {
                filesInZip.Add(file);
            }
            return filesInZip;
        }
    }
}
