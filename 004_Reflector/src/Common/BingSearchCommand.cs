/*
 * Turns a selected code-model item into a web search query and opens it in the default browser,
 * reporting launch failures in a message box. A caller builds the command around the item and
 * calls Search. Search builds a query text that depends on the item's kind, SearchFor escapes it
 * into a Bing search URL, and LaunchUrl starts that URL.
 */
namespace Reflector.Common
{
    using Reflector.CodeModel;
    using Reflector.NS013;
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Windows.Forms;

    internal sealed class BingSearchCommand
    {
        /// <summary>
        /// The item to search for. Any object is accepted, but Search acts only on namespaces, type
        /// references and member references.
        /// </summary>
        private object target;

        public BingSearchCommand(object target)
        {
            this.target = target;
        }

        private void LaunchUrl(string url)
        {
            try
            {
                // Process.Start opens the URL through the shell's registered handler. A
                // Win32Exception from this call is shown to the user rather than thrown to the
                // caller.
                Process.Start(url);
            }
            catch (Win32Exception)
            {
                MessageBox.Show(null, string.Format(CultureInfo.InvariantCulture, "Failed to launch '{0}'.", new object[] { url }), StringTable.GetString("ApplicationName"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void SearchFor(string query)
        {
            // A null query becomes an empty search term. EscapeDataString percent-encodes spaces
            // and symbols so that the whole query fits in the q parameter.
            string url = "http://www.bing.com/search?q=" + Uri.EscapeDataString(query ?? string.Empty);
            this.LaunchUrl(url);
        }

        public void Search()
        {
            XTrace.WriteLog(316);
            INamespace namespaceItem = this.target as INamespace;
            if (namespaceItem != null)
            {
                string name = namespaceItem.Name;
                this.SearchFor(name);
            }
            ITypeReference typeReference = this.target as ITypeReference;
            if (typeReference != null)
            {
                // The type's name is followed by a space and the namespace text from
                // NameFormatter, so the search is narrowed to that namespace.
                string query = typeReference.Name + " " + NameFormatter.GetTypeNamespace(typeReference);
                this.SearchFor(query);
            }
            IMemberReference memberReference = this.target as IMemberReference;
            if (memberReference != null)
            {
                // The declaring type's name and context are added only when it is an
                // ITypeReference.
                ITypeReference declaringType = memberReference.DeclaringType as ITypeReference;
                // For example, a method Read declared on a type Stream gives "Read Stream "
                // followed by Stream's namespace text.
                string memberQuery = memberReference.Name;
                if (declaringType != null)
                {
                    memberQuery += " " + declaringType.Name + " " + NameFormatter.GetTypeNamespace(declaringType);
                }
                this.SearchFor(memberQuery);
            }
        }
    }
}
